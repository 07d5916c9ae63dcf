/*
 * Holds the editing view and commit rule chosen for a setting, both fixed at construction. It also
 * carries optional display details (field count, integral, percent, step, unit) that only this
 * assembly can set afterwards.
 */
namespace ZalraRia.Almanac.Editors
{
    /// <summary>
    /// A setting's chosen editing view and commit rule.
    /// </summary>
    public sealed class EditorChoice
    {
        internal EditorChoice(EditorKind kind, CommitRule commit)
        {
            Kind = kind;
            Commit = commit;
        }

        public EditorKind Kind { get; }
        public CommitRule Commit { get; }

        public int Fields { get; internal set; }
        public bool Integral { get; internal set; }
        public bool Percent { get; internal set; }
        public double? Step { get; internal set; }
        public string? Unit { get; internal set; }

        public override string ToString() => Kind + " (" + Commit + ")";
    }
}
