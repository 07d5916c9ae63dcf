/*
 * Scripted end-to-end checks of the tools window, plus one direct test of the LoggingTools API.
 * Each Host test goes through Run, which adds the menu-button click first, then feeds clicks,
 * typing, scrolling, file appends and show commands. Each test then checks the printed output and
 * the files left in the host folder, under Cyribex/almanac and in the .cfg files.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Almanac.Runtime.Utilities;
using ZalraRia.Cyribex.Crucible;

namespace Almanac.Tests;

/// <summary>The tools window's pages (profiles, conversions, logging, data files), run as the player does.</summary>
public class ToolsTests
{
    /// <summary>
    /// Prepend puts the menu-button click ahead of the caller's commands, so every tools test
    /// starts with the settings window open.
    /// </summary>
    private static string Run(Host host, params string[] lines) => host.Run(lines.Prepend("click Cyribex_Almanac_ModSettings").ToArray());

    [Fact]
    public void A_saved_profile_previews_applies_with_a_backup_and_undoes()
    {
        using var host = new Host();
        // Mine is saved while Count is 5, and two More clicks then raise it to 7, so the preview
        // shows 7 → 5 before apply and undo.
        string output = Run(host, "click Sample Mod::Plugin", "click Tool_profiles", "click Capture::Action", "click Capture::Action",
            "click Capture::Action", "type ProfileName Mine", "click Save chosen::Action", "click Count::More", "click Count::More", "click Mine::Action",
            "scroll Tools 200", "show", "click Apply selected::Action", "show", "click Undo the last::Action", "show");
        Assert.Contains("Apply: 7 → 5", output);
        // The apply skips at least one row, and the undo that follows restores with none skipped.
        Assert.Matches("Applied: 1 · Skipped: [1-9]", output);
        Assert.Contains("Applied: 1 · Skipped: 0", output);
        // The saved profile text contains no com.cyribex ids.
        Assert.DoesNotContain("com.cyribex", host.Text("Cyribex/almanac/profiles/Mine.json"));
        // After undo the cfg holds the pre-apply value of 7 again.
        Assert.Contains("Count = 7", host.Text("example.sample.cfg"));
        // Exactly two backup copies of the sample cfg are found when the backups tree is searched
        // recursively.
        Assert.Equal(2, Directory.GetFiles(host.File("Cyribex/almanac/backups"), "example.sample.*.cfg", SearchOption.AllDirectories).Length);
        Assert.False(Directory.Exists(host.File("Meadworks"))); // the journal, profiles and backups share Cyribex/almanac
    }

    [Fact]
    public void A_profile_preview_names_each_outcome_and_applies_only_selected_rows()
    {
        using var host = new Host();
        // The profiles folder is created first so Odd.json can be written before the window opens.
        Directory.CreateDirectory(host.File("Cyribex/almanac/profiles"));
        // Builds one profile entry as a JSON object string; the doubled braces emit literal
        // braces.
        string Row(string plugin, string section, string key, string type, string value) =>
            $"{{\"plugin\":\"{plugin}\",\"pluginVersion\":\"1\",\"file\":\"{plugin}.cfg\",\"section\":\"{section}\",\"key\":\"{key}\",\"type\":\"{type}\",\"value\":\"{value}\"}}";
        // Seven rows, each aimed at one outcome: Count 15 is clamped to 10, Api Token needs a
        // restart, Seed abc is no Int64, Build Id is locked, gone.mod is missing, Nope is an
        // unknown key, and Speed is saved with a different type.
        File.WriteAllText(host.File("Cyribex/almanac/profiles/Odd.json"), "{\"schema\":1,\"almanacVersion\":\"\",\"gameBuild\":\"\",\"entries\":[" + string.Join(",",
            Row("example.sample", "General", "Count", "System.Int32", "15"), Row("example.sample", "Text", "Api Token", "System.String", "abc"),
            Row("example.sample", "General", "Seed", "System.Int64", "abc"), Row("example.sample", "Locked", "Build Id", "System.String", "b-18"),
            Row("gone.mod", "A", "B", "System.String", "x"), Row("example.sample", "General", "Nope", "System.String", "x"),
            Row("example.sample", "General", "Speed", "System.String", "x")) + "]}");
        // The Api Token toggle unticks that row, so only Count is applied and the other six rows
        // are skipped, leaving the token empty.
        string output = Run(host, "click Tool_profiles", "click Odd::Action", "scroll Tools 500", "show", "click Api Token::Toggle",
            "scroll Tools 400", "show", "scroll Tools -900", "click Apply selected::Action", "show");
        foreach (string shown in new[] { "Apply: 5 → 10 (clamped)", "Apply:  → abc (restart)", "InvalidValue:", "Locked: b-17 → b-18", "MissingPlugin:", "UnknownKey:", "TypeChanged:", "Applied: 1 · Skipped: 6" })
            Assert.Contains(shown, output);
        string cfg = host.Text("example.sample.cfg");
        Assert.Contains("Count = 10", cfg);
        // Replace strips carriage returns so the check holds with either line ending.
        Assert.Contains("Api Token = \n", cfg.Replace("\r", ""));
    }

    [Fact]
    public void Profiles_import_and_export_refuse_reserved_names_and_existing_files()
    {
        using var host = new Host();
        // Defaults is refused as a name. Mine is exported twice, and the second export is refused
        // because export.json exists. Importing as Copy works once, and the repeat is refused
        // because the name is taken.
        string output = Run(host, "click Tool_profiles", "type ProfileName Defaults", "click Save chosen::Action", "show",
            "type ProfileName Mine", "click Save chosen::Action", "click Mine::Action", "click Export the current::Action", "show",
            "click Export the current::Action", "show", "type ProfileName Copy", "click Import JSON::Action", "show", "click Import JSON::Action", "show");
        foreach (string shown in new[] { "Defaults is reserved", "Profile exported.", "The export destination already exists.", "Profile imported.", "A profile with this name already exists." })
            Assert.Contains(shown, output);
        // The imported profile matches the exported file text for text.
        Assert.Equal(host.Text("Cyribex/almanac/profiles/export.json"), host.Text("Cyribex/almanac/profiles/Copy.json"));
    }

    [Fact]
    public void ConfigDrawers_preferences_import_after_a_fresh_preview_with_a_backup()
    {
        using var host = new Host();
        // The source preferences sit in another mod's cfg and are mapped onto this mod's own
        // settings.
        File.WriteAllText(host.File("vapok.bepinex.configdrawers.cfg"),
            "[Interface]\nDefault Dock Position = Left\nDrawer Width = 600\nWindow Opacity = 0.8\nHide Advanced Settings = true\n\n[General]\nWatch Config Files = false\n");
        // The first apply follows an append to the source and is refused. The second follows an
        // Advanced click that changes the target and is also refused. Only the third preview and
        // apply succeed.
        string output = Run(host, "click Tool_convert", "click ConfigDrawers::Action", "show", "append vapok.bepinex.configdrawers.cfg # edited",
            "click Apply the reviewed::Action", "show", "click ConfigDrawers::Action", "click Advanced", "click Apply the reviewed::Action", "show",
            "click ConfigDrawers::Action", "click Apply the reviewed::Action", "show");
        Assert.Contains("ConfigDrawers.Interface.Drawer Width → Window.Drawer Width = 600", output);
        Assert.Contains("Source preferences changed; preview again.", output);
        Assert.Contains("Target preferences changed; preview again.", output);
        // Five values are applied, matching the five mapped lines checked below.
        Assert.Contains("Applied: 5 · Backup: created", output);
        string cfg = host.Text("com.cyribex.almanac.cfg");
        // Hide Advanced Settings = true lands as Show Advanced = false, so that value is inverted
        // on import.
        foreach (string line in new[] { "Default Dock Position = Left", "Drawer Width = 600", "Window Opacity = 0.8", "Show Advanced = false", "Watch Files On Disk = false" })
            Assert.Contains(line, cfg);
        // Exactly one .bak is written beside the target cfg, from the single successful apply.
        Assert.Single(Directory.GetFiles(host.Folder, "com.cyribex.almanac.cfg.import-*.bak"));
    }

    [Fact]
    public void Logging_controls_store_levels_and_rules_and_show_what_stepped_aside()
    {
        using var host = new Host();
        // Rule text is typed into the ProfilePath field. Almanac=Loud is refused as an invalid
        // level before the valid rule set is entered, and the tools pane is scrolled to its far
        // end and back to reach the per-source rows.
        string output = Run(host, "click Tool_logging", "click Cyribex verbosity::Action", "click Console filter::Toggle",
            "type ProfilePath Almanac=Loud", "click Rules::Action", "show", "type ProfilePath Almanac=Warning;*=Error", "click Rules::Action",
            "click Filter disk log::Toggle", "click Almanac  written::Action", "scroll Tools 100000", "click Almanac verbosity::Action", "scroll Tools -100000", "show");
        Assert.Contains("Sample Mod: Settings menu is off because Almanac is installed.", output);
        Assert.Contains("Invalid rule: Almanac=Loud", output);
        // The per-source row shows written and hidden counts with the Error level, and at least
        // one line has been hidden.
        Assert.Matches(@"Almanac  written \d+ / hidden [1-9]\d*  Error", output);
        string cfg = host.Text("com.cyribex.crucible.cfg");
        // The stored rules put the * rule first, and the Almanac rule reads Error after the click
        // on its row, although Warning was typed.
        foreach (string line in new[] { "Verbosity = Verbose", "Product Verbosity = Almanac=Quiet", "Filter Enabled = true", "Rules = *=Error;Almanac=Error", "Filter Disk Log = true" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void LoggingTools_gives_another_mod_the_same_rules_and_checks_product_names()
    {
        // Used directly, with no Host or window.
        var tools = new LoggingTools();
        tools.SetRules("*=Error");
        tools.SetSource("Sample Mod", ConsoleFilterLevel.None);
        Assert.Contains(tools.Sources(), source => source.Source == "Sample Mod" && source.Level == ConsoleFilterLevel.None && source.HasOwnRule);
        // Setting the level back to null removes the source's own rule, so the shared static
        // console filter keeps only the * rule.
        tools.SetSource("Sample Mod", null);
        Assert.Equal("*=Error", CyribexLogging.ConsoleFilter.Format());
        // A product name containing = is refused, since = separates name from level in the rule
        // text.
        Assert.Throws<System.ArgumentException>(() => tools.SetProduct("a=b", null));
    }

    [Fact]
    public void A_data_file_opens_with_syntax_and_product_checks_and_saves()
    {
        using var host = new Host();
        // Opens loot.json and types a missing colon, then a fractional count, then a valid edit
        // that is saved. It then reopens the file, changes it on disk with append, and saves again
        // so the stale-file refusal appears.
        string output = Run(host, "click Tool_data", "click loot.json::Action", "show", "type Text {\"Wood\": 2, \"Stone\" 4}", "show",
            "type Text {\"Wood\": 2, \"Stone\": 4.5}", "show", "type Text {\"Wood\": 3, \"Stone\": 4}", "click Save", "show",
            "click loot.json::Action", "append example.sample.loot.json {}", "type Text {}", "click Save", "show");
        Assert.Contains("Text = {\"Wood\": 2, \"Stone\": 4}", output);
        Assert.Contains("Line 1: Colon expected after the key", output);
        Assert.Contains("Stone needs a whole count.", output);
        Assert.Contains("Data file saved.", output);
        Assert.Contains("The data file changed while it was being edited; reload it first.", output);
        // The saved text is followed by a newline, and the refused second save left the file
        // starting with it.
        Assert.StartsWith("{\"Wood\": 3, \"Stone\": 4}\n", host.Text("example.sample.loot.json"));
    }
}
