namespace ZalraRia.Almanac.Writing
{
    /// <summary>The decision on a write.</summary>
    public enum WriteVerdict { Write, NoChange, RefusedInvalid, RefusedLocked }

    /// <summary>What must be saved after an entry took its value.</summary>
    public enum SaveAction { None, SaveEntry, SaveFile, AutoSaveByFile, OwnedBySyncSystem, WriteDeferred }

    /// <summary>What to do after an entry's change handler ran.</summary>
    public enum HandlerOutcome { Keep, RestorePrevious, MarkRejected }

    /// <summary>A step of a safe file write.</summary>
    public enum SafeWriteStep { Backup, Write, Verify, Rollback }

    /// <summary>The file operations a safe write uses.</summary>
    public interface IFileOps
    {
        bool Exists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string text);
        void Copy(string source, string destination);
        void Delete(string path);
    }
}
