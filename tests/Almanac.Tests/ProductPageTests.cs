/*
 * End-to-end tests of a product's page in the example host: presets and their preview dialog, the
 * essential view opened from the mod settings list, world overrides and feature rows. Each test
 * runs one host session and splits its output on the show command, so shows[0] is everything
 * before the first show and shows[n] what followed the nth one. Assertions index those pieces to
 * check the state at a given step.
 */
using Xunit;

namespace Almanac.Tests;

/// <summary>
/// A Cyribex product's page (example/SampleProduct.cs: Keel with its companion Thing): presets, the essential view
/// opened from the Mod settings list, world overrides and the product's menu actions.
/// </summary>
public class ProductPageTests
{
    /// <summary>
    /// The first constant opens that product from the mod settings list; the second scrolls the
    /// settings pane so the lower preset and world rows are printed.
    /// </summary>
    private const string Keel = "modsettings com.cyribex.keel", Down = "scroll Settings 2000";

    /// <summary>What each "show" printed, in order (index 1 is the first).</summary>
    private static string[] Shows(string output) => output.Split("> show");

    [Fact]
    public void Almanacs_minimal_display_preset_previews_confirms_applies_and_saves()
    {
        using var host = new Host();
        // Clicking the preset opens a preview listing each change; Confirm applies it and saves
        // the file.
        var shows = Shows(host.Run("click Cyribex_Almanac_ModSettings", "click Preset_almanac:variant", "show", "click Confirm",
            "type Search Highlight", "show"));
        Assert.Contains("== dialog Preset: Minimal display", shows[1]);
        Assert.Contains("Highlight Changes: On → Off", shows[1]);
        Assert.Contains("Preset applied and saved.", shows[2]);
        Assert.Contains("Highlight Changes | Owner: Each player | Mod: Almanac  [Value Off]", shows[2]);
        Assert.Contains("Highlight Changes = false", host.Text("com.cyribex.almanac.cfg"));
    }

    [Fact]
    public void A_preset_that_cannot_bind_says_why_and_a_host_preset_waits_for_the_host()
    {
        using var host = new Host();
        // The first preset cannot bind a required setting, so clicking it opens no dialog; after
        // connecting as a client the same row says host presets need the owning host.
        var shows = Shows(host.Run(Keel, Down, "show", "click Preset_thing:variant", "show",
            "connect client", Keel, Down, "show"));
        Assert.Contains("Preset unavailable: a required setting is missing.  [Preset_thing:variant Preset: Manual]", shows[1]);
        Assert.DoesNotContain("== dialog", shows[2]);
        Assert.Contains("Host presets must be applied on the owning host.  [Preset_thing:variant Preset: Manual]", shows[3]);
    }

    [Fact]
    public void The_mod_settings_list_opens_the_essential_view_with_tiers_companions_all_settings_and_server_rows()
    {
        using var host = new Host();
        var shows = Shows(host.Run(Keel, "show", Down, "show", "type Search opacity", "show", "type Search ",
            "click AllSettings", "show", "connect client", Keel, "show", "click ServerSettings", "show", "click Sailing / Wind Strength::More"));
        // shows[0] also holds the opening command's output, so this checks the product was opened
        // from the list.
        Assert.Matches(@"mod settings: .*com\.cyribex\.keel.*\nopened com\.cyribex\.keel", shows[0]);
        Assert.Contains("[AllSettings All settings in Almanac]", shows[1]);
        Assert.Contains("Ship Panel | Show the ship panel.", shows[1]);
        // Sail Opacity stays out of the essential view until a search names it.
        Assert.DoesNotContain("Sail Opacity", shows[1] + shows[2]);
        Assert.Contains("Admin List Editable In Game | Admins may edit the admin list in game. | Owner: Host or server | Mod: Thing", shows[2]);
        Assert.Contains("Sail Opacity | Opacity of the sail.", shows[3]);
        Assert.Contains("[Plugin Thing (1)]", shows[4]);
        // As a client the view lists the companion plugin but no All settings button.
        Assert.DoesNotContain("[AllSettings", shows[4]);
        Assert.Contains("[ServerSettings + Set by the server (2 settings)]", shows[5]);
        Assert.DoesNotContain("Wind Strength", shows[5]);
        Assert.Contains("Sailing / Wind Strength | Wind force on sails. | Owner: Host or server | Mod: Keel | The host sets this option. | 1", shows[6]);
        // The host-owned row is shown to the client, but its More button is refused.
        Assert.Contains("! Sailing / Wind Strength::More is not usable", shows[6]);
    }

    [Fact]
    public void A_world_value_is_set_and_cleared_and_an_invalid_value_says_why()
    {
        using var host = new Host();
        // Typing 2 sets the world value and Clear returns it to 1; Edit opens the Sea State
        // dialog, where an invalid text lists the allowed values; More on Crew Size then yields
        // 12.
        var shows = Shows(host.Run("world", Keel, Down, "type World::Field 2", "show", "click World::Clear", "show",
            "click World::Edit", "type Text Stormy", "show", "click Cancel", "type Search crew", "click Sailing / Crew Size::More", "show"));
        Assert.Contains("Sailing / Wind Strength | 2 | Wind force on sails. | World: 2 | Applied", shows[1]);
        Assert.Contains("Sailing / Wind Strength | 1 | Wind force on sails. | World: 1 | Applied", shows[2]);
        Assert.Contains("== dialog Sailing / Sea State", shows[3]);
        Assert.Contains("Allowed values: Calm, Rough, Storm.", shows[3]);
        Assert.Contains("Sailing / Crew Size | 12 | Sailors aboard. | World: 12 | Applied", shows[4]); // a whole step over 0 to 250
        Assert.Contains("Wind Strength = 1", host.Text("com.cyribex.keel.cfg"));
    }

    [Fact]
    public void A_world_edit_is_unavailable_before_a_world_queued_off_the_host_stale_after_a_change_and_blocked_for_a_player()
    {
        using var host = new Host();
        // The first edit has no world loaded; as admin the edit is queued; after a world loads the
        // earlier edit is stale; as a client the row only says the host sets it.
        var shows = Shows(host.Run(Keel, Down, "type World::Field 2", "show", "connect admin", Keel, Down,
            "type World::Field 2", "show", "world", "type World::Field 2", "show", "connect client", Keel, Down, "show"));
        Assert.Contains("World editing is unavailable; refresh this view.", shows[1]);
        Assert.Contains("World: 1 | Queued; waiting for the world value.", shows[2]);
        Assert.Contains("The world or session changed; reopen this edit.", shows[3]);
        Assert.Contains("World: 1 | The host sets this option.", shows[4]);
    }

    [Fact]
    public void A_feature_row_opens_the_feature_and_the_settings_window_returns_when_it_closes()
    {
        using var host = new Host();
        // Opening the feature hides the settings window; closing the feature and waiting brings it
        // back with the feature row.
        var shows = Shows(host.Run(Keel, "click Feature_keel.logbook", "show", "click CloseLogbook", "wait 0.5", "show"));
        Assert.Contains("== window Logbook", shows[1]);
        Assert.DoesNotContain("== window Almanac", shows[1]);
        Assert.Contains("== window Almanac", shows[2]);
        Assert.Contains("[Feature_keel.logbook Logbook]", shows[2]);
    }
}
