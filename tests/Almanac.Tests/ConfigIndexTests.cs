/*
 * Builds ConfigIndex values directly through their Add methods and checks how files are merged,
 * grouped, owned and validated, reading results back through Find, Files and Groups. Paths are
 * matched without regard to case, so the /CFG/ and /cfg/ spellings of one file make a single
 * record. In these tests, later calls raise a file's owner or kind but do not lower it.
 */
using System.Linq;
using ZalraRia.Almanac.Index;
using Xunit;

namespace Almanac.Tests;

public class ConfigIndexTests
{
    private static readonly PluginIdentity Mod = new("example.mod", "Example Mod", "1.0");

    /// <summary>
    /// Seven calls name six distinct paths once case is ignored, yet Files holds five and the
    /// disk-file group holds only left.cfg, so notes.txt is not indexed. The later AddDiskFile
    /// leaves mod.extra.cfg as BoundConfig.
    /// </summary>
    [Fact]
    public void Files_merge_by_path_and_group_in_kind_order()
    {
        var index = new ConfigIndex();
        index.AddDiskFile("/cfg/left.cfg");
        index.AddDiskFile("/cfg/notes.txt");
        index.AddCoreConfig("/cfg/BepInEx.cfg", new[] { new ConfigEntryInfo("Logging", "Level", "System.String") });
        index.AddHookedFile("/CFG/mod.extra.cfg", null, Mod, new[] { new ConfigEntryInfo("A", "X", "System.Int32") });
        index.AddPluginConfig(Mod, "/cfg/example.mod.cfg", new[] { new ConfigEntryInfo("A", "X", "System.Int32"), new ConfigEntryInfo("A", "X", "System.Int32") });
        index.AddHookedFile("/cfg/orphan.cfg", null, null, new ConfigEntryInfo[0]);
        index.AddDiskFile("/cfg/mod.extra.cfg");

        Assert.Equal(5, index.Files.Count);
        var groups = index.Groups;
        Assert.Equal(new[] { GroupKind.Plugin, GroupKind.Unattributed, GroupKind.Core, GroupKind.DiskFiles }, groups.Select(g => g.Kind));
        var mod = groups[0];
        Assert.Equal(("Example Mod", "example.mod"), (mod.DisplayName, mod.Key));
        // The plugin's own config comes first, even though it was added after the hooked
        // mod.extra.cfg, and its entry A/X, listed twice, is kept once.
        Assert.Equal(new[] { "/cfg/example.mod.cfg", "/CFG/mod.extra.cfg" }, mod.Files.Select(f => f.Path));
        Assert.Single(mod.Files[0].Entries);
        Assert.Equal(FileKind.BoundConfig, index.Find("/cfg/MOD.EXTRA.cfg")!.Kind);
        Assert.Equal((FileKind.CoreConfig, true, "BepInEx"), (groups[2].Files[0].Kind, groups[2].Files[0].AllEntriesRequireRestart, groups[2].DisplayName));
        Assert.Equal(FileKind.UnboundConfig, groups[3].Files.Single().Kind);
    }

    /// <summary>
    /// Ranking shown here: a hooked file's caller (third argument) loses to the field-scan holder,
    /// and a declared owner (second argument) beats the holder. The plugin's own config beats both
    /// and is not displaced by a later hook that names holder in both places.
    /// </summary>
    [Fact]
    public void The_plugin_instance_outranks_every_other_owner()
    {
        var index = new ConfigIndex();
        var holder = new PluginIdentity("holder", null, null);
        index.AddFieldScanFile(holder, "/cfg/shared.cfg", new ConfigEntryInfo[0]);
        index.AddHookedFile("/cfg/shared.cfg", null, new PluginIdentity("caller", null, null), new ConfigEntryInfo[0]);
        Assert.Equal("holder", index.Find("/cfg/shared.cfg")!.Owner!.Guid);
        index.AddHookedFile("/cfg/shared.cfg", new PluginIdentity("declared", null, null), null, new ConfigEntryInfo[0]);
        Assert.Equal("declared", index.Find("/cfg/shared.cfg")!.Owner!.Guid);
        index.AddPluginConfig(Mod, "/cfg/shared.cfg", new ConfigEntryInfo[0]);
        index.AddHookedFile("/cfg/shared.cfg", holder, holder, new ConfigEntryInfo[0]);
        Assert.Equal(Mod, index.Find("/cfg/shared.cfg")!.Owner);
    }

    /// <summary>
    /// Orphaned keys drop A/X because it is bound and keep only one of the repeated A/Old. Data
    /// files must end in .yml, so a .json path throws ArgumentException, and a second plugin
    /// claiming a registered data file throws InvalidOperationException.
    /// </summary>
    [Fact]
    public void Orphaned_keys_leave_out_bound_ones_and_data_files_must_be_yaml()
    {
        var index = new ConfigIndex();
        index.AddPluginConfig(Mod, "/cfg/m.cfg", new[] { new ConfigEntryInfo("A", "X", "System.Int32") });
        index.AddOrphanedKeys("/cfg/m.cfg", new[] { new EntryKey("A", "X"), new EntryKey("A", "Old"), new EntryKey("A", "Old") });
        Assert.Equal(new[] { new EntryKey("A", "Old") }, index.Find("/cfg/m.cfg")!.OrphanedKeys);
        Assert.Throws<System.ArgumentException>(() => index.AddDataFile(new DataFileRegistration(Mod, "/cfg/data.json", null)));
        index.AddDataFile(new DataFileRegistration(Mod, "/cfg/data.yml", "Data"));
        Assert.Throws<System.InvalidOperationException>(() => index.AddDataFile(new DataFileRegistration(new PluginIdentity("other", null, null), "/cfg/data.yml", null)));
        Assert.True(index.Find("/cfg/data.yml")!.TextEditable);
    }
}
