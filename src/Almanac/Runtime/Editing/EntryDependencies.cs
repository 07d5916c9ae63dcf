/*
 * Works out whether a config entry should be shown and editable by combining its dependency rules.
 * Rules come from ConfigDependency objects in the entry's description tags. One built-in rule also
 * ties four "Look" settings of one product id to the "Styled Panels" boolean. Evaluate ANDs all
 * rules together, keeps the first disabling rule's reason, and turns any exception into a
 * visible-but-disabled state.
 */
using System; using System.Collections.Generic; using System.Linq; using BepInEx.Configuration; using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Almanac.Runtime.Editing
{
public readonly struct EntryDependencyState
{
	public bool Visible{get;}
	public bool Enabled{get;}
	public string Reason{get;}
	internal EntryDependencyState(bool visible,bool enabled,string reason){Visible=visible;Enabled=enabled;Reason=reason;}
}
public static class EntryDependencies
{
	static IEnumerable<ConfigDependency> Rules(ConfigEntryBase entry)
	{
		foreach(var rule in(entry.Description.Tags??Array.Empty<object>()).OfType<ConfigDependency>())yield return rule;
		if(CyribexConfig.TryGetMetadata(entry,out var metadata)&&metadata.ProductId=="com.cyribex.crucible.ui"&&entry.Definition.Section=="Look"
			&&entry.Definition.Key is "Panel Theme"or "Timber Border Width"or "Timber Border Jaggedness"or "Night Shade")
		yield return new ConfigDependency(()=>entry.ConfigFile.TryGetEntry(new ConfigDefinition("Look","Styled Panels"),out ConfigEntry<bool> styled)&&styled.Value,()=>"Turn on Styled Panels to use this setting.");
	}
	public static EntryDependencyState Evaluate(ConfigEntryBase entry)
	{
		var visible=true;var enabled=true;var reason="";
		try
		{
			foreach(var rule in Rules(entry))
			{
				// A rule with no Visible delegate counts as visible. A hidden rule counts as
				// disabled, and its Enabled delegate is not called.
				var show=rule.Visible?.Invoke()??true;
				var on=show&&rule.Enabled.Invoke();
				visible&=show;enabled&=on;
				// Only the first disabling rule with a non-empty reason fills in the reason. A
				// null reason becomes empty, so a later rule can still supply one.
				if(!on&&reason.Length==0)reason=rule.Reason.Invoke()?.Trim()??"";
			}
			if(!enabled&&reason.Length==0)reason="This setting depends on another setting.";
			return new(visible,enabled,reason);
		}
		catch(Exception error){return new(true,false,"Setting dependency unavailable: "+error.GetBaseException().Message);}
	}
}
}
