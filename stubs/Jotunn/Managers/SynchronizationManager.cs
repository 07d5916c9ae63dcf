// Stand-in for Jotunn's SynchronizationManager: syncs the admin-only entries of mods from the server. A second after
// a client joins (each way takes half a second), the server tells it whether it is an admin and pushes every
// managed mod's values (ConfigRPC_OnClientReceive, then OnConfigurationSynchronized). An admin's changed values (SynchronizeChangedConfig,
// compared with CacheConfigurationValues) reach the server, which pushes them back to the client a second later.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers;

public class ConfigurationSynchronizationEventArgs : EventArgs
{
    public HashSet<string> UpdatedPluginGUIDs { get; set; }
}

public class SynchronizationManager
{
    private static SynchronizationManager instance;
    public static SynchronizationManager Instance => instance ??= new SynchronizationManager();
    public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

    public bool PlayerIsAdmin { get; private set; }
    private readonly Dictionary<ConfigEntryBase, object> localValues = new Dictionary<ConfigEntryBase, object>();

    private SynchronizationManager() => new GameObject("Jotunn").AddComponent<Connection>();

    public bool GetPluginGUID(ConfigFile config, out string guid)
    {
        guid = Chainloader.PluginInfos.Values.FirstOrDefault(info => info.Instance != null && info.Instance.Config == config)?.Metadata.GUID;
        return guid != null;
    }

    public bool ShouldManageConfig(ConfigFile config) => AdminOnly(config).Any();

    /// <summary>Remembers the current value of every managed admin-only entry.</summary>
    public void CacheConfigurationValues()
    {
        localValues.Clear();
        foreach (var info in Chainloader.PluginInfos.Values.Where(info => info.Instance != null))
            foreach (var entry in AdminOnly(info.Instance.Config)) localValues[entry] = entry.BoxedValue;
    }

    /// <summary>Sends the admin-only values changed since the cache to the server, which accepts them from an admin.</summary>
    public void SynchronizeChangedConfig()
    {
        var changed = localValues.Where(pair => !Equals(pair.Key.BoxedValue, pair.Value)).Select(pair => pair.Key).ToList();
        if (changed.Count == 0 || !PlayerIsAdmin) return;
        var package = Package(changed);
        Connection.Send(() => Connection.Send(() => Receive(package)));
        CacheConfigurationValues();
    }

    private static IEnumerable<ConfigEntryBase> AdminOnly(ConfigFile config)
        => config.Select(pair => pair.Value).Where(entry => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly));

    private ZPackage Package(List<ConfigEntryBase> entries)
    {
        var package = new ZPackage();
        package.Write(entries.Count.ToString());
        foreach (var entry in entries)
        {
            GetPluginGUID(entry.ConfigFile, out var guid);
            package.Write(guid); package.Write(entry.Definition.Section); package.Write(entry.Definition.Key);
            package.Write(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType));
        }
        return package;
    }

    private void Receive(ZPackage package)
    {
        if (ZRoutedRpc.instance == null) return;
        var routine = ConfigRPC_OnClientReceive(ZRoutedRpc.instance.GetServerPeerID(), package);
        while (routine.MoveNext()) { }
    }

    /// <summary>The client's receive of the server's values: applies them, then tells listeners which mods changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ConfigRPC_OnClientReceive(long sender, ZPackage package)
    {
        var updated = new HashSet<string>(StringComparer.Ordinal);
        for (int count = int.Parse(package.ReadString()); count > 0; count--)
        {
            string guid = package.ReadString(), section = package.ReadString(), key = package.ReadString(), value = package.ReadString();
            var definition = new ConfigDefinition(section, key);
            if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance.Config.ContainsKey(definition))
                info.Instance.Config[definition].BoxedValue = TomlTypeConverter.ConvertToValue(value, info.Instance.Config[definition].SettingType);
            updated.Add(guid);
        }
        yield return null;
        CacheConfigurationValues();
        OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs { UpdatedPluginGUIDs = updated });
    }

    /// <summary>The server connection: on joining, the admin flag and every managed mod's values arrive a second later.</summary>
    private sealed class Connection : MonoBehaviour
    {
        private static Connection instance;
        private readonly List<(float Due, Action Arrive)> inbox = new List<(float, Action)>();
        private ZRpc server;

        internal static void Send(Action arrive) => instance.inbox.Add((Time.unscaledTime + .5f, arrive));

        private void Awake() => instance = this;

        private void Update()
        {
            var net = ZNet.instance;
            var rpc = net != null && !net.IsServer() ? net.GetServerRPC() : null;
            if (rpc != server)
            {
                server = rpc; inbox.Clear(); Instance.PlayerIsAdmin = false;
                if (rpc != null) Send(() => Send(() =>
                {
                    Instance.PlayerIsAdmin = ZNet.instance.LocalPlayerIsAdminOrHost();
                    var managed = Chainloader.PluginInfos.Values.Where(info => info.Instance != null).SelectMany(info => AdminOnly(info.Instance.Config)).ToList();
                    Instance.Receive(Instance.Package(managed));
                }));
            }
            foreach (var message in inbox.FindAll(m => m.Due <= Time.unscaledTime)) { inbox.Remove(message); if (server != null && server.IsConnected()) message.Arrive(); }
        }
    }
}
