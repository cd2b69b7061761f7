// Stand-in for Unity's Transform, RectTransform and Rect: a real hierarchy with world values composed from the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        Vector3 _position;

        public virtual Vector3 localPosition { get => _position; set => _position = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation. Under a rotated, unevenly
        /// scaled parent it can therefore differ from Unity's lossyScale, which is taken from the
        /// whole world matrix. SetParent keeps world scale by this value.
        /// </summary>
        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        internal Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        // A slash path of child names, inactive children included.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t._children.Find(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        public void SetAsFirstSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Insert(0, this); } }
        public void SetAsLastSibling() { if (_parent != null) { _parent._children.Remove(this); _parent._children.Add(this); } }

        // A copy, so children may be destroyed or added while the caller walks them.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public Rect rect
        {
            get
            {
                var s = Vector2.Scale(Outer.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        // The parent's rect; a root one stands on the screen, in pixels from its lower left corner.
        Rect Outer => parent is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);

        // Unity keeps localPosition where the anchors, pivot and anchoredPosition put the rect.
        Vector2 Anchor
        {
            get
            {
                var o = Outer;
                return new Vector2(o.x + o.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   o.y + o.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { var a = Anchor + anchoredPosition; return new Vector3(a.x, a.y, base.localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - Anchor; base.localPosition = new Vector3(0, 0, value.z); }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public Vector2 size => new Vector2(width, height);
    }
}
