// The host's world: one installed mod whose settings cover every kind Almanac edits.
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Example;

/// <summary>The display hints a mod hands to configuration managers, by field name.</summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool? IsAdvanced;
    public bool? ReadOnly;
    public string ListSeparator;
    public bool Multiline;
}

[Flags] public enum Parts { None = 0, Head = 1, Body = 2, Legs = 4 }
public enum Mode { Off, Fast, Slow }

[BepInPlugin("example.sample", "Sample Mod", "1.0.0")]
public sealed class SampleMod : BaseUnityPlugin
{
    public ConfigFile Extra;

    private void Awake()
    {
        Config.Bind("General", "Enabled", true, "Turns the mod on.");
        Config.Bind("General", "Count", 5, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 10)));
        Config.Bind("General", "Speed", 1.5f, new ConfigDescription("How fast.", new AcceptableValueRange<float>(0f, 3f)));
        Config.Bind("General", "Seed", 42L, "Any whole number.");
        Config.Bind("Text", "Greeting", "Hello", "A short text.");
        Config.Bind("Text", "Notes", "First line\nSecond line", new ConfigDescription("A multi-line text.", null, new ConfigurationManagerAttributes { Multiline = true }));
        Config.Bind("Text", "Items", "Wood,Stone,Iron", new ConfigDescription("A list.", null, new ConfigurationManagerAttributes { ListSeparator = "," }));
        Config.Bind("Choices", "Mode", Mode.Fast, "An enum.");
        Config.Bind("Choices", "Armor", Parts.Head | Parts.Legs, "A flags enum.");
        Config.Bind("Choices", "Quality", "Medium", new ConfigDescription("One of a list.", new AcceptableValueList<string>("Low", "Medium", "High")));
        Config.Bind("Keys", "Action Key", KeyCode.F7, "A key.");
        Config.Bind("Keys", "Shortcut", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), "A shortcut.");
        Config.Bind("Looks", "Tint", new Color(1f, 0.5f, 0f, 1f), "A color.");
        Config.Bind("Looks", "Offset", new Vector2(1f, 2f), "A 2D vector.");
        Config.Bind("Looks", "Position", new Vector3(1f, 2f, 3f), "A 3D vector.");
        Config.Bind("Looks", "Rotation", Quaternion.identity, "A rotation.");
        Config.Bind("Locked", "Build Id", "b-17", new ConfigDescription("Read only.", null, new ConfigurationManagerAttributes { ReadOnly = true }));
        Config.Bind("Locked", "Debug Level", 0, new ConfigDescription("An advanced setting.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
        Config.Bind("Locked", "Hidden", "secret", new ConfigDescription("Never shown.", null, new ConfigurationManagerAttributes { Browsable = false }));
        Extra = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "example.sample.extra.cfg"), true);
        Extra.Bind("Extra", "Volume", 0.8f, "A setting in a second file.");
    }
}
