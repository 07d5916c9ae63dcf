using System;

namespace ZalraRia.Almanac.Attributes
{
    /// <summary>
    /// The display and editing hints a setting's tags give, ConfigurationManagerAttributes-style.
    /// Null means the tags say nothing.
    /// </summary>
    public sealed class EntryAttributes
    {
        /// <summary>
        /// Nullable flags tell "the tags say false" apart from "the tags say nothing". Presentation
        /// tests Browsable == false and IsAdvanced == true, so null acts as browsable and not
        /// advanced.
        /// </summary>
        public bool? Browsable { get; set; }
        public bool? IsAdvanced { get; set; }
        public bool? ReadOnly { get; set; }

        /// <summary>A Charter tag marks the setting read-only.</summary>
        public bool CharterReadOnly { get; set; }

        /// <summary>A tag of another kind marks the setting read-only.</summary>
        public bool GenericReadOnly { get; set; }

        public bool? IsAdminOnly { get; set; }
        public bool RequiresRestart { get; set; }
        public string? Description { get; set; }
        public string? DispName { get; set; }
        public string? Category { get; set; }
        public int? Order { get; set; }
        public string? Unit { get; set; }
        public double? Step { get; set; }
        public bool? ShowRangeAsPercent { get; set; }
        public string? ListSeparator { get; set; }
        public bool Multiline { get; set; }
        public bool HideDefaultButton { get; set; }
        public bool HideSettingName { get; set; }

        /// <summary>The value the reset button restores to, when the tags name one.</summary>
        public object? DefaultValue { get; set; }
        /// <summary>
        /// DefaultValue may itself be null as a real reset target, so this flag, not a null check,
        /// says whether the tags named one.
        /// </summary>
        public bool HasDefaultValue { get; set; }

        public bool HasCustomDrawer { get; set; }
        public bool HasCustomHotkeyDrawer { get; set; }
        public bool HasCustomUguiDrawer { get; set; }

        /// <summary>The mod's own value-to-text and text-to-value delegates.</summary>
        public Delegate? ObjToStr { get; set; }
        public Delegate? StrToObj { get; set; }

        /// <summary>Both codec delegates are given, so they read and write the value instead of the TOML converter.</summary>
        public bool HasCodecDelegates => ObjToStr != null && StrToObj != null;
    }
}
