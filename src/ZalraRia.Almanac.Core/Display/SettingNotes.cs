using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Display
{
    /// <summary>When a changed value takes effect.</summary>
    public enum ChangeTiming { Live, RestartGame, FuturePlayers, Levels }

    /// <summary>What a setting's description says about the setting.</summary>
    public static class SettingNotes
    {
        private static readonly string[] SyncSuffixes = { "[Synced with Server]", "[Not Synced with Server]" };
        private static readonly string[] RestartPhrases = { "restart", "relaunch", "reboot" };
        private static readonly string[] RejoinPhrases = { "re-enter", "reenter", "rejoin", "relog", "reconnect", "next login", "joining players" };
        private static readonly string[] NewItemPhrases = { "new items", "newly crafted", "newly created", "newly spawned", "newly generated" };

        /// <summary>The description without the "[Synced with Server]" note a sync library appends.</summary>
        public static string WithoutSyncSuffix(string description)
        {
            // Trailing whitespace is cut first so a suffix followed by a newline still matches. At
            // most one suffix is removed.
            string text = (description ?? "").TrimEnd();
            foreach (string suffix in SyncSuffixes)
                if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return text.Substring(0, text.Length - suffix.Length).TrimEnd();
            return text;
        }

        /// <summary>
        /// The timing a description names: a restart (built-in phrases and the player's extra phrases), re-entering
        /// the world, or new items only; else the change is live.
        /// </summary>
        public static ChangeTiming Classify(string description, IEnumerable<string> restartPhrases)
        {
            string text = WithoutSyncSuffix(description);
            // Phrases match as substrings ignoring case, so "restart" also matches "restarted".
            // Blank phrases are skipped, since an empty phrase would match every text.
            bool Says(IEnumerable<string> phrases) => phrases.Select(phrase => phrase.Trim())
                .Any(phrase => phrase.Length > 0 && text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0);
            // The order of the checks sets priority: a description that names both a restart and
            // rejoining counts as RestartGame.
            if (Says(RestartPhrases) || Says(restartPhrases ?? Array.Empty<string>())) return ChangeTiming.RestartGame;
            if (Says(RejoinPhrases)) return ChangeTiming.FuturePlayers;
            if (Says(NewItemPhrases)) return ChangeTiming.Levels;
            return ChangeTiming.Live;
        }
    }
}
