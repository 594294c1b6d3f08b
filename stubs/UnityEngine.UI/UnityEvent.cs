// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent): only what Cartografo calls.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> ouvintes = new List<UnityAction>();
        public void AddListener(UnityAction call) => ouvintes.Add(call);
        public void RemoveListener(UnityAction call) => ouvintes.Remove(call);
        public void RemoveAllListeners() => ouvintes.Clear();
        // A copy, so a listener may add or remove listeners while the event runs.
        public void Invoke() { foreach (UnityAction a in ouvintes.ToArray()) a(); }
    }
}
