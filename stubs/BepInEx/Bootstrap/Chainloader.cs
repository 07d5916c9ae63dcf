// Stand-in for BepInEx's Chainloader: the loaded plugins by GUID. Load is the host's part of loading a
// plugin: it registers the PluginInfo and adds the plugin to the manager GameObject (which runs Awake).
using System;
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static BaseUnityPlugin Load(Type pluginType, string location)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException("Plugin type " + pluginType.FullName + " has no BepInPlugin attribute.", nameof(pluginType));
            if (manager == null)
            {
                _ = ConfigFile.CoreConfig;
                // BepInEx also marks this object DontDestroyOnLoad; this stub does not.
                manager = new GameObject("BepInEx_Manager");
            }
            var info = new PluginInfo(metadata, location);
            PluginInfos[metadata.GUID] = info;
            manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
