// Stand-in for Unity's UnityEngine.Events: events that call their listeners in the order they were added.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // A copy is walked, so a listener added while invoking is first called the next time.
    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}
