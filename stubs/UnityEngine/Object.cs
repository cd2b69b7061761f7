// Stand-in for Unity's Object: names, deferred destruction and the "destroyed equals null" rule.
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; }

        // Unity destroys at the end of the frame; the Host does it after the Updates.
        public static void Destroy(Object obj)
        {
            if (obj != null) Host.Doom(obj);
        }

        // No scenes are loaded here, so everything already survives.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Host.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g._comps).OfType<T>().ToArray();

        public static bool operator ==(Object a, Object b) =>
            a is null ? b is null || b._destroyed : b is null ? a._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
