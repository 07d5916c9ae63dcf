using System;
using System.Collections.Generic;
using ZalraRia.Almanac.Attributes;

namespace ZalraRia.Almanac.Editors
{
    /// <summary>
    /// Which editor a setting gets. Pure: takes the round's discrete values, no Unity types, no config objects.
    /// First match wins.
    /// </summary>
    public static class EditorSelector
    {
        /// <summary>Resulting text this long forces the multi-line presentation regardless of author hints.</summary>
        public const int MultilineThreshold = 120;

        /// <summary>
        /// Custom drawers win; everything else is decided by <see cref="Fallback"/>.
        /// </summary>
        /// <param name="currentText">Current value as text, used only for the long-content presentation rule.</param>
        public static EditorChoice Select(SettingShape shape, EntryAttributes attrs, string currentText)
        {
            // The hotkey drawer flag counts only for KeyCode and KeyboardShortcut settings and is
            // ignored on every other kind.
            bool hotkeyShape = shape.Kind == SettingKind.KeyCode || shape.Kind == SettingKind.KeyboardShortcut;

            // A uGUI drawer outranks every other custom drawer, including hotkey drawers.
            if (attrs.HasCustomUguiDrawer)
                return new EditorChoice(EditorKind.UguiDrawer, CommitRule.None);
            if (attrs.HasCustomDrawer || (hotkeyShape && attrs.HasCustomHotkeyDrawer))
                return new EditorChoice(EditorKind.CustomDrawer, CommitRule.None);

            return Fallback(shape, attrs, currentText);
        }

        /// <summary>
        /// Past the custom-drawer tier: the editor for the typed value alone.
        /// </summary>
        public static EditorChoice Fallback(SettingShape shape, EntryAttributes attrs, string currentText)
        {
            // Bool is checked before the acceptable list, so a bool carrying a list still gets a
            // toggle.
            if (shape.Kind == SettingKind.Bool)
                return new EditorChoice(EditorKind.Toggle, CommitRule.OnClick);

            // Every other kind with an acceptable list becomes a dropdown before its own kind is
            // looked at, including enums, numbers and strings.
            if (shape.AcceptableList != null)
                return new EditorChoice(EditorKind.Dropdown, CommitRule.OnChoice);

            switch (shape.Kind)
            {
                // Non-flags enums cycle. Flags enums fall to the next case, which commits on close
                // so several bits can be toggled first.
                case SettingKind.Enum when !shape.IsFlags:
                    return new EditorChoice(EditorKind.Cycle, CommitRule.OnChoice);

                case SettingKind.Enum:
                    return new EditorChoice(EditorKind.FlagsDropdown, CommitRule.OnClose);

                case SettingKind.Integer:
                case SettingKind.Floating:
                    return Numeric(shape, attrs);

                case SettingKind.String:
                    // A list separator makes a string a list editor, ahead of the multi-line rule.
                    if (!string.IsNullOrEmpty(attrs.ListSeparator))
                        return new EditorChoice(EditorKind.ListEditor, CommitRule.ApplyButton);
                    // With null text, as CanEditAsText passes, only the author's Multiline hint
                    // can choose multi-line.
                    if (attrs.Multiline || (currentText != null && (currentText.IndexOf('\n') >= 0 || currentText.Length > MultilineThreshold)))
                        return new EditorChoice(EditorKind.MultilineText, CommitRule.SaveButton);
                    return new EditorChoice(EditorKind.TextField, CommitRule.OnEnter);

                case SettingKind.KeyCode:
                    return new EditorChoice(EditorKind.KeyCapture, CommitRule.OnKey);

                case SettingKind.KeyboardShortcut:
                    return new EditorChoice(EditorKind.ShortcutCapture, CommitRule.OnKeyRelease);

                case SettingKind.Color:
                    return new EditorChoice(EditorKind.ColorPicker, CommitRule.OnClose);

                case SettingKind.Vector2:
                    return Vector(2);
                case SettingKind.Vector3:
                    return Vector(3);
                case SettingKind.Vector4:
                case SettingKind.Quaternion:
                    return Vector(4);

                case SettingKind.List when !shape.HasConverter:
                    // A list without a converter cannot be edited.
                    return ReadOnly();

                case SettingKind.List:
                    return new EditorChoice(EditorKind.ListEditor, CommitRule.ApplyButton);
            }

            // Anything else with a codec is edited as raw text; without one it is read-only.
            if (Codec(shape, attrs) == CodecChoice.None)
                return ReadOnly();

            return new EditorChoice(EditorKind.RawText, CommitRule.OnEnter);
        }

        /// <summary>
        /// Whether the value has a codec and its fallback editor is not read-only.
        /// </summary>
        public static bool CanEditAsText(SettingShape shape, EntryAttributes attrs)
        {
            // Null text is enough here, because text length only chooses between editable string
            // editors and never makes one read-only.
            return Codec(shape, attrs) != CodecChoice.None && Fallback(shape, attrs, null).Kind != EditorKind.ReadOnlyText;
        }

        /// <summary>Which codec set the rounds would consult for this value. A delegate set always wins over the TOML converter.</summary>
        public static CodecChoice Codec(SettingShape shape, EntryAttributes attrs)
        {
            // Delegates win even when the TOML converter could handle the type.
            if (attrs.HasCodecDelegates) return CodecChoice.ModDelegates;
            return shape.HasConverter ? CodecChoice.TomlConverter : CodecChoice.None;
        }

        /// <summary>
        /// Numbers that have a range are sliders; everything else is a parse-on-Enter field.
        /// </summary>
        private static EditorChoice Numeric(SettingShape shape, EntryAttributes attrs)
        {
            bool integral = shape.Kind == SettingKind.Integer;
            EditorChoice choice;
            if (shape.HasRange)
            {
                // The default floating step is a hundredth of the range: 0 to 5 steps by 0.05. An
                // equal minimum and maximum give step 0.
                choice = new EditorChoice(EditorKind.Slider, CommitRule.OnRelease)
                {
                    Step = attrs.Step ?? (integral ? 1 : (shape.RangeMax - shape.RangeMin) / 100),
                    Percent = attrs.ShowRangeAsPercent ?? false,
                };
            }
            else
            {
                // An unranged floating value gets no step unless the author supplies one.
                choice = new EditorChoice(EditorKind.Spinner, CommitRule.OnEnter)
                {
                    Step = attrs.Step ?? (integral ? 1 : (double?)null),
                };
            }

            // Set after both branches so sliders and spinners alike carry the integral flag and
            // unit.
            choice.Integral = integral;
            choice.Unit = attrs.Unit;
            return choice;
        }

        private static EditorChoice Vector(int fields)
        {
            return new EditorChoice(EditorKind.VectorRow, CommitRule.OnEnter) { Fields = fields };
        }

        private static EditorChoice ReadOnly()
        {
            return new EditorChoice(EditorKind.ReadOnlyText, CommitRule.None);
        }
    }
}
