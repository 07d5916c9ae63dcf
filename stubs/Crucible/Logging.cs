// Stand-in for Crucible's logging: product logs over a BepInEx log source gated by the verbosity policy
// (CyribexLog, LogPolicy), and the console filter with per-source rules in "source=level;..." text that
// counts what each source wrote and what the filter hid (CyribexLogging). Kept in Crucible's own config file.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible;

public enum LogSeverity { Debug, Info, Warning, Error }
public enum LogVerbosity { Quiet, Normal, Verbose }
public enum ConsoleFilterLevel { All, Info, Warning, Error, None }

public sealed class CyribexLog
{
    private readonly ManualLogSource source;
    private readonly string product;
    private CyribexLog(ManualLogSource source, string product) { this.source = source; this.product = product; }

    public static CyribexLog For(ManualLogSource source, string product) => new CyribexLog(source ?? throw new ArgumentNullException(nameof(source)), product);

    /// <summary>Quiet writes warnings and errors, Normal adds information, Verbose adds debug lines.</summary>
    public bool IsEnabled(LogSeverity severity)
    {
        var level = CyribexLogging.Policy.LevelFor(product);
        return severity switch { LogSeverity.Debug => level >= LogVerbosity.Verbose, LogSeverity.Info => level >= LogVerbosity.Normal, _ => true };
    }
    public void Debug(string message) { if (IsEnabled(LogSeverity.Debug)) source.LogDebug(message); }
    public void Info(string message) { if (IsEnabled(LogSeverity.Info)) source.LogInfo(message); }
    public void Warning(string message) { if (IsEnabled(LogSeverity.Warning)) source.LogWarning(message); }
    public void Error(string message) { if (IsEnabled(LogSeverity.Error)) source.LogError(message); }
}

public sealed class LogPolicy
{
    private readonly Dictionary<string, LogVerbosity> overrides = new Dictionary<string, LogVerbosity>(StringComparer.Ordinal);
    public LogVerbosity Level { get; set; } = LogVerbosity.Normal;
    public IReadOnlyDictionary<string, LogVerbosity> Overrides => overrides;
    public LogVerbosity LevelFor(string product) => product != null && overrides.TryGetValue(product, out var level) ? level : Level;
    public void SetOverride(string product, LogVerbosity level) { overrides[Names.Check(product)] = level; }
    public void RemoveOverride(string product) => overrides.Remove(product);
    internal string Format() => Names.Format(overrides);
    internal void Load(string text) { var parsed = Names.Parse<LogVerbosity>(text); overrides.Clear(); foreach (var pair in parsed) overrides[pair.Key] = pair.Value; }
}

public sealed class ConsoleFilter
{
    private readonly Dictionary<string, ConsoleFilterLevel> rules = new Dictionary<string, ConsoleFilterLevel>(StringComparer.Ordinal);
    public bool Enabled { get; set; }
    public IReadOnlyDictionary<string, ConsoleFilterLevel> Rules => rules;
    /// <summary>The source's own rule, else the "*" rule, else All.</summary>
    public ConsoleFilterLevel LevelFor(string source)
        => rules.TryGetValue(source ?? "", out var level) || rules.TryGetValue("*", out level) ? level : ConsoleFilterLevel.All;
    public void Set(string source, ConsoleFilterLevel level) { rules[Names.Check(source)] = level; }
    public void Remove(string source) => rules.Remove(source);
    public string Format() => Names.Format(rules);
    /// <summary>Replaces the rules with "source=level;..." text; throws FormatException on a bad rule.</summary>
    public void Load(string text) { var parsed = Names.Parse<ConsoleFilterLevel>(text); rules.Clear(); foreach (var pair in parsed) rules[pair.Key] = pair.Value; }
    internal bool Shows(string source, LogLevel level)
    {
        int rank = (level & (LogLevel.Fatal | LogLevel.Error)) != 0 ? 3 : (level & LogLevel.Warning) != 0 ? 2 : (level & (LogLevel.Message | LogLevel.Info)) != 0 ? 1 : 0;
        return !Enabled || rank >= (int)LevelFor(source);
    }
}

public sealed class LogSourceCounts(string source)
{
    public string Source { get; } = source;
    public long Written { get; internal set; }
    public long Hidden { get; internal set; }
}

public static class CyribexLogging
{
    private static readonly Dictionary<string, LogSourceCounts> counters = new Dictionary<string, LogSourceCounts>(StringComparer.Ordinal);
    private static ConfigEntry<LogVerbosity> level;
    private static ConfigEntry<string> products, rules;
    private static ConfigEntry<bool> console, disk;

    public static LogPolicy Policy { get; } = new LogPolicy();
    public static ConsoleFilter ConsoleFilter { get; } = new ConsoleFilter();
    public static bool FilterDiskEnabled { get; private set; }
    public static IReadOnlyList<LogSourceCounts> SourceCounters => counters.Values.ToArray();

    public static void SetLevel(LogVerbosity value) { Policy.Level = value; Store(); }
    public static void SetProductLevel(string product, LogVerbosity? value)
    {
        if (value is { } set) Policy.SetOverride(product, set); else Policy.RemoveOverride(product);
        Store();
    }
    public static void SetConsoleEnabled(bool value) { ConsoleFilter.Enabled = value; Store(); }
    public static void SetConsoleRules(string text) { ConsoleFilter.Load(text); Store(); }
    public static void SetFilterDisk(bool value) { FilterDiskEnabled = value; Store(); }

    /// <summary>Binds the logging settings in Crucible's config file and follows their changes.</summary>
    internal static void Attach(ConfigFile config)
    {
        level = CyribexConfig.Bind(config, "Logging", "Verbosity", LogVerbosity.Normal, "How much Cyribex products write to the log.");
        products = CyribexConfig.Bind(config, "Logging", "Product Verbosity", "", "Per-product verbosity as product=level;...");
        console = CyribexConfig.Bind(config, "Console", "Filter Enabled", false, "Hide console lines below each source's rule.");
        rules = CyribexConfig.Bind(config, "Console", "Rules", "", "Console rules as source=level;... where * is every other source.");
        disk = CyribexConfig.Bind(config, "Console", "Filter Disk Log", false, "Apply the console rules to the disk log too.");
        Load();
        config.SettingChanged += (_, _) => Load();
    }

    private static bool storing;
    private static void Load()
    {
        if (storing || level == null) return;
        Policy.Level = level.Value;
        try { Policy.Load(products.Value); } catch (FormatException) { }
        ConsoleFilter.Enabled = console.Value;
        try { ConsoleFilter.Load(rules.Value); } catch (FormatException) { }
        FilterDiskEnabled = disk.Value;
    }

    private static void Store()
    {
        if (level == null) return;
        storing = true;
        try
        {
            level.Value = Policy.Level; products.Value = Policy.Format(); console.Value = ConsoleFilter.Enabled;
            rules.Value = ConsoleFilter.Format(); disk.Value = FilterDiskEnabled;
        }
        finally { storing = false; }
    }

    internal static void Count(string source, bool shown)
    {
        if (!counters.TryGetValue(source, out var count)) counters[source] = count = new LogSourceCounts(source);
        if (shown) count.Written++; else count.Hidden++;
    }
}

/// <summary>The console side of the filter: counts each log line as written or hidden for its source.</summary>
internal sealed class ConsoleCounter : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        string source = eventArgs.Source?.SourceName ?? "";
        CyribexLogging.Count(source, CyribexLogging.ConsoleFilter.Shows(source, eventArgs.Level));
    }
    public void Dispose() { }
}

internal static class Names
{
    internal static string Check(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.IndexOfAny(new[] { '=', ';', ',', '\r', '\n', '\0' }) >= 0)
            throw new ArgumentException("Invalid name: " + name, nameof(name));
        return name.Trim();
    }

    internal static string Format<T>(IReadOnlyDictionary<string, T> values)
        => string.Join(";", values.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value));

    internal static Dictionary<string, T> Parse<T>(string text) where T : struct, Enum
    {
        var result = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var part in (text ?? "").Split(';'))
        {
            if (part.Trim().Length == 0) continue;
            int equals = part.IndexOf('=');
            if (equals <= 0 || !Enum.TryParse(part.Substring(equals + 1).Trim(), true, out T value) || !Enum.IsDefined(typeof(T), value))
                throw new FormatException("Invalid rule: " + part.Trim());
            string name;
            try { name = Check(part.Substring(0, equals)); } catch (ArgumentException error) { throw new FormatException(error.Message); }
            result[name] = value;
        }
        return result;
    }
}
