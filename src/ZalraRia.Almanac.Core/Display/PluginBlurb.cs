using System;
using System.Text.RegularExpressions;

namespace ZalraRia.Almanac.Display
{
    /// <summary>The short text a plugin's tooltip shows.</summary>
    public static class PluginBlurb
    {
        /// <summary>
        /// Takes the first "description" string in text order at any nesting depth, and allows
        /// escaped quotes inside it.
        /// </summary>
        private static readonly Regex Description = new Regex("\"description\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

        /// <summary>The "description" of a mod package's manifest.json, or "".</summary>
        public static string FromManifest(string json)
        {
            Match match = Description.Match(json ?? "");
            if (!match.Success) return "";
            // Regex.Unescape throws ArgumentException on escapes it cannot read; those give ""
            // like a missing field.
            try { return Regex.Unescape(match.Groups[1].Value).Trim(); }
            catch (ArgumentException) { return ""; }
        }

        /// <summary>The package description, else the assembly's, else the name; then the version.</summary>
        public static string Text(string readme, string manifestDescription, string name, string version)
        {
            string text = !string.IsNullOrWhiteSpace(readme) ? readme.Trim()
                : !string.IsNullOrWhiteSpace(manifestDescription) ? manifestDescription.Trim() : name ?? "";
            return string.IsNullOrWhiteSpace(version) ? text : text + "\nVersion " + version;
        }
    }
}
