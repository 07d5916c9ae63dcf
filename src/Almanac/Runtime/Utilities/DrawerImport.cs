/*
 * Immutable carriers for a drawer import. The preview pairs the source path and SHA-256 hash with
 * the conversion preview and current values. The result pairs the conversion result with the
 * backup path and hash.
 */
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Almanac.Runtime.Utilities
{
    public sealed class DrawerImportPreview
    {
        internal DrawerImportPreview(ConfigDrawersPreferences owner, string path, string hash, ConversionPreview preview, IReadOnlyDictionary<string, string> current)
        { Owner = owner; SourcePath = path; SourceSha256 = hash; Preview = preview; Current = current; }
        /// <summary>
        /// Internal, so only this assembly can get back to the producing preferences object.
        /// </summary>
        internal ConfigDrawersPreferences Owner { get; }
        public string SourcePath { get; }
        public string SourceSha256 { get; }
        public ConversionPreview Preview { get; }
        public IReadOnlyDictionary<string, string> Current { get; }
    }
    public sealed class DrawerImportResult
    {
        internal DrawerImportResult(ConversionResult result, string backup, string hash)
        { Result = result; BackupPath = backup; SourceSha256 = hash; }
        public ConversionResult Result { get; }
        public string BackupPath { get; }
        public string SourceSha256 { get; }
    }
}
