/*
 * Unit tests for the file rules under the editor: rendering, parsing and planning of cfg text, a
 * backup, write and verify file writer, stamped backup names and pruning, the decision of whether
 * and how an entry write is saved, syntax checks, and delimited table detection. Each test calls
 * static helpers directly and compares exact strings, so a changed message or format in those
 * helpers needs the matching expectation changed here. The in-memory file store is the only helper
 * type; its switches force corrupt writes or a failing copy so the writer's rollback paths run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Almanac.Editors;
using ZalraRia.Almanac.Files;
using ZalraRia.Almanac.Writing;
using Xunit;

namespace Almanac.Tests;

public class FileRulesTests
{
    [Fact]
    public void Cfg_text_renders_parses_and_plans_only_known_changed_lines()
    {
        // Rows carry section, key, value and an optional fourth comment, which renders as a "#
        // locked" line above its setting; sections come out in first-seen order, separated by a
        // blank line.
        var rows = new[] { new CfgRow("General", "Speed", "1", "locked"), new CfgRow("General", "Name", "a"), new CfgRow("Other", "On", "true") };
        var text = CfgText.Render(rows);
        Assert.Equal("[General]\n# locked\nSpeed = 1\nName = a\n\n[Other]\nOn = true\n", text);

        // Plan compares the known rows against the parsed text and lists only the changed keys
        // with their before and after values; here only Speed goes from 1 to 2, so there is one
        // change.
        var plan = CfgText.Plan(rows, CfgText.Parse(text.Replace("Speed = 1", "Speed = 2")));
        Assert.True(plan.CanApply);
        Assert.Equal(("Speed", "1", "2"), (plan.Changes.Single().Key, plan.Changes[0].Before, plan.Changes[0].Value));

        var bad = CfgText.Parse("Loose = 1\n[General]\nSpeed = 1\nSpeed = 3\nno separator\n[General]\nMissing = 4");
        Assert.Equal(new[] { "Line 1: setting outside a [Section].", "Line 4: duplicate setting General / Speed.", "Line 5: expected Key = Value." }, bad.Errors);
        var refused = CfgText.Plan(rows, bad);
        Assert.False(refused.CanApply);
        Assert.Contains(refused.Errors, e => e.StartsWith("Unknown setting General / Missing"));
        // Text identical to the rendered rows yields no changes, and such a plan cannot apply
        // either.
        Assert.False(CfgText.Plan(rows, CfgText.Parse(text)).CanApply);
    }

    /// <summary>
    /// IFileOps over a dictionary keyed by path. CorruptWrites appends a character to every write
    /// so the writer's read-back differs; FailCopy makes Copy throw an IOException, the way the
    /// backup step fails.
    /// </summary>
    private sealed class MemoryFiles : IFileOps
    {
        public readonly Dictionary<string, string> Files = new();
        public bool CorruptWrites, FailCopy;
        public bool Exists(string path) => Files.ContainsKey(path);
        public string ReadAllText(string path) => Files[path];
        public void WriteAllText(string path, string text) => Files[path] = CorruptWrites ? text + "!" : text;
        public void Copy(string source, string destination) { if (FailCopy) throw new System.IO.IOException("disk full"); Files[destination] = Files[source]; }
        public void Delete(string path) => Files.Remove(path);
    }

    [Fact]
    public void A_safe_write_backs_up_verifies_and_rolls_back()
    {
        var files = new MemoryFiles();
        files.Files["a.cfg"] = "old";
        // a.cfg exists, so it is copied to the backup path before the write, and the written text
        // is read back and compared; Steps records that order.
        var written = SafeFileWriter.Write(files, "a.cfg", "new", "a.bak");
        Assert.True(written.Success);
        Assert.Equal(new[] { SafeWriteStep.Backup, SafeWriteStep.Write, SafeWriteStep.Verify }, written.Steps);
        Assert.Equal(("new", "old"), (files.Files["a.cfg"], files.Files["a.bak"]));

        files.CorruptWrites = true;
        // The read-back is now "newer!" and differs, so the writer restores the backup and a.cfg
        // keeps "new".
        var failed = SafeFileWriter.Write(files, "a.cfg", "newer", "a.bak");
        Assert.True(failed.RolledBack);
        Assert.StartsWith("Verify failed", failed.Error);
        Assert.Equal("new", files.Files["a.cfg"]);

        // b.cfg did not exist, so there is no backup to restore; rolling back a new file removes
        // it.
        var created = SafeFileWriter.Write(files, "b.cfg", "x", "b.bak");
        Assert.True(created.RolledBack);
        Assert.False(files.Exists("b.cfg"));

        files.CorruptWrites = false;
        files.FailCopy = true;
        // The copy throws before any write, so the error is the exception message after "Backup
        // failed: " and the target is left as it was.
        var noBackup = SafeFileWriter.Write(files, "a.cfg", "other", "a.bak");
        Assert.Equal("Backup failed: disk full", noBackup.Error);
        Assert.Equal("new", files.Files["a.cfg"]);
    }

    [Fact]
    public void Backups_are_named_by_utc_stamp_and_the_oldest_pruned()
    {
        // The UTC stamp sits between the base name and the extension, as year, month, day, a dash,
        // then hour, minute, second; the directory part is dropped.
        Assert.Equal("Mod.20260102-030405.cfg", BackupNaming.Name("/x/Mod.cfg", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
        var names = new[] { "Mod.20260103-000000.cfg", "Mod.20260101-000000.cfg", "Other.20260101-000000.cfg", "Mod.20260102-000000.cfg", "Mod.cfg" };
        // Only stamped names with the Mod base name count; Other's backup and the live Mod.cfg are
        // ignored. Keeping 1 of the three Mod backups returns the two older ones, oldest first.
        Assert.Equal(new[] { "Mod.20260101-000000.cfg", "Mod.20260102-000000.cfg" }, BackupNaming.ToPrune("Mod.cfg", names, 1));
    }

    [Fact]
    public void Write_policy_refuses_then_picks_who_saves()
    {
        // Starts every case from a valid, editable request so each assertion sets only the flags
        // it tests.
        WriteDecision Decide(Action<WriteRequest> set) { var request = new WriteRequest { ValueValid = true, Editable = true }; set(request); return EntryWritePolicy.Decide(request); }
        // An invalid value is refused before the lock check, even when the entry is also not
        // editable, and the request's Error becomes the reason.
        Assert.Equal((WriteVerdict.RefusedInvalid, "bad"), (Decide(r => { r.ValueValid = false; r.Editable = false; r.Error = "bad"; }).Verdict, Decide(r => { r.ValueValid = false; r.Error = "bad"; }).Reason));
        Assert.Equal("Locked", Decide(r => r.Editable = false).Reason);
        Assert.Equal(WriteVerdict.NoChange, Decide(r => r.SameAsCurrent = true).Verdict);
        // A client connection on a synced entry hands saving to the sync system even when the
        // entry persists its own value.
        Assert.Equal(SaveAction.OwnedBySyncSystem, Decide(r => { r.ConnectedAsClient = r.EntrySynced = r.PersistOwnValue = true; }).Save);
        Assert.Equal(SaveAction.SaveEntry, Decide(r => r.PersistOwnValue = r.SaveOnConfigSet = true).Save);
        Assert.Equal(SaveAction.AutoSaveByFile, Decide(r => r.SaveOnConfigSet = true).Save);
        Assert.Equal(SaveAction.SaveFile, Decide(r => { }).Save);
        // A client whose file holds any synced entry defers the file write instead of saving.
        Assert.Equal(SaveAction.WriteDeferred, Decide(r => r.ConnectedAsClient = r.FileHasSyncedEntries = true).Save);
        // AfterAssign with false, false keeps the value; true, false restores the previous one;
        // true, true marks it rejected.
        Assert.Equal((HandlerOutcome.Keep, HandlerOutcome.RestorePrevious, HandlerOutcome.MarkRejected),
            (EntryWritePolicy.AfterAssign(false, false), EntryWritePolicy.AfterAssign(true, false), EntryWritePolicy.AfterAssign(true, true)));
    }

    [Fact]
    public void Syntax_check_finds_the_first_mistake_by_line()
    {
        // The .yml extension alone picks YAML even for empty text; a .txt file whose text opens
        // with a brace is read as JSON from its content.
        Assert.Equal(SyntaxKind.Yaml, TextSyntax.Detect("items.yml", ""));
        Assert.Equal(SyntaxKind.Json, TextSyntax.Detect("notes.txt", "{\"a\": 1}"));
        Assert.Null(TextSyntax.Find("{\"a\": [1, 2.5, true, null, \"x\"]}", SyntaxKind.Json));
        // The missing colon after "b" is on the second line, and Find reports the first mistake's
        // line counting from 1.
        Assert.Equal(2, TextSyntax.Find("{\"a\": 1,\n \"b\" 2}", SyntaxKind.Json)!.Line);
        Assert.Null(TextSyntax.Find("a: 1\nb:\n  - x\n", SyntaxKind.Yaml));
        // A tab used as indentation is reported as a YAML mistake.
        Assert.NotNull(TextSyntax.Find("a: 1\n\tb: 2\n", SyntaxKind.Yaml));
        // Plain text is never checked, so even an unclosed brace gives null.
        Assert.Null(TextSyntax.Find("anything {", SyntaxKind.Plain));
    }

    [Fact]
    public void Tables_need_one_delimiter_and_column_count_for_every_item()
    {
        // With "," given as the list separator, ':' is chosen: each non-empty line splits into 2
        // columns and the blank line becomes a row of 2 empty cells, so 3 rows.
        var table = TableText.Detect(new[] { "a:1", "", "b:2" }, ",")!;
        Assert.Equal((':', 2, 3), (table.Delimiter, table.Columns, table.Rows.Count));
        Assert.Equal(new[] { "", "" }, table.Rows[1]);
        // Lines splitting into 2 and 3 columns share no column count, so there is no table.
        Assert.Null(TableText.Detect(new[] { "a:1", "b:2:3" }));
        // The list separator itself is not accepted as the delimiter, so comma-split lines give no
        // table.
        Assert.Null(TableText.Detect(new[] { "a,1", "b,2" }, ","));
        Assert.Equal("", TableText.Join(new[] { "", "" }, ':'));
        Assert.Equal("A cell cannot contain the list separator", TableText.CellError("x,y", ':', ","));
        // Lines splits on the text's line break and reports which one it used through the out
        // parameter.
        Assert.Equal(new[] { "a", "b" }, TableText.Lines("a\r\nb", out var lineBreak));
        Assert.Equal("\r\n", lineBreak);
    }
}
