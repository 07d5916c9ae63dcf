// Another configuration manager installed beside Almanac (the host loads it with --other-manager): its GUID, its
// toggle key setting General/Show Settings (F1) and its window's DisplayingWindow flag, which its key flips.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Example;

[BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
public sealed class OtherManager : BaseUnityPlugin
{
    private ConfigEntry<KeyboardShortcut> showSettings;

    public bool DisplayingWindow { get; set; }

    private void Awake() => showSettings = Config.Bind("General", "Show Settings", new KeyboardShortcut(KeyCode.F1), "Opens the window.");

    private void Update()
    {
        if (!Input.GetKeyDown(showSettings.Value.MainKey)) return;
        DisplayingWindow = !DisplayingWindow;
        Logger.LogInfo(DisplayingWindow ? "Configuration Manager window opened." : "Configuration Manager window closed.");
    }
}
