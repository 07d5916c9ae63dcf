// The host's world: one installed mod whose settings cover every kind Almanac edits.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Example;

/// <summary>The display hints a mod hands to configuration managers, by field name.</summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Managers read these fields by name, so a renamed field is ignored without any error. A null
    /// nullable leaves the manager's own default.
    /// </summary>
    public bool? Browsable;
    public bool? IsAdvanced;
    public bool? ReadOnly;
    public string ListSeparator;
    public bool Multiline;
    public bool RequiresRestart;
    public Action<ConfigEntryBase> CustomDrawer;
    public Action<IDrawerScope, ConfigEntryBase> CustomUguiDrawer;
}

/// <summary>The part of a configuration manager's uGUI scope the sample's drawer uses, matched by name.</summary>
public interface IDrawerScope { void Label(string text, float width); void Button(string text, Action onClick, float width); }

[Flags] public enum Parts { None = 0, Head = 1, Body = 2, Legs = 4 }
public enum Mode { Off, Fast, Slow }

[BepInPlugin("example.sample", "Sample Mod", "1.0.0")]
public sealed class SampleMod : BaseUnityPlugin
{
    public ConfigFile Extra;

    private void Awake()
    {
        var enabled = Config.Bind("General", "Enabled", true, "Turns the mod on.");
        // The range clamps both on load and on set, so a stored 12 reads back as 10.
        Config.Bind("General", "Count", 5, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 10)));
        // Both arguments are lambdas, so Enabled's value and the message are read each time they
        // are asked for, not fixed at bind time.
        Config.Bind("General", "Speed", 1.5f, new ConfigDescription("How fast.", new AcceptableValueRange<float>(0f, 3f),
            new ZalraRia.Cyribex.Crucible.ConfigDependency(() => enabled.Value, () => "Turn on Enabled to change the speed.")));
        var seed = Config.Bind("General", "Seed", 42L, "Any whole number.");
        // Setting Value inside its own handler raises SettingChanged once more. That second pass
        // sees 0 and stops, so -5 ends as 0.
        seed.SettingChanged += (_, _) => { if (seed.Value < 0) seed.Value = 0; }; // the mod keeps no negative seed
        var greeting = Config.Bind("Text", "Greeting", "Hello", "A short text.");
        // The handler runs after the value is stored. This throw reaches the code that made the
        // change; it does not keep the empty text out.
        greeting.SettingChanged += (_, _) => { if (greeting.Value.Length == 0) throw new ArgumentException("A greeting cannot be empty."); };
        // The key contains "token", so the change journal records this setting's values as
        // [redacted].
        Config.Bind("Text", "Api Token", "", new ConfigDescription("A secret.", null, new ConfigurationManagerAttributes { IsAdvanced = true, RequiresRestart = true }));
        Config.Bind("Text", "Notes", "First line\nSecond line", new ConfigDescription("A multi-line text.", null, new ConfigurationManagerAttributes { Multiline = true }));
        Config.Bind("Text", "Items", "Wood:2,Stone:4,Iron:1", new ConfigDescription("A list.", null, new ConfigurationManagerAttributes { ListSeparator = "," }));
        // A list type the mod teaches BepInEx's converter (numbers joined by commas): Almanac edits it row by row.
        TomlTypeConverter.AddConverter(typeof(int[]), new TypeConverter { ConvertToString = (value, _) => string.Join(", ", (int[])value), ConvertToObject = (text, _) => text.Split(',').Select(int.Parse).ToArray() });
        // The converter above has to be added first, because Bind refuses a type with no
        // converter. int.Parse accepts the space after each comma, so "3, 5, 8" reads back as 3,
        // 5, 8.
        Config.Bind("Text", "Waves", new[] { 3, 5, 8 }, "Enemies in each wave.");
        Config.Bind("Choices", "Mode", Mode.Fast, "An enum.");
        // Head | Legs is 5.
        Config.Bind("Choices", "Armor", Parts.Head | Parts.Legs, "A flags enum.");
        // A value outside the list is replaced by the list's first value, so "Ultra" becomes
        // "Low".
        Config.Bind("Choices", "Quality", "Medium", new ConfigDescription("One of a list.", new AcceptableValueList<string>("Low", "Medium", "High")));
        Config.Bind("Keys", "Action Key", KeyCode.F7, "A key.");
        Config.Bind("Keys", "Shortcut", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), "A shortcut.");
        Config.Bind("Looks", "Tint", new Color(1f, 0.5f, 0f, 1f), "A color.");
        Config.Bind("Looks", "Offset", new Vector2(1f, 2f), "A 2D vector.");
        Config.Bind("Looks", "Position", new Vector3(1f, 2f, 3f), "A 3D vector.");
        Config.Bind("Looks", "Rotation", Quaternion.identity, "A rotation.");
        // Two advanced settings with the mod's own drawers: PageUp raises Glow (above 1 it cannot be drawn); Raise adds a Level (3 and up cannot be drawn).
        Config.Bind("Looks", "Glow", 0.5f, new ConfigDescription("Drawn by the mod.", null, new ConfigurationManagerAttributes { IsAdvanced = true, CustomDrawer = entry =>
        {
            // The check runs before the key is read. From 0.5, three presses give 0.75, 1.0 and
            // 1.25, and after that every draw fails.
            if ((float)entry.BoxedValue > 1f) throw new InvalidOperationException("Glow above 1 cannot be drawn.");
            if (Input.GetKeyDown(KeyCode.PageUp)) entry.BoxedValue = (float)entry.BoxedValue + 0.25f;
        } }));
        Config.Bind("Looks", "Level", 1, new ConfigDescription("Drawn by the mod in uGUI.", null, new ConfigurationManagerAttributes { IsAdvanced = true, CustomUguiDrawer = (scope, entry) =>
        {
            if ((int)entry.BoxedValue >= 3) throw new InvalidOperationException("Level 3 cannot be drawn.");
            scope.Label("Level " + entry.BoxedValue, 80);
            // The lambda reads the value when clicked, not when drawn. From 1, two clicks reach 3
            // and the next draw throws.
            scope.Button("Raise", () => entry.BoxedValue = (int)entry.BoxedValue + 1, 60);
        } }));
        Config.Bind("Locked", "Build Id", "b-17", new ConfigDescription("Read only.", null, new ConfigurationManagerAttributes { ReadOnly = true }));
        Config.Bind("Locked", "Debug Level", 0, new ConfigDescription("An advanced setting.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
        Config.Bind("Locked", "Hidden", "secret", new ConfigDescription("Never shown.", null, new ConfigurationManagerAttributes { Browsable = false }));
        Extra = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "example.sample.extra.cfg"), true);
        Extra.Bind("Extra", "Volume", 0.8f, "A setting in a second file.");
        // A type of the mod's own that it teaches BepInEx's converter: Almanac edits it as raw text.
        TomlTypeConverter.AddConverter(typeof(TimeSpan), new TypeConverter { ConvertToString = (value, _) => ((TimeSpan)value).ToString("c"), ConvertToObject = (text, _) => TimeSpan.Parse(text) });
        // The same order rule as Waves applies. "c" writes 90 seconds as 00:01:30, which
        // TimeSpan.Parse reads back.
        Extra.Bind("Extra", "Cooldown", TimeSpan.FromSeconds(90), "A duration.");
        // A data file the mod owns and checks (item counts are whole numbers), and a part it turns off while Almanac is installed.
        string loot = System.IO.Path.Combine(Paths.ConfigPath, "example.sample.loot.json");
        // The file is only written when missing, so edits to it survive a restart.
        if (!System.IO.File.Exists(loot)) System.IO.File.WriteAllText(loot, "{\"Wood\": 2, \"Stone\": 4}");
        // The check returns one message per item that is not a whole number, so "Wood": 2.5 gives
        // "Wood needs a whole count.". An empty array means the text passes.
        ZalraRia.Cyribex.Crucible.CyribexDataFiles.Register(new ZalraRia.Cyribex.Crucible.DataFileRegistration("example.sample", "loot.json", loot,
            text => ((System.Collections.Generic.Dictionary<string, object>)ZalraRia.Cyribex.Crucible.MiniJson.Parse(text)).Where(item => !(item.Value is double count && count == Math.Floor(count))).Select(item => item.Key + " needs a whole count.").ToArray()));
        // A YAML data file, the kind Almanac lists on its owner's page.
        string spawns = System.IO.Path.Combine(Paths.ConfigPath, "example.sample.spawns.yml");
        if (!System.IO.File.Exists(spawns)) System.IO.File.WriteAllText(spawns, "Boar: 3\nDeer: 2\n");
        ZalraRia.Cyribex.Crucible.CyribexDataFiles.Register(new ZalraRia.Cyribex.Crucible.DataFileRegistration("example.sample", "spawns.yml", spawns));
        ZalraRia.Cyribex.Crucible.CyribexStepAside.Declare("example.sample", "Sample Mod", "menu", "Settings menu", "com.cyribex.almanac", "Almanac");
    }
}
