// Stand-in for Unity (UnityEngine.Events): UnityEventBase, UnityEvent, UnityEvent<T0>, UnityAction delegates.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Runtime listeners only (no serialized persistent calls in the stand-in). Invoke works on a
    // snapshot, so listeners added or removed during an Invoke take effect from the next Invoke.
    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> m_Listeners = new List<Delegate>();
        Delegate[] m_Snapshot;

        protected void AddCall(Delegate call)
        {
            if (call == null) return;
            m_Listeners.Add(call);
            m_Snapshot = null;
        }

        protected void RemoveCall(Delegate call)
        {
            if (call == null) return;
            // Unity removes every registration of the same target and method.
            if (m_Listeners.RemoveAll(d => d.Target == call.Target && d.Method == call.Method) > 0) m_Snapshot = null;
        }

        protected Delegate[] Calls => m_Snapshot ??= m_Listeners.ToArray();

        public void RemoveAllListeners()
        {
            m_Listeners.Clear();
            m_Snapshot = null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke()
        {
            foreach (Delegate d in Calls) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Calls) ((UnityAction<T0>)d)(arg0);
        }
    }
}
