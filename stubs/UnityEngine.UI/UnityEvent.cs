// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent): only what Cartografo calls.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> ouvintes = new List<UnityAction>();
        public void AddListener(UnityAction call) => ouvintes.Add(call);
        public void RemoveListener(UnityAction call) => ouvintes.Remove(call);
        public void RemoveAllListeners() => ouvintes.Clear();
        // A copy, so a listener may add or remove listeners while the event runs.
        public void Invoke() { foreach (UnityAction a in ouvintes.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> ouvintes = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => ouvintes.Add(call);
        public void RemoveListener(UnityAction<T0> call) => ouvintes.Remove(call);
        public void RemoveAllListeners() => ouvintes.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in ouvintes.ToArray()) a(arg0); }
    }
}
