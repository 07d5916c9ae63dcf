// Stand-in for UnityEngine.Events: UnityEvent with runtime listeners (AddListener/RemoveListener/RemoveAllListeners)
// and persistent (serialized) listeners, which call a target's method by name, first, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    public abstract class UnityEventBase
    {
        private sealed class PersistentCall { public object target; public MethodInfo method; public UnityEventCallState state = UnityEventCallState.RuntimeOnly; }
        private List<PersistentCall> persistent = new List<PersistentCall>();
        private List<Delegate> runtime = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;
        public string GetPersistentMethodName(int index) => persistent[index].method.Name;
        public Object GetPersistentTarget(int index) => persistent[index].target as Object;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index].state = state;
        public UnityEventCallState GetPersistentListenerState(int index) => persistent[index].state;
        public void RemoveAllListeners() => runtime.Clear();

        protected void AddCall(Delegate call) { if (call != null) runtime.Add(call); }
        protected void RemoveCall(Delegate call) => runtime.RemoveAll(d => d.Equals(call));
        /// <summary>Not Unity's: stands in for a listener saved in a scene or prefab (its target and method are kept).</summary>
        protected void AddPersistent(Delegate call) => persistent.Add(new PersistentCall { target = call.Target, method = call.Method });

        protected void Call(params object[] args)
        {
            foreach (PersistentCall call in persistent.ToArray())
            {
                if (call.state == UnityEventCallState.Off || call.target is Object o && !o) continue;
                try { call.method.Invoke(call.target, call.method.GetParameters().Length == 0 ? null : args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            foreach (Delegate call in runtime.ToArray()) call.DynamicInvoke(args.Length == 0 ? null : args);
        }

        internal UnityEventBase CloneForInstantiate(IDictionary<object, object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.runtime = new List<Delegate>();
            copy.persistent = persistent.Select(p => new PersistentCall { target = p.target is not null && map.TryGetValue(p.target, out object t) ? t : p.target, method = p.method, state = p.state }).ToList();
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);
        public void Invoke() => Call();
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => Call(arg0);
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1) => Call(arg0, arg1);
    }
}
