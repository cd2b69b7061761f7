// Stand-in for Unity's UnityEngine.UI graphics and effects: they keep what they are given and draw nothing.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled; only these two exist here.
        /// </summary>
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        static readonly Regex Tag = new("</?(b|i|size|color|material|quad)(=[^>]*)?>");
        string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1;

        // Estimated with no font at hand: an average glyph is half the size wide, a line 1.15 sizes high.
        string[] Lines => (supportRichText ? Tag.Replace(_text, "") : _text).Split('\n');
        /// <summary>
        /// For example, "ab\ncd" at fontSize 20 gives a width of 2 * 20 * 0.5 = 20 and, with
        /// lineSpacing 1, a height of (1 + 1) * 20 * 1.15 = 46, where Unity would measure the real
        /// glyphs.
        /// </summary>
        public float preferredWidth { get { int n = 0; foreach (var l in Lines) n = Math.Max(n, l.Length); return n * fontSize * 0.5f; } }
        public float preferredHeight => (1 + (Lines.Length - 1) * lineSpacing) * fontSize * 1.15f;
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
