/*
 * Applies a text edit to a config entry in stages: parse, check dependencies, get a policy
 * decision, write, verify, and persist or roll back. The resolve delegate supplies per-entry sync
 * facts. The value is written either through the owner's write delegate or by assigning BoxedValue
 * directly. While the write runs, HandlerErrors captures exceptions logged on this thread. On
 * success, Written subscribers are notified; on failure, the old value is restored where policy
 * allows and a deduplicated warning is raised. Every call must come from the thread that built the
 * writer.
 */
using System; using System.Collections.Generic; using System.IO; using System.Threading; using BepInEx.Configuration; using BepInEx.Logging; using ZalraRia.Almanac.Attributes; using ZalraRia.Almanac.Writing; using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Almanac.Runtime.Editing
{
/// <summary>
/// Sync facts for one entry, returned by resolve. When Known is false the decision is made with
/// Editable false and the lock reason "Sync state unknown".
/// </summary>
public sealed class NativeWriteFacts
{
	public bool Known{get;set;}
	public bool Editable{get;set;}
	public string Reason{get;set;}
	public bool ConnectedAsClient{get;set;}
	public bool FileHasSyncedEntries{get;set;}
	public bool EntrySynced{get;set;}
	public ConfigScope? DeclaredScope{get;set;}
	public bool RequiresOwnerWrite{get;set;}
	public Func<object,bool> OwnerWrite{get;set;}
	public Func<object,Func<bool>> ConfirmWrite{get;set;}
}
/// <summary>
/// Accepted is true for a completed write or a NoChange verdict. PendingAuthority means a synced
/// client write was handed to the owner and IsConfirmed may report the outcome. Rejected is set
/// after a late re-check fails or after a failure once the write stage began.
/// </summary>
public sealed class NativeWriteResult
{
	internal NativeWriteResult(WriteDecision decision,bool accepted,bool pending,bool rejected,string error,string serialized=null,bool clamped=false,Func<bool> isConfirmed=null)
	{
		Decision=decision;Accepted=accepted;PendingAuthority=pending;Rejected=rejected;Error=error;Serialized=serialized;WasClamped=clamped;IsConfirmed=isConfirmed;
	}
	public WriteDecision Decision{get;}
	public bool Accepted{get;}
	public bool PendingAuthority{get;}
	public bool Rejected{get;}
	public string Error{get;}
	public string Serialized{get;}
	public bool WasClamped{get;}
	public Func<bool> IsConfirmed{get;}
}
public sealed class ConfirmedEntryWrite
{
	internal ConfirmedEntryWrite(ConfigEntryBase entry,string before,string after,string route){Entry=entry;Before=before;After=after;Route=route;}
	public ConfigEntryBase Entry{get;}public string Before{get;}public string After{get;}public string Route{get;}
}
public sealed class EntryWriter
{
	readonly Func<ConfigEntryBase,NativeWriteFacts> resolve;
	readonly Action<string> warning;
	/// <summary>
	/// Holds file path, definition and message keys, so each distinct failure is warned only once
	/// per writer.
	/// </summary>
	readonly HashSet<string> warned=new(StringComparer.Ordinal);
	readonly int thread=Thread.CurrentThread.ManagedThreadId;
	public event Action<ConfirmedEntryWrite> Written;
	public EntryWriter(Func<ConfigEntryBase,NativeWriteFacts> resolve,Action<string>warning=null)
	{
		this.resolve=resolve??throw new ArgumentNullException(nameof(resolve));this.warning=warning;
	}
	public NativeWriteResult TryWrite(ConfigEntryBase entry,string text)
	{
		// A call from another thread returns a failure without reading or changing the entry.
		if(entry==null)throw new ArgumentNullException(nameof(entry));if(Thread.CurrentThread.ManagedThreadId!=thread)return new(null,false,false,false,"Config editing must remain on its owning thread.");
		// oldSave is captured before the try block so the finally block always restores
		// SaveOnConfigSet. handlerRan marks that the write stage began, which controls both
		// rollback and the Rejected flag.
		object old=null;string before=null;NativeWriteFacts facts=null;WriteDecision decision=null;var oldSave=entry.ConfigFile.SaveOnConfigSet;var handlerRan=false;
		try
		{
			old=entry.BoxedValue;var native=new NativeEntry(entry);before=native.RawSerialized();var parsed=native.Parse(text);
			// The owner must do the write when the facts require it, or when connected as a client
			// and the entry is synced.
			facts=resolve(entry)??new NativeWriteFacts();var ownerWrite=facts.RequiresOwnerWrite||facts.ConnectedAsClient&&facts.EntrySynced;
			var tags=NativeTags.Read(entry.Description.Tags);var attributes=tags.Attributes;
			var dependency=EntryDependencies.Evaluate(entry);
			if(!dependency.Visible||!dependency.Enabled)return new(null,false,false,false,dependency.Reason,before);
			var readOnly=tags.Errors.Count>0||attributes.ReadOnly==true||attributes.CharterReadOnly||attributes.GenericReadOnly;
			// isHost example: the entry is known and unsynced, and the client is connected to a
			// file with synced entries. Without Host scope, isHost is false, but persistOwnValue
			// is still true.
			var isHost=facts.Known&&!facts.EntrySynced&&(facts.DeclaredScope==ConfigScope.Host||!facts.ConnectedAsClient||!facts.FileHasSyncedEntries);
			var persistOwnValue=isHost||facts.ConnectedAsClient&&(facts.FileHasSyncedEntries||facts.EntrySynced);
			// Editable needs known facts, the editable flag, no read-only marking, and an owner
			// write delegate when one is needed. LockReason reports the first of these that fails.
			decision=EntryWritePolicy.Decide(new(){ValueValid=parsed.Valid,Error=parsed.Error,Editable=facts.Known&&facts.Editable&&!readOnly&&(!ownerWrite||facts.OwnerWrite!=null),LockReason=!facts.Known?"Sync state unknown":readOnly?LockReasonPolicy.ForReadOnlyTag(facts.EntrySynced,facts.Known,facts.Editable,facts.Reason,"The mod marks this setting read-only."):ownerWrite&&facts.OwnerWrite==null?"No verified owner write path.":facts.Reason,SameAsCurrent=parsed.Valid&&String.Equals(before,parsed.Serialized,StringComparison.Ordinal),ConnectedAsClient=facts.ConnectedAsClient,FileHasSyncedEntries=facts.FileHasSyncedEntries,EntrySynced=facts.EntrySynced,SaveOnConfigSet=oldSave&&!persistOwnValue,PersistOwnValue=isHost});
			// Any verdict other than Write stops here without writing. NoChange is still reported
			// as accepted.
			if(decision.Verdict!=WriteVerdict.Write)return new(decision,decision.Verdict==WriteVerdict.NoChange,false,false,decision.Reason,before,parsed.WasClamped);
			// The serialized value is read again, so a change made while resolving and deciding
			// rejects the edit instead of overwriting it.
			if(!String.Equals(native.RawSerialized(),before,StringComparison.Ordinal))return new(decision,false,false,true,"The entry changed while preparing this edit.");
			dependency=EntryDependencies.Evaluate(entry);
			if(!dependency.Visible||!dependency.Enabled)return new(decision,false,false,true,dependency.Reason,before);
			// Turns off automatic saving on set for this write; finally turns it back on.
			if(persistOwnValue)entry.ConfigFile.SaveOnConfigSet=false;
			using(var errors=new HandlerErrors())
			{
				// A synced client gets its confirmation delegate before the write, so it can be
				// returned with the pending result.
				var confirm=facts.ConnectedAsClient&&facts.EntrySynced?facts.ConfirmWrite?.Invoke(parsed.Value):null;
				handlerRan=true;
				if(ownerWrite)
				{
					if(!facts.OwnerWrite(parsed.Value))throw new InvalidOperationException("The owning system refused the edit.");
					if(errors.Error!=null)throw new InvalidOperationException("The mod rejected this value.",errors.Error);
					// A synced client returns pending here. Local verification, saving and
					// notification are skipped because the owning sync system decides the outcome.
					if(facts.ConnectedAsClient&&facts.EntrySynced)return new(decision,false,true,false,null,parsed.Serialized,parsed.WasClamped,confirm);
				}
				else entry.BoxedValue=parsed.Value;
				// An exception logged at error level on this thread during the assignment counts
				// as the mod rejecting the value.
				if(errors.Error!=null)throw new InvalidOperationException("The mod rejected this value.",errors.Error);
				// The entry must serialize to exactly the requested text. A handler that changes
				// the value again makes the edit fail and triggers rollback.
				if(!String.Equals(native.RawSerialized(),parsed.Serialized,StringComparison.Ordinal))throw new InvalidOperationException("The mod did not retain the requested serialized value.");
			}
			// Host values are persisted through CyribexConfig unless the owner write went to a
			// Cyribex-tracked entry. Otherwise a direct write saves the file only when policy
			// allows.
			var cyribexOwned=ownerWrite&&CyribexConfig.TryGetMetadata(entry,out _);
			if(isHost&&!cyribexOwned)CyribexConfig.PersistOwnValue(entry);
			else if(!ownerWrite&&EntryWritePolicy.MaySaveFile(facts.ConnectedAsClient,facts.FileHasSyncedEntries))entry.ConfigFile.Save();
			// Subscribers hear only about writes that were confirmed locally.
			Notify(new(entry,before,parsed.Serialized,ownerWrite?"OwnerAmend":"NativeAssignment"));
			return new(decision,true,false,false,null,parsed.Serialized,parsed.WasClamped);
		}
		catch(Exception error)
		{
			// An IOException keeps its own message; other exceptions report their innermost
			// message.
			var message=error is IOException?error.Message:error.GetBaseException().Message;
			// Rollback needs the write stage to have begun and the old serialized value to be
			// known. It also depends on what the policy's AfterAssign returns.
			if(handlerRan&&before!=null&&EntryWritePolicy.AfterAssign(true,false)==HandlerOutcome.RestorePrevious)
			{
				try
				{
					var ownerWrite=facts!=null&&(facts.RequiresOwnerWrite||facts.ConnectedAsClient&&facts.EntrySynced);
					// Synced client owner writes are never amended back. The exception only adds
					// an explanation to the message.
					if(ownerWrite&&facts.ConnectedAsClient&&facts.EntrySynced)throw new InvalidOperationException("Remote correction/echo belongs to the owning sync system; no rollback amendment was sent.");
					if(ownerWrite)
					{
						if(facts.OwnerWrite==null||!facts.OwnerWrite(old))throw new InvalidOperationException("Owner restoration was refused.");
					}
					else entry.BoxedValue=old;
					// Restoration counts only if the entry serializes back to exactly `before`.
					// The file is then saved only if autosave was on originally and policy allows
					// it.
					if(!String.Equals(TomlTypeConverter.ConvertToString(entry.BoxedValue,entry.SettingType),before,StringComparison.Ordinal))throw new InvalidOperationException("Previous serialized value was not restored.");
					if(oldSave&&facts!=null&&EntryWritePolicy.MaySaveFile(facts.ConnectedAsClient,facts.FileHasSyncedEntries))entry.ConfigFile.Save();
				}
				catch(Exception inner){message+=" Previous value restoration failed: "+inner.GetBaseException().Message;}
			}
			var key=entry.ConfigFile.ConfigFilePath+"|"+entry.Definition?.ToString()+"|"+message;if(warned.Add(key))warning?.Invoke(message);
			// Rejected is true only when the failure happened after the write stage began.
			return new(decision,false,false,handlerRan,message);
		}
		finally{entry.ConfigFile.SaveOnConfigSet=oldSave;}
	}
	/// <summary>
	/// Calls each subscriber on its own and ignores its exceptions, so one failing handler can't
	/// block the others or undo a finished write.
	/// </summary>
	void Notify(ConfirmedEntryWrite change)
	{
		if(Written==null)return;
		foreach(Action<ConfirmedEntryWrite>handler in Written.GetInvocationList())
		{
			try{handler(change);}catch{}
		}
	}
	/// <summary>
	/// Listens to the logger while it is alive. It keeps the first Exception logged on the creating
	/// thread at a level that includes the Error flag. Dispose unregisters it.
	/// </summary>
	sealed class HandlerErrors:ILogListener,IDisposable
	{
		internal Exception Error{get;private set;}
		readonly int thread=Thread.CurrentThread.ManagedThreadId;
		internal HandlerErrors(){Logger.Listeners.Add(this);}
		public void LogEvent(object sender,LogEventArgs args)
		{if(Thread.CurrentThread.ManagedThreadId==thread&&args.Level.HasFlag(LogLevel.Error)&&args.Data is Exception e&&Error==null)Error=e;}
		public void Dispose(){Logger.Listeners.Remove(this);}
	}
}
}
