namespace ZalraRia.Almanac.Editors
{
    /// <summary>The value shape of a setting, from its CLR type name.</summary>
    public enum SettingKind { Bool, Integer, Floating, String, Enum, KeyCode, KeyboardShortcut, Color, Vector2, Vector3, Vector4, Quaternion, List, Other }

    /// <summary>The editing view a setting gets.</summary>
    public enum EditorKind
    {
        /// <summary>
        /// Members are numbered by position, so inserting one in the middle renumbers every later
        /// member.
        /// </summary>
        UguiDrawer, CustomDrawer, Toggle, Dropdown, Cycle, FlagsDropdown, Slider, Spinner, ListEditor, MultilineText,
        TextField, KeyCapture, ShortcutCapture, ColorPicker, VectorRow, ReadOnlyText, RawText,
    }

    /// <summary>When an editor hands its value on for writing.</summary>
    public enum CommitRule { None, OnClick, OnChoice, OnClose, OnRelease, OnEnter, OnKey, OnKeyRelease, ApplyButton, SaveButton }

    /// <summary>Which codec reads and writes a value as text.</summary>
    public enum CodecChoice { None, TomlConverter, ModDelegates }

    /// <summary>The syntax a text file is checked and highlighted as.</summary>
    public enum SyntaxKind { Plain, Json, Yaml, Cfg }
}
