using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Coexistence
{
    /// <summary>
    /// How Almanac's toggle key lives beside another config manager's. Auto steps aside from a key another manager
    /// uses; AlwaysOwnKey keeps the key and only warns; Defer keeps the key the player bound this session.
    /// </summary>
    public enum CoexistenceMode { Auto, AlwaysOwnKey, Defer }

    /// <summary>The config managers Almanac knows, and where each keeps its toggle key.</summary>
    public static class KnownManagers
    {
        public static readonly IReadOnlyList<(string Guid, string Name, string ToggleSection, string ToggleKey)> All = new[]
        {
            ("com.bepis.bepinex.configurationmanager", "Configuration Manager", "General", "Show Settings"),
            ("vapok.bepinex.configdrawers", "BepInEx ConfigDrawers", "General", "Show Settings"),
        };
    }

    /// <summary>An installed manager: its GUID, name and serialized toggle key (null when unreadable).</summary>
    public sealed class ManagerFacts
    {
        public ManagerFacts(string guid, string name, string toggle)
        {
            Guid = guid;
            Name = name;
            Toggle = toggle;
        }

        public string Guid { get; }
        public string Name { get; }
        public string Toggle { get; }
    }

    /// <summary>The key Almanac uses this session, a notice to show once, and the manager sharing the key.</summary>
    public sealed class HotkeyDecision
    {
        internal HotkeyDecision(string chord, string noticeText, string collisionWith)
        {
            Chord = chord;
            NoticeText = noticeText;
            CollisionWith = collisionWith;
        }

        public string Chord { get; }
        public string NoticeText { get; }
        public string CollisionWith { get; }
    }

    public static class HotkeyPolicy
    {
        /// <summary>
        /// The serialized text for no key. Normal treats a chord whose main key is this, in any
        /// case, as empty.
        /// </summary>
        public const string NoKey = "None";

        /// <summary>Decides Almanac's key from its serialized toggle, the mode and the installed managers.</summary>
        public static HotkeyDecision Decide(string chord, CoexistenceMode mode, IEnumerable<ManagerFacts> managers)
        {
            string key = Normal(chord);
            // An empty chord never collides, so a player with no key bound is left alone. The
            // first manager whose chord normalizes the same is the one named.
            ManagerFacts shared = key.Length == 0 ? null : managers.FirstOrDefault(manager => Normal(manager.Toggle) == key);
            if (shared == null) return new HotkeyDecision(chord, null, null);
            // Only Auto gives the key up. AlwaysOwnKey and Defer both keep the chord and report
            // the manager for a warning.
            if (mode == CoexistenceMode.Auto)
                return new HotkeyDecision(NoKey, "Almanac leaves " + chord + " to " + shared.Name + "; open it from Mod settings in the game menu, or set Coexistence to AlwaysOwnKey.", null);
            return new HotkeyDecision(chord, null, shared.Name);
        }

        /// <summary>A chord as its main key and its sorted modifiers; "" for no key.</summary>
        private static string Normal(string chord)
        {
            string[] keys = (chord ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(key => key.Trim()).Where(key => key.Length > 0).ToArray();
            // A "None" main key counts as no key even when modifiers follow it.
            if (keys.Length == 0 || string.Equals(keys[0], NoKey, StringComparison.OrdinalIgnoreCase)) return "";
            // The first part is the main key; the rest are lower-cased and sorted, so modifier
            // order and case do not matter. Example: "F1 + LeftShift + LeftControl" gives
            // "f1:leftcontrol,leftshift".
            return keys[0].ToLowerInvariant() + ":" + string.Join(",", keys.Skip(1).Select(key => key.ToLowerInvariant()).OrderBy(key => key, StringComparer.Ordinal));
        }
    }
}
