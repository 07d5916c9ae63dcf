// Two Cyribex products as a maker's products register with Crucible. Keel: tiered settings (its preset in
// Almanac's catalog binds them), host-owned settings the world may override, a companion and a menu action that
// opens its own window. Thing, Keel's companion: one host-owned setting, lacking the second its host preset names.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace Example;

/// <summary>
/// The values of the synchronized Sea State setting, whose default is Calm.
/// </summary>
public enum Sea { Calm, Rough, Storm }

[BepInPlugin("com.cyribex.keel", "Keel", "1.0.0")]
public sealed class SampleProduct : BaseUnityPlugin
{
    /// <summary>
    /// Built on the first OpenLogbook call and then kept, so later calls reopen the same window
    /// instead of building another.
    /// </summary>
    private KitWindow logbook;

    private void Awake()
    {
        // Registers Keel's metadata under the same GUID as its BepInPlugin attribute, with a
        // local-only multiplayer policy.
        Plugin.Services.Register(new ProductMetadata("com.cyribex.keel", "Keel", new System.Version(1, 0), new System.Version(1, 0), new System.Version(1, 0), MultiplayerPolicy.LocalOnly, "Boat"));
        CyribexConfig.Bind(Config, "Display", "Ship Panel", true, "Show the ship panel.");
        CyribexConfig.Bind(Config, "Display", "Speed Unit", "Knots", "Unit of the speed readout.");
        CyribexConfig.Bind(Config, "Display", "Boat Camera Max Distance", 20f, "How far the boat camera pulls back.");
        CyribexConfig.Bind(Config, "Display", "Sail Opacity", 1f, "Opacity of the sail.");
        // The returned entry is registered on the next line so the world can override it. Its
        // range lets a value from 0 to 3.
        var wind = CyribexConfig.Bind(Config, "Sailing", "Wind Strength", 1f, new ConfigDescription("Wind force on sails.", new AcceptableValueRange<float>(0f, 3f)), ConfigScope.Synchronized);
        CyribexWorldSettings.Register("com.cyribex.keel", "Wind Strength", wind);
        var crew = CyribexConfig.Bind(Config, "Sailing", "Crew Size", 10, new ConfigDescription("Sailors aboard.", new AcceptableValueRange<int>(0, 250)), ConfigScope.Synchronized);
        CyribexWorldSettings.Register("com.cyribex.keel", "Crew Size", crew);
        var sea = CyribexConfig.Bind(Config, "Sailing", "Sea State", Sea.Calm, "How rough the sea runs.", ConfigScope.Synchronized);
        CyribexWorldSettings.Register("com.cyribex.keel", "Sea State", sea);
        // Sets Boat Camera Max Distance, Sail Opacity and Crew Size to Advanced and leaves Keel's
        // other settings unmarked. It also names com.cyribex.thing, SampleCompanion's GUID, as the
        // companion.
        SettingTiers.For("com.cyribex.keel").Set("Display", "Boat Camera Max Distance", SettingTier.Advanced)
            .Set("Display", "Sail Opacity", SettingTier.Advanced).Set("Sailing", "Crew Size", SettingTier.Advanced).Companion("com.cyribex.thing");
        // The title and description are delegates. The description ignores the language it is
        // given.
        CyribexMenu.Register("keel.logbook", () => "Logbook", OpenLogbook, language => "The voyages of this boat.");
    }

    private void OpenLogbook()
    {
        // Only the first call builds the window's text and Close button; later calls skip straight
        // to Open.
        if (logbook == null)
        {
            logbook = KitWindow.Create("Logbook", new Vector2(400, 200));
            KitCanvas.Text(logbook.Panel, "Voyages", "No voyages yet.", 16, Color.white, TMPro.TextAlignmentOptions.Left);
            // Close is bound to logbook.Close and the field keeps the window, so the next menu
            // click reopens it without rebuilding.
            KitButton.Create(logbook.Panel, "CloseLogbook", "Close", logbook.Close, new Vector2(300, -150), new Vector2(80, 32));
        }
        logbook.Open();
    }
}

[BepInPlugin("com.cyribex.thing", "Thing", "1.0.0")]
public sealed class SampleCompanion : BaseUnityPlugin
{
    private void Awake()
    {
        Plugin.Services.Register(new ProductMetadata("com.cyribex.thing", "Thing", new System.Version(1, 0), new System.Version(1, 0), new System.Version(1, 0), MultiplayerPolicy.LocalOnly, "Cog"));
        // Thing's only setting, bound with a synchronized scope.
        CyribexConfig.Bind(Config, "General", "Admin List Editable In Game", true, "Admins may edit the admin list in game.", ConfigScope.Synchronized);
    }
}
