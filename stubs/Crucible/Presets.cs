// Stand-in for Crucible's config presets: capture the values a preset would write to one product's file,
// then apply them together (refusing stale previews and host presets off the owning host) and save once.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

public enum ConfigPresetFailure { Stale, OwnershipConflict, Rejected }

public sealed class ConfigPresetException(ConfigPresetFailure failure, string message) : InvalidOperationException(message)
{
    public ConfigPresetFailure Failure { get; } = failure;
}

public sealed class ConfigPresetRow(ConfigEntryBase entry, string before, string after)
{
    public ConfigEntryBase Entry { get; } = entry;
    public string Before { get; } = before;
    public string After { get; } = after;
}

public sealed class ConfigPresetResult(bool synchronized, bool verified, string completionError)
{
    public bool Synchronized { get; } = synchronized;
    public bool Verified { get; } = verified;
    public string CompletionError { get; } = completionError;
}

public sealed class ConfigPresetPreview
{
    private ConfigPresetPreview(string product, ConfigScope scope, ConfigFile file, IReadOnlyList<ConfigPresetRow> rows)
    { Product = product; Scope = scope; File = file; Rows = rows; }
    public string Product { get; }
    public ConfigScope Scope { get; }
    public ConfigFile File { get; }
    /// <summary>Each entry the preset writes, with its serialized value now and after.</summary>
    public IReadOnlyList<ConfigPresetRow> Rows { get; }

    public static ConfigPresetPreview Capture(string product, ConfigScope scope, ConfigFile file, IReadOnlyDictionary<ConfigDefinition, object> values)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        var rows = values.Select(pair =>
        {
            var entry = file[pair.Key];
            if (!CyribexConfig.TryGetMetadata(entry, out var metadata) || metadata.ProductId != product || metadata.Scope != scope)
                throw new ConfigPresetException(ConfigPresetFailure.Rejected, "Preset entry " + pair.Key + " is not " + product + "'s.");
            return new ConfigPresetRow(entry, Text(entry, entry.BoxedValue), Text(entry, pair.Value));
        }).ToArray();
        return new ConfigPresetPreview(product, scope, file, rows);
    }

    public ConfigPresetResult Apply()
    {
        if (Scope != ConfigScope.Local && (!Plugin.Session.IsAuthority || !Plugin.Session.AuthorityReady))
            throw new ConfigPresetException(ConfigPresetFailure.OwnershipConflict, "Host presets must be applied on the owning host.");
        if (Rows.Any(row => Text(row.Entry, row.Entry.BoxedValue) != row.Before))
            throw new ConfigPresetException(ConfigPresetFailure.Stale, "A preset value changed after the preview.");
        bool save = File.SaveOnConfigSet;
        File.SaveOnConfigSet = false;
        string error = null;
        try
        {
            foreach (var row in Rows) row.Entry.BoxedValue = TomlTypeConverter.ConvertToValue(row.After, row.Entry.SettingType);
        }
        finally { File.SaveOnConfigSet = save; }
        try { File.Save(); } catch (Exception exception) { error = exception.GetBaseException().Message; }
        bool verified = Rows.All(row => Text(row.Entry, row.Entry.BoxedValue) == row.After);
        return new ConfigPresetResult(error == null, verified, error);
    }

    private static string Text(ConfigEntryBase entry, object value) => TomlTypeConverter.ConvertToString(value, entry.SettingType);
}
