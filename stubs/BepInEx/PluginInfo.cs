// Stand-in for BepInEx's PluginInfo: a loaded plugin's metadata, its instance and the file it came from.
namespace BepInEx
{
    /// <summary>
    /// Lacks BepInEx's dependency, process and incompatibility lists.
    /// </summary>
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; }
    }
}
