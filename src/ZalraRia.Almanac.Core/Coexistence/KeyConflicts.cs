using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Coexistence
{
    /// <summary>Whether a setting's key is also one of the game's own key bindings.</summary>
    public static class KeyConflictPolicy
    {
        /// <summary>
        /// The game actions bound to the key's input path; with modifiers held only the main key is shared.
        /// </summary>
        public static string Describe(string path, bool shift, IEnumerable<KeyValuePair<string, string>> bindings, bool available)
        {
            // When the bindings cannot be read, say so rather than return "", which would read as
            // no conflict.
            if (!available) return "Game key bindings are unavailable; native conflicts were not checked.";
            // Paths compare ignoring case. Action names are deduplicated and sorted so the text
            // stays the same between calls.
            string[] actions = bindings.Where(binding => string.Equals(binding.Value, path, StringComparison.OrdinalIgnoreCase))
                .Select(binding => binding.Key).Distinct().OrderBy(action => action, StringComparer.Ordinal).ToArray();
            if (actions.Length == 0) return "";
            // With shift the chord as a whole differs from the game's binding, so the wording
            // claims only the main key is shared.
            return (shift ? "Main key also used by the game: " : "Also used by the game: ") + string.Join(", ", actions);
        }
    }

    /// <summary>One setting's key chord: its id, the label shown to the player, and the chord text.</summary>
    public sealed class ChordBinding
    {
        public ChordBinding(string id, string label, string chord)
        {
            Id = id;
            Label = label;
            Chord = chord;
        }

        public string Id { get; }
        public string Label { get; }
        public string Chord { get; }
    }

    /// <summary>Settings whose chords are the same.</summary>
    public static class ChordClashPolicy
    {
        /// <summary>For each binding sharing its chord, the labels of the others that share it.</summary>
        public static IReadOnlyDictionary<string, string[]> Find(IEnumerable<ChordBinding> bindings)
        {
            var clashes = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (IGrouping<string, ChordBinding> chord in bindings.GroupBy(binding => binding.Chord, StringComparer.Ordinal))
                foreach (ChordBinding binding in chord)
                {
                    // Chords group by exact text, so "Shift+F1" and "shift+f1" do not clash.
                    // Others are told apart by Id, so bindings with the same Id never clash with
                    // each other. A binding alone in its group gets no entry.
                    string[] others = chord.Where(other => other.Id != binding.Id).Select(other => other.Label).Distinct().ToArray();
                    if (others.Length > 0) clashes[binding.Id] = others;
                }
            return clashes;
        }
    }
}
