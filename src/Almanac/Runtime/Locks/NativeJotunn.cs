/*
 * Tracks which plugins' settings Jotunn's synchronization manager has received from the current
 * server, and lets this client change admin-only entries through that manager, using reflection
 * throughout so that a missing manager type only disables the feature. The constructor subscribes
 * to the manager's synchronization event and wraps the coroutine returned by its client receive
 * handler, so each step of a server-sent receive raises receiveDepth. The event handler records
 * plugin GUIDs with a rising sequence number only while Receiving is true. ObserveConnection wipes
 * these records whenever the ZNet instance or server RPC changes or drops. Confirm, CanAmend and
 * Amend read the records to check or perform a change, and Dispose removes the hook and the patch.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;
namespace ZalraRia.Almanac.Runtime.Locks {
    // Native ownership can affect every instance of the shared type, while
    // confirmation must remain with this connection's owner.
    internal sealed class NativeJotunn : IDisposable {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Null when no loaded assembly defines the manager type; members then return early, return
        /// false, or (in Manages) admit the entry.
        /// </summary>
        private readonly System.Type managerType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Jotunn.Managers.SynchronizationManager", false)).FirstOrDefault(type => type != null);
        private readonly EventInfo syncEvent;
        private readonly Delegate syncHandler;
        /// <summary>
        /// GUIDs of plugins whose settings arrived on the current connection; CanAmend requires the
        /// entry's GUID to be here.
        /// </summary>
        private readonly HashSet<string> received = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Latest sequence number per GUID; Confirm compares it before and after a change.
        /// </summary>
        private readonly Dictionary<string, long> receipts = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Patches are registered under this id so UnpatchAll removes only this class's patch.
        /// </summary>
        private readonly Harmony receivePatch = new Harmony("com.cyribex.almanac.jotunn-receipts");
        private long sequence;
        private ZNet network;
        private ZRpc server;
        private bool listening;
        /// <summary>
        /// Only one instance may patch and listen at a time; an instance built while this is set
        /// returns before hooking, so its listening stays false.
        /// </summary>
        private static NativeJotunn observer;
        private int receiveDepth;
        /// <summary>
        /// True only while a wrapped receive step is running on the thread that built this
        /// instance.
        /// </summary>
        internal bool Receiving { get { return receiveDepth != 0 && Thread.CurrentThread.ManagedThreadId == thread; } }
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;

        internal NativeJotunn() {
        try {
            syncEvent = managerType?.GetEvent("OnConfigurationSynchronized", Members);
            // Without the event the constructor returns, leaving listening false.
            if (syncEvent?.EventHandlerType == null) return;
            syncHandler = Delegate.CreateDelegate(syncEvent.EventHandlerType, this, GetType().GetMethod("Synchronized", Members));
            MethodInfo native = Method("ConfigRPC_OnClientReceive", typeof(long), typeof(ZPackage));
            // A missing receive method or an existing observer stops setup before anything is
            // patched or subscribed.
            if (native == null || observer != null) return;
            receivePatch.Patch(native, postfix: new HarmonyMethod(GetType().GetMethod(nameof(ObserveReceive), Members)));
            syncEvent.AddEventHandler(null, syncHandler);
            listening = true;
            // observer is set last, so the postfix ignores receives until setup is complete.
            observer = this;
        } catch {
            // Rolls back a partial setup if any step throws.
            receivePatch.UnpatchAll(receivePatch.Id);
            if (syncEvent != null && syncHandler != null) { try { syncEvent.RemoveEventHandler(null, syncHandler); } catch { } }
            listening = false;
        }
    }

        /// <summary>
        /// Harmony postfix on the receive handler: __0 is the sending peer ID and __result is the
        /// coroutine it returned. The coroutine is wrapped only for this manager instance, on the
        /// owning thread, on a connected client, when the sender is the server peer and is nonzero.
        /// </summary>
        private static void ObserveReceive(object __instance, long __0, ref IEnumerator __result) {
            NativeJotunn self = observer;
            if (self != null && self.listening && Thread.CurrentThread.ManagedThreadId == self.thread && __instance == self.Manager && self.ObserveConnection() && ZRoutedRpc.instance != null && __0 == ZRoutedRpc.instance.GetServerPeerID() && __0 != 0 && __result != null) __result = new Receive(self, __result, __0);
        }

        /// <summary>
        /// Returns true only on a connected client; a host or dedicated server has no server RPC
        /// here. Any change of ZNet or RPC discards all receipts, so records never carry over
        /// between connections.
        /// </summary>
        private bool ObserveConnection() {
            ZNet current = ZNet.instance;
            ZRpc candidate = current != null && !current.IsServer() ? current.GetServerRPC() : null;
            if (!ReferenceEquals(network, current) || !ReferenceEquals(server, candidate)) { network = current; server = candidate; received.Clear(); receipts.Clear(); }
            if (current == null || candidate == null || !candidate.IsConnected()) { received.Clear(); receipts.Clear(); return false; }
            return true;
        }

        /// <summary>
        /// Ignores events raised outside a wrapped server receive, so only GUIDs the server sent
        /// are recorded.
        /// </summary>
        private void Synchronized(object sender, EventArgs args) {
            if (!Receiving || !ObserveConnection()) return;
            IEnumerable guids = LockResolver.Read(args, "UpdatedPluginGUIDs") as IEnumerable;
            if (guids == null) return;
            // Each GUID gets a fresh number; with sequence at 4, two GUIDs in one event get 5 and
            // 6.
            foreach (object item in guids) { string guid = item as string; if (guid != null) { received.Add(guid); receipts[guid] = ++sequence; } }
        }

        /// <summary>
        /// Returns a check to be polled after a change is sent. It fails immediately without a
        /// connection or a resolvable GUID.
        /// </summary>
        internal Func<bool> Confirm(ConfigEntryBase entry, object value) {
            if (!ObserveConnection()) return () => false;
            object manager = Manager;
            MethodInfo method = Method("GetPluginGUID", typeof(ConfigFile), typeof(string).MakeByRefType());
            object[] arguments = { entry.ConfigFile, null };
            string guid;
            // GetPluginGUID's out parameter is read back from arguments[1] after the call.
            if (manager == null || method == null || Invoke(method, manager, arguments) is not bool ok || !ok || (guid = arguments[1] as string) == null) return () => false;
            // before is 0 when nothing has arrived yet, and sequence starts above 0, so any later
            // receipt counts.
            receipts.TryGetValue(guid, out long before);
            ZNet net = network;
            ZRpc rpc = server;
            ZalraRia.Cyribex.Crucible.SessionSnapshot session = Crucible.Session;
            long generation = session.Generation;
            long world = session.WorldId;
            // Values are compared in their TOML string form, so a boxed value matches the request
            // by content, not by reference.
            string expected = TomlTypeConverter.ConvertToString(value, entry.SettingType);
            // Succeeds only on the same connection and session, with authority ready, after a
            // newer receipt for the GUID, and while the entry still holds the requested value.
            return () => ObserveConnection() && ReferenceEquals(net, network) && ReferenceEquals(rpc, server)
                && Crucible.Session is var current && current.AuthorityReady
                && current.Generation == generation && current.WorldId == world
                && receipts.TryGetValue(guid, out long after) && after > before
                && string.Equals(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType), expected, StringComparison.Ordinal);
        }
        private object Manager { get { return managerType == null ? null : LockResolver.Read(managerType, "Instance"); } }
        private MethodInfo Method(string name, params System.Type[] arguments) { return managerType?.GetMethod(name, Members, null, arguments, null); }

        /// <summary>
        /// Rethrows the inner exception of a reflected call with its original stack trace instead
        /// of the TargetInvocationException wrapper.
        /// </summary>
        private static object Invoke(MethodInfo method, object manager, params object[] arguments) {
            try {
                return method.Invoke(manager, arguments);
            } catch (TargetInvocationException e) when (e.InnerException != null) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
        internal bool Manages(ConfigEntryBase entry) {
            try {
                object manager = Manager;
                MethodInfo method = Method("ShouldManageConfig", typeof(ConfigFile));
                // Reports managed unless ShouldManageConfig is found and returns false; a missing
                // manager, method or bool result, or a thrown exception, counts as managed.
                return manager == null || method == null || !(Invoke(method, manager, entry.ConfigFile) is bool admitted) || admitted;
            } catch { return true; }
        }

        /// <summary>
        /// Returns true only for an entry tagged admin-only by Jotunn's own attributes type, when
        /// the player is admin, the entry is unlocked, its plugin's settings arrived on this
        /// connection, the manager's localValues holds the entry, and both the cache and publish
        /// methods exist. reason explains the first failing step.
        /// </summary>
        internal bool CanAmend(ConfigEntryBase entry, out string reason) {
            reason = "No verified Jotunn admin path; change this setting in the server configuration.";
            try {
                if (!listening || !ObserveConnection() || managerType == null) return false;
                object manager = Manager;
                if (manager == null || !Manages(entry)) return false;
                // The tag must come from the manager's assembly and carry that type name, so a
                // same-named attributes class from another assembly is not used.
                object attributes = entry.Description.Tags.FirstOrDefault(tag => tag != null && tag.GetType().Assembly == managerType.Assembly && tag.GetType().Name == "ConfigurationManagerAttributes");
                if (attributes == null || LockResolver.Read(attributes, "IsAdminOnly") is not bool required || !required) return false;
                if (LockResolver.Read(manager, "PlayerIsAdmin") is not true || LockResolver.Read(attributes, "IsUnlocked") is not bool unlocked || !unlocked) { reason = "Locked by the server through Jotunn; administrator access is required."; return false; }
                MethodInfo method = Method("GetPluginGUID", typeof(ConfigFile), typeof(string).MakeByRefType());
                object[] arguments = { entry.ConfigFile, null };
                string guid;
                // localValues is read as a non-generic IDictionary and must contain the entry
                // object itself.
                bool ok = method != null && Invoke(method, manager, arguments) is bool resolved && resolved && (guid = arguments[1] as string) != null && received.Contains(guid) && LockResolver.Read(manager, "localValues") is IDictionary values && values.Contains(entry);
                if (!ok) { reason = "Waiting for this connection's Jotunn configuration."; return false; }
                if (Method("CacheConfigurationValues") == null || Method("SynchronizeChangedConfig") == null) return false;
                return true;
            } catch (Exception e) { reason = "Jotunn ownership unavailable: " + e.GetBaseException().Message; return false; }
        }

        /// <summary>
        /// Caches current values, sets the entry, verifies the entry kept the value and publishes.
        /// Checks are repeated after the cache call and after the set, because authority or the
        /// manager instance may have changed.
        /// </summary>
        internal bool Amend(ConfigEntryBase entry, object value) {
            if (!CanAmend(entry, out string reason)) return false;
            object manager = Manager;
            MethodInfo cache = Method("CacheConfigurationValues");
            MethodInfo publish = Method("SynchronizeChangedConfig");
            if (manager == null || cache == null || publish == null) return false;
            bool save = entry.ConfigFile.SaveOnConfigSet;
            // Stops the set from saving the file; the finally block restores the previous flag
            // even when a step throws.
            entry.ConfigFile.SaveOnConfigSet = false;
            try {
                Invoke(cache, manager);
                // Failing here returns false before the entry is changed; once the value is set, a
                // failure throws instead.
                if (!CanAmend(entry, out reason) || !ReferenceEquals(manager, Manager)) return false;
                string requested = TomlTypeConverter.ConvertToString(value, entry.SettingType);
                entry.BoxedValue = value;
                if (!string.Equals(requested, TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType), StringComparison.Ordinal)) throw new InvalidOperationException("The mod did not retain the requested Jotunn value.");
                if (!CanAmend(entry, out reason) || !ReferenceEquals(manager, Manager)) throw new InvalidOperationException("Jotunn administrator authority changed before publication.");
                Invoke(publish, manager);
                return true;
            } finally { entry.ConfigFile.SaveOnConfigSet = save; }
        }
        /// <summary>
        /// Only the instance registered as observer removes the patch, so disposing a non-listening
        /// instance leaves the active one's patch in place.
        /// </summary>
        public void Dispose() { if (listening && syncEvent != null && syncHandler != null) syncEvent.RemoveEventHandler(null, syncHandler); if (ReferenceEquals(observer, this)) { observer = null; receivePatch.UnpatchAll(receivePatch.Id); } listening = false; received.Clear(); receipts.Clear(); network = null; server = null; }
        /// <summary>
        /// Wraps a receive coroutine and snapshots the connection and session when it is created.
        /// Each MoveNext raises receiveDepth only if the owner is still the observer, listening on
        /// its thread, on the same connection and session, with the sender still the server peer.
        /// Otherwise the step still runs, but events raised during it are ignored.
        /// </summary>
        private sealed class Receive : IEnumerator, IDisposable { private readonly NativeJotunn owner; private readonly IEnumerator original; private readonly long sender; private readonly ZNet net; private readonly ZRpc rpc; private readonly long generation, world; internal Receive(NativeJotunn owner, IEnumerator original, long sender) { this.owner = owner; this.original = original; this.sender = sender; net = owner.network; rpc = owner.server; var session = Crucible.Session; generation = session.Generation; world = session.WorldId; } public object Current { get { return original.Current; } } public bool MoveNext() { var latest = Crucible.Session; if (ReferenceEquals(NativeJotunn.observer, owner) && owner.listening && Thread.CurrentThread.ManagedThreadId == owner.thread && owner.ObserveConnection() && ReferenceEquals(net, owner.network) && ReferenceEquals(rpc, owner.server) && latest.Generation == generation && latest.WorldId == world && ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID()) { owner.receiveDepth++; try { return original.MoveNext(); } finally { owner.receiveDepth--; } } return original.MoveNext(); } public void Reset() { original.Reset(); } public void Dispose() { (original as IDisposable)?.Dispose(); } } }
}
