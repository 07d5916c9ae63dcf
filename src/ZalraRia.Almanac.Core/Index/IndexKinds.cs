namespace ZalraRia.Almanac.Index
{
    /// <summary>How a file came to be known.</summary>
    public enum DiscoveryRoute { PluginInstance, ConstructorHook, FieldScan, CoreConfig, DataFileRegistry, DiskScan }

    /// <summary>What a file is, from the routes that found it.</summary>
    public enum FileKind { CoreConfig, BoundConfig, DataFile, UnboundConfig }

    /// <summary>A sidebar group's kind, in the order the groups are listed.</summary>
    public enum GroupKind { Plugin, Unattributed, Core, DiskFiles }
}
