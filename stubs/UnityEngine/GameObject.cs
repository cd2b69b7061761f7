// Stand-in for Unity's GameObject: components, activation and the messages that go with them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _comps.Add(transform);
            Host.Objects.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(transform)) MakeRect();
                return transform;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (Find(r.Type) == null) AddComponent(r.Type);
            var c = (Component)Activator.CreateInstance(type, nonPublic: true);
            c.gameObject = this;
            _comps.Add(c);
            if (c is MonoBehaviour m && activeInHierarchy) MonoBehaviour.Wake(m);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _comps) if (c is T t) return t;
            return default;
        }

        internal Component Find(Type type) => _comps.Find(type.IsInstanceOfType);

        public void SetActive(bool value)
        {
            if (value == _active) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Toggle(value);
        }

        // Sends OnEnable (Awake first, once) or OnDisable down the part of the tree that changed.
        void Toggle(bool on)
        {
            foreach (var c in _comps.ToArray())
                if (c is MonoBehaviour m && !m._destroyed)
                {
                    if (on) MonoBehaviour.Wake(m);
                    else if (m.enabled) MonoBehaviour.Send(m, "OnDisable");
                }
            foreach (Transform t in transform) if (t.gameObject._active) t.gameObject.Toggle(on);
        }

        // A UI component needs a RectTransform in place of the plain one, keeping parent and children.
        void MakeRect()
        {
            var old = transform;
            var r = new RectTransform { gameObject = this, _parent = old._parent, _children = old._children };
            foreach (var c in r._children) c._parent = r;
            if (r._parent != null) r._parent._children[r._parent._children.IndexOf(old)] = r;
            r.localRotation = old.localRotation;
            r.localScale = old.localScale;
            _comps[0] = transform = r;
            old._destroyed = true;
        }
    }
}
