// Stand-in for Unity's Canvas: it keeps its settings; the UI under it is laid out by RectTransforms and drawn by nothing.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        // Set by a CanvasScaler; 1 without one.
        public float scaleFactor { get; set; } = 1f;
    }
}
