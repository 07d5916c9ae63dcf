using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Almanac.Tests;

/// <summary>Issue 15: the toggle key beside another config manager, the menu buttons, keys and gamepad in the window,
/// Pause Game and closing with changes that need a restart, as the player does it in the example host.</summary>
public class InputTests
{
    // Gamepad buttons as the game stand-in maps them: A, B, X, Y, LB, RB, Back, Start, LT, RT, d-pad up, down, left, right.
    private const string A = "key JoystickButton0", B = "key JoystickButton1", X = "key JoystickButton2", Y = "key JoystickButton3",
        LB = "key JoystickButton4", RB = "key JoystickButton5", Back = "key JoystickButton6", LT = "key JoystickButton8",
        RT = "key JoystickButton9", Down = "key JoystickButton11";

    /// <summary>
    /// Replaces Almanac's own config before the host starts.
    /// </summary>
    private static void Settings(Host host, string lines) => File.WriteAllText(host.File("com.cyribex.almanac.cfg"), lines);

    [Fact]
    public void Auto_leaves_a_shared_key_to_the_other_manager_and_AlwaysOwnKey_keeps_it_with_one_warning()
    {
        using var host = new Host();
        Settings(host, "[General]\nToggle Key = F1\n");
        // "--other-manager" starts the host with a second manager bound to F1. Under Auto, F1
        // opens that manager; after Coexistence is switched to AlwaysOwnKey, F1 opens Almanac.
        string output = host.Run("--other-manager", "key F1", "show", "key F1", "click Cyribex_Almanac_ModSettings",
            "click Coexistence::Value", "key Escape", "key F1", "frames 1", "show", "key F1", "frames 40", "key F1", "frames 40");
        Assert.Contains("Almanac leaves F1 to Configuration Manager; open it from Mod settings in the game menu", output);
        Assert.Contains("Configuration Manager window opened.\n> show\nmain menu:", output);
        Assert.Contains("Configuration Manager window opened.\n> frames 1\n> show\n== window Almanac", output);
        // The shared-key warning appears only once, even though F1 is pressed several more times.
        Assert.Single(Regex.Matches(output, "Almanac's key F1 is also used by Configuration Manager."));
        Assert.Contains("Coexistence = AlwaysOwnKey", host.Text("com.cyribex.almanac.cfg"));
    }

    [Fact]
    public void Menu_buttons_open_almanac_from_both_menus_until_switched_off()
    {
        using var host = new Host();
        string output = host.Run("menu", "key DownArrow", "key UpArrow", "key Return", "frames 1", "click Menu Buttons::Value", "key Escape",
            "menu", "show", "key DownArrow", "key UpArrow", "key Return", "show");
        Assert.Contains("crucible menu: keel.logbook Logbook | almanac Mod settings", output);
        // Up from the first menu button reaches the Mod settings button spliced above it; once removed, up stays put.
        Assert.Contains("> click Menu Buttons::Value\nclicked", output);
        Assert.Contains("crucible menu: keel.logbook Logbook\n> show\nmain menu: Settings | Exit\n", output);
        // Once the buttons are switched off, Up from the first menu button stays there and Return
        // selects Settings.
        Assert.Contains("> key Return\n> show\nselected: Settings\n", output);
        Assert.Contains("Menu Buttons = false", host.Text("com.cyribex.almanac.cfg"));
    }

    [Fact]
    public void Gamepad_moves_between_panes_and_rows_nudges_resets_and_activates()
    {
        using var host = new Host();
        // RB moves to the settings pane and Down to Count; the first show follows RT. After LT and
        // X, Count is 5 again, and that value is saved.
        string output = host.Run("click Cyribex_Almanac_ModSettings", "click Sample Mod::Plugin", RB, Down, RT, "show", LT, X, "show",
            Back, "show", LB, "show", A, "frames 2", "show", Y, "show");
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod | Applied within the allowed range · Changed this session | 10", output);
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod | Applied | 5", output);
        Assert.Contains("selected: Tool_profiles Profiles", output);
        Assert.Contains("selected: Plugin Almanac (14)", output);
        Assert.Contains("Toggle Key | Owner: Each player | Mod: Almanac", output);
        Assert.Contains("selected: Search", output);
        Assert.Contains("Count = 5", host.Text("example.sample.cfg"));
    }

    [Fact]
    public void Escape_and_B_close_the_topmost_first_and_the_game_menus_do_not_react()
    {
        using var host = new Host();
        Settings(host, "[General]\nToggle Key = F7\n");
        string output = host.Run("click Cyribex_Almanac_ModSettings", "click Toggle Key::TextMode", B, "show", B, "show",
            "click Settings", "key F7", "key Escape", "show", "key Escape", "show");
        // The first B only leaves text mode, so the window stays open; the second B closes it.
        Assert.Contains($"> {B}\n> show\n== window Almanac", output);
        Assert.Contains($"> {B}\n> show\nmain menu: Settings | Exit | Cyribex_Almanac_ModSettings", output);
        // Escape closes Almanac over the game's Settings panel, which stays open until the next Escape.
        Assert.Contains("> key Escape\n> show\n> key Escape\n> show\nmain menu:", output);
    }

    [Fact]
    public void Pause_game_holds_a_single_player_world_only_while_almanac_made_the_pause()
    {
        using var host = new Host();
        Settings(host, "[General]\nToggle Key = F7\n[Window]\nPause Game = true\n");
        // In the second round, Escape opens the game's pause menu first, then F7 opens and closes
        // Almanac over it.
        string output = host.Run("world", "key F7", "show", "key Escape", "show", "key Escape", "key F7", "key F7", "show");
        Assert.Contains("game: paused\n> key Escape", output);
        Assert.Contains("> key Escape\n> show\ngame: running\n", output);
        // Opened over the pause menu, Almanac pauses, and on close leaves the pause to the menu.
        Assert.Contains("> key F7\n> show\ngame: paused, pause menu open\n", output);
    }

    [Fact]
    public void Closing_with_a_restart_change_summarizes_it_and_quit_runs_the_games_quit()
    {
        using var host = new Host();
        Settings(host, "[General]\nToggle Key = F7\n");
        string output = host.Run("world", "key F7", "frames 1", "click Sample Mod::Plugin", "click Advanced", "click Api Token::TextMode",
            "type Text abc", "click Save", "key Escape", "show", "click Option1");
        Assert.Contains("== dialog Need a restart: Text / Api Token", output);
        Assert.Contains("clicked Option1\nthe game quits", output);
        Assert.Contains("Api Token = abc", host.Text("example.sample.cfg"));
    }
}
