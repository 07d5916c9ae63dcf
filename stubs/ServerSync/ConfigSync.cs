// Stand-in for ServerSync's ConfigSync, the library a mod embeds so that the server owns its settings: the mod
// registers entries (synced or each player's own); a client joining a server gets the server's values a second
// later (InitialSyncDone: the request and the answer each take half a second); while the mod's sync is locked,
// only admins may change synced entries.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ServerSync;

/// <summary>One registered entry: its BepInEx entry and whether the server owns its value.</summary>
public class OwnConfigEntryBase
{
    public ConfigEntryBase BaseConfig;
    public bool SynchronizedConfig = true;
}

public class ConfigSync
{
    public static readonly HashSet<ConfigSync> configSyncs = new HashSet<ConfigSync>();
    private readonly HashSet<OwnConfigEntryBase> allConfigs = new HashSet<OwnConfigEntryBase>();
    /// <summary>The mod's lock: when set, a client that is not an admin may not change synced entries.</summary>
    public bool IsLocked;
    public bool InitialSyncDone { get; private set; }

    public ConfigSync()
    {
        configSyncs.Add(this);
        if (Connection.instance == null) Connection.instance = new GameObject("ServerSync").AddComponent<Connection>();
    }

    public OwnConfigEntryBase AddConfigEntry(ConfigEntryBase entry, bool synchronized = true)
    {
        var config = new OwnConfigEntryBase { BaseConfig = entry, SynchronizedConfig = synchronized };
        allConfigs.Add(config);
        return config;
    }

    private bool isWritableConfig(OwnConfigEntryBase config)
    {
        var net = ZNet.instance;
        return !config.SynchronizedConfig || net == null || net.IsServer() || !IsLocked || net.LocalPlayerIsAdminOrHost();
    }

    /// <summary>Watches the game's server connection: the server's values arrive a second after joining.</summary>
    private sealed class Connection : MonoBehaviour
    {
        internal static Connection instance;
        private ZRpc server;
        private float joined;

        private void Update()
        {
            var net = ZNet.instance;
            var rpc = net != null && !net.IsServer() ? net.GetServerRPC() : null;
            if (rpc != server) { server = rpc; joined = Time.unscaledTime; foreach (var sync in configSyncs) sync.InitialSyncDone = false; }
            else if (rpc != null && rpc.IsConnected() && Time.unscaledTime >= joined + 1f) foreach (var sync in configSyncs) sync.InitialSyncDone = true;
        }
    }
}
