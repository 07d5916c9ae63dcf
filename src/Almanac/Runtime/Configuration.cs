/*
 * Declares the mod's BepInEx settings and decides the startup toggle hotkey. AlmanacPreferences
 * binds every setting once in its constructor and exposes the resulting entries as readonly
 * fields. ConfigurationManagerAttributes hint objects ride along in the descriptions to hide an
 * entry, mark it advanced or rename it. HotkeyCoexistence scans the plugins the chainloader has
 * loaded for known managers and reads each one's toggle shortcut as serialized text. It then
 * passes those facts, with this mod's own shortcut and mode, to HotkeyPolicy.Decide.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Runtime.Localization;
using ZalraRia.Almanac.Coexistence;

namespace ZalraRia.Almanac.Runtime
{
    /// <summary>
    /// Display hints read by configuration manager tools by field name.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Left null unless an entry sets it; ShowAdvanced, LastPlugin and DefaultDockPosition set
        /// it to false so they stay out of the list.
        /// </summary>
        public bool? Browsable;
        public bool? IsAdvanced;
        public string DispName;
    }

    /// <summary>
    /// Every BepInEx setting the manager owns, in one place.
    /// </summary>
    public sealed class AlmanacPreferences
    {
        public readonly ConfigEntry<bool> MenuButtons;
        public readonly ConfigEntry<bool> ShowAdvanced;
        public readonly ConfigEntry<bool> RememberWindow;
        public readonly ConfigEntry<bool> ShowUnboundFiles;
        public readonly ConfigEntry<bool> ShowEmptyPlugins;
        public readonly ConfigEntry<bool> WatchFiles;
        public readonly ConfigEntry<bool> PauseGame;
        public readonly ConfigEntry<bool> HighlightChanges;
        public readonly ConfigEntry<bool> SyntaxHighlighting;
        public readonly ConfigEntry<string> PinnedPlugins;
        public readonly ConfigEntry<string> DescriptionLines;
        public readonly ConfigEntry<string> RestartPhrases;
        public readonly ConfigEntry<string> LastPlugin;
        public readonly ConfigEntry<string> WindowScale;
        public readonly ConfigEntry<int> JournalSizeKb;
        public readonly ConfigEntry<int> BackupCount;
        public readonly ConfigEntry<float> WindowOpacity;
        public readonly ConfigEntry<float> DrawerWidth;
        public readonly ConfigEntry<DockSide> DefaultDockPosition;

        /// <summary>
        /// Every field is readonly and assigned only here, so each entry is bound exactly once for
        /// the given config file; building a second instance on the same file binds the same keys
        /// again.
        /// </summary>
        public AlmanacPreferences(ConfigFile config)
        {
            MenuButtons = CyribexConfig.Bind(config, "General", "Menu Buttons", true,
                "Show Mod settings in the main and pause menus.");
            // The Advanced switch at the top of the window controls this key;
            // it stays out of the settings list.
            ShowAdvanced = CyribexConfig.Bind(config, "General", "Show Advanced", false, new ConfigDescription(
                "Controlled by the Advanced switch at the top of Almanac. "
                + "Matching search results may include advanced entries.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
            // Default true, so the window reopens on the plugin stored in LastPlugin unless the
            // user turns this off.
            RememberWindow = CyribexConfig.Bind(config, "General", "Remember Window", true,
                "Reopen the settings window on the mod you viewed last.");
            // One key holding every pinned GUID, separated by commas; marked
            // advanced for manual editing.
            PinnedPlugins = CyribexConfig.Bind(config, "General", "Pinned Plugins", "",
                new ConfigDescription(
                    "Pinned mod identifiers, separated by commas. Use Pin or Unpin in the toolbar for ordinary changes; this field allows advanced manual editing.", null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
            // AcceptableValueList limits the stored text to "Tooltip" or "Inline". The
            // ConfigPresentation passes the name and description through AlmanacText.T, so they
            // show in the current language rather than as the fixed English text.
            DescriptionLines = CyribexConfig.Bind(config, "Display", "Description Lines", "Tooltip", new ConfigDescription(
                "Choose whether setting explanations also appear below each row. Hover help remains available in either mode.",
                new AcceptableValueList<string>("Tooltip", "Inline"),
                new ConfigurationManagerAttributes { DispName = "Setting descriptions" },
                new ConfigPresentation<string>("com.cyribex.almanac",
                    (_, language) => new ConfigPresentationText(
                        AlmanacText.T("Setting descriptions"),
                        null,
                        AlmanacText.T("Choose whether setting explanations also appear below each row. Hover help remains available in either mode.")))));
            // Default true: configuration files with no loaded owner are still listed, read-only.
            ShowUnboundFiles = CyribexConfig.Bind(config, "Display", "Show Unbound Files", true,
                "List configuration files that no running mod has loaded, as read-only text.");
            ShowEmptyPlugins = CyribexConfig.Bind(config, "Display", "Show Empty Plugins", false, "Show plugins with no visible settings.");
            // Empty by default, meaning no phrases are added; entries are separated by commas,
            // like PinnedPlugins.
            RestartPhrases = CyribexConfig.Bind(config, "Changes", "Restart Phrases", "", new ConfigDescription(
                "Additional phrases indicating a restart is required, separated by commas.",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            WatchFiles = CyribexConfig.Bind(config, "Changes", "Watch Files On Disk", true,
                "Report external configuration file changes without overwriting unsaved edits.");
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so 10000 read from the
            // file becomes 8192 and 10 becomes 64. The default of 1024 KiB is 1 MiB.
            JournalSizeKb = CyribexConfig.Bind(config, "Changes", "Journal Size KB", 1024, new ConfigDescription(
                "Maximum session change journal size in KiB.", new AcceptableValueRange<int>(64, 8192),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Range 1 to 100, so at least one backup per file is always kept; default 10.
            BackupCount = CyribexConfig.Bind(config, "Profiles", "Backup Count", 10, new ConfigDescription("Retain this many backups per file.", new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Hidden from the list because it is written as selection state rather than edited by
            // hand; an empty string means no plugin is remembered.
            LastPlugin = CyribexConfig.Bind(config, "Window", "Last Plugin", "", new ConfigDescription(
                "Remembered selected plugin GUID.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            // Stored only so an imported preference is kept; the window stays floating whatever
            // value this holds.
            DefaultDockPosition = CyribexConfig.Bind(config, "Window", "Default Dock Position", DockSide.Floating,
                new ConfigDescription("Retained ConfigDrawers import preference. Almanac currently uses a floating window; this value does not dock it.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Browsable = false,
                        DispName = "Imported dock preference"
                    }));
            // Clamped to 360 to 720 canvas units, default 480; the settings pane gets whatever
            // width is left.
            DrawerWidth = CyribexConfig.Bind(config, "Window", "Drawer Width", 480f,
                new ConfigDescription("Width of the mod list in interface canvas units. The settings pane uses the remaining window space.",
                    new AcceptableValueRange<float>(360f, 720f),
                    new ConfigurationManagerAttributes
                    {
                        DispName = "Product list width"
                    }));
            PauseGame = CyribexConfig.Bind(config, "Window", "Pause Game", false,
                "Pause the game while Almanac is open, where the game can pause (single player). Never unpauses a pause Almanac did not make.");
            HighlightChanges = CyribexConfig.Bind(config, "Display", "Highlight Changes", true,
                "Color and label settings changed from their default or during this session.");
            SyntaxHighlighting = CyribexConfig.Bind(config, "Display", "Syntax Highlighting", true,
                "Color keys, values, sections and comments in Almanac's text editors for configuration, YAML and JSON. Local "
                + "to this game: servers never set it. Default: on.");
            // The lower bound of 0.2 keeps the window from becoming fully transparent; 1 is
            // opaque.
            WindowOpacity = CyribexConfig.Bind(config, "Window", "Window Opacity", 1.0f,
                new ConfigDescription("How see-through the settings window is. 1 is fully solid.",
                    new AcceptableValueRange<float>(0.2f, 1f)));
            // Stored as text, and AcceptableValueList restricts it to the strings in
            // WindowScale.Presets.
            WindowScale = CyribexConfig.Bind(config, "Window", "Window Scale", ZalraRia.Almanac.Display.WindowScale.Default, new ConfigDescription(
                "Size of the Almanac settings and tools windows, applied as soon as it changes. 100% is the original size; a larger size stays inside the screen. Local to this game: "
                + "servers never set it. Default: 100%.",
                new AcceptableValueList<string>(ZalraRia.Almanac.Display.WindowScale.Presets)));
        }
    }

    /// <summary>
    /// Startup hotkey decisions. The policy evaluator does the deciding and
    /// holds no Unity or BepInEx knowledge, so this host edge exists to
    /// collect the installed managers' facts and the setting's serialized
    /// text.
    /// </summary>
    internal static class HotkeyCoexistence
    {
        /// <summary>
        /// Each known manager installed in this runtime, with its serialized
        /// toggle key where it can be read; an unreadable value reads as none.
        /// </summary>
        public static List<ManagerFacts> InstalledManagers()
        {
            // One entry per known manager that is actually loaded, in KnownManagers.All order;
            // absent managers are not listed at all.
            var managers = new List<ManagerFacts>();
            foreach (var known in KnownManagers.All)
            {
                // Managers not present in the chainloader are skipped, so a known GUID with no
                // loaded plugin contributes nothing.
                if (!Chainloader.PluginInfos.TryGetValue(known.Guid, out var info))
                {
                    continue;
                }
                // Null means the toggle key could not be read; the manager is still reported as
                // installed.
                string serialized = null;
                try
                {
                    // A plugin whose Instance is null gives no config to read, so serialized stays
                    // null.
                    var managerConfig = info.Instance != null ? info.Instance.Config : null;
                    // Built from the known section and key, which must match the names the manager
                    // uses for its own toggle entry.
                    var definition = new ConfigDefinition(known.ToggleSection, known.ToggleKey);
                    // ContainsKey avoids the indexer's missing-key exception, and the type pattern
                    // rejects an entry whose value is not a KeyboardShortcut.
                    if (managerConfig != null && managerConfig.ContainsKey(definition) && managerConfig[definition].BoxedValue is KeyboardShortcut shortcut)
                    {
                        serialized = shortcut.Serialize();
                    }
                }
                catch (Exception)
                {
                    // Any failure while reading another plugin's config counts as no readable key
                    // instead of ending the scan.
                    serialized = null;
                }
                // Falls back to the known name when the plugin's metadata gives none.
                managers.Add(new ManagerFacts(known.Guid, info.Metadata?.Name ?? known.Name, serialized));
            }
            return managers;
        }

        /// <summary>
        /// The startup decision for this hotkey and mode.
        /// </summary>
        public static HotkeyDecision Decide(ConfigEntry<KeyboardShortcut> toggle,
            ConfigEntry<CoexistenceMode> mode)
        {
            // Reads the current toggle and mode values and rescans installed managers on every
            // call, so the result reflects the state when Decide is called; nothing is cached.
            return HotkeyPolicy.Decide(toggle.Value.Serialize(), mode.Value, InstalledManagers());
        }
    }
}
