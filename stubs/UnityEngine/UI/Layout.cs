// Stand-in for Unity's UnityEngine.UI canvas helpers and layout components: they keep their settings; layout groups place their children as Unity's do.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }

        // As Unity: the canvas scale follows the screen, blending width and height ratios in log space.
        void Update()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return;
            float w = System.MathF.Log2(Screen.width / referenceResolution.x), h = System.MathF.Log2(Screen.height / referenceResolution.y);
            GetComponent<Canvas>().scaleFactor = System.MathF.Pow(2, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize = 2 }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        // The Host lays out after each frame's destroys, as Unity does before it draws.
        internal abstract void Lay();

        protected List<RectTransform> Children()
        {
            var kids = new List<RectTransform>();
            foreach (Transform t in transform) if (t.gameObject.activeSelf && t is RectTransform r) kids.Add(r);
            return kids;
        }

        // Hung from the parent's top left corner, x and y measured inward from it.
        protected static void Put(RectTransform c, float x, float y, float w, float h)
        {
            c.anchorMin = c.anchorMax = new Vector2(0, 1);
            c.sizeDelta = new Vector2(w, h);
            c.anchoredPosition = new Vector2(x + w * c.pivot.x, -y - h * (1 - c.pivot.y));
        }
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal override void Lay()
        {
            float y = padding.top, inner = ((RectTransform)transform).rect.width - padding.left - padding.right;
            foreach (var c in Children())
            {
                var r = c.rect;
                Put(c, padding.left, y, childControlWidth ? inner : r.width, r.height);
                y += r.height + spacing;
            }
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount = 1 }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        // The game's one grid is given a fixed column count.
        internal override void Lay()
        {
            var kids = Children();
            for (int i = 0; i < kids.Count; i++)
                Put(kids[i], padding.left + i % constraintCount * (cellSize.x + spacing.x), padding.top + i / constraintCount * (cellSize.y + spacing.y), cellSize.x, cellSize.y);
        }
    }
}
