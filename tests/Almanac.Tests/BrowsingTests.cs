/*
 * Drives the settings window through a Host that takes text commands (click, key, type, frames,
 * show, rect, modsettings) and returns one output string. Each test reads what its show commands
 * printed and often the plugin's own config file afterwards. Tests seed files through host.File
 * before running and read them back through host.Text, so saved settings are checked on disk. A
 * second Run on the same host, as in the mod-list test, shows what carries over from one opening
 * to the next.
 */
using System.IO;
using Xunit;

namespace Almanac.Tests;

/// <summary>The settings window as a player browses it: open and close, the mod list, rows, search, filters, files, size.</summary>
public class BrowsingTests
{
    /// <summary>
    /// Every Run below starts with this click, so the commands that follow act on an open settings
    /// window.
    /// </summary>
    private const string Open = "click Cyribex_Almanac_ModSettings";

    /// <summary>What each "show" printed, in order (index 1 is the first).</summary>
    private static string[] Shows(string output) => output.Split("> show");

    /// <summary>
    /// Rebinds Toggle Key to F9 while the window is open, closes the window, then checks that F9
    /// reopens it. It then checks that Escape closes the Filters dialog before it closes the
    /// window, and that with Restart Phrases = many a Close after changing Count stops at a restart
    /// dialog naming General / Count.
    /// </summary>
    [Fact]
    public void Opens_by_menu_key_and_mod_list_and_closes_topmost_first()
    {
        using var host = new Host();
        File.WriteAllText(host.File("com.cyribex.almanac.cfg"), "[Changes]\n\nRestart Phrases = many\n");
        var shows = Shows(host.Run(Open, "click Almanac::Plugin", "click Toggle Key::Edit", "key F9", "click Close", "show",
            "key F9", "frames 1", "click Filters", "key Escape", "show", "key Escape", "show",
            "modsettings example.sample", "show", "click Count::More", "click Close", "show", "click Close", "show",
            "modsettings example.sample", "show"));
        Assert.DoesNotContain("== window", shows[1]);
        // Two Escapes are needed: after the first (shows[2]) the window is still there with no
        // dialog, and after the second (shows[3]) it is gone.
        Assert.Contains("== window Almanac", shows[2]);
        Assert.DoesNotContain("== dialog", shows[2]);
        Assert.DoesNotContain("== window", shows[3]);
        Assert.Contains("[AllSettings All settings in Almanac]", shows[4]);
        Assert.Contains("Count | How many. | Owner: Each player", shows[4]);
        Assert.Contains("== dialog Need a restart: General / Count", shows[5]);
        Assert.DoesNotContain("== window", shows[6]);
        Assert.Contains("== window Almanac", shows[7]); // the second Close closed the summary with the window
        Assert.DoesNotContain("== dialog", shows[7]);
        // The F9 captured at the start is written to the config file, not only applied for the
        // session.
        Assert.Contains("Toggle Key = F9", host.Text("com.cyribex.almanac.cfg"));
    }

    /// <summary>
    /// Sample Mod first sits under Other plugins after the Cyribex group. Once pinned, it moves
    /// above Almanac and its Pin button reads Unpin. The pin and the last opened plugin are saved,
    /// and a fresh Run opens on Sample Mod again.
    /// </summary>
    [Fact]
    public void Mod_list_groups_counts_pins_and_remembers()
    {
        using var host = new Host();
        var shows = Shows(host.Run(Open, "click Sample Mod::Plugin", "show", "click Count::More", "click Pin", "show"));
        Assert.Matches(@"Cyribex\s+\[Plugin Almanac \(14\)\][\s\S]*Other plugins\s+\[Plugin Files on disk \(0\)\]\s+\[Plugin Sample Mod", shows[1]);
        // Changed: 1 reflects the one More click on Count made just before Pin.
        Assert.Matches(@"\[Pin\] Unpin[\s\S]*\[Plugin Sample Mod \(20\) \| Locked: 1 \| Changed: 1\][\s\S]*\[Plugin Almanac", shows[2]);
        Assert.Contains("Pinned Plugins = example.sample", host.Text("com.cyribex.almanac.cfg"));
        Assert.Contains("Last Plugin = example.sample", host.Text("com.cyribex.almanac.cfg"));
        var reopened = Shows(host.Run(Open, "show"))[1];
        Assert.Contains(" Sample Mod\n", reopened);
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod", reopened);
    }

    /// <summary>
    /// The seeded Count = 7 makes the row show 7 with Changed from default. Collapsing, Expand all,
    /// the read-only Build Id and a search with no result are then checked in turn.
    /// </summary>
    [Fact]
    public void Rows_show_sections_owners_locks_marks_descriptions_not_unbrowsable()
    {
        using var host = new Host();
        File.WriteAllText(host.File("example.sample.cfg"), "[General]\n\nCount = 7\n");
        File.WriteAllText(host.File("com.cyribex.almanac.cfg"), "[Display]\n\nDescription Lines = Inline\n");
        var shows = Shows(host.Run(Open, "click Sample Mod::Plugin", "show", "click General::Collapse", "show", "click CollapseAll", "show",
            "click CollapseAll", "click Advanced", "type Search locked", "show", "type Search never shown", "show"));
        Assert.Matches(@"Count \| How many\. \| Owner: Each player \| Mod: Sample Mod \|.*Changed from default \| 7", shows[1]);
        // Collapsing General hides its rows and turns its header into a + entry. CollapseAll then
        // changes its own label to Expand all and folds the Locked section too.
        Assert.Contains("[Collapse + example.sample.cfg / General]", shows[2]);
        Assert.DoesNotContain("Count |", shows[2]);
        Assert.Contains("[CollapseAll] Expand all", shows[3]);
        Assert.Contains("[Collapse + example.sample.cfg / Locked]", shows[3]);
        // CollapseAll is clicked again to unfold before searching. Advanced stays on for the last
        // search as well, so the empty result there does not come from advanced rows being hidden.
        Assert.Contains("Build Id | Read only. | Owner: Each player | Mod: Sample Mod | The mod marks this setting read-only.", shows[4]);
        Assert.Contains("No matching settings", shows[5]);
        Assert.Contains("Show Advanced = true", host.Text("com.cyribex.almanac.cfg"));
    }

    /// <summary>
    /// Quoted phrases keep word order, so "whole number" finds Seed but "number whole" finds
    /// nothing. Leading minus signs exclude words, SPÉED finds Speed whatever the case or accent,
    /// and the search also reaches registered data files such as spawns.yml.
    /// </summary>
    [Fact]
    public void Search_words_exclusions_phrases_accents_and_advanced()
    {
        using var host = new Host();
        var shows = Shows(host.Run(Open, "click Sample Mod::Plugin", "type Search debug", "show", "type Search \"whole number\"", "show",
            "type Search \"number whole\"", "show", "type Search sample -general -text -choices -keys -looks -locked", "show", "type Search SPÉED fast", "show", "type Search spawns", "show"));
        Assert.Contains("Debug Level |", shows[1]);
        Assert.Contains("Seed |", shows[2]);
        Assert.DoesNotContain("Count |", shows[2]);
        Assert.Contains("No matching settings", shows[3]);
        // Six exclusions leave two of Sample Mod's rows, Volume among them, and the count in the
        // plugin header drops to match.
        Assert.Contains("[Plugin Sample Mod (2)]", shows[4]);
        Assert.Contains("Volume |", shows[4]);
        Assert.Contains("Speed |", shows[5]);
        Assert.Contains("spawns.yml | Registered data file: open it from the data tool", shows[6]);
    }

    /// <summary>
    /// Two settings are changed first, Count through More and Enabled through its value, so Option1
    /// shows Changed: 2. Adding Option4 narrows the list to one row and drops Enabled. None clears
    /// the chosen options before Option2 is applied on its own.
    /// </summary>
    [Fact]
    public void Filters_combine_and_keybinds_name_shared_chords()
    {
        using var host = new Host();
        File.WriteAllText(host.File("com.cyribex.almanac.cfg"), "[Changes]\n\nRestart Phrases = many\n");
        var shows = Shows(host.Run(Open, "click Sample Mod::Plugin", "click Count::More", "click Enabled::Value",
            "click Filters", "click Option1", "click Apply", "show", "click Filters", "click Option4", "click Apply", "show",
            "click Filters", "click None", "click Option2", "click Apply", "show",
            "click Tool_keybinds", "click Toggle Key::Edit", "key F7", "frames 1", "show"));
        Assert.Contains("[Plugin Sample Mod (2) | Changed: 2]", shows[1]);
        Assert.Contains("[Plugin Sample Mod (1) | Changed: 1]", shows[2]);
        Assert.DoesNotContain("Enabled |", shows[2]);
        Assert.Contains("Build Id |", shows[3]);
        Assert.DoesNotContain("Count |", shows[3]);
        // After Toggle Key becomes F7, its row is still Applied even though it shares the chord
        // with Sample Mod / Action Key.
        Assert.Contains("Keybinds (shared chords are informational)", shows[4]);
        Assert.Contains("Almanac / Toggle Key | Owner: Each player | Mod: Almanac | Applied | Shared chord: Sample Mod / Action Key", shows[4]);
        Assert.Contains("Toggle Key = F7", host.Text("com.cyribex.almanac.cfg"));
    }

    /// <summary>
    /// Files on disk lists retired.mod.cfg as unbound and read-only, and with Advanced on a
    /// leftover [Retired] key in Sample Mod's file shows as unused. Each switch is found by
    /// searching for its own row, and an empty type Search then clears the search so the next show
    /// sees the full list.
    /// </summary>
    [Fact]
    public void Unbound_files_unused_keys_and_empty_plugins()
    {
        using var host = new Host();
        var shows = Shows(host.Run(Open, "click Files on disk::Plugin", "show",
            "click Sample Mod::Plugin", "click Advanced", "type Search old", "show", "click Advanced",
            "type Search unbound", "click Show Unbound Files::Value", "type Search", "show",
            "type Search empty", "click Show Empty Plugins::Value", "type Search", "show"));
        Assert.Contains("retired.mod.cfg | Unbound configuration (read-only)", shows[1]);
        Assert.Contains("Unused key [Retired] Old Key", shows[2]);
        // With Show Unbound Files off the Files on disk group is gone, and with Show Empty Plugins
        // on BepInEx appears with zero settings.
        Assert.DoesNotContain("Files on disk", shows[3]);
        Assert.Contains("[Plugin BepInEx (0)]", shows[4]);
        string config = host.Text("com.cyribex.almanac.cfg");
        Assert.Contains("Show Unbound Files = false", config);
        Assert.Contains("Show Empty Plugins = true", config);
    }

    /// <summary>
    /// Window Scale goes from 1 to 1.15 on one click and is saved as 115%. Opacity and drawer width
    /// are typed in, and the rects taken before and after show each change without reopening the
    /// window. The 1100x760 size stays the same, so scale is reported separately from size.
    /// </summary>
    [Fact]
    public void Scale_opacity_and_list_width_apply_at_once()
    {
        using var host = new Host();
        string output = host.Run(Open, "rect Almanac", "click Almanac::Plugin", "click Advanced", "type Search window scale", "click Window Scale::Value",
            "type Search opacity", "type Opacity::Field 0.5", "type Search product list", "type width::Field 600", "rect Almanac", "rect Plugins");
        Assert.Contains("Almanac: size 1100x760 scale 1 alpha 1", output);
        Assert.Contains("Almanac: size 1100x760 scale 1.15 alpha 0.5", output);
        Assert.Contains("Plugins: size 600x608", output);
        string config = host.Text("com.cyribex.almanac.cfg");
        Assert.Contains("Window Scale = 115%", config);
        Assert.Contains("Window Opacity = 0.5", config);
        Assert.Contains("Drawer Width = 600", config);
    }
}
