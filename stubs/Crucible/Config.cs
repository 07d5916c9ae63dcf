// Stand-in for Crucible's config service (CyribexConfig): binds product settings through BepInEx's ConfigFile
// and records their metadata (owning product, scope, visibility, edit decision), amends values through the
// owner, persists a player's own value beside server values, and resolves per-entry presentation and dependency tags.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Who owns a setting's value. Local (Client) is each player's; Synchronized (Server) is the host's.</summary>
public enum ConfigScope { Local, Client = Local, Synchronized, Server = Synchronized, SynchronizedClient, Host, LockedCheat }

public enum ConfigVisibility { Normal, Hidden }

public sealed class ConfigEntryMetadata
{
    internal ConfigEntryMetadata(ConfigEntryBase entry, string productId, ConfigScope scope, ConfigVisibility visibility)
    { Entry = entry; ProductId = productId; Scope = scope; Visibility = visibility; }
    public ConfigEntryBase Entry { get; }
    public string ProductId { get; }
    public ConfigScope Scope { get; }
    public ConfigVisibility Visibility { get; }
    /// <summary>Whether this session may edit the entry now.</summary>
    public EditDecision Decision => CyribexBlockedOptions.QueryEdit(ProductId, Entry.Definition.Section + "." + Entry.Definition.Key, Scope, false);
}

public readonly struct AmendResult(bool applied, EditDecision decision)
{
    public bool Applied { get; } = applied;
    public EditDecision Decision { get; } = decision;
}

public static class CyribexConfig
{
    private static readonly ConditionalWeakTable<ConfigEntryBase, ConfigEntryMetadata> metadata = new ConditionalWeakTable<ConfigEntryBase, ConfigEntryMetadata>();
    private static readonly ConditionalWeakTable<ConfigFile, object> staging = new ConditionalWeakTable<ConfigFile, object>();
    private static object constructing;

    public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description,
        ConfigScope scope = ConfigScope.Local, ConfigVisibility visibility = ConfigVisibility.Normal)
        => Bind(config, section, key, defaultValue, new ConfigDescription(description ?? ""), scope, visibility);

    public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, ConfigDescription description,
        ConfigScope scope = ConfigScope.Local, ConfigVisibility visibility = ConfigVisibility.Normal)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        var entry = config.Bind(section, key, defaultValue, description);
        string product = config.OwnerMetadata?.GUID ?? System.IO.Path.GetFileNameWithoutExtension(config.ConfigFilePath);
        metadata.Remove(entry);
        metadata.Add(entry, new ConfigEntryMetadata(entry, product, scope, visibility));
        return entry;
    }

    public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata value)
    {
        value = null;
        return entry != null && metadata.TryGetValue(entry, out value);
    }

    /// <summary>Writes a value through the entry's owner; says whether it applied.</summary>
    public static AmendResult Amend(ConfigEntryBase entry, object value)
    {
        if (!TryGetMetadata(entry, out var meta)) return new AmendResult(false, new EditDecision(false, EditBlockReason.NotCrucible));
        var decision = meta.Decision;
        if (!decision.Allowed) return new AmendResult(false, decision);
        entry.BoxedValue = value;
        bool hostsValue = meta.Scope == ConfigScope.Local || Plugin.Session.IsAuthority;
        if (hostsValue && !entry.ConfigFile.SaveOnConfigSet) PersistOwnValue(entry);
        return new AmendResult(true, decision);
    }

    /// <summary>Writes only this entry's value to its file on disk, leaving every other line as the file holds it.</summary>
    public static void PersistOwnValue(ConfigEntryBase entry)
    {
        var token = new object();
        var previous = constructing;
        constructing = token;
        try
        {
            var file = new ConfigFile(entry.ConfigFile.ConfigFilePath, false);
            staging.Add(file, token);
            var bind = typeof(ConfigFile).GetMethods().First(method => method.Name == "Bind" && method.IsGenericMethodDefinition &&
                method.GetParameters().Length == 3 && method.GetParameters()[0].ParameterType == typeof(ConfigDefinition));
            var copy = (ConfigEntryBase)bind.MakeGenericMethod(entry.SettingType).Invoke(file,
                new[] { entry.Definition, entry.DefaultValue, new ConfigDescription(entry.Description.Description, entry.Description.AcceptableValues) });
            copy.BoxedValue = entry.BoxedValue;
            file.Save();
        }
        finally { constructing = previous; }
    }

    /// <summary>The staging token while PersistOwnValue builds its private ConfigFile; null otherwise.</summary>
    public static object CurrentOwnValueStagingConstruction => constructing;
    public static bool IsOwnValueStagingConstructionPending(object token) => token != null && ReferenceEquals(token, constructing);
    public static bool IsOwnValueStaging(ConfigFile file) => file != null && staging.TryGetValue(file, out _);

    /// <summary>The label, section and help an entry shows; its owning product's ConfigPresentation tag supplies its own.</summary>
    public static ConfigPresentationText Presentation(ConfigEntryBase entry, string language, string label, string section, string help)
    {
        var tag = entry.Description.Tags?.OfType<IConfigPresentation>().FirstOrDefault();
        var own = tag != null && TryGetMetadata(entry, out var meta) && meta.ProductId == tag.ProductId ? tag.Resolve(entry, language) : null;
        return new ConfigPresentationText(own?.Label ?? label, own?.Section ?? section, own?.Help ?? help);
    }
}

public sealed class ConfigPresentationText(string label, string section, string help)
{
    public string Label { get; } = label;
    public string Section { get; } = section;
    public string Help { get; } = help;
}

internal interface IConfigPresentation
{
    string ProductId { get; }
    ConfigPresentationText Resolve(ConfigEntryBase entry, string language);
}

/// <summary>A description tag: the product's own text for an entry in a language.</summary>
public sealed class ConfigPresentation<T>(string productId, Func<ConfigEntry<T>, string, ConfigPresentationText> resolve) : IConfigPresentation
{
    public string ProductId { get; } = productId;
    public ConfigPresentationText Resolve(ConfigEntryBase entry, string language) => resolve((ConfigEntry<T>)entry, language);
}

/// <summary>A description tag: the entry shows and is enabled only while the conditions hold.</summary>
public sealed class ConfigDependency(Func<bool> enabled, Func<string> reason, Func<bool> visible = null)
{
    public Func<bool> Enabled { get; } = enabled;
    public Func<string> Reason { get; } = reason;
    public Func<bool> Visible { get; } = visible;
}
