using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Almanac.Attributes
{
    /// <summary>Whether a setting's row is listed.</summary>
    public enum Visibility { Shown, Advanced, Hidden }

    /// <summary>
    /// How a setting is named, grouped, ordered, reset and listed, from its ConfigurationManagerAttributes-style hints.
    /// </summary>
    public static class Presentation
    {
        /// <summary>The mod's display name for the setting, else its key.</summary>
        public static string DisplayName(EntryAttributes attributes, string key) =>
            string.IsNullOrWhiteSpace(attributes.DispName) ? key : attributes.DispName;

        /// <summary>The mod's category for the setting, else its section.</summary>
        public static string Heading(EntryAttributes attributes, string section) =>
            string.IsNullOrWhiteSpace(attributes.Category) ? section : attributes.Category;

        /// <summary>
        /// Hidden when the mod says the setting is not browsable or its owner hides it; Advanced while an advanced
        /// setting waits for Advanced to be on or a search to match it; otherwise Shown.
        /// </summary>
        public static Visibility Decide(EntryAttributes attributes, bool showAdvanced, bool searchMatch, bool hidden)
        {
            // Hidden wins over everything, a search match included. Only an explicit Browsable
            // false hides a setting; null does not.
            if (hidden || attributes.Browsable == false) return Visibility.Hidden;
            // A search match shows an advanced setting even while Advanced is off, so the player
            // can find it without switching Advanced on.
            if (attributes.IsAdvanced == true && !showAdvanced && !searchMatch) return Visibility.Advanced;
            return Visibility.Shown;
        }

        /// <summary>The value a reset restores: the mod's DefaultValue hint when it gives one, else the entry's default.</summary>
        public static object ResetTarget(EntryAttributes attributes, object defaultValue) =>
            attributes.HasDefaultValue ? attributes.DefaultValue : defaultValue;

        /// <summary>
        /// Only HideDefaultButton hides the button. A missing DefaultValue hint does not, since
        /// ResetTarget then falls back to the entry's default.
        /// </summary>
        public static bool ShowsResetButton(EntryAttributes attributes) => attributes.HideDefaultButton != true;

        /// <summary>A mod may hide the setting's name next to its own drawer.</summary>
        public static bool ShowsSettingName(EntryAttributes attributes, bool customDrawer) =>
            !(customDrawer && attributes.HideSettingName == true);

        /// <summary>Rows by the mod's Order, highest first, then by title.</summary>
        public static IEnumerable<T> Sort<T>(IEnumerable<T> rows, Func<T, int?> order, Func<T, string> title) =>
            rows.OrderByDescending(row => order(row) ?? 0).ThenBy(row => title(row) ?? "", StringComparer.OrdinalIgnoreCase);
    }
}
