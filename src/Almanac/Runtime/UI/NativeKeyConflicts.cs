/*
 * Reads the game's keyboard bindings through ZInput's private members and reports whether a
 * configured key clashes with them. Refresh rebuilds the cached keyboard action paths at most
 * every half second. Describe turns a KeyboardShortcut or KeyCode into an input path and passes
 * it, with a shift flag, the cached bindings and their availability, to KeyConflictPolicy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ZalraRia.Almanac.Coexistence;
using UnityEngine;

namespace ZalraRia.Almanac.Runtime.UI {
    internal static class NativeKeyConflicts {
        private static readonly FieldInfo buttonsField = typeof(ZInput).GetField("m_buttons", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo keyCodeToPath = typeof(ZInput).GetMethod("KeyCodeToPath", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(KeyCode), typeof(bool) }, null);
        private static readonly List<KeyValuePair<string, string>> bindings = new List<KeyValuePair<string, string>>();
        private static bool available;
        private static float nextRefresh;
        internal static void Refresh() {
            // Unscaled time keeps the throttle running while game time is paused; a refresh at
            // 10.0 skips calls until 10.5.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .5f;
            // Clearing first means any early return or failure leaves an empty list with available
            // false.
            bindings.Clear(); available = false;
            try {
                if (ZInput.instance == null || keyCodeToPath == null || !(buttonsField?.GetValue(ZInput.instance) is Dictionary<string, ZInput.ButtonDef> values)) return;
                // Only actions bound to a path starting with "<Keyboard>/", in any letter case,
                // are kept.
                foreach (KeyValuePair<string, ZInput.ButtonDef> pair in values) { string path = pair.Value.GetActionPath(true); if (!string.IsNullOrEmpty(path) && path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) bindings.Add(new KeyValuePair<string, string>(pair.Key, path)); }
                available = true;
            } catch { bindings.Clear(); }
        }
        internal static string Describe(object value) {
            KeyCode key; bool shift;
            // Any modifier on the shortcut sets shift.
            if (value is KeyboardShortcut shortcut) { key = shortcut.MainKey; shift = shortcut.Modifiers.Any(); }
            else if (value is KeyCode code) { key = code; shift = false; }
            else return "";
            // Unsupported value types and KeyCode.None yield an empty string.
            if (key == KeyCode.None) return "";
            Refresh();
            string path = "";
            try { path = keyCodeToPath?.Invoke(null, new object[] { key, false }) as string ?? ""; } catch { }
            if (path.Length == 0) return "Game key bindings are unavailable; native conflicts were not checked.";
            return KeyConflictPolicy.Describe(path, shift, bindings, available);
        }
    }
}
