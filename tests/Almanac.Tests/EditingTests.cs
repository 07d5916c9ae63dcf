using System.IO;
using System.Linq;
using Xunit;

namespace Almanac.Tests;

/// <summary>Issue 10: the settings window edits each kind of setting through Almanac's write path, refuses, resets,
/// undoes and journals, as the player does it in the example host.</summary>
public class EditingTests
{
    private static readonly string[] Open = { "click Cyribex_Almanac_ModSettings", "click Sample Mod::Plugin" };

    private static string Run(Host host, params string[] lines) => host.Run(Open.Concat(lines).ToArray());

    [Fact]
    public void Row_editors_write_each_kind_to_the_cfg()
    {
        using var host = new Host();
        // Level = 3 makes the mod's own Level drawer fail, so the plain number editor shows
        // instead.
        File.WriteAllText(host.File("example.sample.cfg"), "[Looks]\n\nLevel = 3\n");
        string output = Run(host, "slide Speed::Slider 2.26", "click Enabled::Value", "click Count::More", "type Count::Field 42", "wait 0.5", "show",
            "type Greeting::Value Hi there", "type Search Choices", "click Mode::Value", "click Quality::Choices", "click Option2",
            "type Search Position", "type Position::Component1 5.5", "click Advanced", "type Search Glow", "key PageUp", "key PageUp", "key PageUp",
            "wait 0.5", "show", "type Search Level", "show", "type Search Cooldown", "type Cooldown::Value 00:02:15");
        // 42 was typed but Count is written as 10, because the value is clamped to the allowed
        // range.
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod | Applied within the allowed range", output);
        Assert.Contains("Cooldown = 00:02:15", host.Text("example.sample.extra.cfg")); // raw text, for a type the mod taught the converter
        // The mods' own drawers: once they fail, the plain number editor takes their place.
        Assert.Contains("Glow | Owner: Each player | Mod: Sample Mod | Glow above 1 cannot be drawn. · Changed this session | 1.25  [Less -] [More +]", output);
        Assert.Contains("Level | Owner: Each player | Mod: Sample Mod | Level 3 cannot be drawn. · Changed from default | 3  [Less -] [More +]", output);
        string cfg = host.Text("example.sample.cfg");
        // Speed slid to 2.26 is stored as 2.25. Position's Component1 is y, so only y becomes 5.5.
        foreach (string line in new[] { "Speed = 2.25", "Enabled = false", "Count = 10", "Greeting = Hi there", "Mode = Slow", "Quality = High",
            "Position = {\"x\":1.0,\"y\":5.5,\"z\":3.0}", "Glow = 1.25" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void Dialog_editors_write_each_kind_to_the_cfg()
    {
        using var host = new Host();
        string output = Run(host, "type Search Armor", "click Armor::Edit", "click Option1", "click Apply",
            "type Search Notes", "click Notes::Edit", "paste Text One | Two", "click Save",
            "type Search Items", "click Items::Edit", "type Iron::Cell1 9", "click Apply", "click Items::Edit", "click List", "click Stone:4::Remove", "click Apply",
            "type Search Waves", "click Waves::Edit", "click Remove", "click Apply",
            "type Search Action", "click Action Key::Edit", "key F5", "type Search Shortcut", "click Shortcut::Edit", "key LeftAlt+G",
            "type Search Tint", "click Tint::Edit", "type G 0.25", "click Save",
            "type Search Count", "click Count::TextMode", "type Text 7", "click Save",
            "click Advanced", "type Search Level", "click Level::UguiButton1", "wait 0.5", "show");
        Assert.Contains("| Level 2  [", output);
        string cfg = host.Text("example.sample.cfg");
        // Tint's G of 0.25 becomes 0x40, since 0.25 × 255 = 63.75, rounded to 64. The shortcut is
        // stored with its main key first. The two pasted lines are stored with an escaped \n.
        // Items has Iron's cell set to 9, then Stone:4 removed in list mode.
        foreach (string line in new[] { "Armor = Legs", "Notes = One\\nTwo", "Items = Wood:2,Iron:9", "Waves = 5, 8", "Action Key = F5", "Shortcut = G + LeftAlt",
            "Tint = FF4000FF", "Count = 7", "Level = 2" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void Refusals_say_why_and_leave_the_cfg_unchanged()
    {
        using var host = new Host();
        // Each refused input leaves the cfg value as it was, which is checked at the end. Turning
        // Enabled off while Speed's raw editor is open closes that editor.
        string output = Run(host, "click Count::TextMode", "type Text abc", "show", "click Save", "click Cancel",
            "type Seed::Field -5", "type Greeting::Value", "click Speed::TextMode", "click Enabled::Value", "wait 0.5", "show", "click Speed::More",
            "type Search Build", "click Build Id::TextMode", "wait 0.5", "show", "type Search Cooldown", "type Cooldown::Value soon", "wait 0.5", "show");
        Assert.Contains("Cooldown | Owner: Each player | Mod: Sample Mod | String 'soon' was not recognized as a valid TimeSpan.", output);
        Assert.Contains("Cooldown = 00:01:30", host.Text("example.sample.extra.cfg"));
        Assert.Contains(" Invalid value.", output);
        Assert.Contains("Seed | Owner: Each player | Mod: Sample Mod | The mod did not retain the requested serialized value. | 42", output);
        Assert.Contains("Greeting | Owner: Each player | Mod: Sample Mod | A greeting cannot be empty. | Hello", output);
        Assert.Contains("Speed | Owner: Each player | Mod: Sample Mod | Turn on Enabled to change the speed. | 1.5", output);
        Assert.DoesNotContain("== dialog Speed", output); // the raw editor closed when its dependency turned off
        Assert.Contains("! Speed::More is not usable", output);
        Assert.Contains("! Build Id::TextMode is not usable", output);
        Assert.Contains("Build Id | Owner: Each player | Mod: Sample Mod | The mod marks this setting read-only.", output);
        string cfg = host.Text("example.sample.cfg");
        foreach (string line in new[] { "Count = 5", "Seed = 42", "Greeting = Hello", "Speed = 1.5", "Build Id = b-17" }) Assert.Contains(line, cfg);
    }

    [Fact]
    public void Reset_one_and_a_section_with_preview_and_skips()
    {
        using var host = new Host();
        string output = Run(host, "type Count::Field 3", "click Count::Reset", "click Enabled::Value", "type Seed::Field 7", "click General::ResetSection", "show",
            "click Confirm", "type Search Locked", "click Locked::ResetSection", "show", "click Confirm", "wait 0.5", "show");
        // The section preview lists only values that differ from their default. Count was reset
        // just before, so it is not among them.
        Assert.Contains("General.Enabled: false → true\nGeneral.Seed: 7 → 42\nChanges: 2 · Skipped: 0", output);
        Assert.Contains("Locked.Build Id: The owning mod or server marks this setting read-only.", output);
        // Build Id is read-only, so the Locked reset applies nothing and counts it as skipped.
        Assert.Contains("Applied: 0 · Pending: 0 · Skipped: 1 · Failed: 0 · The owning mod or server marks this setting read-only.", output);
        string cfg = host.Text("example.sample.cfg");
        foreach (string line in new[] { "Count = 5", "Enabled = true", "Seed = 42" }) Assert.Contains(line, cfg);
    }

    [Fact]
    public void Undo_restores_the_value_from_before_the_session_and_the_footer_counts()
    {
        using var host = new Host();
        // Count goes 5 → 3 → 4. Undo brings back 5, the value from before the session, not 3.
        string output = Run(host, "wait 0.5", "show", "type Count::Field 3", "type Count::Field 4", "wait 0.5", "show", "click Count::Undo", "wait 0.5", "show",
            "click Advanced", "type Search Token", "type Token::Value abc123", "wait 0.5", "show",
            "type Search", "click Synced Mod::Plugin", "connect admin", "wait 1.5", "type Spawn::Field 5", "show");
        // Selecting the mod writes Almanac's own Last Plugin preference: that is the first change of the session.
        Assert.Contains("Settings changed this session: 1\n", output);
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod | Applied · Changed this session | 4", output);
        // After Undo the count drops back to 1, which is Last Plugin alone.
        Assert.Contains("Settings changed this session: 1 | Applied: 1 · Pending: 0 · Skipped: 0 · Failed: 0", output);
        // Three changes: Last Plugin, Token and Spawn, with one still waiting for an owner
        // response.
        Assert.Contains("Settings changed this session: 3 | Pending owner responses: 1 | Need a restart: 1", output);
        Assert.Contains("Count = 5", host.Text("example.sample.cfg"));
    }

    [Fact]
    public void The_journal_records_each_change_redacts_secrets_and_keeps_its_size()
    {
        using var host = new Host();
        // The journal is capped at 64 KB. 3000 lines of 31 bytes make 93,000 bytes, over the
        // 65,536-byte cap.
        File.WriteAllText(host.File("com.cyribex.almanac.cfg"), "[Changes]\n\nJournal Size KB = 64\n");
        string journal = host.File(Path.Combine("Cyribex", "almanac", "journal.log"));
        Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
        File.WriteAllText(journal, string.Concat(Enumerable.Repeat("old line of an earlier session\n", 3000)));
        Run(host, "type Count::Field 3", "click Advanced", "type Search Token", "type Token::Value abc123");
        string text = File.ReadAllText(journal);
        Assert.True(new FileInfo(journal).Length <= 64 * 1024);
        // After trimming, the file still begins with an old line.
        Assert.StartsWith("old line", text);
        // Each journal line is tab-separated: file, section, key, write method, old value, new
        // value.
        Assert.Contains("example.sample.cfg\tGeneral\tCount\tNativeAssignment\t5\t3\n", text);
        // Both values of the secret are replaced in the journal, while the cfg keeps the real
        // value.
        Assert.Contains("example.sample.cfg\tText\tApi Token\tNativeAssignment\t[redacted]\t[redacted]\n", text);
        Assert.DoesNotContain("abc123", text);
        Assert.Contains("Api Token = abc123", host.Text("example.sample.cfg"));
    }

    [Fact]
    public void Almanac_edits_its_own_settings_and_they_take_effect()
    {
        using var host = new Host();
        // Setting Restart Phrases to "fast" makes Speed need a restart.
        string output = host.Run("click Cyribex_Almanac_ModSettings", "click Almanac (::Plugin", "click Advanced", "type Search Restart Phrases", "type Phrases::Value fast",
            "type Search", "click Sample Mod::Plugin", "type Search Speed", "click Speed::More", "wait 0.5", "show");
        Assert.Contains("Restart Phrases = fast", host.Text("com.cyribex.almanac.cfg"));
        Assert.Contains("Speed | Owner: Each player | Mod: Sample Mod | Applied | Restart required · Changed this session | 1.53", output);
        Assert.Contains("Need a restart: 2", output); // Speed by the phrase, Restart Phrases by its own description
        Assert.Contains("Speed = 1.53", host.Text("example.sample.cfg"));
    }
}
