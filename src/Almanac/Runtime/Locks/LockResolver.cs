/*
 * Decides, for each BepInEx config entry, whether the local player may edit it and how a write
 * must be carried out, by reading sync libraries loaded in the AppDomain through reflection.
 * Refresh rebuilds a map from entries to their owning sync objects, taken from ServerSync and
 * ConditionalConfigSync registries and from Charter registries in the Burrow and Mantle plugin
 * assemblies. Resolve combines that map with Cyribex metadata, tag attributes and the jotunn
 * helper to fill a NativeWriteFacts. Its OwnerWrite and ConfirmWrite delegates check ownership
 * again when they run. Entries claimed twice, and unclaimed entries after a failed scan, stay
 * locked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Almanac.Runtime.Locks;

/// Determines which configuration owner can currently accept a value.
public sealed class LockResolver : IDisposable {
  /// <summary>
  /// Covers public and non-public, instance and static members, so private fields and methods of
  /// foreign libraries can be reached.
  /// </summary>
  private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
    BindingFlags.Static;

  /// <summary>
  /// Holds the single owner found for each entry in the last scan; an entry claimed by two
  /// different owners moves to ambiguous instead.
  /// </summary>
  private readonly Dictionary<ConfigEntryBase, Owner> owners = new();
  private readonly HashSet<ConfigEntryBase> ambiguous = new();
  private readonly NativeJotunn jotunn = new();
  /// <summary>
  /// Caches per file whether any entry is synced, together with the entry count seen at the time,
  /// so adding entries to the file invalidates the cached answer.
  /// </summary>
  private readonly Dictionary<ConfigFile, (int Count, bool Synced)> syncedFiles = new();
  /// <summary>
  /// Unscaled time before which Refresh keeps the current maps instead of scanning again.
  /// </summary>
  private float nextScan;
  /// <summary>
  /// Set when any registry cannot be read in the expected shape; Resolve then locks entries that no
  /// owner claimed rather than treating them as client-side.
  /// </summary>
  private bool scanFailed;
  private bool disposed;

  private sealed class Owner {
    internal object System, Data;
    internal bool Conditional;
    internal Type CharterRegistry;
    internal string CharterGuid;
    internal bool Charter => CharterRegistry != null;
    internal Owner(object system, object data, bool conditional) {
      System = system; Data = data; Conditional = conditional;
    }
  }

  /// <summary>
  /// Walks from the type up through its base types, checking a property before a field at each
  /// level; DeclaredOnly keeps private members of base classes reachable. Passing a Type reads a
  /// static member. A missing member and a null value both return null.
  /// </summary>
  internal static object Read(object target, string name) {
    var type = target as Type ?? target.GetType();
    var instance = target is Type ? null : target;
    for (var current = type; current != null; current = current.BaseType) {
      var property = current.GetProperty(name, Members | BindingFlags.DeclaredOnly);
      if (property != null) return property.GetValue(instance);
      var field = current.GetField(name, Members | BindingFlags.DeclaredOnly);
      if (field != null) return field.GetValue(instance);
    }
    return null;
  }
  /// <summary>
  /// The fallback applies when the member is missing or not a bool; for example Flag(data,
  /// "IsHidden", true) treats an unreadable hidden flag as hidden.
  /// </summary>
  private static bool Flag(object target, string name, bool fallback = false)
    => Read(target, name) is bool value ? value : fallback;
  /// <summary>
  /// &amp;&amp; binds tighter than ||, so this is true either when the Crucible session is a remote
  /// client or when a non-server ZNet has a connected server RPC.
  /// </summary>
  private bool Remote => Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.Role == SessionRole.RemoteClient || (ZNet.instance && !ZNet.instance.IsServer() &&
    (ZNet.instance.GetServerRPC()?.IsConnected() ?? false));
  private void Refresh() {
    if (disposed) throw new ObjectDisposedException(nameof(LockResolver));
    // Scans at most once every half second; callers that need fresh data set nextScan to 0 first.
    if (Time.unscaledTime < nextScan) return;
    nextScan = Time.unscaledTime + .5f;
    // Every map is cleared before the scan so a vanished owner does not linger; syncedFiles
    // depends on owners, so it is cleared as well.
    owners.Clear(); ambiguous.Clear(); syncedFiles.Clear(); scanFailed = false;
    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
      // Each assembly is probed for both type names; the shape read is a static configSyncs list
      // of systems, each with allConfigs, each config holding a BaseConfig entry.
      foreach (var name in new[] { "ServerSync.ConfigSync", "ConditionalConfigSync.ConditionalConfigSync" }) {
        var type = assembly.GetType(name, false);
        if (type == null) continue;
        try {
          if (Read(type, "configSyncs") is not IEnumerable systems) scanFailed = true;
          else foreach (var system in systems) {
            if (system == null) continue;
            if (Read(system, "allConfigs") is not IEnumerable configs) { scanFailed = true; continue; }
            foreach (var config in configs) {
              if (config == null) continue;
              if (Read(config, "BaseConfig") is ConfigEntryBase entry)
                AddOwner(entry, new Owner(system, config, name.StartsWith("Conditional", StringComparison.Ordinal)));
            }
          }
        } catch { scanFailed = true; }
      }
      // For "Burrow" this expects guid "com.cyribex.burrow" and type
      // "ZalraRia.Burrow.Embedded.Charter.GameHooks". A registry counts only if the plugin
      // registered under that guid lives in this same assembly.
      foreach (var package in new[] { "Burrow", "Mantle" }) {
        var guid = "com.cyribex." + package.ToLowerInvariant();
        var type = assembly.GetType("ZalraRia." + package + ".Embedded.Charter.GameHooks", false);
        if (type == null || !Chainloader.PluginInfos.TryGetValue(guid, out var info) ||
          info.Instance.GetType().Assembly != assembly) continue;
        try {
          if (Read(type, "charters") is not IEnumerable charters) { scanFailed = true; continue; }
          foreach (var system in charters) {
            // Objects of another type, or with a different Guid, are skipped without marking the
            // scan as failed.
            if (system == null || system.GetType().FullName != type.Namespace + ".Charter") continue;
            if (Read(system, "Guid") as string != guid) continue;
            if (Read(system, "Ledger") is not { } ledger || Read(ledger, "Clauses") is not IEnumerable clauses) {
              scanFailed = true; continue;
            }
            foreach (var clause in clauses) {
              if (clause == null || Read(clause, "Entry") is not ConfigEntryBase entry) continue;
              // Charter clauses are never conditional; the registry type and guid are kept so
              // CurrentOwner can check them against live state later.
              AddOwner(entry, new Owner(system, clause, false) { CharterRegistry = type, CharterGuid = guid });
            }
          }
        } catch { scanFailed = true; }
      }
    }
  }
  /// <summary>
  /// Re-adding the same system and data pair just overwrites it. A different pair makes the entry
  /// ambiguous for the rest of this scan, and any later claims are ignored.
  /// </summary>
  private void AddOwner(ConfigEntryBase entry, Owner owner) {
    if (ambiguous.Contains(entry)) return;
    if (owners.TryGetValue(entry, out var existing)) {
      if (existing.System != owner.System || existing.Data != owner.Data) {
        scanFailed = true; owners.Remove(entry); ambiguous.Add(entry);
        return;
      }
    }
    owners[entry] = owner;
  }
  /// <summary>
  /// Checked in order: ambiguous entries count as synced, then the Cyribex scope, then the scanned
  /// owner's flags, then admin-only entries managed by jotunn, and finally any tag whose type name
  /// starts with SyncedConfigEntry.
  /// </summary>
  private bool Synced(ConfigEntryBase entry) {
    if (ambiguous.Contains(entry)) return true;
    if (CyribexConfig.TryGetMetadata(entry, out var metadata))
      return metadata.Scope != ConfigScope.Client;
    if (owners.TryGetValue(entry, out var owner)) return OwnerSynced(owner);
    if (NativeTags.Read(entry.Description.Tags).Attributes.IsAdminOnly == true && jotunn.Manages(entry)) return true;
    return entry.Description.Tags.Any(tag => tag != null &&
      tag.GetType().Name.StartsWith("SyncedConfigEntry", StringComparison.Ordinal));
  }
  private bool FileSynced(ConfigFile file) {
    if (syncedFiles.TryGetValue(file, out var cached) && cached.Count == file.Count) return cached.Synced;
    var synced = file.Any(pair => Synced(pair.Value));
    syncedFiles[file] = (file.Count, synced);
    return synced;
  }
  /// <summary>
  /// A charter clause is synced unless Local is true, and a missing Local counts as local. The sync
  /// libraries count as synced when their flag is missing.
  /// </summary>
  private static bool OwnerSynced(Owner owner)
    => owner.Charter ? !Flag(owner.Data, "Local", true) :
      Flag(owner.Data, owner.Conditional ? "IsServerControlled" : "SynchronizedConfig", true);
  /// <summary>
  /// Confirms that the cached owner is still registered in live state, so a stale scan cannot
  /// authorize a write or a confirmation.
  /// </summary>
  private static bool CurrentOwner(Owner owner, ConfigEntryBase entry) {
    // For a charter, all of these must still hold: the guid maps to a plugin in the same assembly,
    // the system's Guid matches, the plugin's static Synced proxy points at this system, the
    // system is still listed in charters, and the clause is still in the ledger with the same
    // Entry.
    if (owner.Charter) {
      if (owner.CharterGuid == null || !Chainloader.PluginInfos.TryGetValue(owner.CharterGuid, out var plugin) ||
        plugin.Instance.GetType().Assembly != owner.CharterRegistry.Assembly) return false;
      if (Read(owner.System, "Guid") as string != owner.CharterGuid) return false;
      if ((Read(plugin.Instance.GetType(), "Synced") is not { } proxy) || Read(proxy, "Sync") != owner.System) {
        return false;
      }
      if (Read(owner.CharterRegistry, "charters") is not IEnumerable live ||
        !live.Cast<object>().Any(system => system == owner.System)) return false;
      if (Read(owner.System, "Ledger") is not { } ledger || Read(ledger, "Clauses") is not IEnumerable clauses) {
        return false;
      }
      return Read(owner.Data, "Local") is bool && Read(owner.Data, "Entry") == entry &&
        clauses.Cast<object>().Any(clause => clause == owner.Data);
    }
    // For the sync libraries, the config must still wrap this entry, the system must still be in
    // configSyncs, and the config must still be in allConfigs.
    if (Read(owner.Data, "BaseConfig") != entry ||
        Read(owner.System.GetType(), "configSyncs") is not IEnumerable registered ||
        !registered.Cast<object>().Any(system => system == owner.System)) return false;
    return Read(owner.System, "allConfigs") is IEnumerable configs &&
      configs.Cast<object>().Any(data => data == owner.Data);
  }
  /// <summary>
  /// A charter is writable when its clause is local or the system reports MayAmend. Otherwise the
  /// library's own writability method is found by name, bool return and a single parameter that
  /// accepts the data, searching up the base types, and only a returned true counts.
  /// </summary>
  private static bool Writable(Owner owner, ConfigEntryBase entry) {
    if (!CurrentOwner(owner, entry)) return false;
    if (owner.Charter)
      return !OwnerSynced(owner) || Flag(owner.System, "MayAmend");
    var name = owner.Conditional ? "IsWritableConfig" : "isWritableConfig";
    for (var type = owner.System.GetType(); type != null; type = type.BaseType) {
      var method = type.GetMethods(Members | BindingFlags.DeclaredOnly)
        .SingleOrDefault(candidate => candidate.Name == name && candidate.ReturnType == typeof(bool) &&
          candidate.GetParameters().Length == 1 && candidate.GetParameters()[0].ParameterType.IsInstanceOfType(owner.Data));
      if (method != null)
        return method.Invoke(method.IsStatic ? null : owner.System, new[] { owner.Data }) is true;
    }
    return false;
  }
  /// <summary>
  /// Repeats every gate from Resolve at write time and sets BoxedValue only when all of them pass;
  /// otherwise it returns false and leaves the value unchanged.
  /// </summary>
  private bool WriteThroughOwner(Owner owner, ConfigEntryBase entry, object value) {
    if (owner.Charter) {
      // Forces an immediate rescan so a charter write goes ahead only if the same owner pair still
      // claims the entry.
      nextScan = 0f; Refresh();
      if (ambiguous.Contains(entry) || !owners.TryGetValue(entry, out var current) ||
        current.System != owner.System || current.Data != owner.Data) return false;
    }
    if (!Writable(owner, entry)) return false;
    if (owner.Conditional && (Flag(owner.Data, "IsHidden", true) ||
      (Remote && !Flag(owner.Data, "IsPolicyStateInitialized")))) return false;
    if (Remote && OwnerSynced(owner) &&
        !(owner.Charter ? CharterOwnershipReady(owner) : Flag(owner.System, "InitialSyncDone"))) return false;
    entry.BoxedValue = value;
    return true;
  }
  /// <summary>
  /// Ready means this is a connected client, the system's Receiver is bound to the current server
  /// RPC, and at least one push has arrived.
  /// </summary>
  private static bool CharterReady(Owner owner) {
    var net = ZNet.instance;
    var rpc = net && !net.IsServer() ? net.GetServerRPC() : null;
    if (rpc == null || !rpc.IsConnected()) return false;
    return Read(owner.System, "Receiver") is { } receiver &&
      Read(receiver, "Rpc") == rpc && Read(receiver, "PushCount") is int pushes && pushes > 0;
  }
  /// <summary>
  /// A bound system must be ready. An unbound system is accepted when the Crucible transport's
  /// presence RPC is the current server RPC and the server authority is Crucible, either globally
  /// or for this charter's guid.
  /// </summary>
  private static bool CharterOwnershipReady(Owner owner) {
    if (CharterReady(owner)) return true;
    if (Flag(owner.System, "IsBound", true)) return false;
    var rpc = ZNet.instance?.GetServerRPC();
    if (rpc == null || !rpc.IsConnected() ||
        !Chainloader.PluginInfos.TryGetValue("com.cyribex.crucible", out var crucible) ||
        Read(crucible.Instance, "transport") is not { } transport || Read(transport, "presenceRpc") != rpc)
      return false;
    return CyribexAuthority.Server == ServerCrucible.Crucible ||
      CyribexAuthority.ServerProductOf(owner.CharterGuid ?? "") == ServerProduct.Crucible;
  }
  /// <summary>
  /// Snapshots the connection, receiver, push count, session generation, world and the expected
  /// TOML string at the moment ConfirmWrite is called. If before is 3, the returned check turns
  /// true only after PushCount exceeds 3 on the same connection and session. Both the clause's
  /// AuthorToml and the entry's value must then serialize to the expected string. If no push count
  /// could be read, it never turns true.
  /// </summary>
  private Func<bool> CharterConfirmation(Owner owner, ConfigEntryBase entry, object? value) {
    var net = ZNet.instance;
    var rpc = net && !net.IsServer() ? net.GetServerRPC() : null;
    var receiver = Read(owner.System, "Receiver");
    var before = receiver == null ? null : Read(receiver, "PushCount");
    var session = Cyribex.Crucible.Plugin.Session; var generation = session.Generation; var world = session.WorldId;
    var expected = TomlTypeConverter.ConvertToString(value, entry.SettingType);
    return () => {
      var current = Cyribex.Crucible.Plugin.Session;
      return before is int previous && receiver != null && ZNet.instance == net &&
        net?.GetServerRPC() == rpc && Read(owner.System, "Receiver") == receiver &&
        current.Generation == generation && current.WorldId == world && CurrentOwner(owner, entry) &&
        CharterReady(owner) && Read(receiver, "PushCount") is int pushes && pushes > previous &&
        Read(owner.Data, "AuthorToml") is string toml && string.Equals(toml, expected, StringComparison.Ordinal) &&
        string.Equals(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType), expected,
          StringComparison.Ordinal);
    };
  }
  /// <summary>
  /// Ambiguous entries count as hidden, and so does any failure. A conditional owner hides the
  /// entry when IsHidden is true or missing, or when remote and the policy state is not yet
  /// initialized.
  /// </summary>
  public bool HiddenByServerPolicy(ConfigEntryBase entry) {
    try {
      Refresh();
      return ambiguous.Contains(entry) ||
        (owners.TryGetValue(entry, out var owner) && owner.Conditional &&
          (Flag(owner.Data, "IsHidden", true) || (Remote && !Flag(owner.Data, "IsPolicyStateInitialized"))));
    } catch { return true; }
  }
  /// <summary>
  /// Branches are tried in order: ambiguous entries, conditional entries hidden by policy, Cyribex
  /// metadata, a scanned owner, admin-only tags, and finally a fallback. Each branch leaves through
  /// Finish.
  /// </summary>
  public NativeWriteFacts Resolve(ConfigEntryBase entry) {
    var facts = new NativeWriteFacts { ConnectedAsClient = Remote, Known = true };
    try {
      Refresh(); facts.FileHasSyncedEntries = FileSynced(entry.ConfigFile);
      var attributes = NativeTags.Read(entry.Description.Tags).Attributes;
      // Read-only tag attributes override any branch result. The branch's reason is kept only when
      // the branch already locked the entry and gave one, so a more specific lock reason survives.
      NativeWriteFacts Finish() {
        if (attributes.ReadOnly == true || attributes.CharterReadOnly || attributes.GenericReadOnly) {
          if (facts.Editable || !facts.Known || string.IsNullOrEmpty(facts.Reason))
            facts.Reason = "The owning mod or server marks this setting read-only.";
          facts.Editable = false;
        }
        // The jotunn confirmation is attached only to synced, editable client entries that have no
        // scanned owner, because scanned owners supply their own confirmation.
        if (facts.ConnectedAsClient && facts.EntrySynced && facts.Editable && !owners.ContainsKey(entry))
          facts.ConfirmWrite = value => jotunn.Confirm(entry, value);
        return facts;
      }
      if (ambiguous.Contains(entry)) {
        facts.Known = false; facts.Editable = false;
        facts.Reason = "More than one sync system claims this entry."; return Finish();
      }
      if (owners.TryGetValue(entry, out var owner) && owner.Conditional &&
        (Flag(owner.Data, "IsHidden", true) || (Remote && !Flag(owner.Data, "IsPolicyStateInitialized")))) {
        facts.Editable = false; facts.Reason = "Hidden or awaiting server ownership policy."; return Finish();
      }
      if (CyribexConfig.TryGetMetadata(entry, out var metadata)) {
        facts.DeclaredScope = metadata.Scope;
        var decision = metadata.Decision;
        facts.EntrySynced = Remote && metadata.Scope != ConfigScope.Client;
        facts.RequiresOwnerWrite = true;
        // Entries with metadata are always written through CyribexConfig.Amend, which reports
        // whether the value was applied.
        facts.OwnerWrite = value => CyribexConfig.Amend(entry, value).Applied;
        facts.Editable = decision.Allowed;
        facts.Reason = decision.Allowed ? null : CyribexBlockedOptions.Reason(decision.Reason);
        MischiefCategory category = default;
        if (facts.Editable && CyribexMischief.IsCheat(entry, ref category) &&
            !CyribexMischief.AllowsCheat(entry, metadata.ProductId, category)) {
          facts.Editable = false; facts.Reason = "Admins only on this server.";
        }
        return Finish();
      }
      if (owners.TryGetValue(entry, out owner)) {
        var synced = OwnerSynced(owner);
        facts.DeclaredScope = synced ? ConfigScope.Server : ConfigScope.Client;
        // A charter entry counts as synced only while its system is bound, and a missing IsBound
        // counts as bound.
        facts.EntrySynced = Remote && synced && (!owner.Charter || Flag(owner.System, "IsBound", true));
        if (!CurrentOwner(owner, entry)) {
          facts.Known = false; facts.Editable = false;
          facts.Reason = "The sync owner is no longer registered."; return Finish();
        }
        if (owner.Conditional && Flag(owner.Data, "IsHidden", true)) {
          facts.Editable = false; facts.Reason = "Hidden by server policy."; return Finish();
        }
        if (Remote && synced &&
            !(owner.Charter ? CharterOwnershipReady(owner) : Flag(owner.System, "InitialSyncDone"))) {
          facts.Editable = false; facts.Reason = "Waiting for server configuration."; return Finish();
        }
        // The default depends on Remote: locally a missing flag counts as initialized, while on a
        // remote client it does not.
        if (owner.Conditional && !Flag(owner.Data, "IsPolicyStateInitialized", !Remote)) {
          facts.Editable = false; facts.Reason = "Waiting for server ownership policy."; return Finish();
        }
        facts.Editable = Writable(owner, entry);
        facts.Reason = facts.Editable ? null : "Locked by the server through " +
          (owner.Charter ? "Charter" : owner.Conditional ? "ConditionalConfigSync" : "ServerSync") + ".";
        if (facts.Editable) {
          facts.RequiresOwnerWrite = true;
          facts.OwnerWrite = value => WriteThroughOwner(owner, entry, value);
          // Each call of ConfirmWrite takes a new snapshot through CharterConfirmation and returns
          // the check for that value.
          if (facts.Editable && facts.EntrySynced && owner.Charter)
            facts.ConfirmWrite = value => CharterConfirmation(owner, entry, value);
        }
        return Finish();
      }
      // Admin-only entries are server-scoped only when jotunn manages them; remote edits then
      // depend on jotunn.CanAmend.
      if (attributes.IsAdminOnly == true) {
        facts.DeclaredScope = jotunn.Manages(entry) ? ConfigScope.Server : ConfigScope.Client;
        facts.EntrySynced = Remote && jotunn.Manages(entry);
        facts.Editable = !facts.EntrySynced;
        if (facts.EntrySynced) {
          if (jotunn.CanAmend(entry, out var reason)) {
            facts.Editable = true; facts.RequiresOwnerWrite = true;
            facts.OwnerWrite = value => jotunn.Amend(entry, value);
          } else { facts.Editable = false; facts.Reason = reason; }
        }
        return Finish();
      }
      // Unclaimed entries that carry sync tags, live in files named com.cyribex.*, or were seen
      // after a failed scan are left unknown and locked; all other unclaimed entries are treated
      // as client-side.
      var syncContact = entry.Description.Tags.Any(tag => tag != null &&
        tag.GetType().Name.StartsWith("SyncedConfigEntry", StringComparison.Ordinal));
      var suiteContact = Path.GetFileName(entry.ConfigFile.ConfigFilePath).StartsWith(
        "com.cyribex.", StringComparison.OrdinalIgnoreCase);
      facts.Editable = !syncContact && !suiteContact && !scanFailed;
      facts.Known = facts.Editable;
      if (facts.Known) facts.DeclaredScope = ConfigScope.Client;
      facts.Reason = facts.Editable ? null : "The configuration owner could not be verified.";
      return Finish();
    } catch (Exception exception) {
      facts.Known = false; facts.Editable = false;
      facts.Reason = "Configuration ownership unavailable: " + exception.GetBaseException().Message;
      return facts;
    }
  }
  /// <summary>
  /// True for cheat entries whose product allows "Mischief.Players May Use" to be edited at server
  /// scope; those switch the players-may flag instead of a sync policy.
  /// </summary>
  private static bool PlayerChoice(ConfigEntryBase entry) {
    MischiefCategory category = default;
    return CyribexMischief.IsCheat(entry, ref category) && CyribexConfig.TryGetMetadata(entry, out var metadata) &&
      CyribexBlockedOptions.QueryEdit(metadata.ProductId, "Mischief.Players May Use", ConfigScope.Server, true).Allowed;
  }
  /// <summary>
  /// Returns null for entries that are not cheats; for cheats the label follows the current
  /// players-may setting.
  /// </summary>
  public static string? OwnershipLabel(ConfigEntryBase entry) {
    MischiefCategory category = default;
    if (!CyribexMischief.IsCheat(entry, ref category)) return null;
    return CyribexMischief.PlayersMay(entry) ? "Players may use" : "Admins only";
  }
  /// <summary>
  /// Exceptions from either check give false. The sync-policy path also requires a current
  /// conditional owner that allows policy changes and does not hide the entry.
  /// </summary>
  public bool CanChangeOwnership(ConfigEntryBase entry) {
    try { if (PlayerChoice(entry)) return true; } catch { return false; }
    try {
      Refresh();
      return owners.TryGetValue(entry, out var owner) && owner.Conditional && CurrentOwner(owner, entry) &&
        Flag(owner.Data, "CanChangeSynchronizationPolicy") && !HiddenByServerPolicy(entry);
    } catch { return false; }
  }
  public bool ToggleOwnership(ConfigEntryBase entry) {
    if (!CanChangeOwnership(entry)) return false;
    if (PlayerChoice(entry))
      return CyribexMischief.SetPlayersMay(entry, !CyribexMischief.PlayersMay(entry));
    // CanChangeOwnership only returns true on this path after finding the entry in owners, so the
    // indexer finds it.
    var owner = owners[entry];
    var method = owner.Data.GetType().GetMethod("ToggleSynchronizationPolicy", Members, null, Type.EmptyTypes, null);
    if (method == null) return false;
    method.Invoke(owner.Data, null);
    // Forces the next query to rescan so the toggled policy is reflected.
    nextScan = 0f; return true;
  }
  /// <summary>
  /// After this call any Refresh throws ObjectDisposedException, which the public query methods
  /// catch and report as locked or hidden.
  /// </summary>
  public void Dispose() { disposed = true; owners.Clear(); ambiguous.Clear(); syncedFiles.Clear(); jotunn.Dispose(); }
}
