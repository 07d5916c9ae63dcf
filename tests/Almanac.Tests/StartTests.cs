/*
 * End-to-end start-up checks that drive a Host with scripted commands and assert on its combined
 * text output. One test opens the settings window from the menu button; the other starts headless
 * with --server and expects registration without any window.
 */
using Xunit;

namespace Almanac.Tests;

public class StartTests
{
    [Fact]
    public void Almanac_registers_and_its_menu_button_opens_the_settings_window()
    {
        using var host = new Host();
        string output = host.Run("click Cyribex_Almanac_ModSettings", "click Sample Mod::Plugin", "show");
        Assert.Contains("[Info   :   Almanac] Almanac registered.", output);
        Assert.Contains("== window Almanac", output);
        // The header shows the plugin's row count and its locked count.
        Assert.Contains("[Plugin Sample Mod (20) | Locked: 1]", output);
        Assert.Contains("Count | Owner: Each player | Mod: Sample Mod | 5", output);
    }

    [Fact]
    public void A_dedicated_server_registers_without_ui()
    {
        using var host = new Host();
        string output = host.Run("--server", "modsettings com.cyribex.almanac");
        Assert.Contains("Almanac registered on a headless process; no UI is created.", output);
        Assert.Contains("! cannot open com.cyribex.almanac", output);
    }
}
