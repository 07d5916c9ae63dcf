/*
 * Writes a whole file through IFileOps in three checked steps and, when the write or the read-back
 * check fails, puts the file back as it was. Write records each step as it starts (backup, write,
 * verify, rollback) and returns them in a SafeWriteResult with the error text. BackupNaming builds
 * stem.yyyyMMdd-HHmmss.ext backup names from a UTC time. It also picks, from a list of file names,
 * the backups to delete, matching only names shaped like those Name builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ZalraRia.Almanac.Index;

namespace ZalraRia.Almanac.Writing
{
    /// <summary>
    /// Success and RolledBack are never both true. RollbackFailed is set only when restoring threw,
    /// and then the other two flags are false.
    /// </summary>
    public sealed class SafeWriteResult
    {
        internal SafeWriteResult(bool success, bool rolledBack, bool rollbackFailed, string backupPath,
            IReadOnlyList<SafeWriteStep> steps, string error)
        {
            Success = success;
            RolledBack = rolledBack;
            RollbackFailed = rollbackFailed;
            BackupPath = backupPath;
            Steps = steps;
            Error = error;
        }

        public bool Success { get; }
        public bool RolledBack { get; }
        public bool RollbackFailed { get; }
        public string BackupPath { get; }
        public IReadOnlyList<SafeWriteStep> Steps { get; }
        public string Error { get; }
    }

    /// <summary>
    /// Backup → write → verify, rolling back when writing or verification fails.
    /// </summary>
    public static class SafeFileWriter
    {
        public static SafeWriteResult Write(IFileOps ops, string path, string text, string backupPath)
        {
            List<SafeWriteStep> steps = new List<SafeWriteStep>();
            // Whether the file existed decides both whether a backup is taken and how rollback
            // undoes the write.
            bool existed = ops.Exists(path);
            string backup = null;

            if (existed)
            {
                steps.Add(SafeWriteStep.Backup);
                try
                {
                    ops.Copy(path, backupPath);
                    backup = backupPath;
                }
                catch (Exception e)
                {
                    // A failed backup stops before anything is written, so no rollback is tried
                    // and Steps holds only Backup.
                    return new SafeWriteResult(false, false, false, null, steps, "Backup failed: " + e.Message);
                }
            }

            string failure = null;
            steps.Add(SafeWriteStep.Write);
            try
            {
                ops.WriteAllText(path, text);
            }
            catch (Exception e)
            {
                failure = "Write failed: " + e.Message;
            }

            if (failure == null)
            {
                steps.Add(SafeWriteStep.Verify);
                try
                {
                    // The whole file is read back and compared ordinally, so any difference, even
                    // in line endings, counts as a failure.
                    if (!string.Equals(ops.ReadAllText(path), text, StringComparison.Ordinal))
                    {
                        failure = "Verify failed: the file does not match what was written.";
                    }
                }
                catch (Exception e)
                {
                    failure = "Verify failed: " + e.Message;
                }
            }

            if (failure == null)
            {
                // BackupPath is null when the file did not exist beforehand.
                return new SafeWriteResult(true, false, false, backup, steps, null);
            }

            steps.Add(SafeWriteStep.Rollback);
            try
            {
                if (existed)
                {
                    ops.Copy(backupPath, path);
                }
                else
                {
                    // This call created the file, so the rollback removes what it added.
                    if (ops.Exists(path))
                    {
                        ops.Delete(path);
                    }
                }
                // Success is false but RolledBack is true: the attempt failed and the file was put
                // back.
                return new SafeWriteResult(false, true, false, backup, steps, failure);
            }
            catch (Exception e)
            {
                // Error then carries both the original failure and the rollback's message.
                return new SafeWriteResult(false, false, true, backup, steps, failure + " Rollback failed: " + e.Message);
            }
        }
    }

    public static class BackupNaming
    {
        public const string StampFormat = "yyyyMMdd-HHmmss";

        /// <summary>
        /// The timestamp is UTC and in the name, and the format sorts lexically.
        /// </summary>
        public static string Name(string filePath, DateTime utc)
        {
            string file = ConfigPaths.FileName(filePath);
            int dot = file.LastIndexOf('.');
            // dot > 0 keeps a leading dot in the stem, so ".cfg" has no extension and the stamp
            // goes at the end.
            string stem = dot > 0 ? file.Substring(0, dot) : file;
            string ext = dot > 0 ? file.Substring(dot) : "";
            // ToUniversalTime leaves a Utc time unchanged and converts Local and Unspecified times
            // as local, so the stamp is always UTC.
            return stem + "." + utc.ToUniversalTime().ToString(StampFormat, CultureInfo.InvariantCulture) + ext;
        }

        /// <summary>
        /// Which backups of this file to remove: all but the newest <paramref name="keep"/>, oldest first.
        /// </summary>
        public static IReadOnlyList<string> ToPrune(string fileName, IEnumerable<string> existing, int keep)
        {
            int dot = fileName.LastIndexOf('.');
            string stem = dot > 0 ? fileName.Substring(0, dot) : fileName;
            string ext = dot > 0 ? fileName.Substring(dot) : "";

            // The stem and extension are split exactly as in Name and escaped, so only backups of
            // this file match; group 1 captures the stamp.
            Regex pattern = new Regex("^" + Regex.Escape(stem) + @"\.(\d{8}-\d{6})" + Regex.Escape(ext) + "$", RegexOptions.CultureInvariant);
            IEnumerable<string> ours = existing.Select(n => new { Name = n, Match = pattern.Match(n) })
                .Where(x => x.Match.Success)
                .OrderByDescending(x => x.Match.Groups[1].Value, StringComparer.Ordinal)
                .Select(x => x.Name);
            // Skipping the newest keep leaves the older ones, which are reversed to oldest first.
            // A negative keep counts as zero, so every backup is pruned. For example, five backups
            // with keep 3 yield the two oldest.
            return ours.Skip(Math.Max(0, keep)).Reverse().ToList();
        }
    }
}
