/*
 * Merges the hints on a setting's tags into one EntryAttributes. Read walks the tags in order. A
 * tag whose short type name is not ConfigurationManagerAttributes adds only a read-only flag,
 * split by whether its full type name contains ".Charter.". Matching tags fill nullable hints
 * first-wins through ??=, while the plain boolean flags are OR-ed across every tag. Get and Number
 * turn a missing or wrongly typed member into null, so a bad value leaves the hint unset rather
 * than failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Almanac.Attributes
{
    /// <summary>
    /// Reads ConfigurationManagerAttributes-style hints from a setting's tags by member name.
    /// </summary>
    public static class AttributeReader
    {
        /// <summary>The member names a mod's uGUI drawer delegate stands under.</summary>
        public static readonly IReadOnlyList<string> UguiDrawerMembers = new[] { "CustomUguiDrawer", "UguiDrawer" };

        /// <summary>
        /// The hints of the ConfigurationManagerAttributes tags, the first tag that sets a member winning.
        /// Any other tag's ReadOnly counts as Charter's (a Charter type) or as generic read-only.
        /// </summary>
        public static EntryAttributes Read(IEnumerable<TagObject> tags)
        {
            EntryAttributes attributes = new EntryAttributes();
            // A null tag list counts as empty, so the result is a fresh EntryAttributes with every
            // hint unset.
            foreach (TagObject tag in tags ?? Array.Empty<TagObject>())
            {
                if (tag.ShortName != "ConfigurationManagerAttributes")
                {
                    if (Get(tag, "ReadOnly") is true)
                    {
                        if (tag.TypeName.IndexOf(".Charter.", StringComparison.Ordinal) >= 0) attributes.CharterReadOnly = true;
                        else attributes.GenericReadOnly = true;
                    }
                    continue;
                }

                // "as bool?" gives null when the member holds some other type, so the hint stays
                // open for a later tag to set.
                attributes.Browsable ??= Get(tag, "Browsable") as bool?;
                attributes.IsAdvanced ??= Get(tag, "IsAdvanced") as bool?;
                attributes.ReadOnly ??= Get(tag, "ReadOnly") as bool?;
                attributes.IsAdminOnly ??= Get(tag, "IsAdminOnly") as bool?;
                // These flags have no unset state: any one tag saying true turns them on, and no
                // later tag can turn them off.
                attributes.RequiresRestart |= Get(tag, "RequiresRestart") is true;
                attributes.Description ??= Get(tag, "Description") as string;
                attributes.DispName ??= Get(tag, "DispName") as string;
                attributes.Category ??= Get(tag, "Category") as string;
                // Order takes any number Convert can read and truncates it, so 2.9 becomes 2. A
                // string "5" or a bool gives null.
                attributes.Order ??= Number(Get(tag, "Order")) is double order ? (int)order : (int?)null;
                attributes.Unit ??= Get(tag, "Unit") as string;
                attributes.Step ??= Number(Get(tag, "Step"));
                attributes.ShowRangeAsPercent ??= Get(tag, "ShowRangeAsPercent") as bool?;
                attributes.ListSeparator ??= Get(tag, "ListSeparator") as string;
                attributes.Multiline |= Get(tag, "Multiline") is true;
                attributes.HideDefaultButton |= Get(tag, "HideDefaultButton") is true;
                attributes.HideSettingName |= Get(tag, "HideSettingName") is true;
                // HasDefaultValue is kept apart from the value because a null DefaultValue would
                // look the same as no hint; a null member is skipped and leaves the slot for a
                // later tag.
                if (!attributes.HasDefaultValue && tag.TryGet("DefaultValue", out object? reset) && reset != null)
                {
                    attributes.DefaultValue = reset;
                    attributes.HasDefaultValue = true;
                }
                attributes.HasCustomDrawer |= Get(tag, "CustomDrawer") is Delegate;
                attributes.HasCustomHotkeyDrawer |= Get(tag, "CustomHotkeyDrawer") is Delegate;
                // A delegate under either member name sets the flag.
                foreach (string member in UguiDrawerMembers)
                    attributes.HasCustomUguiDrawer |= Get(tag, member) is Delegate;
                attributes.ObjToStr ??= Get(tag, "ObjToStr") as Delegate;
                attributes.StrToObj ??= Get(tag, "StrToObj") as Delegate;
            }
            return attributes;
        }

        private static object? Get(TagObject tag, string member) => tag.TryGet(member, out object? value) ? value : null;

        private static double? Number(object? value)
        {
            if (value == null || value is bool || value is string) return null;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }
    }
}
