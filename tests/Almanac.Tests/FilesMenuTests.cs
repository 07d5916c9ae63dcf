/*
 * End-to-end tests of the Files toolbar menu, each driving the example host in its own process
 * with typed commands and then checking its printed output and the config files it leaves in the
 * host's folder. Act builds the five commands that open the menu, pick a file and pick an action,
 * and Run prefixes every sequence with opening the window on the sample mod's plugin before
 * flattening all steps into one input list. Footer takes the last status line about session
 * changes, so assertions read the outcome of the final action.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Almanac.Tests;

/// <summary>The Files toolbar menu on the sample mod's files, run as the player runs it.</summary>
public class FilesMenuTests
{
    // Opens the window on the sample mod, then Files, the file (Option0 main, Option1 extra) and one of its actions:
    // Option0 Edit as text, 1 Reload, 2 Keep mine, 3 Save, 4 Reset filtered settings, 5 Undo session, 6 Undo all, 7 Remove unused.
    private static string[] Act(int file, int action) =>
        ["click Files", "click Option" + file, "frames 2", "click Option" + action, "frames 2"];

    private static string Run(Host host, params string[][] steps) =>
        host.Run(new[] { new[] { "click Cyribex_Almanac_ModSettings", "click Sample Mod::Plugin" } }.Concat(steps).SelectMany(s => s).ToArray());

    /// <summary>
    /// Last throws when no line matches, which fails the test rather than returning an empty
    /// footer.
    /// </summary>
    private static string Footer(string output) => output.Split('\n').Last(line => line.Contains("Settings changed this session"));

    [Fact]
    public void Edit_as_text_validates_and_writes_changed_lines_skipping_locked_ones()
    {
        using var host = new Host();
        // The first paste names an unknown key and is refused; the second changes Count and tries
        // the locked Build Id, so Save applies one line, skips one, and the file keeps its old
        // build id.
        string output = Run(host, Act(0, 0), ["show", "paste Text [General] | Nope = 1 | Count = 7", "show",
            "paste Text [General] | Count = 7 | [Locked] | Build Id = b-99", "click Save", "show"]);
        Assert.Contains("# Locked: The mod marks this setting read-only.", output);
        Assert.Contains("Unknown setting General / Nope; only listed settings can be edited.", output);
        Assert.Contains("Applied: 1 · Skipped: 1", Footer(output));
        Assert.Contains("Count = 7", host.Text("example.sample.cfg"));
        Assert.Contains("Build Id = b-17", host.Text("example.sample.cfg"));
    }

    [Fact]
    public void A_file_changed_on_disk_is_noticed_and_keep_mine_keeps_the_values_in_memory()
    {
        // The waits give the host's file watcher time to see the file before and after the
        // appended line changes Count on disk.
        string[] edit = ["wait 3", "append example.sample.cfg [General] | Count = 9", "wait 3", "show"];
        using var host = new Host();
        string output = Run(host, edit, Act(0, 2), ["wait 3", "show"]);
        Assert.Contains("| Changed on disk. Choose Reload or Keep mine in Files", output);
        Assert.Contains("Kept current values", Footer(output));
        // Only the output after the last show is searched, so Count must still read 5 in memory
        // after Keep mine while the file ends with Count = 9.
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod | 5", output.Substring(output.LastIndexOf("> show")));
        Assert.EndsWith("Count = 9", host.Text("example.sample.cfg").TrimEnd());

        using var unwatched = new Host();
        // A second host with watching turned off in its own settings file runs the same edit and
        // must report no change.
        File.WriteAllText(unwatched.File("com.cyribex.almanac.cfg"), "[Changes]\nWatch Files On Disk = false\n");
        Assert.DoesNotContain("Changed on disk", Run(unwatched, edit));
    }

    [Fact]
    public void Reload_reads_the_disk_and_save_writes_the_entries_only_where_no_server_value_can_be_overwritten()
    {
        string[] edit = ["wait 3", "append example.sample.cfg [General] | Count = 9"];
        using var reload = new Host();
        // Reload takes the disk value 9 into memory, so the row reads 9 and is marked changed from
        // its default.
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod |  · Changed from default | 9", Run(reload, edit, Act(0, 1), ["show"]));

        using var save = new Host();
        Assert.Contains("Saved", Footer(Run(save, edit, Act(0, 3), ["show"])));
        // Save writes the in-memory values back over the appended line, so Count = 9 is gone from
        // the file.
        Assert.DoesNotContain("Count = 9", save.Text("example.sample.cfg"));

        using var client = new Host();
        // As a connected client on another plugin's file, the menu offers Keep mine but no Reload.
        string menu = client.Run("click Cyribex_Almanac_ModSettings", "connect client", "click Keel (4)::Plugin", "click Files", "click Option0", "frames 2", "show");
        Assert.Contains("[Option1] Keep mine", menu);
        Assert.DoesNotContain("Reload", menu);
    }

    [Fact]
    public void Reset_filtered_settings_previews_and_resets_this_file()
    {
        using var host = new Host();
        // More first raises Count from 5 to 6, so the reset preview shows 6 → 5 and Confirm writes
        // 5 back; one setting of the file is skipped.
        string output = Run(host, ["click Count::More"], Act(0, 4), ["show", "click Confirm", "frames 2", "show"]);
        Assert.Contains("General.Count: 6 → 5", output);
        Assert.Contains("Applied: 1 · Pending: 0 · Skipped: 1", Footer(output));
        Assert.Contains("Count = 5", host.Text("example.sample.cfg"));
    }

    [Fact]
    public void Undo_session_undoes_this_files_changes_and_undo_all_every_file()
    {
        using var host = new Host();
        // Option1 is the second file: Undo session there applies nothing, since Count changed only
        // in the main file, while Undo all applies that one change and restores Count = 5.
        string output = Run(host, ["click Count::More"], Act(1, 5), ["show"], Act(1, 6), ["show"]);
        Assert.Contains("Applied: 0 · Pending: 0 · Skipped: 0", output);
        Assert.Contains("Applied: 1 · Pending: 0 · Skipped: 0", Footer(output));
        Assert.Contains("Count = 5", host.Text("example.sample.cfg"));
    }

    [Fact]
    public void Remove_unused_lists_confirms_and_removes_keys_keeping_backup_count_backups()
    {
        using var host = new Host();
        // Backup Count = 1, so of the backups made by the two removals only one remains.
        File.WriteAllText(host.File("com.cyribex.almanac.cfg"), "[Profiles]\nBackup Count = 1\n");
        // The first removal drops the existing [Retired] Old Key; Gone = 2 is then appended,
        // reloaded and removed in a second pass, and the one backup left is the one still holding
        // Gone = 2.
        string output = Run(host, Act(0, 7), ["show", "click Confirm", "frames 2", "append example.sample.cfg [Retired] | Gone = 2"],
            Act(0, 1), Act(0, 7), ["click Confirm", "frames 2", "show"]);
        Assert.Contains("[Retired] Old Key\n1 keys; a backup is retained", output);
        Assert.Contains("Unused keys removed", Footer(output));
        Assert.DoesNotContain("[Retired]", host.Text("example.sample.cfg"));
        string backup = Assert.Single(Directory.GetFiles(host.File("Cyribex/almanac/backups"), "example.sample.*.cfg", SearchOption.AllDirectories));
        Assert.Contains("Gone = 2", File.ReadAllText(backup));
    }
}
