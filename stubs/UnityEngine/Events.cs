// Stand-in for UnityEngine.Events: UnityEvent with runtime listeners (AddListener/RemoveListener/RemoveAllListeners)
// and persistent listeners (those a scene file holds), which are called first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private List<Delegate> persistent = new List<Delegate>();
        private List<Delegate> runtime = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].Method.Name;
        public void RemoveAllListeners() => runtime.Clear();

        protected void AddCall(Delegate call) { if (call != null) runtime.Add(call); }
        protected void RemoveCall(Delegate call) => runtime.RemoveAll(d => d.Equals(call));
        protected void AddPersistent(Delegate call) => persistent.Add(call);

        /// <summary>The listeners to call now: persistent ones first, skipping those whose target was destroyed.</summary>
        protected Delegate[] Calls() => persistent.Concat(runtime).Where(d => !(d.Target is Object target) || target).ToArray();

        /// <summary>A clone keeps the persistent listeners (retargeted into the clone where they point inside it), not the runtime ones.</summary>
        internal UnityEventBase CloneForInstantiate(IDictionary<object, object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.runtime = new List<Delegate>();
            copy.persistent = persistent.Select(d => d.Target != null && map.TryGetValue(d.Target, out object t) ? Delegate.CreateDelegate(d.GetType(), t, d.Method) : d).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        /// <summary>Not Unity's: stands in for a listener saved in a scene or prefab.</summary>
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);
        public void Invoke() { foreach (Delegate call in Calls()) ((UnityAction)call)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) { foreach (Delegate call in Calls()) ((UnityAction<T0>)call)(arg0); }
    }
}
