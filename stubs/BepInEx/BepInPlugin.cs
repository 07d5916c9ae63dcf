// Stand-in for BepInEx's plugin attributes: BepInPlugin (GUID, name, version) and BepInDependency.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>
    /// Unlike BepInEx, this stub has no constructor taking a GUID and dependency flags, and no
    /// Flags property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = new Version(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }
}
