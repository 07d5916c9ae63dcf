/*
 * Builds the settings rows that depend on setting tiers, server ownership and per-world overrides.
 * Tier rules decide which entries show, host-owned entries fold into a collapsible server section,
 * and companion groups can merge into their product's page. World rows come from
 * CyribexWorldSettings.Snapshot. Their keys carry the world id and generation so edits made
 * against an older world are detected. Each world write is recorded in worldWrites with a
 * WorldEditWatch that is observed on each tick and whenever status text is built, and the write
 * paths set dirty so the view rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Almanac.Attributes;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Almanac.Runtime.Utilities;
using ZalraRia.Almanac.World;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.UI {
    public sealed partial class SettingsWindow : IDisposable {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Color ModifiedColor = new Color(1f,0.8f,0.4f), SessionColor = new Color(0.55f,0.9f,0.55f);

    // Runtime props unlike bounds or controls: tier/companion rules and write authority, signed in canonical order.
    string TierFingerprint() {
        // The session is read only when the plugin is ready; otherwise every session part
        // concatenates as an empty string.
        var s = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session : null;
        // Expanded groups are sorted ordinally so the set's iteration order cannot change the
        // fingerprint. Example: essential view on, expanded {b,a}, plugin not ready gives
        // "True|a,b||||".
        return essentialView+"|"+string.Join(",", serverExpanded.OrderBy(k=>k,StringComparer.Ordinal))+"|"+s?.Role+"|"+s?.IsAdmin+"|"+s?.AuthorityReady+"|"+s?.Generation;
    }
    /// <summary>
    /// An empty filter admits every group; otherwise only the filtered product itself or a declared
    /// companion of it.
    /// </summary>
    bool InProductScope(IndexGroup group)
        => productFilter.Length==0 || group.Key==productFilter || SettingTierRules.Companion(productFilter,group.Key);
    // The tier governing an entry; an unreadable tier falls back to Advanced.
    static SettingTier Tier(IndexGroup group,ConfigEntryBase entry) { try { return SettingTiers.Tier(group.Key,entry.Definition.Section,entry.Definition.Key); } catch { return SettingTier.Advanced; } }
    /// <summary>
    /// Products whose id starts with "com.cyribex." always use tiers; any other product uses them
    /// only when its tier declaration says so.
    /// </summary>
    static bool UsesTiers(string product) => product.StartsWith("com.cyribex.",StringComparison.Ordinal) || SettingTiers.For(product).Declared;
    /// <summary>
    /// An explicit product wins over the file's group key. The search match only counts while
    /// searching, and a null file is treated as not all-advanced.
    /// </summary>
    bool TierShows(SettingTier tier,NativeEntry native,IndexedFile file,bool match,string product=null)
        => SettingsVisibility.Shows(tier,UsesTiers(product??file?.GroupKey??""),native.Attributes,essentialView,showAdvanced,Searching&&match,file?.AllEntriesAdvanced??false);
    // Role/host policy for known write facts; unknown facts keep normal rows.
    static bool ServerFolds(NativeWriteFacts facts) => facts is { Known: true } && Cyribex.Crucible.Plugin.IsReady && SettingTierRules.CollapseHostOwned(Cyribex.Crucible.Plugin.Session.Role,Cyribex.Crucible.Plugin.Session.IsAdmin,facts.DeclaredScope);
    /// <summary>
    /// The key embeds the group key so each group's action row is distinct, and BindTierAction
    /// dispatches on the "all-settings" action.
    /// </summary>
    RowModel AllSettingsRow(IndexGroup group) => new RowModel{Key="all-settings:"+group.Key,Action="all-settings",Title=text("All settings in Almanac"),Info=text("This page lists the everyday settings. Open every setting of this mod in Almanac.")};
    void AddServerRows(IndexGroup group,List<RowModel> rows,List<RowModel> folded,int at) {
        // With nothing folded, no server header is added at all.
        if(folded.Count==0) return;
        bool open=serverExpanded.Contains(group.Key);
        // The title prefix shows state: "- " when open and "+ " when closed. Example: three folded
        // rows, closed, gives "+ Set by the server (3 settings)".
        var section = new List<RowModel>{new RowModel{Key="server:"+group.Key,Action="server",Section=group.Key,Title=(open?"- ":"+ ")+string.Format(text("Set by the server ({0} settings)"),folded.Count),Info=text("The server decides these settings while you are connected. Click to show them read-only; your own values return when you play alone.")}};
        if(open) section.AddRange(folded);
        // The insert index is clamped to the list. Example: at=10 with 4 rows inserts at 4, and a
        // negative index inserts at 0.
        rows.InsertRange(Mathf.Clamp(at,0,rows.Count),section);
    }
    // Essential view merges declared companion groups into the product page.
    void MergeCompanions(List<(IndexGroup Group,List<RowModel> Rows)> groups) {
        // Merging applies only in the essential view with a product filter set.
        if(!essentialView || productFilter.Length==0) return;
        int primary=groups.FindIndex(item=>item.Group.Key==productFilter);
        // Without the primary group on the page, companion groups stay separate.
        if(primary<0) return;
        var target=groups[primary].Rows;
        // ToArray snapshots the matches because groups is modified inside the loop; companion rows
        // are appended after the primary's rows in list order.
        foreach(var item in groups.Where(item=>SettingTierRules.Companion(productFilter,item.Group.Key)).ToArray()) { target.AddRange(item.Rows); groups.Remove(item); }
        // The merged companion groups no longer exist, so the selection moves to the product page.
        selected=productFilter;
    }
    void BindTierAction(RectTransform rect,RowModel row) {
        // The rect is reused across rows, so earlier feature controls are removed before the
        // button is built.
        UnbindFeature(rect);
        // Any action other than "all-settings" toggles the server section named by row.Section,
        // which AddServerRows sets to the group key.
        var action = row.Action=="all-settings" ? (Action)ShowAllSettings : () => ToggleServerRows(row.Section);
        // The button fills the rect minus 16 px but is never narrower than 100 px.
        var button = AlmanacButtons.Create(rect,row.Action=="all-settings"?"AllSettings":"ServerSettings",row.Title,action,Vector2.zero,new Vector2(Mathf.Max(100,rect.rect.width-16),32));
        Help(button.gameObject,row.Title,row.Info,"");
        Label(rect,"ActionDescription",row.Info,new Vector2(8,-36),new Vector2(Mathf.Max(100,rect.rect.width-16),36),14);
        window.Focusable(button,1,row.Index+2);
    }
    /// <summary>
    /// Pending edits are matched to the current snapshot by the "world:&lt;key&gt;|" prefix alone,
    /// ignoring world id and generation, so the watch sees a world or generation change. An edit
    /// with no matching row observes world 0, generation 0, no text and not allowed.
    /// </summary>
    void TickWorldEdits() {
        var rows = CyribexWorldSettings.Snapshot();
        foreach(var edit in worldWrites) {
            var row = rows.FirstOrDefault(row => edit.Key.StartsWith("world:"+row.Key+"|",StringComparison.Ordinal));
            edit.Value.Watch.Observe(row?.WorldId ?? 0,row?.Generation ?? 0,row?.WorldText,row?.Decision.Allowed ?? false);
        }
    }
    void AddWorldRows(IndexGroup group,List<RowModel> rows,StringBuilder fingerprint) {
        var world=new List<RowModel>();
        foreach(var metadata in CyribexWorldSettings.Snapshot().Where(row=>row.ProductId==group.Key)) {
            var native = new NativeEntry(metadata.Config);
            // Hidden or non-browsable settings produce no world row.
            if(Hidden(metadata.Config) || native.Attributes.Browsable==false) continue;
            string reason=WorldReason(metadata,native);
            var display=EntryPresentation.Resolve(native,CrucibleUiPlugin.Language,text);
            string primary=display.Section+" / "+display.Label,value=WorldValue(metadata);
            // The search text joins the group name, "World", the definition, label, value and
            // reason, so any of them can match.
            bool match=Matches(group.DisplayName+" World "+metadata.Config.Definition+" "+primary+" "+value+" "+reason);
            var tier=Tier(group,metadata.Config);
            // World rows pass no file and use the group key as the product for the tier check. A
            // row is dropped if any active filter excludes it.
            if(!match || !TierShows(tier,native,null,match,group.Key) || filters.Any(new WorldRowFilter{metadata=metadata,reason=reason}.Excludes)) continue;
            string key=WorldRowKey(metadata);
            world.Add(new RowModel{Key=key,Title=primary,Info=display.Help,World=metadata});
            // Value, reason, status and display texts all go into the fingerprint, so a change in
            // any of them changes the fingerprint.
            fingerprint.Append(key).Append(value).Append(reason).Append(WorldStatus(metadata)).Append(display.Label).Append(display.Section).Append(display.Help);
        }
        // Groups without visible world rows get no heading.
        if(world.Count==0) return;
        rows.Add(new RowModel{Key="world-heading:"+group.Key,Title=text("World"),Info=text("World overrides travel with this save. Config remains the server fallback."),WorldHeading=true});
        rows.AddRange(world);
    }
    /// <summary>
    /// Example: key "x", world 5, generation 2 gives "world:x|5|2". A row from another world or
    /// generation therefore gets a different key and does not pick up this edit state.
    /// </summary>
    static string WorldRowKey(WorldSettingMetadata metadata)=>"world:"+metadata.Key+"|"+metadata.WorldId+"|"+metadata.Generation;
    /// <summary>
    /// The world override text is preferred, then the config value in invariant culture, then an
    /// empty string.
    /// </summary>
    static string WorldValue(WorldSettingMetadata metadata)=>metadata.WorldText ?? Convert.ToString(metadata.Config.BoxedValue,CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// The live row must hold the same config object, not just the same key.
    /// </summary>
    WorldSettingMetadata LiveWorldRow(WorldSettingMetadata shown) => CyribexWorldSettings.Snapshot().FirstOrDefault(row => row.Key==shown.Key && ReferenceEquals(row.Config,shown.Config));
    /// <summary>
    /// An empty result means the row is editable. The first failing check supplies the reason: tag
    /// errors, then read-only marks, then a blocked decision.
    /// </summary>
    string WorldReason(WorldSettingMetadata metadata,NativeEntry native) {
        if(!Hidden(metadata.Config) && native.Attributes.Browsable!=false && discovery.IsPluginBrowsable(metadata.ProductId)) {
            if(native.Tags.Errors.Count>0) return string.Join("; ",native.Tags.Errors);
            if(native.Attributes.ReadOnly==true || native.Attributes.CharterReadOnly || native.Attributes.GenericReadOnly) return text("The mod marks this setting read-only.");
            if(!metadata.Decision.Allowed) return CyribexBlockedOptions.Reason(metadata.Decision.Reason);
            return "";
        }
        // Hidden, non-browsable or plugin-level hidden entries all report the server policy text.
        return text("Hidden by server policy.");
    }
    string WorldStatus(WorldSettingMetadata metadata) {
        if(!worldWrites.TryGetValue(WorldRowKey(metadata),out var edit)) return "";
        // The watch observes the current metadata before Stale or Pending is read, so the status
        // reflects this snapshot.
        edit.Watch.Observe(metadata.WorldId,metadata.Generation,metadata.WorldText,metadata.Decision.Allowed);
        // A stored error summary takes precedence over the watch state.
        if(edit.Summary.Length>0) return edit.Summary;
        return edit.Watch.Stale ? text("The world or session changed; reopen this edit.") : edit.Watch.Pending ? text("Queued; waiting for the world value.") : text("Applied");
    }
    string WorldInputError(WorldSettingMetadata metadata,string input) {
        var native = new NativeEntry(metadata.Config);
        // String settings are converted to their TOML string form before parsing, as WriteWorld
        // does, so validation matches the real write.
        string toml = metadata.Config.SettingType==typeof(string) ? TomlTypeConverter.ConvertToString(input,typeof(string)) : input;
        return native.Parse(toml).Error ?? "";
    }
    /// <summary>
    /// A null input clears the world override instead of setting it.
    /// </summary>
    void WriteWorld(WorldSettingMetadata shown,string input) {
        var live=LiveWorldRow(shown);
        // The edit is rejected if the world or generation changed since the row was shown.
        if(live == null || live.WorldId!=shown.WorldId || live.Generation!=shown.Generation) { SetActionText("The world or session changed; reopen this edit."); dirty=true; return; }
        var native=new NativeEntry(shown.Config);
        string access=WorldReason(live,native);
        if(access.Length>0) { SetActionLiteral(access); dirty=true; return; }
        // A new write is refused while an earlier one is still pending without an error.
        if(worldWrites.TryGetValue(WorldRowKey(shown),out var pending) && pending.Summary.Length==0 && pending.Watch.Pending) {
            SetActionText("Queued; waiting for the world value.");
            dirty=true;
            return;
        }
        string encoded=null;
        if(input!=null) {
            var parsed=native.Parse(shown.Config.SettingType==typeof(string) ? TomlTypeConverter.ConvertToString(input,typeof(string)) : input);
            if(!parsed.Valid) { SetActionLiteral(parsed.Error ?? text("Invalid value")); dirty=true; return; }
            encoded=Convert.ToString(parsed.Value,CultureInfo.InvariantCulture) ?? "";
        }
        var result=input==null ? shown.Clear() : shown.Set(encoded);
        // Noop counts as success alongside Queued.
        bool pendingOk=result.Status==WorldSettingWriteStatus.Queued || result.Status==WorldSettingWriteStatus.Noop;
        string error=pendingOk ? "" : result.Status==WorldSettingWriteStatus.Blocked ? CyribexBlockedOptions.Reason(result.Decision.Reason) : result.Status==WorldSettingWriteStatus.InvalidValue ? text("Invalid world value") : text("World editing is unavailable; refresh this view.");
        // The watch is recorded even on failure, with the error as its summary, so WorldStatus
        // shows that error until a later write replaces it.
        worldWrites[WorldRowKey(shown)]=(new WorldEditWatch(shown.WorldId,shown.Generation,encoded,result.Applied),error);
        if(pendingOk) SetActionText(result.Applied ? "Applied" : "Queued; waiting for the world value."); else SetActionLiteral(error);
        dirty=true;
    }
    void BindWorld(RectTransform rect,RowModel row) {
        // An existing view is reused only when it still matches the row; otherwise the old view is
        // disposed first.
        if(!worldViews.TryGetValue(rect,out var view) || !view.Matches(row)) {
            UnbindWorld(rect); worldViews[rect]=view=new WorldRowView(this,rect,row);
        }
        view.Refresh();
    }
    /// <summary>
    /// The view is disposed and removed before the rect's contents are cleared.
    /// </summary>
    void UnbindWorld(RectTransform rect) { if(worldViews.TryGetValue(rect,out var row)) { row.Dispose(); worldViews.Remove(rect); } Clear(rect); }
    void ReleaseWorldUi() { foreach(var row in worldViews.Values) row.Dispose(); worldViews.Clear(); }
    bool IsSelectedGroup(IndexGroup item) => item.Key==selected;
    bool ChangedOnDisk(IndexedFile file) => fileActions.ChangedOnDisk(file.Path);
    sealed class WriteState {
        internal bool Pending,Error;
        internal string Before="",Requested="",Message="",MessageKey="";
        internal Func<bool> Confirmed;
        internal float Submitted;
    }
    /// <summary>
    /// One model serves every row kind: Action marks tier action rows, World marks world rows, and
    /// WorldHeading and Header mark headings.
    /// </summary>
    sealed class RowModel {
        internal int Index;
        internal float DescriptionExtra;
        internal bool Header,WorldHeading,FileOnly,ServerSet;
        internal NativeEntry Native;
        internal EntryAttributes Attributes;
        internal IndexedFile File;
        internal WorldSettingMetadata World;
        internal AlmanacPresetChoice Preset;
        internal string Key="",Title="",Info="",Reason="",Section="",ShownSection="",CodecError="",NativeConflict="",FeatureId="",Action="";
    }
    sealed partial class RowView : IDisposable {
        readonly SettingsWindow owner;
        readonly RectTransform rect;
        readonly List<KitTextField> vectors=new List<KitTextField>();
        readonly List<TMP_Text> vectorLabels=new List<TMP_Text>();
        RowModel model;
        KitTextField field;
        KitToggle toggle;
        Button cycle,reset,raw;
        TMP_Text name,description,state;
        bool rawMode;
        KitAlmanacNumber number;
        KitAlmanacDrawer drawer;
        RectTransform drawerRect;
        AlmanacUguiScope ugui;bool uguiReadOnly;string uguiValue="";
        Button editor,undo,choice,ownership;TMP_Text unit;int drawerErrors;bool drawerFailed;

        internal RowView(SettingsWindow owner,RectTransform rect) { this.owner=owner;this.rect=rect; }
        /// <summary>Binds the row, rebuilding its controls only when the bound entry changes.</summary>
        internal void Bind(RowModel value) {
            // Controls are kept only when the new model wraps the very same entry object; rows
            // without an entry always rebuild.
            bool keep = model?.Native?.Entry!=null && ReferenceEquals(model.Native.Entry,value.Native?.Entry);
            model=value;
            // A rebuild resets raw mode and the drawer error count, and rereads whether this
            // entry's drawer already failed.
            if(!keep) { rawMode=false;drawerErrors=0;drawerFailed=value.Native!=null && owner.failedDrawers.Contains(value.Native.Entry);Build(); }
            // Focus, actions, layout and effective value refresh on every bind, because the
            // model's text can change even when the controls are kept.
            RegisterFocus();
            RefreshLocalizedActions();
            Reflow();
            RefreshEffective();
        }
    }
    }
}
