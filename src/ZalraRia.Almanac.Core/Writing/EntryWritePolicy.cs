namespace ZalraRia.Almanac.Writing
{
    /// <summary>
    /// What the product is asking the entry to do with the value. Describing the request this way
    /// keeps the decision here, where it can be tested.
    /// </summary>
    public sealed class WriteRequest
    {
        public bool Editable { get; set; }

        /// <summary>Why the entry is read only right now. Reported verbatim, never turned into a save.</summary>
        public string LockReason { get; set; }

        public bool ValueValid { get; set; }
        public string Error { get; set; }

        /// <summary>Writing the value that is already there is reported as nothing changed, not a failure.</summary>
        public bool SameAsCurrent { get; set; }

        /// <summary>Connected as a client. Together with <see cref="FileHasSyncedEntries"/> this decides whether THIS FILE may be written.</summary>
        public bool ConnectedAsClient { get; set; }

        /// <summary>The file holds at least one entry that is both synced and tracked.</summary>
        public bool FileHasSyncedEntries { get; set; }

        /// <summary>This entry is synced and currently tracked.</summary>
        public bool EntrySynced { get; set; }

        /// <summary>The entry's own SaveOnSet.</summary>
        public bool SaveOnConfigSet { get; set; }

        /// <summary>
        /// The write came from the user handling this entry. For an ordinary local entry that is the
        /// one write that must reach its own line.
        /// </summary>
        public bool PersistOwnValue { get; set; }
    }

    public sealed class WriteDecision
    {
        internal WriteDecision(WriteVerdict verdict, SaveAction save, string reason)
        {
            Verdict = verdict;
            Save = save;
            Reason = reason;
        }

        public WriteVerdict Verdict { get; }

        /// <summary>What the product must do after handling the entry itself.</summary>
        public SaveAction Save { get; }

        /// <summary>Null unless refused.</summary>
        public string Reason { get; }

        public override string ToString()
        {
            // The reason part is left out entirely when Reason is null, which is the case for
            // every verdict but a refusal.
            return Verdict + " / " + Save + (Reason == null ? "" : " (" + Reason + ")");
        }
    }

    /// <summary>
    /// The rules for handling a config entry.
    /// </summary>
    public static class EntryWritePolicy
    {
        /// <summary>
        /// The order matters. Validity is checked first, then the lock, then no-change. An invalid
        /// value on a locked entry therefore reports its validation error, and a same-value write
        /// on a locked entry is refused, not reported as no change.
        /// </summary>
        public static WriteDecision Decide(WriteRequest request)
        {
            if (!request.ValueValid)
            {
                return new WriteDecision(WriteVerdict.RefusedInvalid, SaveAction.None, request.Error ?? "Invalid value");
            }

            if (!request.Editable)
            {
                return new WriteDecision(WriteVerdict.RefusedLocked, SaveAction.None, request.LockReason ?? "Locked");
            }

            if (request.SameAsCurrent)
            {
                return new WriteDecision(WriteVerdict.NoChange, SaveAction.None, null);
            }

            SaveAction save;
            // This is checked before PersistOwnValue, so even a user's own edit to a synced entry,
            // made as a client, is left to the sync system.
            if (request.ConnectedAsClient && request.EntrySynced)
            {
                // The sync system writes the line of a synced entry.
                save = SaveAction.OwnedBySyncSystem;
            }
            else if (request.PersistOwnValue)
            {
                // The user changed an ordinary local entry; its own line is written now.
                save = SaveAction.SaveEntry;
            }
            else if (request.SaveOnConfigSet)
            {
                // This is chosen before MaySaveFile is consulted, so it is the answer even when
                // the file itself may not be saved right now.
                save = SaveAction.AutoSaveByFile;
            }
            else
            {
                // Example: a client whose file holds a synced entry writes an unsynced entry, not
                // from the user, without SaveOnSet. The result is WriteDeferred.
                save = MaySaveFile(request.ConnectedAsClient, request.FileHasSyncedEntries)
                    ? SaveAction.SaveFile
                    : SaveAction.WriteDeferred;
            }

            return new WriteDecision(WriteVerdict.Write, save, null);
        }

        /// <summary>
        /// May the product write THIS FILE at all right now? Not while connected as a client and the
        /// file holds a synced entry.
        /// </summary>
        public static bool MaySaveFile(bool connectedAsClient, bool fileHasSyncedEntries)
        {
            // Only the client-plus-synced combination blocks. A non-client may always save, and so
            // may a client whose file holds no synced entry.
            return !(connectedAsClient && fileHasSyncedEntries);
        }

        /// <summary>
        /// May the product reload THIS FILE from disk right now? The same condition as <see cref="MaySaveFile"/>.
        /// </summary>
        public static bool MayReload(bool connectedAsClient, bool fileHasSyncedEntries)
        {
            // Reload follows the save rule exactly, so a file that may not be written is never
            // reloaded either.
            return MaySaveFile(connectedAsClient, fileHasSyncedEntries);
        }

        /// <summary>
        /// May a profile switch READ the value standing for this entry right now? Not while connected
        /// as a client and the entry is synced.
        /// </summary>
        public static bool MayCaptureForProfile(bool connectedAsClient, bool entrySynced)
        {
            // This is keyed on the entry, not the file. Unsynced entries in a file that holds
            // synced ones may still be captured.
            return !(connectedAsClient && entrySynced);
        }

        /// <summary>
        /// What to do after a handler has run for an assigned value: keep it, restore the previous value,
        /// or mark it rejected when restoring was already tried.
        /// </summary>
        public static HandlerOutcome AfterAssign(bool handlerThrew, bool restoreAlreadyTried)
        {
            if (!handlerThrew)
            {
                return HandlerOutcome.Keep;
            }

            // A second failure, after a restore was already tried, ends in MarkRejected rather
            // than another restore.
            return restoreAlreadyTried ? HandlerOutcome.MarkRejected : HandlerOutcome.RestorePrevious;
        }
    }

    /// <summary>
    /// Pure text selection for a read-only entry's value tag.
    /// </summary>
    public static class LockReasonPolicy
    {
        /// <summary>
        /// What to show in a read-only entry's value tag: the facts' reason when the entry is synced,
        /// known and not editable, otherwise the tag's own text.
        /// </summary>
        public static string ForReadOnlyTag(bool entrySynced, bool known, bool editable, string factsReason, string tagText)
        {
            // An empty reason counts as none, so the tag keeps its own text instead of showing a
            // blank.
            bool enriched = entrySynced && known && !editable && !string.IsNullOrEmpty(factsReason);
            return enriched ? factsReason : tagText;
        }
    }
}
