/*
 * Registers Almanac with the Crucible services in Awake, then in Start discovers configuration
 * and, only when the process can show UI, builds the settings window, tools window, profiles,
 * change journal, file actions and input routing. All of these share one LockResolver through its
 * delegates. If Awake throws, it disposes what it had registered and leaves Ready false, which
 * makes Start and Update do nothing. Update drives the components every frame and handles game
 * pausing and dialog localization while an Almanac window is open. OnDestroy tears everything down
 * roughly in reverse order of construction.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Almanac.Coexistence;
using ZalraRia.Almanac.Display;
using ZalraRia.Almanac.Runtime.Changes;
using ZalraRia.Almanac.Runtime.Discovery;
using ZalraRia.Almanac.Runtime.Editing;
using ZalraRia.Almanac.Runtime.Input;
using ZalraRia.Almanac.Runtime.Locks;
using ZalraRia.Almanac.Runtime.Profiles;
using ZalraRia.Almanac.Runtime.Utilities;
using ZalraRia.Almanac.Runtime.UI;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using UnityEngine;
using CrucibleMultiplayerPolicy = ZalraRia.Cyribex.Crucible.MultiplayerPolicy;

namespace ZalraRia.Almanac.Runtime
{
    [BepInPlugin("com.cyribex.almanac", "Almanac", "0.1.24")]
    [BepInDependency("com.cyribex.crucible", "0.3.33")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Created once so Tick and Release can work from earlier state; each returned PauseAction
        /// is carried out through Apply.
        /// </summary>
        private readonly PauseLatch pause = new PauseLatch();
        private ProductRegistration registration;
        private CyribexLog log;
        private ConfigEntry<KeyboardShortcut> toggleKey;
        private ConfigEntry<CoexistenceMode> coexistence;
        private ConfigDiscovery discovery;
        private LockResolver locks;
        private SettingsWindow window;
        private AlmanacPreferences preferences;
        /// <summary>
        /// Exposes the same instance as the profiles field. It stays null until Start gets that far
        /// and is cleared again in OnDestroy.
        /// </summary>
        public static ConfigProfiles Profiles { get; private set; }
        private ConfigProfiles profiles;
        private AlmanacInput input;
        private ToolsWindow tools;
        private ConfigFileActions fileActions;
        private IDisposable drawerConversion;
        private IDisposable menuSettings;
        private EntryWriter entryWriter;
        private ChangeJournal journal;
        /// <summary>
        /// Unscaled time before which dialog localization is skipped, which limits it to once every
        /// 0.25 seconds.
        /// </summary>
        private float nextDialogText;

        public static SettingsWindow SettingsWindow { get; private set; }
        /// <summary>
        /// Set true only at the end of Awake when no exception occurred, and set false again at the
        /// start of OnDestroy.
        /// </summary>
        public static bool Ready { get; private set; }

        // True only when this process can show UI (see CyribexHeadless).
        public static bool AllowsUi { get; private set; }
        // Effective toggle hotkey for UI discoverability; null when unknown.
        public static string ToggleChord { get; private set; }

        private void Awake()
        {
            // Created before the try block so the catch can log the failure.
            log = CyribexLog.For(Logger, "Almanac");
            try
            {
                // Throwing here leads to the catch, so Ready stays false and Start and Update
                // become no-ops.
                if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");
                // The registration handle is kept so it can be disposed both when Awake fails and
                // in OnDestroy.
                registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    "com.cyribex.almanac", "Almanac", new Version("0.1.24"), new Version(0, 1), new Version(0, 1),
                    CrucibleMultiplayerPolicy.LocalOnly, "Runestone"));
                // Captured before any UI work. On a headless process discovery is never created,
                // so Start returns at once.
                AllowsUi = CyribexHeadless.AllowsUi;
                toggleKey = CyribexConfig.Bind(Config, "General", "Toggle Key", new KeyboardShortcut(KeyCode.None),
                    "Optional shortcut for opening Almanac. No key is bound by default because the game menus provide Mod settings.");
                coexistence = CyribexConfig.Bind(Config, "Compatibility", "Coexistence", CoexistenceMode.Auto,
                    "Auto: avoid another config manager's F1. AlwaysOwnKey: always use Toggle Key and only warn on a shared key.");
                preferences = new AlmanacPreferences(Config);
                Runtime.UI.AlmanacSyntax.Preferences = preferences;
                // A translation failure is only a warning, and Ready still becomes true.
                if (AllowsUi)
                    try { Localization.AlmanacText.Initialize(Info.Metadata, Logger); }
                    catch (Exception exception) { log.Warning("Almanac translations unavailable: " + exception.GetBaseException().Message); }
                if (AllowsUi)
                {
                    discovery = new ConfigDiscovery(message => log.Warning(message), log);
                    discovery.Initialize();
                }
                Ready = true;
                log.Info(AllowsUi ? "Almanac registered." : "Almanac registered on a headless process; no UI is created.");
            }
            catch (Exception exception)
            {
                // Undoes the two registrations in reverse order so a failed Awake leaves nothing
                // behind.
                discovery?.Dispose(); discovery = null;
                registration?.Dispose(); registration = null;
                Ready = false;
                log.Error("Almanac initialization rejected: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private void Start()
        {
            // Requires a successful Awake on a UI-capable process, because discovery only exists
            // in that case.
            if (!Ready || discovery == null) return;
            try
            {
                discovery.Discover();
                // Discovery runs before this guard. Everything after it needs the bound config
                // entries and a UI.
                if (!AllowsUi || toggleKey == null || coexistence == null) return;
                // Its Resolve and HiddenByServerPolicy delegates are handed to profiles, writer,
                // journal, window, file actions and drawer conversion, so they all see the same
                // lock state.
                locks = new LockResolver();
                // The backup count falls back to 10 whenever preferences is null at the time of
                // the call.
                profiles = new ConfigProfiles(discovery, locks.Resolve, Paths.ConfigPath, "0.1.24", Application.version,
                    () => preferences?.BackupCount.Value ?? 10, locks.HiddenByServerPolicy,
                    message => log?.Warning(message));
                Profiles = profiles;
                entryWriter = new EntryWriter(locks.Resolve, message => log?.Warning(message));
                journal = new ChangeJournal(entryWriter, discovery, locks.Resolve, Paths.ConfigPath, preferences, log);
                // Profile writes are recorded in the journal. OnDestroy removes this handler
                // before it disposes the journal.
                profiles.Written += journal.RecordConfirmed;
                window = new SettingsWindow(discovery, entryWriter, locks.Resolve, locks.HiddenByServerPolicy,
                    key => Localization.AlmanacText.T(key), null,
                    log);
                SettingsWindow = window;
                // Ready and AllowsUi are checked on every call, so once OnDestroy clears Ready the
                // menu no longer reports that it can open a product.
                menuSettings = CyribexMenuSettings.Register(guid => Ready && AllowsUi && window.CanOpenProduct(guid),
                    guid => window.OpenProduct(guid));
                window.ConfigurePreferences(preferences);
                window.ConfigureChanges(journal);
                window.ConfigureOwnership(locks.CanChangeOwnership, locks.ToggleOwnership, entry => LockResolver.OwnershipLabel(entry));
                window.QuitRequested += QuitFromNativeMenu;
                fileActions = new ConfigFileActions(discovery, locks.Resolve, Paths.ConfigPath,
                    () => preferences.BackupCount.Value);
                window.ConfigureFileActions(fileActions);
                // The tools window reads the main window's current selection and filter through
                // delegates, so it always sees the latest values.
                tools = new ToolsWindow(
                    profiles, discovery, () => window.SelectedPlugin, window.MatchesCurrentFilter,
                    key => Localization.AlmanacText.T(key));
                tools.Scale = () => WindowScale.Factor(preferences.WindowScale.Value);
                window.ToolRequested += tool => tools.Open(tool);
                drawerConversion = new ConfigDrawersPreferences(
                    preferences.DefaultDockPosition, preferences.DrawerWidth, preferences.WindowOpacity,
                    preferences.ShowAdvanced, preferences.WatchFiles, locks.Resolve, entryWriter).Register();
                // Each action gives priority first to an active dialog owned by Almanac, then to
                // the tools window, and then to the settings window. For example, with tools open
                // and no dialog, Window returns tools.Window.
                input = new AlmanacInput(toggleKey, coexistence, new AlmanacInputActions
                {
                    Open = window.Open, Close = () => { tools.Close(); window.Close(); },
                    IsOpen = () => window.IsOpen || tools.IsOpen,
                    Window = () =>
                        OwnedDialogActive() ? KitAlmanacDialog.Active.Window :
                        tools.IsOpen ? tools.Window : window.Window, OwnsWindow = OwnsSettingsWindow,
                    Available = () => Ready && AllowsUi, MenuButtons = () => preferences.MenuButtons.Value,
                    CloseTopmost = () =>
                    {
                        // Closes one layer per call: a dialog first, then the tools window, then
                        // whatever the settings window closes topmost. With only tools open, one
                        // press closes tools and leaves the main window open.
                        if (KitAlmanacDialog.CloseTopmost()) return true;
                        if (tools.IsOpen) { tools.Close(); return true; }
                        return window.CloseTopmost();
                    },
                    FocusPane = pane =>
                    {
                        if (OwnedDialogActive()) return;
                        if (tools.IsOpen) tools.FocusToolbar(); else window.FocusPane(pane);
                    },
                    FocusSearch = () =>
                    {
                        if (OwnedDialogActive()) return;
                        if (tools.IsOpen) tools.FocusSearch(); else window.FocusSearch();
                    },
                    ResetFocused = () => { if (!OwnedDialogActive() && !tools.IsOpen) window.ResetFocused(); },
                    Toolbar = () =>
                    {
                        if (OwnedDialogActive()) return;
                        if (tools.IsOpen) tools.FocusToolbar(); else window.FocusToolbar();
                    },
                    NudgeFocused = value => { if (!OwnedDialogActive() && !tools.IsOpen) window.NudgeFocused(value); },
                    FocusMoved = () => { if (!tools.IsOpen) window.FocusMoved(); },
                    ActivateFocused = () => !OwnedDialogActive() && !tools.IsOpen && window.ActivateFocused(),
                    NavigateRow = delta => !OwnedDialogActive() &&
                        (tools.IsOpen ? tools.NavigateRow(delta) : window.NavigateRow(delta)),
                    Notice = message => log?.Info(message),
                    Text = key => Localization.AlmanacText.T(key)
                });
                // Recorded here for discoverability and refreshed on every Update, because the
                // effective chord can change.
                ToggleChord = input.EffectiveChord;
                input.ManagerClosed += manager => window.Refresh();
            }
            catch (Exception exception)
            {
                // Cleared so that no hotkey is advertised after a failed UI setup.
                ToggleChord = null;
                log?.Warning("Almanac interface initialization failed: " + exception);
            }
        }

        /// <summary>
        /// True for either Almanac window itself or for any window whose panel is nested under one
        /// of their panels.
        /// </summary>
        private bool OwnsSettingsWindow(KitWindow candidate)
        {
            if (candidate == window.Window || candidate == tools.Window) return true;
            // A candidate without a panel cannot be nested, so only the direct comparison above
            // can match it.
            if (candidate.Panel == null) return false;
            if (window.Window?.Panel != null && candidate.Panel.transform.IsChildOf(window.Window.Panel.transform)) return true;
            return tools.Window?.Panel != null && candidate.Panel.transform.IsChildOf(tools.Window.Panel.transform);
        }

        private bool OwnedDialogActive()
        {
            // Only dialogs belonging to Almanac's windows block keyboard navigation. A dialog from
            // another window does not.
            return KitAlmanacDialog.Active != null && OwnsSettingsWindow(KitAlmanacDialog.Active.Window);
        }

        private void Update()
        {
            if (!Ready) return;
            // With no settings window, as on a headless process or after the UI failed to build,
            // discovery still ticks as not visible.
            if (window == null)
            {
                discovery?.Tick(visible: false);
                return;
            }
            journal?.Tick();
            Localization.AlmanacText.Tick();
            window.Tick();
            tools?.Tick(); input?.Tick();
            ToggleChord = input?.EffectiveChord;
            TickPauseAndDialogText();
            // File watching runs only while the preference is on. It is given the open state and
            // unscaled time.
            if (preferences?.WatchFiles.Value == true) fileActions?.Tick(window.IsOpen, Time.unscaledTime);
        }

        private void TickPauseAndDialogText()
        {
            if (window == null) return;
            bool open = window.IsOpen || tools?.IsOpen == true;
            try
            {
                // Pausing is requested only in a live game. For example, at the start screen
                // Player.m_localPlayer is null, so inGame is false even while a window is open.
                bool inGame = open && preferences?.PauseGame.Value == true &&
                    Player.m_localPlayer != null && Game.instance != null;
                // The latch also receives the current game pause flag and menu visibility before
                // the resulting action is applied.
                Apply(pause.Tick(inGame, Game.m_pause, Menu.IsVisible()));
            }
            catch (Exception exception) { log?.Warning("Almanac pause handling failed: " + exception.GetBaseException().Message); }
            // Unscaled time keeps this throttle running while the game is paused.
            if (!open || Time.unscaledTime < nextDialogText) return;
            nextDialogText = Time.unscaledTime + 0.25f;
            var dialog = KitAlmanacDialog.Active;
            // Only dialogs owned by one of the two Almanac windows are localized.
            if (dialog?.Panel != null && (OwnedBy(dialog, window.Window) || OwnedBy(dialog, tools?.Window)))
                Localization.AlmanacText.LocalizeDialog(dialog.Panel);
        }
        private static bool OwnedBy(KitAlmanacDialog dialog, KitWindow owner)
        {
            // Same ownership test as OwnsSettingsWindow, applied to a dialog. It returns false
            // when the owner or its panel is null.
            return owner?.Panel != null && (dialog.Window == owner ||
                dialog.Panel.transform.IsChildOf(owner.Panel.transform));
        }
        private static void Apply(PauseAction action)
        {
            // Any PauseAction other than Pause or Unpause does nothing.
            if (action == PauseAction.Pause) Game.Pause();
            else if (action == PauseAction.Unpause) Game.Unpause();
        }
        private void QuitFromNativeMenu()
        {
            // Invoke real Valheim quit handlers; do not silently close the process.
            if (Menu.instance != null) AccessTools.Method(typeof(Menu), "OnQuitYes", Type.EmptyTypes)?.Invoke(Menu.instance, null);
            else if (FejdStartup.instance != null) AccessTools.Method(typeof(FejdStartup), "OnAbort", Type.EmptyTypes)?.Invoke(FejdStartup.instance, null);
        }

        private void OnDestroy()
        {
            // Ready is cleared first so the menu callbacks and Update stop acting during teardown.
            menuSettings?.Dispose(); menuSettings = null; Ready = false;
            // Releases any pause Almanac holds. Exceptions are swallowed so teardown continues.
            try { Apply(pause.Release(Game.m_pause, Menu.IsVisible())); } catch { }
            Localization.AlmanacText.Shutdown();
            input?.Dispose(); input = null; drawerConversion?.Dispose(); drawerConversion = null; tools?.Dispose(); tools = null; fileActions = null; SettingsWindow = null;
            window?.Dispose(); window = null;
            // Unsubscribes the journal before disposing it so that later profile writes cannot
            // reach a disposed journal.
            if (profiles != null && journal != null) profiles.Written -= journal.RecordConfirmed;
            journal?.Dispose(); journal = null; entryWriter = null;
            Profiles = null; profiles = null; locks?.Dispose(); locks = null; discovery?.Dispose(); discovery = null;
            registration?.Dispose(); registration = null;
        }
    }
}
