/*
 * Builds the display text for a setting entry. Resolve passes the entry's display name and heading
 * through the caller's text function, adds its description, and hands them to the presentation
 * builder; ChoiceDialogTitle takes the label from that result.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Runtime.Editing;

namespace ZalraRia.Almanac.Runtime.UI;

internal static class EntryPresentation
{
    internal static global::ZalraRia.Cyribex.Crucible.ConfigPresentationText Resolve(NativeEntry entry, string language, Func<string, string> text)
    {
        // The attribute description is used when it is not null. Only the sync suffix is removed
        // from the description, and it does not go through the text function.
        return Cyribex.Crucible.CyribexConfig.Presentation(entry.Entry, language, text(Presentation.DisplayName(entry.Attributes, entry.Entry.Definition.Key)), text(Presentation.Heading(entry.Attributes, entry.Entry.Definition.Section)), SettingNotes.WithoutSyncSuffix(entry.Attributes.Description ?? entry.Entry.Description.Description));
    }

    internal static string ChoiceDialogTitle(NativeEntry entry, string language, Func<string, string> text)
    {
        return Resolve(entry, language, text).Label;
    }

    /// <summary>
    /// Skips blank labels and labels equal to fallback, and returns fallback as soon as two
    /// different labels remain. For example, fallback "General" with "", "Audio", "General",
    /// "Audio" gives "Audio", while adding "Video" gives "General".
    /// </summary>
    internal static string SectionTitle(string fallback, IEnumerable<string> labels)
    {
        string common = null;
        foreach (string current in labels)
        {
            if (string.IsNullOrWhiteSpace(current) || string.Equals(current, fallback, StringComparison.Ordinal))
                continue;
            if (common is not null && !string.Equals(common, current, StringComparison.Ordinal))
                return fallback;
            common = current;
        }
        return common ?? fallback;
    }
}
