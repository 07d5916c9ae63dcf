using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ZalraRia.Almanac.Runtime.Changes
{
    public sealed class ChangeRecord
    {
        internal ChangeRecord(ConfigEntryBase entry, string before, string after, string route, RestartClass restart)
        {
            Entry = new WeakReference<ConfigEntryBase>(entry);
            Path = entry.ConfigFile.ConfigFilePath;
            Section = entry.Definition.Section;
            Key = entry.Definition.Key;
            BeforeSession = before;
            LastValue = after;
            Route = route;
            Restart = restart;
            Time = DateTime.UtcNow;
        }

        internal WeakReference<ConfigEntryBase> Entry { get; }
        public string Path { get; }
        public string Section { get; }
        public string Key { get; }
        public string BeforeSession { get; }
        public string LastValue { get; internal set; }
        public DateTime Time { get; internal set; }
        public string Route { get; internal set; }
        public RestartClass Restart { get; internal set; }
        public bool Changed => !string.Equals(BeforeSession, LastValue, StringComparison.Ordinal);
    }

    public sealed class ChangeSkip
    {
        internal ChangeSkip(ConfigEntryBase entry, string reason)
        {
            Entry = entry;
            Reason = reason;
        }

        public ConfigEntryBase Entry { get; }
        public string Reason { get; }
    }

    public sealed class ResetItem
    {
        internal ResetItem(ConfigEntryBase entry, string before, string value, string text)
        {
            Entry = entry;
            Before = before;
            Value = value;
            Text = text;
        }

        public ConfigEntryBase Entry { get; }
        public string Before { get; }
        public string Value { get; }
        internal string Text { get; }
    }

    public sealed class ResetPreview
    {
        internal ResetPreview(ChangeJournal owner,
            IReadOnlyList<ResetItem> items, IReadOnlyList<ChangeSkip> skipped)
        {
            Owner = owner;
            Items = items;
            Skipped = skipped;
        }

        internal ChangeJournal Owner { get; }
        public IReadOnlyList<ResetItem> Items { get; }
        public IReadOnlyList<ChangeSkip> Skipped { get; }
    }

    public sealed class ChangeActionResult
    {
        internal readonly List<ChangeSkip> skips = new List<ChangeSkip>();
        public int Accepted { get; internal set; }
        public int Pending { get; internal set; }
        public int Failed { get; internal set; }
        public IReadOnlyList<ChangeSkip> Skipped => skips;
    }
}
