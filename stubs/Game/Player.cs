// Stand-in for the game's player, HUD, inventory window and localisation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
    public virtual void Message(string text) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Player";
    public long m_playerID = 4711;
    /// <summary>The object under the crosshair.</summary>
    public GameObject m_hovering;
    public PieceTable m_buildPieces;
    readonly List<Piece> m_availablePieces = new List<Piece>();
    Piece m_selectedPiece;
    GameObject m_placementGhost;

    void Awake() => m_localPlayer = this;
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// This writes to the console, unlike the game's player, which shows the message on the HUD;
    /// the game's Message also takes a message type.
    /// </summary>
    public override void Message(string text) => Console.Out.WriteLine("message: " + Localization.instance.Localize(text));

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>The enabled pieces of the build table.</summary>
    void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces) m_availablePieces.AddRange(m_buildPieces.m_pieces.Where(p => p).Select(p => p.GetComponent<Piece>()).Where(p => p.m_enabled));
    }

    /// <summary>Picks a piece on the build table by its prefab name; false when it is not available.</summary>
    public bool SetSelectedPiece(string name)
    {
        // A piece is chosen by prefab name here, while the game's player selects one by its grid
        // position on the build table.
        UpdateAvailablePiecesList();
        m_selectedPiece = m_availablePieces.FirstOrDefault(p => p.name == name);
        if (!m_selectedPiece && m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
        return m_selectedPiece;
    }

    void Update() { if (m_selectedPiece) UpdatePlacementGhost(false); }

    /// <summary>Keeps a ghost of the selected piece two metres in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost && Utils.GetPrefabName(m_placementGhost) != m_selectedPiece.name) { Destroy(m_placementGhost); m_placementGhost = null; }
        if (!m_placementGhost)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(m_selectedPiece.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
        }
        m_placementGhost.transform.position = transform.position + transform.rotation * Vector3.forward * 2;
    }
}

public class Hud : MonoBehaviour
{
    public TMP_Text m_hoverName;
    void Update() { if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, 0); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hoverable = player.m_hovering ? player.m_hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

/// <summary>The inventory window; while it shows a container its weight row is updated every frame.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public TMP_Text m_containerWeight, m_armor, m_weight;
    Container m_currentContainer;
    Animator m_animator;

    void Awake() { instance = this; m_animator = GetComponent<Animator>(); }
    void OnDestroy() { if (instance == this) instance = null; }

    public void Show(Container container)
    {
        m_currentContainer = container;
        container.SetInUse(true);
        m_animator.SetBool("visible", true);
        m_container.gameObject.SetActive(true);
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_animator.SetBool("visible", false);
        m_container.gameObject.SetActive(false);
    }

    void Update() { if (m_animator.GetBool("visible") && m_currentContainer) UpdateContainerWeight(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainerWeight() =>
        m_containerWeight.text = Math.Ceiling(m_currentContainer.GetInventory().GetAllItems().Sum(i => i.m_shared.m_weight * i.m_stack)).ToString();
}

/// <summary>Translates $words from the game's table for the selected language, with English behind it.</summary>
public class Localization
{
    public static Localization instance { get; private set; }
    readonly Dictionary<string, Dictionary<string, string>> m_languages;
    Dictionary<string, string> m_translations = new Dictionary<string, string>();
    readonly WordCache m_cache = new WordCache();
    string m_language = "English";

    Localization(Dictionary<string, Dictionary<string, string>> languages) => m_languages = languages;

    /// <summary>Starts the game's localisation with its words, a table per language.</summary>
    public static void Initialize(Dictionary<string, Dictionary<string, string>> languages)
    {
        instance = new Localization(languages);
        instance.SetupLanguage("English");
    }

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations = new Dictionary<string, string>(m_languages["English"]);
        if (m_languages.TryGetValue(language, out var words)) foreach (var word in words) m_translations[word.Key] = word.Value;
        m_cache.EvictAll();
    }

    /// <summary>A word the table lacks shows as [MISSING:word].</summary>
    public string Localize(string text)
    {
        if (m_cache.TryGet(text, out string cached)) return cached;
        string result = Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[MISSING:" + m.Groups[1].Value + "]");
        m_cache.Put(text, result);
        return result;
    }

    sealed class WordCache
    {
        readonly Dictionary<string, string> items = new Dictionary<string, string>();
        public bool TryGet(string key, out string value) => items.TryGetValue(key, out value);
        public void Put(string key, string value) => items[key] = value;
        public void EvictAll() => items.Clear();
    }
}
