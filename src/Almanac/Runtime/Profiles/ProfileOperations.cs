/*
 * Data carriers for configuration profiles: ProfileSelection holds capture filters, ProfileValue
 * one setting identified by plugin, file, section and key, ConfigProfile a named set of values,
 * ProfilePreviewRow and ProfilePreview the per-value outcome of checking a profile, and
 * ProfileApplyResult the totals of applying one. Apart from ProfileSelection, each type has only
 * getters and an internal constructor, so instances are built inside this assembly and only read
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Index;

namespace ZalraRia.Almanac.Runtime.Profiles;

public sealed class ProfileSelection
{
    /// <summary>
    /// Both include flags start true, so a new selection takes keybinds and advanced entries unless
    /// a caller clears them.
    /// </summary>
    public bool IncludeKeybinds { get; set; } = true;
    public bool IncludeAdvanced { get; set; } = true;
    /// <summary>
    /// Optional predicates over an indexed file and over one entry within it; either may be left
    /// null.
    /// </summary>
    public Func<IndexedFile, bool>? File { get; set; }
    public Func<IndexedFile, ConfigEntryBase, bool>? Entry { get; set; }
    public bool OnlyChangedFromDefault { get; set; }
}

public sealed class ProfileValue
{
    internal ProfileValue(string plugin, string version, string file, string section, string key, string type, string value)
        => (Plugin, PluginVersion, File, Section, Key, Type, Value) = (plugin, version, file, section, key, type, value);
    public string Plugin { get; }
    public string PluginVersion { get; }
    public string File { get; }
    public string Section { get; }
    public string Key { get; }
    public string Type { get; }
    public string Value { get; }
}

public sealed class ConfigProfile
{
    internal ConfigProfile(string name, string version, string build, IEnumerable<ProfileValue> values, bool defaults = false)
    {
        Name = name;
        AlmanacVersion = version;
        GameBuild = build;
        // ToArray copies the incoming sequence once, so later changes to the source enumerable
        // never reach Values, and AsReadOnly keeps callers from writing into the array.
        Values = Array.AsReadOnly(values.ToArray());
        IsDefaults = defaults;
    }
    public string Name { get; }
    public string AlmanacVersion { get; }
    public string GameBuild { get; }
    public IReadOnlyList<ProfileValue> Values { get; }
    public bool IsDefaults { get; }
}

public sealed class ProfilePreviewRow
{
    internal ProfilePreviewRow(ProfileValue value, ProfileOutcome outcome,
        string? reason = null, ConfigEntryBase? entry = null, string? current = null,
        string? input = null, string? target = null, bool restart = false, bool clamped = false)
        => (Value, Outcome, Reason, Entry, Current, Input, Target, RequiresRestart, WasClamped)
            = (value, outcome, reason, entry, current, input, target, restart, clamped);
    public ProfileValue Value { get; }
    public ProfileOutcome Outcome { get; }
    public string? Reason { get; }
    public string? Current { get; }
    public string? Target { get; }
    public bool RequiresRestart { get; }
    public bool WasClamped { get; }
    /// <summary>
    /// Entry and Input are internal, so outside code sees the outcome, reason, current and target
    /// text but not the live config entry or the raw input.
    /// </summary>
    internal ConfigEntryBase? Entry { get; }
    internal string? Input { get; }
}

public sealed class ProfilePreview
{
    internal ProfilePreview(ConfigProfiles owner, ConfigProfile profile, IEnumerable<ProfilePreviewRow> rows)
        => (Owner, Profile, Rows) = (owner, profile, Array.AsReadOnly(rows.ToArray()));
    internal ConfigProfiles Owner { get; }
    public ConfigProfile Profile { get; }
    public IReadOnlyList<ProfilePreviewRow> Rows { get; }
}

public sealed class ProfileApplyResult
{
    /// <summary>
    /// A null rollbackErrors becomes an empty list, so RollbackErrors is never null; backups gets
    /// no such fallback because ToArray is called on it directly.
    /// </summary>
    internal ProfileApplyResult(bool success, int applied, int skipped, IEnumerable<string> backups,
        string? error = null, IEnumerable<string>? rollbackErrors = null)
        => (Success, Applied, Skipped, Backups, Error, RollbackErrors)
            = (success, applied, skipped, Array.AsReadOnly(backups.ToArray()), error,
                Array.AsReadOnly((rollbackErrors ?? Array.Empty<string>()).ToArray()));
    public bool Success { get; }
    public int Applied { get; }
    public int Skipped { get; }
    public IReadOnlyList<string> Backups { get; }
    public string? Error { get; }
    public IReadOnlyList<string> RollbackErrors { get; }
}
