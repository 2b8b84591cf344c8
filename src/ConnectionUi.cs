/*
 * Adds a clickable tab above the inventory's container-weight row that shows the connection total
 * of the open container's Privozo component, with a popup listing per-name counts and consumption
 * rates. A Harmony postfix runs after every InventoryGui.UpdateContainerWeight call. On first need
 * it builds the tab and popup by cloning the weight row, hides them when no Privozo container is
 * showing, and refreshes their text at most every two seconds of unscaled time. The static fields
 * hold the single shared UI and the component it currently shows. ConnectionTabMotion, attached to
 * the tab, realigns the tab and popup in LateUpdate and copies the native panel's look onto the
 * popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NorleMex;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainerWeight))]
internal static class ConnectionUi
{
	/// <summary>
	/// Reflection handles for private InventoryGui fields, resolved once when the class
	/// initializes.
	/// </summary>
	private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
	private static readonly FieldInfo GuiAnimator = AccessTools.Field(typeof(InventoryGui), "m_animator");
	private static GameObject tab;
	private static GameObject popup;
	private static TMP_Text number;
	private static TMP_Text details;
	private static TMP_Text burnRate;
	private static Privozo current;
	/// <summary>
	/// Unscaled time before which Postfix skips rebuilding text; zero forces a rebuild on the next
	/// call.
	/// </summary>
	private static float nextRefresh;
	private static Sprite connectionIcon;
	private static Image symbol;
	private static Image nativeSymbol;

	internal static void LanguageChanged()
	{
		// Clearing the throttle makes the next Postfix redo the localized rate text right away.
		nextRefresh = 0;
	}

	private static Sprite GetConnectionIcon()
	{
		// The cached sprite is reused; Unity's bool check also treats a destroyed sprite as
		// missing, so it is rebuilt from the resource.
		if (connectionIcon) return connectionIcon;
		using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Privozo.Connection.png");
		using MemoryStream bytes = new();
		if (stream == null) throw new InvalidOperationException("Privozo connection icon missing.");
		stream.CopyTo(bytes);
		// The 2x2 size is only a placeholder, since LoadImage resizes the texture to the PNG's
		// dimensions.
		Texture2D texture = new(2, 2, TextureFormat.RGBA32, mipChain: false);
		if (!texture.LoadImage(bytes.ToArray(), true)) throw new InvalidOperationException("Privozo connection icon decode failed.");
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		const float pixelsPerUnit = 100;
		return connectionIcon = Sprite.Create(texture, new(0, 0, texture.width, texture.height), new(0.5f, 0.5f), pixelsPerUnit);
	}

	private static void Postfix(InventoryGui __instance)
	{
		Container container = CurrentContainer.GetValue(__instance) as Container;
		Privozo active = container ? container.GetComponent<Privozo>() : null;
		Animator animator = GuiAnimator.GetValue(__instance) as Animator;
		// With no Privozo found but one still shown and the animator's "visible" flag false, the
		// UI is left as is while the inventory closes.
		if (!active && current && animator && !animator.GetBool("visible")) return;
		if (!active || !__instance.m_container.gameObject.activeInHierarchy)
		{
			if (tab) tab.SetActive(false);
			if (popup) popup.SetActive(false);
			current = null;
			return;
		}
		if (!tab) Create(__instance);
		// Switching to another Privozo closes any open popup and forces an immediate refresh.
		if (current != active)
		{
			current = active;
			nextRefresh = 0;
			popup.SetActive(false);
		}
		tab.SetActive(true);
		// The tint is copied on every call so the custom icon fades along with the native row
		// symbol.
		if (symbol && nativeSymbol)
		{
			symbol.material = nativeSymbol.material;
			symbol.color = nativeSymbol.color;
			symbol.canvasRenderer.SetColor(nativeSymbol.canvasRenderer.GetColor());
		}
		if (Time.unscaledTime < nextRefresh) return;
		// Throttles refreshes, e.g. a refresh at 10.3 s blocks the next until 12.3 s.
		nextRefresh = Time.unscaledTime + 2;
		number.font = details.font = burnRate.font = __instance.m_containerWeight.font;
		SortedDictionary<string, int> counts = active.Connections(out float rate, true);
		number.text = counts.Values.Sum().ToString();
		// For counts {"A": 2, "B": 1} the tab shows 3 and the popup shows "2 A" and "1 B" on two
		// lines.
		details.text = counts.Count == 0 ? "0" : string.Join("\n", counts.Select(pair => pair.Value + " " + pair.Key).ToArray());
		burnRate.text = L10n.Rate(rate, "Wood");
		if (active.IsLamp) burnRate.text = L10n.Rate(active.Rates["Resin"], "Resin") + "\n" + L10n.Rate(active.Rates["Guck"], "Guck") + "\n" + L10n.Rate(active.Rates["GreydwarfEye"], "GreydwarfEye");
		if (active.IsScuttle) burnRate.text = L10n.Rate(active.Rates["Coal"], "Coal") + "\n" + L10n.Rate(active.Rates["GreydwarfEye"], "GreydwarfEye");
		RectTransform popupRect = popup.GetComponent<RectTransform>();
		// Width is the wider text plus 28, clamped to 260–420 when Kind is nonzero or 220–420
		// otherwise; e.g. 150 with Kind 0 gives 178, raised to 220.
		float popupWidth = Mathf.Clamp(Mathf.Max(details.GetPreferredValues(details.text).x, burnRate.GetPreferredValues(burnRate.text).x) + 28, active.Kind != 0 ? 260 : 220, 420);
		// Nonzero Kind needs a taller popup for the multi-line rates, so both text areas are moved
		// apart.
		popupRect.sizeDelta = new(popupWidth, active.Kind != 0 ? 260 : 160);
		details.rectTransform.offsetMin = new(14, active.Kind != 0 ? 95 : 48);
		burnRate.rectTransform.offsetMax = new(-14, active.Kind != 0 ? 85 : 40);
	}

	private static void Create(InventoryGui gui)
	{
		// The clone shares the weight row's parent so it lines up with the native rows.
		RectTransform template = gui.m_containerWeight.transform.parent as RectTransform;
		tab = Object.Instantiate(template.gameObject, template.parent);
		tab.name = "Privozo_ConnectionCount";
		RectTransform tabRect = tab.GetComponent<RectTransform>();
		// Falls back to row height plus 8, replaced by the measured gap between the armor and
		// weight rows when both exist.
		float spacing = template.rect.height + 8;
		if (gui.m_armor && gui.m_weight)
		{
			Vector3 armorRow = template.parent.InverseTransformPoint(gui.m_armor.transform.parent.position);
			Vector3 weightRow = template.parent.InverseTransformPoint(gui.m_weight.transform.parent.position);
			spacing = Mathf.Abs(armorRow.y - weightRow.y);
		}
		tabRect.anchoredPosition = template.anchoredPosition + new Vector2(0, spacing);
		tab.transform.SetSiblingIndex(template.GetSiblingIndex());
		// Clones keep child order, so the weight label's index in the template picks its copy in
		// the clone; a missing label (-1) falls back to the first text.
		int index = Array.IndexOf(template.GetComponentsInChildren<TMP_Text>(true), gui.m_containerWeight);
		TMP_Text[] labels = tab.GetComponentsInChildren<TMP_Text>(true);
		number = labels[Math.Max(0, index)];
		foreach (TMP_Text label in labels) if (label != number) Object.DestroyImmediate(label.gameObject);
		Sprite icon = GetConnectionIcon();
		// The native symbol is the first child image narrower than 75% of the row and with no text
		// beneath it.
		nativeSymbol = template.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.gameObject != template.gameObject && image.GetComponentsInChildren<TMP_Text>(true).Length == 0 && image.rectTransform.rect.width < template.rect.width * 0.75f);
		// The same filter is applied to the clone; every match gets the icon, and the last one
		// becomes the symbol that Postfix tints.
		foreach (Image image in tab.GetComponentsInChildren<Image>(true)) if (image.gameObject != tab && image.GetComponentsInChildren<TMP_Text>(true).Length == 0 && image.rectTransform.rect.width < template.rect.width * 0.75f)
		{
			image.sprite = icon;
			image.color = Color.white;
			symbol = image;
			image.preserveAspect = true;
			image.raycastTarget = false;
		}
		// Keeps only text, image and button behaviours, removing any scripts copied from the
		// template.
		foreach (MonoBehaviour behaviour in tab.GetComponentsInChildren<MonoBehaviour>(true))
			if (behaviour is not TMP_Text and not Image and not Button) Object.DestroyImmediate(behaviour);
		number.text = "0";
		number.raycastTarget = false;
		Image background = FindBackground(tab.transform);
		if (!background) background = tab.AddComponent<Image>();
		background.raycastTarget = true;
		Button button = tab.GetComponent<Button>();
		if (!button) button = tab.AddComponent<Button>();
		button.targetGraphic = background;
		// A fresh event drops any listeners the clone inherited before the toggle is added.
		button.onClick = new Button.ButtonClickedEvent();
		button.onClick.AddListener(() => { if (popup) popup.SetActive(!popup.activeSelf); });
		popup = new("Privozo_ConnectionDetails", typeof(RectTransform), typeof(Image));
		popup.transform.SetParent(template.parent, false);
		Image popupImage = popup.GetComponent<Image>();
		popupImage.sprite = background.sprite;
		popupImage.type = background.type;
		popupImage.color = background.color;
		popupImage.material = background.material;
		RectTransform popupRect = popup.GetComponent<RectTransform>();
		popupRect.anchorMin = popupRect.anchorMax = new(0.5f, 0.5f);
		popupRect.pivot = new(0, 1);
		popupRect.sizeDelta = new(180, 160);
		// The top-left pivot puts the popup's corner 8 units right of the tab's top-right corner.
		popupRect.position = tabRect.TransformPoint(new(tabRect.rect.xMax + 8, tabRect.rect.yMax));
		// Cloning the count label gives the popup texts its font and style.
		details = Object.Instantiate(number, popup.transform);
		details.name = "ConnectionDetails";
		details.alignment = TextAlignmentOptions.TopLeft;
		details.textWrappingMode = TextWrappingModes.NoWrap;
		details.overflowMode = TextOverflowModes.Overflow;
		details.enableAutoSizing = true;
		details.fontSizeMax = number.fontSize;
		details.fontSizeMin = 14;
		details.rectTransform.anchorMin = Vector2.zero;
		details.rectTransform.anchorMax = Vector2.one;
		details.rectTransform.offsetMin = new(14, 48);
		details.rectTransform.offsetMax = new(-14, -12);
		details.text = "0";
		burnRate = Object.Instantiate(number, popup.transform);
		burnRate.name = "ConsumptionRate";
		burnRate.alignment = TextAlignmentOptions.BottomLeft;
		burnRate.textWrappingMode = TextWrappingModes.NoWrap;
		burnRate.overflowMode = TextOverflowModes.Overflow;
		burnRate.enableAutoSizing = true;
		burnRate.fontSizeMax = number.fontSize;
		burnRate.fontSizeMin = 14;
		burnRate.rectTransform.anchorMin = Vector2.zero;
		burnRate.rectTransform.anchorMax = new(1, 0);
		burnRate.rectTransform.offsetMin = new(14, 12);
		burnRate.rectTransform.offsetMax = new(-14, 40);
		burnRate.text = L10n.Rate(0, "Wood");
		// Keeps positions and popup styling in step with the native UI every frame.
		var motion = tab.AddComponent<ConnectionTabMotion>();
		motion.Template = template;
		motion.Spacing = spacing;
		motion.Popup = popupRect;
		motion.PopupImage = popupImage;
		motion.NativeBackground = FindBackground(template);
		popup.SetActive(false);
	}

	private static Image FindBackground(Transform root)
	{
		// Picks the image with the largest area, or null when the root holds no images.
		return root.GetComponentsInChildren<Image>(true).OrderByDescending(image => Mathf.Abs(image.rectTransform.rect.width * image.rectTransform.rect.height)).FirstOrDefault();
	}
}

public sealed class ConnectionTabMotion : MonoBehaviour
{
	internal RectTransform Template;
	internal RectTransform Popup;
	internal Image PopupImage;
	internal Image NativeBackground;
	internal float Spacing;

	private void LateUpdate()
	{
		// Does nothing until Create has assigned the template.
		if (!Template) return;
		RectTransform rect = (RectTransform)transform;
		// Repeats Create's offset so the tab follows the weight row if the layout moves it.
		rect.anchoredPosition = Template.anchoredPosition + new Vector2(0, Spacing);
		if (Popup) Popup.position = rect.TransformPoint(new(rect.rect.xMax + 8, rect.rect.yMax));
		if (PopupImage && NativeBackground)
		{
			// Copied every frame so the popup matches the native panel, including fades and sprite
			// overrides.
			PopupImage.sprite = NativeBackground.sprite;
			PopupImage.overrideSprite = NativeBackground.overrideSprite;
			PopupImage.type = NativeBackground.type;
			PopupImage.material = NativeBackground.material;
			PopupImage.color = NativeBackground.color;
			PopupImage.canvasRenderer.SetColor(NativeBackground.canvasRenderer.GetColor());
		}
	}
}
