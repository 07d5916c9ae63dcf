/*
 * End-to-end tests of who owns each setting of the example host's synced mod, run as single
 * player, client or admin. Each test opens the window on that plugin, acts, and checks the owner,
 * status and lock text on the printed rows, then what reached the config file or a saved profile.
 * Run prepends the two opening clicks, so every test's lines start inside the plugin. The waits
 * let time pass in the host so a row can move from a waiting status to its final one before the
 * next show.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Almanac.Tests;

/// <summary>Who owns a setting (example/SyncedMods.cs: ServerSync, ConditionalConfigSync, Jotunn, Crucible cheats, Burrow's Charter).</summary>
public class OwnershipTests
{
    private static string Run(Host host, params string[] lines) =>
        host.Run(new[] { "click Cyribex_Almanac_ModSettings", "click Synced Mod::Plugin" }.Concat(lines).ToArray());

    [Fact]
    public void Single_player_edits_synced_settings_and_names_their_owner()
    {
        using var host = new Host();
        // In single player a host-owned setting stays editable; typing 12 applies it and saves it
        // to the file.
        string output = Run(host, "show", "type Players::Field 12", "show");
        Assert.Contains("Max Players | Owner: Host or server | Mod: Synced Mod | 10", output);
        Assert.Contains("Music Volume | Owner: Each player | Mod: Synced Mod | 0.5", output);
        Assert.Contains("Max Players | Owner: Host or server | Mod: Synced Mod | Applied", output);
        Assert.Contains("Max Players = 12", host.Text("example.synced.cfg"));
    }

    [Fact]
    public void A_client_sees_server_settings_locked_with_reasons_and_keeps_them_out_of_profiles()
    {
        using var host = new Host();
        // The first show comes before the server has sent its configuration and the second after
        // it, so both the waiting text and each lock reason are printed; the profile is then saved
        // under the name Mine.
        string output = Run(host, "connect client", "wait 0.5", "click ServerSettings", "show", "wait 3.5", "show",
            "click Tool_profiles", "click Capture::Action", "click Capture::Action", "click Capture::Action", "type ProfileName Mine", "click Save chosen::Action");
        Assert.Contains("ServerSync / Max Players | Owner: Host or server | Mod: Synced Mod | Waiting for server configuration.", output);
        Assert.Contains("Max Players | Owner: Host or server | Mod: Synced Mod | Locked by the server through ServerSync.", output);
        Assert.Contains("Drop Rate | Owner: Host or server | Mod: Synced Mod | Locked by the server through ConditionalConfigSync.", output);
        Assert.Contains("Spawn Rate | Owner: Host or server | Mod: Synced Mod | Locked by the server through Jotunn; administrator access is required.", output);
        Assert.Contains("Fly | Owner: Unknown | Mod: Synced Mod | Admins only on this server.", output);
        // A client must not see this setting at all.
        Assert.DoesNotContain("Boss Seed", output);
        string profile = host.Text("Cyribex/almanac/profiles/Mine.json");
        Assert.Contains("Music Volume", profile);
        // The saved profile keeps the player-owned Music Volume but leaves out the host-owned Max
        // Players.
        Assert.DoesNotContain("Max Players", profile);
    }

    [Fact]
    public void An_admin_edit_waits_for_the_owner_then_applies_or_says_it_is_unconfirmed()
    {
        using var host = new Host();
        // As admin both edits first wait for the owner; Spawn Rate is confirmed after 3.5 seconds,
        // while Max Players is reported as not confirmed. The Burrow plugin's Max Depth then goes
        // through the same wait and apply.
        string output = Run(host, "connect admin", "wait 1.5", "type Players::Field 12", "type Spawn::Field 5", "show", "wait 3.5", "show",
            "wait 30", "show", "click Burrow::Plugin", "type Depth::Field 20", "show", "wait 3.5", "show");
        Assert.Contains("Spawn Rate | Owner: Host or server | Mod: Synced Mod | Waiting for the owner... | Synced", output);
        Assert.Contains("Spawn Rate | Owner: Host or server | Mod: Synced Mod | Applied | Synced", output);
        Assert.Contains("Max Players | Owner: Host or server | Mod: Synced Mod | Not confirmed yet. | Synced", output);
        Assert.Contains("Max Depth | Owner: Host or server | Mod: Burrow | Waiting for the owner...", output);
        Assert.Contains("Max Depth | Owner: Host or server | Mod: Burrow | Applied", output);
        Assert.Contains("Spawn Rate = 3", host.Text("example.synced.cfg"));
    }

    [Fact]
    public void The_owner_button_switches_who_may_edit_a_setting()
    {
        using var host = new Host();
        // Owner on Drop moves it from host to each player; on Fly it turns the label from Admins
        // only to Players may use and writes Players May Use = true.
        string output = Run(host, "type Search Drop", "show", "click Drop::Owner", "wait 0.5", "show", "type Search Fly", "show", "click Fly::Owner", "show");
        Assert.Contains("Drop Rate | Owner: Host or server | Mod: Synced Mod | 1", output);
        Assert.Contains("Drop Rate | Owner: Each player | Mod: Synced Mod | 1", output);
        Assert.Contains("[Owner Admins only]", output);
        Assert.Contains("[Owner Players may use]", output);
        Assert.Contains("Players May Use = true", host.Text("example.synced.cfg"));
    }

    [Fact]
    public void Two_sync_systems_claiming_one_setting_leave_its_owner_unknown_and_locked()
    {
        using var host = new Host();
        // Claim Twice is written before the host starts, so Max Players is claimed twice: its row
        // is hidden, its field is gone, and the file keeps 10.
        File.WriteAllText(host.File("example.synced.cfg"), "[Debug]\n\nClaim Twice = true\n");
        string output = Run(host, "click Advanced", "type Search Players", "show", "type Players::Field 12");
        Assert.DoesNotContain("Max Players |", output);
        Assert.Contains("! no field Players::Field", output);
        Assert.Contains("Claim Twice | Owner: Unknown | Mod: Synced Mod | The configuration owner could not be verified.", output);
        Assert.Contains("Max Players = 10", host.Text("example.synced.cfg"));
    }
}
