using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Almanac.Index;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Almanac.Runtime.UI;

public sealed partial class SettingsWindow : IDisposable
{
    private sealed partial class cl
    {
        public Action<string> changed;

        public KitWindow parent;

        public ck up;

        public string value;

        internal void us(KitFieldEdit edit)
        {
            if (edit.Commit)
            {
                changed(edit.Text);
            }
        }
    }

    private sealed class ck
    {
        public Type element;
    }

    private sealed class cm
    {
        public Button button;

        public cl ut;

        public Action<IReadOnlyList<string>> uu;

        public cm()
        {
        }

        internal void uv()
        {
            KitAlmanacChoice.Open(this.ut.parent, this.ut.up.element.Name, Enum.GetNames(this.ut.up.element), new string[1]
            {
                this.ut.value
            }, multiple: false, uu ?? (uu = uw));
        }

        internal void uw(IReadOnlyList<string> chosen)
        {
            this.ut.changed(chosen[0]);
            TMP_Text componentInChildren = ((Component)button).GetComponentInChildren<TMP_Text>();
            if (componentInChildren != null)
            {
                componentInChildren.text = chosen[0];
            }
        }

        internal void ux()
        {
            Object.Destroy(((Component)button).gameObject);
        }
    }

    private sealed class cn
    {
        public Button button;

        public cn()
        {
        }

        internal void uy()
        {
            Object.Destroy(((Component)button).gameObject);
        }
    }

    private sealed class co
    {
        public NativeEntry native;

        public SettingsWindow uz;

        public KitAlmanacDialog dialog;

        public co()
        {
        }

        internal void va()
        {
            EntryDependencyState entryDependencyState = EntryDependencies.Evaluate(this.native.Entry);
            if (this.uz.Hidden(this.native.Entry) || !entryDependencyState.Enabled)
            {
                this.dialog.Dispose();
            }
        }

        internal void vb()
        {
            this.dialog.Tick -= va;
        }
    }

    private sealed class dd
    {
        public IndexGroup group;

        public Func<WorldSettingMetadata, bool> wb;

        public dd()
        {
        }

        internal bool wc(WorldSettingMetadata row)
        {
            return row.ProductId == group.Key;
        }
    }

    private sealed class de
    {
        public WorldSettingMetadata metadata;

        public string reason;

        public de()
        {
        }

        internal bool wd(string filter)
        {
            if (filter != "cyribex" && filter != "synced")
            {
                if (!(filter == "changed") || metadata.WorldText == null)
                {
                    return !(filter == "locked") || !(this.reason.Length > 0);
                }
                return false;
            }
            return false;
        }
    }

    private sealed class bq
    {
        public static readonly bq pm = new bq();

        public static Func<ResetItem, string> pq;

        public static Func<ChangeSkip, string> pr;

        internal string ra(ResetItem item)
        {
            return item.Entry.Definition + ": " + item.Before + " → " + item.Value;
        }

        internal string rb(ChangeSkip skip)
        {
            return skip.Entry.Definition + ": " + skip.Reason;
        }
    }

    private sealed class dk
    {
        public IEnumerable<ConfigEntryBase> entries;

        public SettingsWindow wn;

        public Func<ConfigEntryBase, bool> wo;

        public Func<ConfigEntryBase, bool> wp;

        public Func<ConfigEntryBase, ChangeSkip> wq;

        public Func<ResetItem, bool> wr;

        public dk()
        {
        }

        internal void ws()
        {
            dl dl = new dl();
            dl.wx = this;
            ConfigEntryBase[] array = entries.Distinct().Where(wo ?? (wo = wt)).ToArray();
            ConfigEntryBase[] array2 = array.Where(this.wn.failedDrawers.Contains).ToArray();
            ResetPreview resetPreview = wn.journal.PreviewReset(array.Where(wp ?? (wp = wu)));
            dl.preview = ((array2.Length == 0) ? resetPreview : new ResetPreview(this.wn.journal, resetPreview.Items, resetPreview.Skipped.Concat(array2.Select(wq ?? (wq = wv))).ToArray()));
            string text = string.Join("\n", dl.preview.Items.Take(12).Select(bq.pq ?? (bq.pq = bq.pm.ra)));
            text = text + "\n" + wn.text("Changes") + ": " + dl.preview.Items.Count + " · " + wn.text("Skipped") + ": " + dl.preview.Skipped.Count;
            text = text + "\n" + string.Join("\n", dl.preview.Skipped.Take(4).Select(bq.pr ?? (bq.pr = bq.pm.rb)));
            KitAlmanacTextEditor.Confirm(wn.window, wn.text("Reset preview"), text, dl.wz);
        }

        internal bool wt(ConfigEntryBase entry)
        {
            if (!wn.Hidden(entry))
            {
                bool? browsable = new NativeEntry(entry).Attributes.Browsable;
                bool b = false;
                return !(browsable.GetValueOrDefault() == b & browsable.HasValue);
            }
            return false;
        }

        internal bool wu(ConfigEntryBase entry)
        {
            return !wn.failedDrawers.Contains(entry);
        }

        internal ChangeSkip wv(ConfigEntryBase entry)
        {
            return new ChangeSkip(entry, wn.text("Custom drawer failed"));
        }

        internal bool ww(ResetItem item)
        {
            return wn.failedDrawers.Contains(item.Entry);
        }
    }

    private sealed class dl
    {
        public ResetPreview preview;

        public dk wx;

        public Action wy;

        public dl()
        {
        }

        internal void wz()
        {
            wx.wn.RunAction(xa);
        }

        internal void xa()
        {
            if (this.preview.Items.Any(wx.wr ?? (wx.wr = ((ResetItem item) =>
            {
                return wx.wn.failedDrawers.Contains(item.Entry);
            }))))
            {
                throw new InvalidOperationException(wx.wn.text("A custom drawer failed after this preview; preview the reset again."));
            }
            wx.wn.ShowOutcome(wx.wn.journal.ApplyReset(this.preview));
        }
    }

    private sealed class dm
    {
        public SettingsWindow xb;

        public string[] labels;

        public List<string> choices;

        public string path;

        public Action xc;

        public Action xd;

        public Func<ConfigEntryBase, bool> xe;

        public Func<ConfigEntryBase, bool> xf;

        public Func<IndexedFile, IEnumerable<ConfigEntryBase>> xg;

        public Func<ConfigEntryBase, bool> xh;

        public Action<IReadOnlyList<string>> xi;

        public dm()
        {
        }

        internal bool xj(ConfigEntryBase entry)
        {
            return this.xb.Facts(entry).ConnectedAsClient;
        }

        internal void xk()
        {
            KitAlmanacChoice.Open(this.xb.window, this.xb.text("File actions"), this.labels, Array.Empty<string>(), multiple: false, xi ?? (xi = xl));
        }

        internal void xl(IReadOnlyList<string> chosen)
        {
            dn dn = new dn();
            dn.xs = this;
            dn.picked = Array.IndexOf(this.labels, chosen[0]);
            if (dn.picked < 0)
            {
                return;
            }
            this.xb.deferredAction = dn.xu;
        }

        internal void xm()
        {
            xb.RunAction(xn);
        }

        internal void xn()
        {
            this.xb.fileActions.RemoveUnused(this.path);
            this.xb.SetActionText("Unused keys removed");
        }

        internal bool xo(ConfigEntryBase entry)
        {
            return entry.ConfigFile.ConfigFilePath == this.path;
        }

        internal bool xp(ConfigEntryBase entry)
        {
            if (entry.ConfigFile.ConfigFilePath == this.path)
            {
                if (this.xb.Facts(entry).ConnectedAsClient)
                {
                    return !this.xb.Facts(entry).EntrySynced;
                }
                return true;
            }
            return false;
        }

        internal IEnumerable<ConfigEntryBase> xq(IndexedFile file)
        {
            return this.xb.discovery.Entries(file.Path);
        }

        internal bool xr(ConfigEntryBase entry)
        {
            if (!this.xb.Hidden(entry))
            {
                bool? browsable = new NativeEntry(entry).Attributes.Browsable;
                bool b = false;
                if (!(browsable.GetValueOrDefault() == b & browsable.HasValue))
                {
                    if (this.xb.Facts(entry).ConnectedAsClient)
                    {
                        return !this.xb.Facts(entry).EntrySynced;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }
    }

    private sealed class dn
    {
        public int picked;

        public dm xs;

        public Action xt;

        public dn()
        {
        }

        internal void xu()
        {
            this.xs.xb.RunAction(xv);
        }

        internal void xv()
        {
            switch (this.xs.choices[this.picked])
            {
                case "Edit as text":
                    {
                        this.xs.xb.EditAsText(this.xs.path);
                        break;
                    }
                case "Reload":
                    {
                        this.xs.xb.fileActions.Reload(this.xs.path);
                        this.xs.xb.SetActionText("Reloaded");
                        break;
                    }
                case "Keep mine":
                    {
                        this.xs.xb.fileActions.KeepMine(this.xs.path);
                        this.xs.xb.SetActionText("Kept current values");
                        break;
                    }
                case "Save":
                    {
                        this.xs.xb.fileActions.Save(this.xs.path);
                        this.xs.xb.SetActionText("Saved");
                        break;
                    }
                case "Remove unused":
                    {
                        IReadOnlyList<EntryKey> keys = this.xs.xb.fileActions.Unused(this.xs.path);
                        KitWindow window = this.xs.xb.window;
                        string text = this.xs.xb.text("Remove unused keys");
                        object[] obj = new object[5]
                        {
                        string.Join("\n", keys.Take(12)),
                        "\n",
                        null,
                        null,
                        null
                    };
                        int num = 2;
                        int count = keys.Count;
                        obj[num] = count.ToString();
                        obj[3] = " ";
                        obj[4] = this.xs.xb.text("keys; a backup is retained");
                        string text2 = string.Concat(obj);
                        Action obj2 = this.xs.xd;
                        if (obj2 == null)
                        {
                            obj2 = (this.xs.xd = this.xs.xm);
                        }
                        KitAlmanacTextEditor.Confirm(window, text, text2, obj2);
                        break;
                    }
                case "Reset filtered settings":
                    {
                        SettingsWindow settingsWindow = this.xs.xb;
                        ConfigEntryBase[] array = this.xs.xb.SelectedEntries();
                        IEnumerable<ConfigEntryBase> source = array;
                        Func<ConfigEntryBase, bool> func = this.xs.xe;
                        if (func == null)
                        {
                            func = (this.xs.xe = ((ConfigEntryBase entry) =>
                            {
                                return entry.ConfigFile.ConfigFilePath == xs.path;
                            }));
                        }
                        settingsWindow.ResetSelection(source.Where(func));
                        break;
                    }
                case "Undo session":
                    if (this.xs.xb.journal != null)
                    {
                        SettingsWindow settingsWindow3 = this.xs.xb;
                        ChangeJournal changeJournal = this.xs.xb.journal;
                        ConfigEntryBase[] array3 = this.xs.xb.SelectedEntries();
                        IEnumerable<ConfigEntryBase> source2 = array3;
                        Func<ConfigEntryBase, bool> func3 = this.xs.xf;
                        if (func3 == null)
                        {
                            func3 = (this.xs.xf = this.xs.xp);
                        }
                        settingsWindow3.ShowOutcome(changeJournal.Undo(source2.Where(func3)));
                    }
                    break;
                case "Undo all this session":
                    if (this.xs.xb.journal != null)
                    {
                        SettingsWindow settingsWindow6 = this.xs.xb;
                        ChangeJournal changeJournal3 = this.xs.xb.journal;
                        IReadOnlyList<IndexedFile> files = this.xs.xb.discovery.Index.Files;
                        Func<IndexedFile, IEnumerable<ConfigEntryBase>> func9 = this.xs.xg;
                        if (func9 == null)
                        {
                            func9 = (this.xs.xg = ((IndexedFile file) =>
                            {
                                return xs.xb.discovery.Entries(file.Path);
                            }));
                        }
                        IEnumerable<ConfigEntryBase> source5 = files.SelectMany(func9);
                        Func<ConfigEntryBase, bool> func2 = this.xs.xh;
                        if (func2 == null)
                        {
                            func2 = (this.xs.xh = this.xs.xr);
                        }
                        settingsWindow6.ShowOutcome(changeJournal3.Undo(source5.Where(func2)));
                    }
                    break;
            }
        }
    }
}
