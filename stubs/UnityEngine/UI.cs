// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro).
// Nothing is drawn: each element keeps the state that the code sets and reads back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Graphic adds a CanvasRenderer the first time one is asked for, and UnityEvent.Invoke calls
    /// its listeners in the order they were added, over a copy of the list, so a listener added
    /// during a call first runs on the next Invoke.
    /// </summary>
    public sealed class CanvasRenderer : Component
    {
        Color color = Color.white;
        public void SetColor(Color value) => color = value;
        public Color GetColor() => color;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite, overrideSprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Button : MonoBehaviour
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public Graphic targetGraphic;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 18, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        /// <summary>Measures the text without rich-text tags: half the font size a character, 1.2 font sizes a line.</summary>
        public UnityEngine.Vector2 GetPreferredValues(string value)
        {
            string[] lines = System.Text.RegularExpressions.Regex.Replace(value ?? "", "<[^>]*>", "").Split('\n');
            return new UnityEngine.Vector2(lines.Max(l => l.Length) * fontSize * .5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
