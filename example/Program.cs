// The host's part: what BepInEx and the game do to load Almanac, and a loop that turns typed lines into the
// player's input and prints what is on screen. It holds no Almanac logic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Loads the plugins once, then runs one command for each input line until input ends, quit is
/// typed or the game asks to quit, and finally destroys the plugins.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Holds the plugins in load order, so that Main can destroy them in reverse order at exit.
    /// </summary>
    private static readonly List<BaseUnityPlugin> plugins = new();

    /// <summary>
    /// Arguments that start with "--" are flags. The first argument that is not a flag names the
    /// config folder, which defaults to "BepInEx" under the current directory. For example, "out
    /// --server" gives the full path of "out" and a headless run. The method returns 0 on every
    /// path that reaches its end.
    /// </summary>
    private static int Main(string[] args)
    {
        bool server = args.Contains("--server");
        string folder = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "BepInEx");
        Directory.CreateDirectory(folder);
        // Both paths are set before the first Chainloader.Load, so anything that reads Paths while
        // plugins load sees this folder.
        Paths.ConfigPath = folder;
        Paths.PluginPath = Path.Combine(folder, "plugins");
        EngineHost.Headless = server;
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());
        // The files are laid out before any plugin binds settings, so a ConfigFile that reads
        // example.sample.cfg when it is made finds the unbound key and keeps it as an orphaned
        // entry.
        LayOut(folder);

        // Load order is the order of these calls. The UI plugin and the start screen are only made
        // for a client, and Almanac always loads last.
        plugins.Add(Chainloader.Load(typeof(ZalraRia.Cyribex.Crucible.Plugin), "Crucible.dll"));
        if (!server) plugins.Add(Chainloader.Load(typeof(CrucibleUiPlugin), "Crucible.dll"));
        plugins.Add(Chainloader.Load(typeof(SampleMod), "Example.dll"));
        plugins.Add(Chainloader.Load(typeof(SampleProduct), "Example.dll"));
        plugins.Add(Chainloader.Load(typeof(SampleCompanion), "Example.dll"));
        plugins.Add(Chainloader.Load(typeof(ZalraRia.Burrow.Plugin), "Burrow.dll"));
        plugins.Add(Chainloader.Load(typeof(SyncedMod), "Example.dll"));
        if (args.Contains("--other-manager")) plugins.Add(Chainloader.Load(typeof(OtherManager), "ConfigurationManager.dll"));
        plugins.Add(Chainloader.Load(typeof(ZalraRia.Almanac.Runtime.Plugin), "Almanac.dll"));
        if (!server) new GameObject("StartGui").AddComponent<FejdStartup>();
        EngineHost.Frame();

        string line;
        // ReadLine returns null at the end of input, which ends the loop the same way quit does.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines that start with # are skipped, so a script of commands may
            // hold comments. Every other line is echoed with "> " first.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Run returns false only for quit. A failing command, such as "frames x" where
            // int.Parse throws, prints its innermost message, and the loop goes on to the next
            // line.
            try { if (!Run(line)) break; }
            catch (Exception exception) { Console.WriteLine("! " + exception.GetBaseException().Message); }
            if (EngineHost.QuitRequested) { Console.WriteLine("the game quits"); break; }
        }
        // Enumerable.Reverse is named outright because plugins.Reverse() would pick List's
        // in-place void method. The Unity bool test skips plugins that are null or already
        // destroyed.
        foreach (var plugin in Enumerable.Reverse(plugins)) if (plugin) Object.DestroyImmediate(plugin);
        return 0;
    }

    /// <summary>One file that no mod loads, and one key in the sample's file that no setting binds.</summary>
    private static void LayOut(string folder)
    {
        // Each file is written only when it is absent, so a rerun keeps whatever an earlier run or
        // an append command put in it.
        string unbound = Path.Combine(folder, "retired.mod.cfg");
        if (!File.Exists(unbound)) File.WriteAllText(unbound, "[General]\n\n## Left behind by a removed mod.\nVolume = 3\n");
        string sample = Path.Combine(folder, "example.sample.cfg");
        if (!File.Exists(sample)) File.WriteAllText(sample, "[Retired]\n\nOld Key = 1\n");
    }

    private static bool Run(string line)
    {
        // Substring uses the verb's length on the original line. For example, "Click Save" gives
        // the verb "click" and the rest "Save".
        string verb = line.Split(' ')[0].ToLowerInvariant(), rest = line.Substring(verb.Length).Trim();
        switch (verb)
        {
            // A count of zero or below runs no frame.
            case "frames": for (int i = int.Parse(rest); i > 0; i--) EngineHost.Frame(); break;
            // Steps of 0.1 seconds run until the time is used up. "wait 0.25" runs three frames,
            // at 0.25, 0.15 and 0.05 seconds left.
            case "wait": for (float left = float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture); left > 0; left -= 0.1f) EngineHost.Frame(0.1f); break;
            // Key names are parsed case-insensitively, so "key leftcontrol+s" presses LeftControl
            // and S together and then runs one frame.
            case "key": EngineHost.Press(rest.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray()); EngineHost.Frame(); break;
            case "click":
                var button = Find<Button>(rest);
                // Click returns false for a button that exists but cannot be used, which is
                // reported apart from a button that is missing.
                Console.WriteLine(button == null ? "! no button " + rest : EngineHost.Click(button) ? "clicked " + rest : "! " + rest + " is not usable");
                EngineHost.Frame();
                break;
            case "type":
                int space = rest.IndexOf(' ');
                // The first space splits the field name from the text. "type Search wood axe"
                // types "wood axe" into Search, and a bare name types an empty text.
                string name = space < 0 ? rest : rest.Substring(0, space), text = space < 0 ? "" : rest.Substring(space + 1);
                var field = Find<TMP_InputField>(name);
                Console.WriteLine(field == null ? "! no field " + name : EngineHost.Type(field, text, true) ? "typed into " + name : "! " + name + " is not usable");
                EngineHost.Frame();
                break;
            case "paste": rest = rest.Replace(" | ", "\n"); goto case "type"; // type with " | " as line breaks
            case "slide":
                // The last space splits the value off, so a slider name may hold spaces. A line
                // with no space makes Substring throw, and Main prints that error.
                int cut = rest.LastIndexOf(' ');
                var slider = Find<Slider>(rest.Substring(0, cut));
                if (slider == null || !slider.IsInteractable()) Console.WriteLine("! no usable slider " + rest.Substring(0, cut));
                else slider.value = float.Parse(rest.Substring(cut + 1), System.Globalization.CultureInfo.InvariantCulture);
                EngineHost.Frame();
                break;
            // The file name is the first word, relative to the config folder. The text after the
            // first space is wrapped in line breaks, so "append a.cfg [X] | K = 1" adds the lines
            // "[X]" and "K = 1" after the existing end. No frame runs.
            case "append": File.AppendAllText(Path.Combine(Paths.ConfigPath, rest.Split(' ')[0]), "\n" + rest.Substring(rest.IndexOf(' ') + 1).Replace(" | ", "\n") + "\n"); break; // another program edits a file
            case "show": Show(); break;
            // The list's content moves vertically by the given pixels. An unknown list name gives
            // a null reference that Main reports.
            case "scroll": var scroll = Find<ScrollRect>(rest.Split(' ')[0]); scroll.content.anchoredPosition += new Vector2(0, float.Parse(rest.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture)); EngineHost.Frame(); break;
            case "rect": // how a control is laid out: its size, scale and see-through
                var rect = Find<RectTransform>(rest);
                // The alpha comes from the nearest CanvasGroup at or above the control, and is 1
                // when there is none. The invariant format keeps "." as the decimal point.
                Console.WriteLine(rect == null ? "! no " + rest : FormattableString.Invariant($"{rest}: size {rect.sizeDelta.x}x{rect.sizeDelta.y} scale {rect.localScale.x} alpha {rect.GetComponentInParent<CanvasGroup>()?.alpha ?? 1f}"));
                break;
            case "modsettings": // the game menu's Mod settings list: its products, and the one named opened
                Console.WriteLine("mod settings: " + string.Join(" | ", ZalraRia.Cyribex.Crucible.CyribexMenuSettings.Products().Select(p => p.Id)));
                if (rest.Length > 0) Console.WriteLine(ZalraRia.Cyribex.Crucible.CyribexMenuSettings.Open(rest) ? "opened " + rest : "! cannot open " + rest);
                EngineHost.Frame(); break;
            case "menu": // Crucible's menu: its entries, and the one named opened
                Console.WriteLine("crucible menu: " + string.Join(" | ", ZalraRia.Cyribex.Crucible.CyribexMenu.Registry.Choices().Select(c => c.Id + " " + c.Caption)));
                if (rest.Length > 0) Console.WriteLine(ZalraRia.Cyribex.Crucible.CyribexMenu.Registry.Open(rest) ? "opened " + rest : "! cannot open " + rest);
                EngineHost.Frame(); break;
            case "world": ZNet.StandInStartLocal(); EngineHost.Frame(); break; // load a single-player world
            // "connect admin" connects as an admin, and any other word connects as a plain client.
            case "connect": ZNet.StandInConnect(rest == "admin"); EngineHost.Frame(); break;
            case "disconnect": ZNet.StandInDisconnect(); EngineHost.Frame(); break;
            case "quit": return false;
            default: Console.WriteLine("! commands: frames N, wait S, key CHORD, click [ROW::]NAME, type [ROW::]NAME TEXT, paste NAME L1 | L2, append FILE L1 | L2, slide [ROW::]NAME VALUE, show, scroll LIST PIXELS, modsettings [GUID], menu [ID], rect NAME, world, connect client|admin, disconnect, quit"); break;
        }
        // Every command except quit keeps the input loop going.
        return true;
    }

    /// <summary>Where the player looks: the topmost dialog, then open windows (newest first), then everything else.</summary>
    private static IEnumerable<Transform> Scopes()
    {
        // Because the dialog comes first, a control name found in several scopes resolves to the
        // dialog's control.
        if (KitAlmanacDialog.Active?.Panel != null) yield return KitAlmanacDialog.Active.Panel;
        // The windows are reversed, so the window that comes last in tree order is searched first.
        foreach (var window in Windows().Reverse()) yield return window.Panel;
        foreach (var root in EngineHost.Roots) yield return root.transform;
    }

    /// <summary>
    /// The active dialog's own window is left out, because Scopes and Show reach the dialog through
    /// its Panel instead.
    /// </summary>
    private static IEnumerable<KitWindow> Windows() =>
        EngineHost.Roots.SelectMany(root => Tree(root.transform)).Select(t => t.GetComponent<KitWindow>())
            .Where(window => window != null && window.IsOpen && KitAlmanacDialog.Active?.Window != window);

    /// <summary>
    /// Walks the tree depth-first, giving each transform before its children, with the root first
    /// and inactive objects included.
    /// </summary>
    private static IEnumerable<Transform> Tree(Transform root)
    {
        yield return root;
        for (int i = 0; i < root.childCount; i++)
            foreach (var child in Tree(root.GetChild(i))) yield return child;
    }

    /// <summary>The control named NAME; with ROW::NAME, the one whose row's texts contain ROW.</summary>
    private static T Find<T>(string path) where T : Component
    {
        int split = path.IndexOf("::", StringComparison.Ordinal);
        // The string splits at the first "::". "Iron Sword::Buy" gives the row "Iron Sword" and
        // the name "Buy", while plain "Buy" gives a null row.
        string row = split < 0 ? null : path.Substring(0, split), name = split < 0 ? path : path.Substring(split + 2);
        foreach (var scope in Scopes())
        {
            // Only active objects whose name matches exactly and which carry a T count as matches.
            var matches = Tree(scope).Where(t => t.gameObject.activeInHierarchy && t.name == name && t.GetComponent<T>() != null).ToList();
            // Without a row, the result is the first match in tree order of the first scope that
            // has any match.
            if (row == null && matches.Count > 0) return matches[0].GetComponent<T>();
            // A row is the largest ancestor that holds no other control of that name, and no more than a list's row.
            foreach (var match in matches)
                for (var up = match.parent; up != null && up != scope.parent && !ListContent(up) && !matches.Any(other => other != match && other.IsChildOf(up)); up = up.parent)
                    if (Texts(up).Any(text => text.IndexOf(row, StringComparison.OrdinalIgnoreCase) >= 0)) return match.GetComponent<T>();
        }
        // Null means that no scope held a match whose row texts contain ROW, and each caller
        // prints its own "! no" message for that.
        return null;
    }

    /// <summary>
    /// Labels are only taken from active objects, while input field texts are taken whether active
    /// or not. All labels come before all field texts, and empty texts are dropped.
    /// </summary>
    private static IEnumerable<string> Texts(Transform root) =>
        Tree(root).Where(t => t.gameObject.activeInHierarchy).Select(t => t.GetComponent<TMP_Text>()?.text)
            .Concat(Tree(root).Select(t => t.GetComponent<TMP_InputField>()?.text)).Where(text => !string.IsNullOrEmpty(text));

    private static void Show()
    {
        if (KitAlmanacDialog.Active?.Panel != null) Print("dialog", KitAlmanacDialog.Active.Panel);
        foreach (var window in Windows()) Print("window", window.Panel);
        // The main menu line appears only while the start screen exists and its menu list is
        // active. It lists the names of that list's active buttons.
        if (FejdStartup.instance != null && FejdStartup.instance.m_menuList.activeInHierarchy)
            Console.WriteLine("main menu: " + string.Join(" | ", Tree(FejdStartup.instance.m_menuList.transform).Where(t => t.gameObject.activeInHierarchy && t.GetComponent<Button>() != null).Select(t => t.name)));
        if (UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject is { } selected) Console.WriteLine("selected: " + string.Join(" ", new[] { selected.name }.Concat(Texts(selected.transform))));
        // The game state is printed only once a Game instance exists.
        if (Game.instance != null) Console.WriteLine("game: " + (Game.m_pause ? "paused" : "running") + (Menu.IsVisible() ? ", pause menu open" : ""));
    }

    /// <summary>
    /// Each active control with text, one a line: buttons in brackets, fields as name = text; a list's rows one a
    /// line as their texts joined by " | ", with the row's buttons after them.
    /// </summary>
    private static void Print(string kind, Transform panel)
    {
        Console.WriteLine("== " + kind + " " + panel.name);
        // Every child of every scrolled list's content in the panel is a row.
        var rows = new HashSet<Transform>(Tree(panel).Where(ListContent)
            .SelectMany(content => Enumerable.Range(0, content.childCount).Select(content.GetChild)));
        // The panel itself is skipped by Skip(1). So is anything inside a row, because its row
        // prints it on a single line.
        foreach (var t in Tree(panel).Skip(1).Where(t => t.gameObject.activeInHierarchy && !rows.Any(row => t != row && t.IsChildOf(row))))
        {
            // The indent is the depth below the panel, capped at 8 spaces.
            string indent = new string(' ', Math.Min(Depth(t, panel), 8));
            // A row prints its labels that do not sit directly on a button, then two spaces, then
            // each button as [name texts]. For example, labels "Iron Sword" and "12" with a Buy
            // button captioned "Buy" print "Iron Sword | 12  [Buy Buy]".
            if (rows.Contains(t))
                Console.WriteLine(indent + string.Join(" | ", Tree(t).Where(c => c.gameObject.activeInHierarchy && c.GetComponent<TMP_Text>() is { } text && !string.IsNullOrEmpty(text.text) && c.parent.GetComponent<Button>() == null).Select(c => c.GetComponent<TMP_Text>().text))
                    + "  " + string.Join(" ", Tree(t).Where(c => c.gameObject.activeInHierarchy && c.GetComponent<Button>() != null).Select(c => "[" + string.Join(" ", new[] { c.name }.Concat(Texts(c))) + "]")));
            else if (t.GetComponent<TMP_InputField>() is { } field) Console.WriteLine(indent + t.name + " = " + field.text);
            else if (t.GetComponent<Button>() != null) Console.WriteLine(indent + "[" + t.name + "] " + string.Join(" ", Texts(t)));
            else if (t.GetComponent<TMP_Text>() is { } label && !string.IsNullOrEmpty(label.text) && t.parent.GetComponent<Button>() == null && t.parent.GetComponent<TMP_InputField>() == null)
                Console.WriteLine(indent + label.text);
        }
    }

    /// <summary>The content of a scrolled list, whose children are its rows.</summary>
    private static bool ListContent(Transform t) => t.GetComponentInParent<ScrollRect>()?.content == t;

    /// <summary>
    /// Counts the steps up to root. A transform that is not below root counts every ancestor up to
    /// the top.
    /// </summary>
    private static int Depth(Transform t, Transform root) { int depth = 0; for (; t != root && t != null; t = t.parent) depth++; return depth; }

    private sealed class ConsoleListener : ILogListener
    {
        /// <summary>
        /// Every log event prints the level padded to 7 characters and the source name
        /// right-aligned in 10, as in "[Warning:    Burrow] text". A sender that is not an
        /// ILogSource leaves the name blank.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) =>
            Console.WriteLine("[" + eventArgs.Level.ToString().PadRight(7) + ":" + ((sender as ILogSource)?.SourceName ?? "").PadLeft(10) + "] " + eventArgs.Data);
    }
}
