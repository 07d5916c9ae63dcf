// Stand-in for ConditionalConfigSync, a sync library whose server decides per entry whether the server or each
// player owns it (the policy, which admins may switch) and may hide entries from clients. A joining client gets
// the server's values and policy a second after it connects (each way takes half a second), and a client admin's
// policy switch takes the same round trip.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ConditionalConfigSync;

/// <summary>One registered entry and its server policy.</summary>
public class ConditionalConfigEntry
{
    internal bool serverControlled, hiddenFromClients, policyReceived;
    public ConfigEntryBase BaseConfig { get; internal set; }
    public bool IsServerControlled => serverControlled;
    public bool IsHidden => hiddenFromClients && ConditionalConfigSync.Client;
    public bool IsPolicyStateInitialized => !ConditionalConfigSync.Client || policyReceived;
    public bool CanChangeSynchronizationPolicy => IsPolicyStateInitialized && ConditionalConfigSync.Authority;

    /// <summary>Switches who owns the entry: at once on the host, after the server's answer on a client admin.</summary>
    public void ToggleSynchronizationPolicy()
    {
        if (!CanChangeSynchronizationPolicy) return;
        if (!ConditionalConfigSync.Client) serverControlled = !serverControlled;
        else ConditionalConfigSync.Connection.Send(() => ConditionalConfigSync.Connection.Send(() => serverControlled = !serverControlled));
    }
}

public class ConditionalConfigSync
{
    public static readonly List<ConditionalConfigSync> configSyncs = new List<ConditionalConfigSync>();
    private readonly List<ConditionalConfigEntry> allConfigs = new List<ConditionalConfigEntry>();
    public bool InitialSyncDone { get; private set; }

    public ConditionalConfigSync()
    {
        configSyncs.Add(this);
        if (Connection.instance == null) Connection.instance = new GameObject("ConditionalConfigSync").AddComponent<Connection>();
    }

    public ConditionalConfigEntry AddConfigEntry(ConfigEntryBase entry, bool serverControlled = true, bool hiddenFromClients = false)
    {
        var config = new ConditionalConfigEntry { BaseConfig = entry, serverControlled = serverControlled, hiddenFromClients = hiddenFromClients };
        allConfigs.Add(config);
        return config;
    }

    public bool IsWritableConfig(ConditionalConfigEntry config) => !config.IsServerControlled || Authority;

    internal static bool Client => ZNet.instance != null && !ZNet.instance.IsServer();
    internal static bool Authority => ZNet.instance == null || ZNet.instance.LocalPlayerIsAdminOrHost();

    /// <summary>The server connection: on joining, the server sends values and policy; a message takes half a second.</summary>
    internal sealed class Connection : MonoBehaviour
    {
        internal static Connection instance;
        private readonly List<(float Due, Action Arrive)> inbox = new List<(float, Action)>();
        private ZRpc server;

        internal static void Send(Action arrive) => instance.inbox.Add((Time.unscaledTime + .5f, arrive));

        private void Update()
        {
            var net = ZNet.instance;
            var rpc = net != null && !net.IsServer() ? net.GetServerRPC() : null;
            if (rpc != server)
            {
                server = rpc; inbox.Clear();
                foreach (var sync in configSyncs)
                {
                    sync.InitialSyncDone = false;
                    foreach (var config in sync.allConfigs) config.policyReceived = false;
                }
                if (rpc != null) Send(() => Send(() => { foreach (var sync in configSyncs) { sync.InitialSyncDone = true; sync.allConfigs.ForEach(c => c.policyReceived = true); } }));
            }
            foreach (var message in inbox.FindAll(m => m.Due <= Time.unscaledTime)) { inbox.Remove(message); message.Arrive(); }
        }
    }
}
