/*
 * Adds a mod-settings entry through CyribexMenu.Register and a cloned button in the game's start
 * menu. Tick keeps both current: it registers the entry once and rebuilds the button when
 * FejdStartup.instance changes or the button is gone. It also rewrites the caption when it changes
 * and positions the button above the first menu button. The clone is added to m_menuButtons and
 * spliced into gamepad navigation. Every navigation change is recorded in links so ReleaseMain can
 * undo it. Tick(false) and Dispose remove the button and the entry.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine; using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Almanac.Runtime.Input
{
internal sealed class AlmanacMenus:IDisposable
{
	/// <summary>
	/// AttachMain does nothing when a child with this name already exists under the menu list.
	/// </summary>
	const string Name="Cyribex_Almanac_ModSettings";
	readonly Action open;
	readonly List<Link> links=new();
	readonly Func<string> caption;
	FejdStartup mainOwner;
	Button main;
	IDisposable entry;
	string shownCaption;
	Button first;
	const float Gap=6f;
	/// <summary>
	/// A NaN component never compares equal to a real position, so the first Place always runs.
	/// </summary>
	Vector3 placedFor=new(float.NaN,0,0);
	public AlmanacMenus(Action open,Func<string> caption)
	{
		this.open=open;this.caption=caption;
	}
	/// <summary>
	/// Reads a field by reflection. Returns null when the field is missing or its value is not a T.
	/// </summary>
	static T Read<T>(object owner,string field)where T:class=>AccessTools.Field(owner.GetType(),field)?.GetValue(owner) as T;
	public void Tick(bool enabled=true)
	{
		if(!enabled)
		{
			ReleaseMain();
			ReleaseEntry();
			return;
		}
		if(entry==null)entry=CyribexMenu.Register("almanac",caption,open,null,10);
		// A new start-menu instance, or a button that was destroyed, causes the button to be
		// rebuilt on this tick.
		if(FejdStartup.instance!=mainOwner||main==null)
		{
			ReleaseMain();AttachMain(FejdStartup.instance);
		}
		if(main==null)return;
		var currentCaption=caption.Invoke();
		// Child texts are rewritten only when the caption string changes. This also covers texts
		// on inactive children.
		if(currentCaption!=shownCaption)
		{
			shownCaption=currentCaption;
			foreach(var text in main.GetComponentsInChildren<TMPro.TMP_Text>(true))text.text=currentCaption;
		}
		Place();
	}
	void AttachMain(FejdStartup owner)
	{
		if(owner==null)return;
		var list=Read<GameObject>(owner,"m_menuList");
		var buttons=Read<Button[]>(owner,"m_menuButtons");
		if(list==null||list.transform is not RectTransform parent||buttons==null||buttons.Length==0)return;
		// Prefers the button whose persistent click handler is OnButtonSettings, and otherwise
		// uses the first non-null button.
		var prototype=buttons.FirstOrDefault(b=>b!=null&&Enumerable.Range(0,b.onClick.GetPersistentEventCount()).Any(i=>b.onClick.GetPersistentMethodName(i)=="OnButtonSettings"))??buttons.FirstOrDefault(b=>b!=null);
		if(prototype==null||parent.Find(Name)!=null)return;
		first=buttons.FirstOrDefault(b=>b!=null);
		main=Make(prototype,parent);
		mainOwner=owner;
		shownCaption=null;
		// Resetting these makes the next Tick apply the caption and position to the new button.
		placedFor=new(float.NaN,0,0);
		AccessTools.Field(typeof(FejdStartup),"m_menuButtons").SetValue(owner,buttons.Concat(new[]{main}).ToArray());
		if(first!=null)SpliceAbove(first,main);
	}
	Button Make(Button source,RectTransform parent)
	{
		// The clone is stripped of its gamepad hints and Localize components, so localization
		// can't overwrite the caption. Its click handler is replaced with one that logs exceptions
		// from open. ignoreLayout stops the parent layout from moving it, so only Place positions
		// it.
		var go=UnityEngine.Object.Instantiate(source.gameObject,parent);
		go.name=Name;
		foreach(var hint in go.GetComponentsInChildren<UIGamePad>(true))
		{
			if(hint.m_hint!=null&&hint.m_hint.transform.IsChildOf(go.transform))UnityEngine.Object.DestroyImmediate(hint.m_hint);
			UnityEngine.Object.DestroyImmediate(hint);
		}
		foreach(var localize in go.GetComponentsInChildren<Localize>(true))UnityEngine.Object.DestroyImmediate(localize);
		var button=go.GetComponent<Button>();
		button.onClick=new();
		button.onClick.AddListener(()=>{
			try{open();}catch(Exception e){Debug.LogError("Almanac: Mod settings failed: "+e);}
		});
		button.navigation=new(){mode=Navigation.Mode.Explicit};
		var layout=go.GetComponent<LayoutElement>()??go.AddComponent<LayoutElement>();
		layout.ignoreLayout=true;
		go.SetActive(true);
		return button;
	}
	void Place()
	{
		if(main==null||first==null||first.transform is not RectTransform anchor)return;
		// Placement is recalculated only when the anchor button's world position changes.
		if(anchor.position==placedFor)return;
		placedFor=anchor.position;
		var rect=(RectTransform)main.transform;
		var parent=(RectTransform)rect.parent;
		rect.pivot=rect.anchorMax=rect.anchorMin=new(.5f,.5f);
		rect.sizeDelta=anchor.rect.size;
		rect.localScale=anchor.localScale;
		var corners=new Vector3[4];
		anchor.GetWorldCorners(corners);
		// Corner 1 of GetWorldCorners is the top-left corner, so this is the anchor's top edge in
		// parent space.
		var top=parent.InverseTransformPoint(corners[1]).y;
		var x=parent.InverseTransformPoint(anchor.position).x;
		var menuTop=OrnamentTop(anchor,parent,top);
		rect.anchoredPosition=Vector2.zero;
		// Example: top 100, ornament top 120, height 40, Gap 6. The center y is 120 + 20 + 6 =
		// 146, so the clone's bottom sits 6 units above the higher of the two.
		var center=new Vector2(x,Mathf.Max(top,menuTop)+anchor.rect.height*.5f+Gap);
		// With center anchors, anchoredPosition is measured from the parent rect's center, so that
		// center is subtracted.
		rect.anchoredPosition=center-parent.rect.center;
	}
	/// <summary>
	/// Looks for active images outside any Selectable, under the parent's parent, that sit just
	/// above the anchor. An image qualifies if it is no taller than the button, its bottom lies
	/// between top − height/2 and top + height, and it spans the anchor's x. Returns the highest
	/// such top, or top when none qualify.
	/// </summary>
	static float OrnamentTop(RectTransform anchor,RectTransform parent,float top)
	{
		var scope=parent.parent!=null?parent.parent:parent;
		var menuTop=top;
		var corners=new Vector3[4];
		var height=anchor.rect.height;
		foreach(var image in scope.GetComponentsInChildren<Image>(false))
		{
			if(image.GetComponentInParent<Selectable>()!=null||image.transform is not RectTransform rect)continue;
			rect.GetWorldCorners(corners);
			var bottom=parent.InverseTransformPoint(corners[0]).y;
			var imageTop=parent.InverseTransformPoint(corners[1]).y;
			var left=parent.InverseTransformPoint(corners[0]).x;
			var right=parent.InverseTransformPoint(corners[2]).x;
			var x=parent.InverseTransformPoint(anchor.position).x;
			if(imageTop-bottom<=height&&bottom>=top-height*.5f&&bottom<=top+height&&left<=x&&right>=x)menuTop=Mathf.Max(menuTop,imageTop);
		}
		return menuTop;
	}
	/// <summary>
	/// Makes the owned button move down to next. When next uses explicit navigation, the owned
	/// button is inserted between next and its upper neighbour, and both changes are recorded.
	/// </summary>
	void SpliceAbove(Button next,Button owned)
	{
		var before=next.navigation;
		owned.navigation=new(){mode=Navigation.Mode.Explicit,selectOnDown=next,selectOnRight=before.selectOnRight};
		if(before.mode!=Navigation.Mode.Explicit||before.selectOnUp==owned)return;
		var control=before.selectOnUp;
		var ownedBefore=owned.navigation;ownedBefore.selectOnUp=control;owned.navigation=ownedBefore;
		var afterOwned=before;afterOwned.selectOnUp=owned;
		Remember(next,owned,before,afterOwned);
		next.navigation=afterOwned;
		// The upper neighbour is rewired only if its down link pointed at next.
		if(control!=null&&control.navigation.selectOnDown==next)
		{
			var beforeControl=control.navigation;
			var afterControl=beforeControl;afterControl.selectOnDown=owned;
			Remember(control,owned,beforeControl,afterControl);
			control.navigation=afterControl;
		}
	}
	void Remember(Selectable control,Button owned,Navigation before,Navigation after)
	{
		// Keeps one link per control and owned pair; the latest change replaces any earlier one.
		links.RemoveAll(l=>l.Control==control&&l.Owned==owned);
		links.Add(new(control,owned,before,after));
	}
	/// <summary>
	/// First, any sibling selectable that points at the owned button is bridged to the owned
	/// button's own up and down neighbours. Next, each recorded control gets its whole saved
	/// navigation back if nothing else changed it. Otherwise only the fields still pointing at
	/// owned are reset.
	/// </summary>
	void Restore(Button owned)
	{
		if(owned is null)return;
		// `is null` checks only for a missing reference. Unity's `!=` also treats a destroyed
		// button as null, so a destroyed button skips the sibling pass but still has its recorded
		// links restored.
		if(owned!=null&&owned.transform.parent!=null)
		{
			var onUp=owned.navigation.selectOnUp;
			var onDown=owned.navigation.selectOnDown;
			foreach(var selectable in owned.transform.parent.GetComponentsInChildren<Selectable>(true))
			{
				if(selectable==null||selectable==owned)continue;
				var nav=selectable.navigation;
				if(nav.selectOnUp==owned)nav.selectOnUp=onUp==owned?null:onUp;
				if(nav.selectOnDown==owned)nav.selectOnDown=onDown==owned?null:onDown;
				selectable.navigation=nav;
			}
		}
		foreach(var link in links.Where(l=>object.ReferenceEquals(l.Owned,owned)).ToArray())
		{
			// Controls destroyed since the splice are skipped.
			if(link.Control==null)continue;
			var current=link.Control.navigation;
			if(current.Equals(link.After))
			{
				link.Control.navigation=link.Before;
				continue;
			}
			if(current.selectOnUp==owned)current.selectOnUp=link.Before.selectOnUp;
			if(current.selectOnDown==owned)current.selectOnDown=link.Before.selectOnDown;
			link.Control.navigation=current;
		}
		links.RemoveAll(l=>object.ReferenceEquals(l.Owned,owned));
	}
	void ReleaseMain()
	{
		Restore(main);
		if(mainOwner!=null&&main!=null)
		{
			var field=AccessTools.Field(typeof(FejdStartup),"m_menuButtons");
			// Removes only the clone from the start menu's button array and leaves the other
			// buttons as they are.
			if(field.GetValue(mainOwner) is Button[] buttons)field.SetValue(mainOwner,buttons.Where(b=>b!=main).ToArray());
		}
		if(main!=null)UnityEngine.Object.Destroy(main.gameObject);
		// Clearing these makes the next enabled Tick attach a new button.
		main=null;mainOwner=null;first=null;
	}
	void ReleaseEntry()
	{
		entry?.Dispose();
		entry=null;
	}
	sealed class Link
	{
		internal readonly Selectable Control;
		internal readonly Button Owned;
		internal readonly Navigation Before,
		After;
		internal Link(Selectable control,Button owned,Navigation before,Navigation after)
		{
			Control=control;Owned=owned;Before=before;After=after;
		}
	}
	public void Dispose()
	{
		ReleaseMain();
		ReleaseEntry();
		links.Clear();
	}
}
}
