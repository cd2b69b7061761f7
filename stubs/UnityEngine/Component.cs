// Stand-in for Unity's Component, Behaviour and MonoBehaviour, and the attributes the engine reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject._comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(transform).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g._comps.OfType<T>()).ToArray();

        static IEnumerable<GameObject> Tree(Transform t) =>
            new[] { t.gameObject }.Concat(t._children.SelectMany(Tree));
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour m && !_destroyed && gameObject.activeInHierarchy)
                {
                    if (value) MonoBehaviour.Wake(m);
                    else MonoBehaviour.Send(m, "OnDisable");
                }
            }
        }

        internal bool Live => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awake, _started;

        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        // Unity finds its messages by name on the script, public or not, inherited included.
        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!_messages.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                _messages[key] = m;
            }
            // as in Unity, a script that throws is logged and the frame goes on
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(MonoBehaviour m)
        {
            if (!m._awake) { m._awake = true; Send(m, "Awake"); }
            if (m.enabled && !m._destroyed) Send(m, "OnEnable");
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type Type;
        /// <summary>
        /// Unity's attribute also has constructors taking two or three required types; here each
        /// attribute names one type, so several must be stacked on the class.
        /// </summary>
        public RequireComponent(Type requiredComponent) => Type = requiredComponent;
    }

    /// <summary>
    /// Unity's attribute can also be given a load type that says when the method runs; this one
    /// takes no arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
