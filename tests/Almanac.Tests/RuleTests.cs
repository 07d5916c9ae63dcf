/*
 * Unit tests that call the decision helpers directly, with no host or window: hotkey coexistence,
 * chord clashes, game key conflicts, setting-note timing, presentation hints, attribute-tag
 * reading and plugin blurbs. Each test builds small in-memory inputs and asserts on returned
 * values or strings, so the tests share no state and can run in any order.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Coexistence;
using ZalraRia.Almanac.Display;
using Xunit;

namespace Almanac.Tests;

public class RuleTests
{
    [Fact]
    public void Hotkey_policy_steps_aside_in_auto_and_only_warns_when_owning_the_key()
    {
        // One manager already holds F1, and the two decisions below use this same list so only the
        // mode differs.
        var managers = new[] { new ManagerFacts("com.bepis.bepinex.configurationmanager", "Configuration Manager", "F1") };
        // In Auto mode a manager on the same key makes the policy give up its own key: Chord
        // becomes NoKey, no collision is reported, and the notice names the manager instead.
        var auto = HotkeyPolicy.Decide("F1", CoexistenceMode.Auto, managers);
        Assert.Equal((HotkeyPolicy.NoKey, (string)null), (auto.Chord, auto.CollisionWith));
        Assert.Contains("Configuration Manager", auto.NoticeText);
        // AlwaysOwnKey keeps F1 and reports the clash by the manager's display name, not its id.
        var own = HotkeyPolicy.Decide("F1", CoexistenceMode.AlwaysOwnKey, managers);
        Assert.Equal(("F1", "Configuration Manager"), (own.Chord, own.CollisionWith));
        // LeftControl + F1 is a different chord from F1, so there is no collision and no notice
        // text.
        Assert.Null(HotkeyPolicy.Decide("LeftControl + F1", CoexistenceMode.Auto, managers).NoticeText);
        // A chord of None comes back unchanged even when a manager also reports None, so an
        // unbound key is never treated as a clash.
        Assert.Equal("None", HotkeyPolicy.Decide("None", CoexistenceMode.Auto, new[] { new ManagerFacts("x", "X", "None") }).Chord);
    }

    [Fact]
    public void Chord_clashes_name_every_other_setting_on_the_same_chord()
    {
        // a and b share F7 while c is alone on F8. Each clashing binding maps to the display names
        // of the other bindings on its chord, and a binding with no clash gets no dictionary key
        // at all rather than an empty list.
        var clashes = ChordClashPolicy.Find(new[] { new ChordBinding("a", "Mod A / Jump", "F7"), new ChordBinding("b", "Mod B / Map", "F7"), new ChordBinding("c", "Mod C / Run", "F8") });
        Assert.Equal(new[] { "Mod B / Map" }, clashes["a"]);
        Assert.Equal(new[] { "Mod A / Jump" }, clashes["b"]);
        Assert.False(clashes.ContainsKey("c"));
    }

    [Fact]
    public void Key_conflicts_list_the_games_actions_on_that_key()
    {
        var bindings = new Dictionary<string, string> { ["Jump"] = "<Keyboard>/space", ["Map"] = "<Keyboard>/m", ["Dodge"] = "<Keyboard>/space" };
        // The two actions on space come back sorted, Dodge before Jump, even though Jump was
        // inserted first.
        Assert.Equal("Also used by the game: Dodge, Jump", KeyConflictPolicy.Describe("<Keyboard>/space", false, bindings, true));
        // With the second argument true, the message uses the main-key wording instead.
        Assert.StartsWith("Main key also used", KeyConflictPolicy.Describe("<Keyboard>/m", true, bindings, true));
        // A key the game does not use gives an empty string, not null.
        Assert.Equal("", KeyConflictPolicy.Describe("<Keyboard>/f7", false, bindings, true));
        // When the last argument is false, the result says bindings are unavailable even though m
        // is bound in the dictionary.
        Assert.StartsWith("Game key bindings are unavailable", KeyConflictPolicy.Describe("<Keyboard>/m", false, bindings, false));
    }

    [Fact]
    public void Setting_notes_classify_restart_rejoin_and_new_items_and_drop_the_sync_suffix()
    {
        // Both the trailing sync marker and the space before it are removed.
        Assert.Equal("Speed of things.", SettingNotes.WithoutSyncSuffix("Speed of things. [Synced with Server]"));
        Assert.Equal(ChangeTiming.RestartGame, SettingNotes.Classify("Takes effect after a Restart.", null));
        // The extra phrase still matches after its surrounding spaces are trimmed, even though the
        // note has a full stop and not a space after "world load".
        Assert.Equal(ChangeTiming.RestartGame, SettingNotes.Classify("Applies on world load.", new[] { " world load " }));
        Assert.Equal(ChangeTiming.FuturePlayers, SettingNotes.Classify("Joining players get it.", null));
        Assert.Equal(ChangeTiming.Levels, SettingNotes.Classify("Only for newly crafted gear.", null));
        // Blank extra phrases do not match everything, and a note that holds only a sync suffix
        // stays Live.
        Assert.Equal(ChangeTiming.Live, SettingNotes.Classify("Speed. [Synced with Server]", new[] { "", "  " }));
    }

    [Fact]
    public void Presentation_names_groups_lists_resets_and_orders_rows_from_the_hints()
    {
        var hints = new EntryAttributes { DispName = "Nice name", Category = "Look", IsAdvanced = true, HasDefaultValue = true, DefaultValue = 3 };
        // Each hint wins over the fallback passed in: the display name over the key, the category
        // over General, and the default 3 over the current value 1.
        Assert.Equal(("Nice name", "Look", (object)3), (Presentation.DisplayName(hints, "key"), Presentation.Heading(hints, "General"), Presentation.ResetTarget(hints, 1)));
        // With an empty attribute set, the key and the passed value are used.
        Assert.Equal(("key", (object)1), (Presentation.DisplayName(new EntryAttributes(), "key"), Presentation.ResetTarget(new EntryAttributes(), 1)));
        // An advanced row is marked Advanced while the third bool is false.
        Assert.Equal(Visibility.Advanced, Presentation.Decide(hints, false, false, false));
        Assert.Equal(Visibility.Shown, Presentation.Decide(hints, false, true, false));
        // Browsable false hides the row even with the first two bools set.
        Assert.Equal(Visibility.Hidden, Presentation.Decide(new EntryAttributes { Browsable = false }, true, true, false));
        Assert.False(Presentation.ShowsResetButton(new EntryAttributes { HideDefaultButton = true }));
        // Rows that have an order come first, so b with order 5 leads. The unordered rows then
        // follow by name, giving b, a, c.
        Assert.Equal(new[] { "b", "a", "c" }, Presentation.Sort(new[] { ("a", (int?)null), ("b", 5), ("c", (int?)null) }, row => row.Item2, row => row.Item1).Select(row => row.Item1));
    }

    [Fact]
    public void Attribute_reader_takes_the_first_manager_tag_and_counts_other_read_only_tags()
    {
        // Builds a tag object from a full type name and member name/value pairs.
        TagObject Tag(string type, params (string, object)[] members) => new(type, members.ToDictionary(m => m.Item1, m => m.Item2));
        var attributes = AttributeReader.Read(new[]
        {
            Tag("Mod.ConfigurationManagerAttributes", ("Browsable", false), ("Order", 2L), ("Step", 0.5f), ("ListSeparator", ","), ("CustomUguiDrawer", (System.Action<object>)(_ => { }))),
            Tag("Other.ConfigurationManagerAttributes", ("Browsable", true), ("ReadOnly", true), ("ObjToStr", (System.Func<object, string>)(_ => "")), ("StrToObj", (System.Func<string, object>)(s => s))),
            Tag("ZalraRia.Burrow.Embedded.Charter.Lock", ("ReadOnly", true)),
            Tag("Almanac.UnreadableTag", ("ReadOnly", true)),
        });
        // Browsable stays false from the first manager tag although the second tag says true. The
        // long 2 comes back as an int and the float 0.5 as a double. ReadOnly is true although
        // only later tags set it.
        Assert.Equal((false, 2, 0.5, ",", true), (attributes.Browsable, attributes.Order, attributes.Step, attributes.ListSeparator, attributes.ReadOnly));
        // The delegate members set the two Has flags. The Lock-named tag sets CharterReadOnly, and
        // the unrelated tag's ReadOnly sets GenericReadOnly.
        Assert.True(attributes.HasCustomUguiDrawer && attributes.HasCodecDelegates && attributes.CharterReadOnly && attributes.GenericReadOnly);
        // The namespace, the part before + and the generic arity suffix are all dropped.
        Assert.Equal("Thing", TagObject.ShortTypeName("A.B+Thing`1"));
    }

    [Fact]
    public void Plugin_blurb_prefers_the_readme_then_the_manifest_then_the_name()
    {
        // The description field is read with its JSON escapes undone.
        Assert.Equal("Tames \"wolves\".", PluginBlurb.FromManifest("{\"name\":\"x\",\"description\": \"Tames \\\"wolves\\\".\"}"));
        // A manifest without a description gives an empty string.
        Assert.Equal("", PluginBlurb.FromManifest("{}"));
        // The readme is trimmed and wins, and the version is added on its own line.
        Assert.Equal("Readme\nVersion 1.0", PluginBlurb.Text(" Readme ", "Manifest", "Name", "1.0"));
        // An empty readme falls through to the manifest, and with an empty version no version line
        // appears.
        Assert.Equal("Manifest", PluginBlurb.Text("", "Manifest", "Name", ""));
        // A null readme and a blank manifest fall through to the name, followed by the version
        // line.
        Assert.Equal("Name\nVersion 2", PluginBlurb.Text(null, " ", "Name", "2"));
    }
}
