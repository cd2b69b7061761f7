// Stand-in for Unity's fonts and 3D text: they keep what they are given and draw nothing.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Center = 1 }
    public enum FontStyle { Normal, Bold, Italic }

    public sealed class Font : Object
    {
        Material _material;

        // Text is drawn with the font's own material; here it is a placeholder like any other.
        public Material material => _material ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };

        /// <summary>
        /// The size is ignored here; Unity builds the font at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}
