// Stand-in for Crucible's world settings: per-world overrides of product settings that travel with the world,
// with the config value as fallback. Products register settings; Snapshot lists them for the current world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

public enum WorldSettingWriteStatus { Queued, Noop, Blocked, InvalidValue, Unavailable }

public sealed class WorldSettingWriteResult(WorldSettingWriteStatus status, EditDecision decision, bool applied)
{
    public WorldSettingWriteStatus Status { get; } = status;
    public EditDecision Decision { get; } = decision;
    public bool Applied { get; } = applied;
}

public sealed class WorldSettingMetadata
{
    internal WorldSettingMetadata(string productId, string key, ConfigEntryBase config, SessionSnapshot session)
    {
        ProductId = productId; Key = key; Config = config; WorldId = session.WorldId; Generation = session.Generation;
        WorldText = CyribexWorldSettings.Read(WorldId, key);
        Decision = CyribexBlockedOptions.QueryEdit(productId, "World." + key, ConfigScope.Synchronized, false);
    }
    public string ProductId { get; }
    public string Key { get; }
    public ConfigEntryBase Config { get; }
    public long WorldId { get; }
    public long Generation { get; }
    /// <summary>The world's own value as text, or null when the world uses the config value.</summary>
    public string WorldText { get; }
    public EditDecision Decision { get; }

    public WorldSettingWriteResult Set(string text) => CyribexWorldSettings.Write(this, text);
    public WorldSettingWriteResult Clear() => CyribexWorldSettings.Write(this, null);
}

public static class CyribexWorldSettings
{
    private sealed class Registration { internal string ProductId, Key; internal ConfigEntryBase Config; }
    private static readonly List<Registration> registered = new List<Registration>();
    private static readonly Dictionary<long, Dictionary<string, string>> worlds = new Dictionary<long, Dictionary<string, string>>();

    public static IDisposable Register(string productId, string key, ConfigEntryBase config)
    {
        var registration = new Registration { ProductId = productId, Key = key, Config = config };
        registered.Add(registration);
        return new Registered(() => registered.Remove(registration));
    }

    public static IReadOnlyList<WorldSettingMetadata> Snapshot()
    {
        var session = Plugin.Session;
        return registered.Select(row => new WorldSettingMetadata(row.ProductId, row.Key, row.Config, session)).ToArray();
    }

    /// <summary>The value in force: the world's own value when it has one, else the config value.</summary>
    public static object Effective(string key)
    {
        var row = registered.FirstOrDefault(item => item.Key == key) ?? throw new KeyNotFoundException(key);
        var text = Read(Plugin.Session.WorldId, key);
        return text == null ? row.Config.BoxedValue : TomlTypeConverter.ConvertToValue(text, row.Config.SettingType);
    }

    internal static string Read(long world, string key)
        => world != 0 && worlds.TryGetValue(world, out var values) && values.TryGetValue(key, out var text) ? text : null;

    internal static WorldSettingWriteResult Write(WorldSettingMetadata shown, string text)
    {
        var session = Plugin.Session;
        if (session.WorldId == 0 || session.WorldId != shown.WorldId || session.Generation != shown.Generation || !registered.Any(row => row.Key == shown.Key && row.Config == shown.Config))
            return new WorldSettingWriteResult(WorldSettingWriteStatus.Unavailable, shown.Decision, false);
        var decision = CyribexBlockedOptions.QueryEdit(shown.ProductId, "World." + shown.Key, ConfigScope.Synchronized, false);
        if (!decision.Allowed) return new WorldSettingWriteResult(WorldSettingWriteStatus.Blocked, decision, false);
        if (text != null)
        {
            try { text = Convert.ToString(TomlTypeConverter.ConvertToValue(text, shown.Config.SettingType), CultureInfo.InvariantCulture); }
            catch { return new WorldSettingWriteResult(WorldSettingWriteStatus.InvalidValue, decision, false); }
        }
        if (Read(session.WorldId, shown.Key) == text) return new WorldSettingWriteResult(WorldSettingWriteStatus.Noop, decision, true);
        // Only the authority writes the world; a remote admin's request waits for the host's echo.
        if (!session.IsAuthority) return new WorldSettingWriteResult(WorldSettingWriteStatus.Queued, decision, false);
        if (!worlds.TryGetValue(session.WorldId, out var values)) worlds[session.WorldId] = values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (text == null) values.Remove(shown.Key); else values[shown.Key] = text;
        return new WorldSettingWriteResult(WorldSettingWriteStatus.Queued, decision, true);
    }
}

internal sealed class Registered(Action remove) : IDisposable
{
    private Action remove = remove;
    public void Dispose() { remove?.Invoke(); remove = null; }
}
