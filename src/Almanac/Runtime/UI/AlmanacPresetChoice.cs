/*
 * Describes a named preset of settings for one product and scope, and binds it to live config
 * entries to build a preview. Preview resolves each qualified key to exactly one candidate entry,
 * requires all the entries to share one ConfigFile and to carry this product's normal-visibility
 * metadata for the same scope, then maps each definition to its override converted from text or,
 * without one, to the entry's default. Any binding failure throws PresetBindingException naming
 * the failure kind and key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Almanac.Runtime.UI {
    internal enum PresetBindingFailure { Missing, Ambiguous, MixedFile, Metadata }
    internal sealed class PresetBindingException : InvalidOperationException {
        internal PresetBindingFailure Failure { get; }
        internal PresetBindingException(PresetBindingFailure failure, string key) : base("Preset binding " + failure + ": " + key) { Failure = failure; }
    }
    internal sealed class AlmanacPresetChoice {
        internal string Product { get; }
        internal string Id { get; }
        internal string Label { get; }
        internal ConfigScope Scope { get; }
        internal IReadOnlyList<string> Keys { get; }
        private readonly IReadOnlyDictionary<string, string> overrides;
        /// <summary>
        /// Keys is copied, so later changes to the caller's array do not reach the preset;
        /// overrides is kept by reference.
        /// </summary>
        internal AlmanacPresetChoice(string product, string id, string label, ConfigScope scope, string[] keys, IReadOnlyDictionary<string, string> overrides) { Product = product; Id = id; Label = label; Scope = scope; Keys = Array.AsReadOnly((string[])keys.Clone()); this.overrides = overrides; }
        internal ConfigPresetPreview Preview(IEnumerable<ConfigEntryBase> candidates) {
            ConfigEntryBase[] entries = candidates.ToArray();
            Dictionary<ConfigDefinition, object> expected = new Dictionary<ConfigDefinition, object>();
            ConfigFile captured = null;
            foreach (string qualified in Keys) {
                // Keys are split at the first '/'; "General/Volume" gives section "General" and
                // key "Volume". A key must contain '/', or Substring throws.
                int split = qualified.IndexOf('/'); ConfigDefinition definition = new ConfigDefinition(qualified.Substring(0, split), qualified.Substring(split + 1));
                ConfigEntryBase[] matches = entries.Where(entry => entry.Definition.Equals(definition)).ToArray();
                if (matches.Length == 0) throw new PresetBindingException(PresetBindingFailure.Missing, qualified);
                if (matches.Length != 1) throw new PresetBindingException(PresetBindingFailure.Ambiguous, qualified);
                // The first match fixes the file, and every later key must resolve to an entry in
                // that same file.
                ConfigEntryBase entry = matches[0]; if (captured != null && captured != entry.ConfigFile) throw new PresetBindingException(PresetBindingFailure.MixedFile, qualified);
                ConfigEntryMetadata metadata; if (!CyribexConfig.TryGetMetadata(entry, out metadata) || metadata.ProductId != Product || metadata.Scope != Scope || metadata.Visibility != ConfigVisibility.Normal) throw new PresetBindingException(PresetBindingFailure.Metadata, qualified);
                // Overrides are looked up by the full qualified key.
                captured = entry.ConfigFile; expected.Add(definition, overrides.TryGetValue(qualified, out var text) ? TomlTypeConverter.ConvertToValue(text, entry.SettingType) : entry.DefaultValue);
            }
            // With no keys, captured is still null when it is passed on.
            return ConfigPresetPreview.Capture(Product, Scope, captured, expected);
        }
    }
}
