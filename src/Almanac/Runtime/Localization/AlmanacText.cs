/*
 * Loads the per-language translation JSON embedded in this assembly, registers it once with the
 * Cyribex translation catalog, and translates English UI text through a key derived from that
 * text. T does nothing until Initialize has run, and Shutdown disposes the catalog and empties the
 * key cache so a later Initialize can register again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Almanac.Localization;
using ZalraRia.Cyribex.Crucible;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.Localization {
    public static class AlmanacText {
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.Ordinal);
        private static CyribexTranslations catalog;
        public static void Initialize(BepInPlugin metadata, ManualLogSource log) {
            // Later calls are ignored until Shutdown sets catalog back to null.
            if (catalog != null) return;
            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = typeof(AlmanacText).Assembly;
            // Languages with no embedded resource are skipped, so files holds only the languages
            // that were found.
            foreach (string language in CyribexLanguages.Supported) using (Stream stream = assembly.GetManifestResourceStream("Almanac.localization." + language + ".json"))
                if (stream != null) using (StreamReader reader = new StreamReader(stream)) files.Add(language, reader.ReadToEnd());
            catalog = CyribexTranslations.Register(metadata, new ProductTranslations("almanac", files), log: log);
        }
        /// <summary>
        /// Keys are cached per English string. When the catalog answers with the key itself, no
        /// translation exists, so the English text is returned; for example, T("Save") with no
        /// entry returns "Save".
        /// </summary>
        public static string T(string english) { if (string.IsNullOrEmpty(english) || catalog == null) return english; if (!keys.TryGetValue(english, out string key)) keys[english] = key = TextKey.For(english); string text = catalog.Text(key); return string.Equals(text, key, StringComparison.Ordinal) ? english : text; }
        public static void Tick() { catalog?.Update(); }
        public static void Shutdown() { catalog?.Dispose(); catalog = null; keys.Clear(); }

        /// <summary>
        /// Includes inactive buttons, and only assigns text that differs, so buttons whose names
        /// Caption does not know keep their caption.
        /// </summary>
        public static void LocalizeDialog(RectTransform panel) { if (panel == null) return; foreach (Button button in panel.GetComponentsInChildren<Button>(true)) { string caption = Caption(button.gameObject.name); if (caption == null) continue; TMP_Text text = button.GetComponentInChildren<TMP_Text>(true); if (text != null && text.text != caption) text.text = caption; } }

        private static string Caption(string name) { switch (name) { case "Save": return T("Save"); case "Cancel": return T("Cancel"); case "Confirm": return T("Confirm"); case "Apply": return T("Apply"); case "None": return T("None"); case "All": return T("All"); case "Add": return T("Add"); case "Remove": return T("Remove"); default: return null; } }
    }
}
