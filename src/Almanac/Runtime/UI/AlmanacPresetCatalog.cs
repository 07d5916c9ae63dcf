/*
 * Builds, once, a fixed read-only catalog of configuration presets that the UI offers per product.
 * Each Add call appends two entries in order: a defaults choice with no changed values, then a
 * named variant whose flat key/value array becomes a dictionary of overrides. Add checks each
 * product's declared keys for duplicates and checks that every overridden key is declared. A
 * failed check throws during static initialization, so a bad catalog fails on first use. All
 * exposes the whole list, and For filters it by product id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Runtime.UI;

internal static class AlmanacPresetCatalog
{
    /// <summary>
    /// Returns the same read-only instance on every call.
    /// </summary>
    internal static IReadOnlyList<AlmanacPresetChoice> All => choices;
    /// <summary>
    /// String == is ordinal, so product ids must match exactly; an unknown product yields an empty
    /// sequence, and a known one yields its defaults and variant entries in catalog order.
    /// </summary>
    internal static IEnumerable<AlmanacPresetChoice> For(string product) => choices.Where(choice => choice.Product == product);

    /// <summary>
    /// The twenty Add calls produce forty entries, two per product, in the order written here.
    /// </summary>
    private static IReadOnlyList<AlmanacPresetChoice> Create()
    {
        var result = new List<AlmanacPresetChoice>();
        // The changed array is flat pairs of key then value, so here "Display/Highlight Changes"
        // maps to "false"; declared keys such as "Window/Window Scale" belong to the preset but
        // get no override value.
        Add("almanac", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "Window/Window Scale", "Window/Window Opacity", "Display/Highlight Changes" },
            new[] { "Display/Highlight Changes", "false" }, result);
        Add("barter", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "Interface/Price Tips", "Interface/Sell Panel", "Interface/Show Purse" },
            new[] { "Interface/Price Tips", "false", "Interface/Sell Panel", "false", "Interface/Show Purse", "false" }, result);
        Add("beacon", Cyribex.Crucible.ConfigScope.Local, "Preset: Reconnect",
            new[] { "Auto Join/Auto Join", "Auto Join/Auto Join Countdown Seconds", "Reconnect/Reconnect On Disconnect", "Reconnect/Reconnect Attempts" },
            new[] { "Auto Join/Auto Join", "false", "Reconnect/Reconnect On Disconnect", "true" }, result);

        // One array serves as both the declared keys and the source of the overrides, so the two
        // cannot drift apart.
        var bestiaryKeys = new[] {
            "2 - Crypt Mimic/Enabled", "3 - Greydwarf Slinger/Enabled", "4 - Rime Giant/Enabled", "5 - Kraken/Enabled",
            "8 - Skeleton Arsenal/Enabled", "25 - Crypt Executioner/Enabled", "28 - Bone Ballista/Enabled",
            "41 - Bog Hook/Enabled", "42 - Fuling Javelineer/Enabled", "43 - Slag Charred/Enabled", "44 - Marrow Lantern/Enabled" };
        // SelectMany turns each key into a key/"false" pair, for example "5 - Kraken/Enabled" then
        // "false", so eleven keys become a 22-element changed array.
        Add("bestiary", Cyribex.Crucible.ConfigScope.Synchronized, "Preset: Disable listed features", bestiaryKeys,
            bestiaryKeys.SelectMany(key => new[] { key, "false" }).ToArray(), result);

        Add("burrow", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "5a. Chest Preview/Show Item Icons", "5a. Chest Preview/Show Quality", "5a. Chest Preview/Sort Descending" },
            new[] { "5a. Chest Preview/Show Item Icons", "false", "5a. Chest Preview/Show Quality", "false" }, result);
        Add("cairn", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "4 - HUD/Show Day", "4 - HUD/Show Time", "4 - HUD/Show Weather", "4 - HUD/Show Forecast", "4 - HUD/Show Compass" },
            new[] { "4 - HUD/Show Day", "false", "4 - HUD/Show Weather", "false", "4 - HUD/Show Forecast", "false" }, result);
        // The dotted product id carries straight into the owner, giving "com.cyribex.crucible.ui".
        Add("crucible.ui", Cyribex.Crucible.ConfigScope.Local, "Preset: Quiet",
            new[] { "Notices/Stacked Notices", "Notices/Duration", "Notices/Maximum Visible" },
            new[] { "Notices/Maximum Visible", "1" }, result);

        var delveKeys = new[] { "Chests/Chests", "Bosses/Queen Return", "Bosses/Kall Return", "Creature Respawn/Camps", "Creature Respawn/Dungeon Spawners" };
        Add("delve", Cyribex.Crucible.ConfigScope.Synchronized, "Preset: Disable listed features", delveKeys,
            delveKeys.SelectMany(key => new[] { key, "false" }).ToArray(), result);
        Add("inscribe", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "6 - Display/Colored Item Names", "6 - Display/Tooltip Detail", "7 - Ground Glow/Ground Glow", "7 - Ground Glow/Loot Beam" },
            new[] { "6 - Display/Colored Item Names", "false", "6 - Display/Tooltip Detail", "Compact", "7 - Ground Glow/Ground Glow", "false", "7 - Ground Glow/Loot Beam", "false" }, result);
        Add("keel", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "Display/Ship Panel", "Display/Speed Unit", "Display/Boat Camera Max Distance", "Display/Sail Opacity" },
            new[] { "Display/Ship Panel", "false" }, result);
        Add("kindle", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "Recipe List/Search", "Recipe List/Favorites", "Recipe List/Favorites First" },
            new[] { "Recipe List/Favorites", "false", "Recipe List/Favorites First", "false" }, result);
        Add("larder", Cyribex.Crucible.ConfigScope.Local, "Preset: Detailed",
            new[] { "3 - Eating/Food Timers", "6 - Kitchen/Fermenter Timer" },
            new[] { "3 - Eating/Food Timers", "Always", "6 - Kitchen/Fermenter Timer", "true" }, result);
        Add("magpie", Cyribex.Crucible.ConfigScope.Local, "Preset: Quiet",
            new[] { "2 - Pickup/Pickup Range", "3 - Messages/Show Pickup Messages" },
            new[] { "3 - Messages/Show Pickup Messages", "false" }, result);
        Add("shepherd", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "2 - Feeding/Show Food On Troughs", "4 - Husbandry/Lore Detail", "4 - Husbandry/Show Callouts" },
            new[] { "2 - Feeding/Show Food On Troughs", "false", "4 - Husbandry/Lore Detail", "Compact", "4 - Husbandry/Show Callouts", "false" }, result);
        Add("solstice", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "Visuals/World Tint", "Visuals/Snow Cover", "Visuals/Frozen Water", "Visuals/Minimap Tint", "Visuals/Season Indicator", "Visuals/Heat Meter", "Music/Seasonal Music" },
            new[] { "Visuals/Season Indicator", "false", "Visuals/Heat Meter", "false", "Music/Seasonal Music", "false" }, result);
        Add("tempest", Cyribex.Crucible.ConfigScope.Local, "Preset: Quiet",
            new[] { "Notices/Warning Message", "Notices/HUD Badge", "Notices/Warning Sound" },
            new[] { "Notices/Warning Sound", "false" }, result);
        // Like bestiary and delve, this preset uses Synchronized scope rather than Local.
        Add("thing", Cyribex.Crucible.ConfigScope.Synchronized, "Preset: Manual",
            new[] { "General/Admin List Editable In Game", "Remote Configuration/Remote Config Editing" },
            new[] { "General/Admin List Editable In Game", "false", "Remote Configuration/Remote Config Editing", "false" }, result);
        Add("threshold", Cyribex.Crucible.ConfigScope.Local, "Preset: Minimal display",
            new[] { "2 - Hubs/Return To Hub", "5 - Map/Show Portal Pins" },
            new[] { "2 - Hubs/Return To Hub", "Off", "5 - Map/Show Portal Pins", "false" }, result);
        Add("timber", Cyribex.Crucible.ConfigScope.Local, "Preset: Slower camera",
            new[] { "Build Camera/Speed", "Build Camera/Run Multiplier" },
            new[] { "Build Camera/Speed", "5", "Build Camera/Run Multiplier", "1" }, result);
        Add("wayfarer", Cyribex.Crucible.ConfigScope.Local, "Preset: Quiet",
            new[] { "General/CloseMap", "General/ShowMessages", "General/TombstoneHints" },
            new[] { "General/ShowMessages", "false", "General/TombstoneHints", "false" }, result);
        // Copying to an array and wrapping it means callers holding the IReadOnlyList cannot cast
        // it back to a mutable List.
        return Array.AsReadOnly(result.ToArray());
    }

    /// <summary>
    /// Runs Create once, when the type is initialized; an exception thrown by Add surfaces as a
    /// TypeInitializationException on first access to the class.
    /// </summary>
    private static readonly IReadOnlyList<AlmanacPresetChoice> choices = Create();

    private static void Add(string product, Cyribex.Crucible.ConfigScope scope, string variant, string[] keys, string[] changed, List<AlmanacPresetChoice> result)
    {
        // The owner id is the product prefixed, for example "barter" becomes "com.cyribex.barter".
        var owner = "com.cyribex." + product;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Reads changed two items at a time, so it needs an even length or changed[i + 1] goes out
        // of range; a key repeated in changed makes Dictionary.Add throw.
        for (var i = 0; i < changed.Length; i += 2) values.Add(changed[i], changed[i + 1]);
        // Rejects a key list with duplicates (Distinct count smaller than Length), or any override
        // whose key is not declared, for example a misspelt key in changed.
        if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Length || values.Keys.Any(key => !keys.Contains(key)))
            throw new InvalidOperationException("Preset catalog contains an undeclared member.");
        // The defaults entry shares the variant's keys and scope but changes nothing, because its
        // value dictionary is empty.
        result.Add(new AlmanacPresetChoice(owner, product + ":defaults", "Preset: Defaults", scope, keys,
            new Dictionary<string, string>()));
        result.Add(new AlmanacPresetChoice(owner, product + ":variant", variant, scope, keys, values));
    }
}
