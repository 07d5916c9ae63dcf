// Stand-in for BepInEx's Paths: the config and plugin folders. The host sets them before loading plugins.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Settable here; BepInEx derives both paths itself at startup.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
    }
}
