// Stand-in for Crucible's config conversions: a product's mapping from another mod's cfg keys to its own
// (ConversionMapping, ConversionRule), preview and apply through a converter (ConfigConverter), the registry of
// offered conversions (CyribexConversion), reading a source cfg, and a target over a ConfigFile with backup and
// all-or-nothing write.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>One source key ("Source.Section.Key") to one target key ("Section.Key"), with the value's type name and
/// its constraint ("From a to b" or "A,B,C"). choice: the user must pick this source; binding: a key binding.</summary>
public sealed class ConversionRule(string source, string target, string type, string constraint, bool choice, bool binding)
{
    public string Source { get; } = source;
    public string Target { get; } = target;
    public string Type { get; } = type;
    public string Constraint { get; } = constraint;
    public bool Choice { get; } = choice;
    public bool Binding { get; } = binding;
}

public sealed class ConversionMapping(int schemaVersion, string source, int sourceVersion, IReadOnlyList<ConversionRule> rules)
{
    public int SchemaVersion { get; } = schemaVersion;
    public string Source { get; } = source;
    public int SourceVersion { get; } = sourceVersion;
    public IReadOnlyList<ConversionRule> Rules { get; } = rules;
}

public sealed class ConversionValue(string sourceId, string targetId, object value, ConversionRule rule)
{
    public string SourceId { get; } = sourceId;
    public string TargetId { get; } = targetId;
    public object Value { get; } = value;
    internal ConversionRule Rule { get; } = rule;
}

/// <summary>A target that needs a choice: the sources that offer it a value.</summary>
public sealed class ConversionConflict(string targetId, IReadOnlyList<string> sources)
{
    public string TargetId { get; } = targetId;
    public IReadOnlyList<string> Sources { get; } = sources;
}

public sealed class ConversionPreview
{
    public IReadOnlyList<ConversionValue> Values { get; internal set; }
    public IReadOnlyList<string> Errors { get; internal set; }
    public IReadOnlyList<string> Unknown { get; internal set; }
    public IReadOnlyList<ConversionConflict> Conflicts { get; internal set; }
    public IReadOnlyList<ConversionConflict> BindingConflicts { get; internal set; }
}

public sealed class ConversionResult(int written, bool backedUp)
{
    public int Written { get; } = written;
    public bool BackedUp { get; } = backedUp;
}

public interface IConversionTarget
{
    int SchemaVersion { get; }
    void Backup();
    void WriteAtomic(IReadOnlyDictionary<string, object> values);
}

public interface IValidatedConversionTarget : IConversionTarget
{
    void Validate(IReadOnlyDictionary<string, object> values);
}

public sealed class ConfigConverter(ConversionMapping mapping)
{
    public ConversionMapping Mapping { get; } = mapping;

    public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> source)
    {
        var values = new List<ConversionValue>(); var errors = new List<string>(); var unknown = new List<string>();
        foreach (var pair in source)
        {
            var rule = Mapping.Rules.FirstOrDefault(item => item.Source == pair.Key);
            if (rule == null) { unknown.Add(pair.Key); continue; }
            try { values.Add(new ConversionValue(rule.Source, rule.Target, Convert(rule, pair.Value.Trim()), rule)); }
            catch (FormatException error) { errors.Add(pair.Key + ": " + error.Message); }
        }
        var conflicts = values.GroupBy(value => value.TargetId).Where(group => group.Count() > 1 || group.First().Rule.Choice)
            .Select(group => new ConversionConflict(group.Key, group.Select(value => value.SourceId).ToArray())).ToArray();
        var bindings = values.Where(value => value.Rule.Binding).GroupBy(value => value.Value as string ?? "").Where(group => group.Key.Length > 0 && group.Key != "None" && group.Count() > 1)
            .SelectMany(group => group).Select(value => new ConversionConflict(value.TargetId, new[] { value.SourceId })).ToArray();
        return new ConversionPreview { Values = values, Errors = errors, Unknown = unknown, Conflicts = conflicts, BindingConflicts = bindings };
    }

    /// <summary>Writes the preview's values; a conflict needs choices[target] = source, a binding clash choices["binding:" + target] = shortcut.</summary>
    public ConversionResult Apply(ConversionPreview preview, IConversionTarget target, IReadOnlyDictionary<string, string> choices)
    {
        if (target.SchemaVersion < Mapping.SchemaVersion) throw new InvalidOperationException("The target's schema is older than the mapping.");
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var value in preview.Values)
        {
            if (preview.Conflicts.Any(conflict => conflict.TargetId == value.TargetId))
            {
                if (!choices.TryGetValue(value.TargetId, out var chosen)) throw new InvalidOperationException("Choice required: " + value.TargetId);
                if (chosen != value.SourceId) continue;
            }
            object written = value.Value;
            if (preview.BindingConflicts.Any(conflict => conflict.TargetId == value.TargetId))
                written = choices.TryGetValue("binding:" + value.TargetId, out var shortcut) ? shortcut : throw new InvalidOperationException("Choice required: binding:" + value.TargetId);
            values[value.TargetId] = written;
        }
        if (target is IValidatedConversionTarget validated) validated.Validate(values);
        if (values.Count == 0) return new ConversionResult(0, false);
        target.Backup();
        target.WriteAtomic(values);
        return new ConversionResult(values.Count, true);
    }

    private static object Convert(ConversionRule rule, string text)
    {
        var constraint = rule.Constraint ?? "";
        switch (rule.Type)
        {
            case "Boolean":
                return bool.TryParse(text, out bool flag) ? flag : throw new FormatException("'" + text + "' is not true or false.");
            case "Single": case "Double": case "Int32":
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) throw new FormatException("'" + text + "' is not a number.");
                var range = constraint.Split(' ');
                if (range.Length == 4 && range[0] == "From" && range[2] == "to" &&
                    (number < double.Parse(range[1], CultureInfo.InvariantCulture) || number > double.Parse(range[3], CultureInfo.InvariantCulture)))
                    throw new FormatException(text + " is outside " + constraint + ".");
                return rule.Type == "Single" ? (float)number : rule.Type == "Int32" ? (object)(int)number : number;
            default:
                if (constraint.Contains(","))
                    return constraint.Split(',').Select(option => option.Trim()).FirstOrDefault(option => string.Equals(option, text, StringComparison.OrdinalIgnoreCase))
                        ?? throw new FormatException("'" + text + "' is not one of " + constraint + ".");
                return text;
        }
    }
}

public sealed class ConversionRegistration(string id, string productId, string sourceId, string sourceName, Func<bool> available,
    Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
{
    public string Id { get; } = id;
    public string ProductId { get; } = productId;
    public string SourceId { get; } = sourceId;
    public string SourceName { get; } = sourceName;
    public bool Available() => available();
    public object Preview() => preview();
    /// <summary>Applies a preview made by Preview with the user's choices; backup: take a backup first.</summary>
    public object Apply(object plan, IReadOnlyDictionary<string, string> choices, bool backup) => apply(plan, choices, backup);
}

public static class CyribexConversion
{
    private static readonly List<ConversionRegistration> registered = new List<ConversionRegistration>();
    public static IReadOnlyList<ConversionRegistration> Registered => registered.ToArray();

    public static IDisposable Register(ConversionRegistration registration)
    {
        if (registered.Any(item => item.Id == registration.Id)) throw new InvalidOperationException("Conversion " + registration.Id + " is already registered.");
        registered.Add(registration);
        return new Registered(() => registered.Remove(registration));
    }

    /// <summary>Reads a cfg file's values as "source.Section.Key" -> value text.</summary>
    public static IEnumerable<KeyValuePair<string, string>> ReadSourceConfig(string path, string source)
    {
        string section = "";
        var values = new List<KeyValuePair<string, string>>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int equals = line.IndexOf('=');
            if (equals <= 0) continue;
            values.Add(new KeyValuePair<string, string>(source + "." + section + "." + line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
        }
        return values;
    }

    public static IConversionTarget Target(ConfigFile file) => new ConfigFileTarget(file ?? throw new ArgumentNullException(nameof(file)));

    private sealed class ConfigFileTarget(ConfigFile file) : IValidatedConversionTarget
    {
        public int SchemaVersion => 1;

        public void Validate(IReadOnlyDictionary<string, object> values)
        {
            foreach (var value in values) Value(Entry(value.Key), value.Value);
        }

        /// <summary>Copies the file beside itself as &lt;file&gt;.import-&lt;time&gt;.bak.</summary>
        public void Backup()
        {
            string path = file.ConfigFilePath;
            if (!File.Exists(path)) return;
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture), backup = path + ".import-" + stamp + ".bak";
            for (int i = 1; File.Exists(backup); i++) backup = path + ".import-" + stamp + "-" + i + ".bak";
            File.Copy(path, backup);
        }

        /// <summary>Sets every value and saves once; on any failure the entries and the file go back as they were.</summary>
        public void WriteAtomic(IReadOnlyDictionary<string, object> values)
        {
            var converted = values.Select(value => (Entry: Entry(value.Key), Value: (object)null, Raw: value.Value)).ToArray();
            for (int i = 0; i < converted.Length; i++) converted[i].Value = Value(converted[i].Entry, converted[i].Raw);
            string path = file.ConfigFilePath, text = File.Exists(path) ? File.ReadAllText(path) : null;
            var before = converted.Select(item => item.Entry.BoxedValue).ToArray();
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var item in converted) item.Entry.BoxedValue = item.Value;
                file.Save();
            }
            catch
            {
                for (int i = 0; i < converted.Length; i++) converted[i].Entry.BoxedValue = before[i];
                if (text != null) File.WriteAllText(path, text); else if (File.Exists(path)) File.Delete(path);
                throw;
            }
            finally { file.SaveOnConfigSet = save; }
        }

        private ConfigEntryBase Entry(string id)
            => file.Select(pair => pair.Value).FirstOrDefault(entry => entry.Definition.Section + "." + entry.Definition.Key == id)
               ?? throw new KeyNotFoundException("The target has no setting " + id + ".");

        private static object Value(ConfigEntryBase entry, object value)
        {
            object converted = entry.SettingType.IsInstanceOfType(value) ? value
                : TomlTypeConverter.ConvertToValue(System.Convert.ToString(value, CultureInfo.InvariantCulture), entry.SettingType);
            if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(converted))
                throw new ArgumentException(entry.Definition + ": " + converted + " is not an acceptable value.");
            return converted;
        }
    }
}
