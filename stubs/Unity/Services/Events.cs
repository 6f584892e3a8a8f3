// Stand-in for the Unity engine: UnityEngine.Events (UnityEvent, UnityAction).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A parameterless callback.</summary>
    public delegate void UnityAction();

    /// <summary>A list of runtime listeners invoked in the order they were added.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveListener(UnityAction call) => _listeners.RemoveAll(l => l == call);

        public void RemoveAllListeners() => _listeners.Clear();

        /// <summary>Calls the listeners present when the call starts.</summary>
        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener?.Invoke();
        }
    }
}
