/*
 * Routes keyboard and gamepad input for the Almanac window while it is open, and picks the key
 * that toggles it. AlmanacInput gets its window behaviour through the callbacks in
 * AlmanacInputActions. It installs Harmony prefixes on KitWindow.Update,
 * FejdStartup.UpdateKeyboard and Menu.Update, and these reach the single installed instance
 * through a static field. Tick is expected each frame: it polls known manager plugins every half
 * second, recomputes the hotkey and handles toggle, cancel and pad buttons. The prefixes call the
 * same cancel and pad handlers, so per-frame guards stop a frame's input from being handled twice.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Almanac.Runtime.Input
{
    /// <summary>
    /// Callback bag that connects the input layer to the window. The constructor requires Open,
    /// Close, IsOpen and Window; any other callback may be null. Null ones are skipped, except that
    /// Available and MenuButtons count as true, OwnsWindow falls back to comparing with Window(),
    /// and Text returns its key unchanged.
    /// </summary>
    public sealed class AlmanacInputActions
    {
        public Action Open { get; set; }
        public Action Close { get; set; }
        public Func<bool> IsOpen { get; set; }
        public Func<KitWindow> Window { get; set; }
        public Func<KitWindow, bool> OwnsWindow { get; set; }
        public Func<bool> Available { get; set; }
        public Func<bool> MenuButtons { get; set; }
        /// <summary>
        /// Returning anything other than true makes a cancel press close the whole window.
        /// </summary>
        public Func<bool> CloseTopmost { get; set; }
        public Action<int> FocusPane { get; set; }
        public Action FocusSearch { get; set; }
        public Action ResetFocused { get; set; }
        public Action Toolbar { get; set; }
        public Action<int> NudgeFocused { get; set; }
        public Action FocusMoved { get; set; }
        /// <summary>
        /// Gets -1 for up and 1 for down; returning true consumes the step, otherwise the window's
        /// own pad navigation runs.
        /// </summary>
        public Func<int, bool> NavigateRow { get; set; }
        /// <summary>
        /// Returning true stops the fallback to buttons, input fields and the submit event.
        /// </summary>
        public Func<bool> ActivateFocused { get; set; }
        public Action<string> Notice { get; set; }
        public Func<string, string> Text { get; set; }
    }

    /// <summary>
    /// Snapshot of one loaded manager plugin; Open is null when its open state could not be read.
    /// </summary>
    public sealed class ManagerWindowState
    {
        internal ManagerWindowState(string guid, string name, bool? open)
        {
            Guid = guid;
            Name = name;
            Open = open;
        }

        public string Guid { get; }
        public string Name { get; }
        public bool? Open { get; }
    }

    public sealed class AlmanacInput : IDisposable
    {
        /// <summary>
        /// The installed instance that the static Harmony prefixes route to; it stays null when the
        /// UI is not allowed.
        /// </summary>
        private static AlmanacInput active;
        private readonly ConfigEntry<KeyboardShortcut> toggle;
        private readonly ConfigEntry<ZalraRia.Almanac.Coexistence.CoexistenceMode> coexistence;
        private readonly AlmanacInputActions actions;
        private readonly AlmanacMenus menus;
        private readonly Harmony harmony = new Harmony("com.cyribex.almanac.input");
        /// <summary>
        /// Messages already shown, so Once raises each distinct text at most once per instance.
        /// </summary>
        private readonly HashSet<string> notices = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Last open state per manager guid, kept to detect a true-to-false change between polls.
        /// </summary>
        private readonly Dictionary<string, bool?> managerStates = new Dictionary<string, bool?>(StringComparer.Ordinal);
        /// <summary>
        /// Plugin instance seen last per guid; a different instance resets that guid's state.
        /// </summary>
        private readonly Dictionary<string, object> managerInstances = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// The chord actually in effect, which the hotkey policy may set apart from toggle.Value;
        /// it is None until DecideKey runs.
        /// </summary>
        private KeyboardShortcut sessionKey = new KeyboardShortcut(KeyCode.None);
        private float nextPoll;
        /// <summary>
        /// Frame numbers of the last pad and cancel handling, so Tick and a prefix in the same
        /// frame don't act twice.
        /// </summary>
        private int padFrame = -1;
        private int cancelFrame = -1;
        private bool disposed;
        /// <summary>
        /// Set when the toggle setting changes or UseConfiguredKey is called, and never cleared;
        /// DecideKey then passes CoexistenceMode.Defer instead of the configured mode.
        /// </summary>
        private bool explicitBinding;

        public IReadOnlyList<ManagerWindowState> Managers { get; private set; } = Array.Empty<ManagerWindowState>();
        public event Action<ManagerWindowState> ManagerClosed;

        public AlmanacInput(ConfigEntry<KeyboardShortcut> toggle, ConfigEntry<ZalraRia.Almanac.Coexistence.CoexistenceMode> coexistence, AlmanacInputActions actions)
        {
            this.toggle = toggle ?? throw new ArgumentNullException(nameof(toggle));
            this.coexistence = coexistence ?? throw new ArgumentNullException(nameof(coexistence));
            this.actions = actions ?? throw new ArgumentNullException(nameof(actions));
            if (actions.Open == null || actions.Close == null || actions.IsOpen == null || actions.Window == null)
            {
                throw new ArgumentException("Window callbacks are required.", nameof(actions));
            }
            // The menus are built even when the UI is not allowed; the early return below then
            // skips settings hooks, patches and registration.
            menus = new AlmanacMenus(ToggleOpen, () => T("Mod settings"));
            if (!CyribexHeadless.AllowsUi)
            {
                return;
            }
            // Only one instance may be installed, because the static prefixes serve a single
            // owner.
            if (active != null)
            {
                throw new InvalidOperationException("Almanac input is already installed.");
            }
            active = this;
            // If any hook or patch fails, Dispose unhooks the settings, removes patches already
            // applied and clears active before the exception is rethrown.
            try
            {
                toggle.SettingChanged += BindingChanged;
                coexistence.SettingChanged += BindingChanged;
                DecideKey();
                Patch(typeof(KitWindow), "Update", nameof(WindowInput));
                Patch(typeof(FejdStartup), "UpdateKeyboard", nameof(MainMenuInput));
                Patch(typeof(Menu), "Update", nameof(PauseMenuInput));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string EffectiveChord => sessionKey.Serialize();
        /// <summary>
        /// Also false after Dispose, which turns every handler below into a no-op.
        /// </summary>
        private bool Available => !disposed && CyribexHeadless.AllowsInput && (actions.Available?.Invoke() ?? true);
        private bool Open => Available && actions.IsOpen();
        private string T(string value) => actions.Text?.Invoke(value) ?? value;

        /// <summary>
        /// Applies a prefix at Priority.First; a prefix that returns false makes Harmony skip the
        /// original method.
        /// </summary>
        private void Patch(Type type, string method, string prefix)
        {
            harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(AlmanacInput), prefix) { priority = Priority.First });
        }

        public void Tick()
        {
            if (!Available)
            {
                return;
            }
            menus.Tick(actions.MenuButtons?.Invoke() ?? true);
            // Unscaled time keeps polling while the game is paused; at 10.2 seconds the next poll
            // is set for 10.7.
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + 0.5f;
                DecideKey();
                PollManagers();
            }
            if (CyribexInput.Pressed(sessionKey, InputContext.Game))
            {
                ToggleOpen();
            }
            // Cancel is handled before Pad; Pad calls it again, but cancelFrame stops a second run
            // in the same frame.
            CancelIfDown();
            Pad();
        }

        /// <summary>
        /// Only a change to the toggle entry counts as an explicit binding; a coexistence change
        /// just recomputes the key.
        /// </summary>
        private void BindingChanged(object sender, EventArgs args)
        {
            if (disposed)
            {
                return;
            }
            if (ReferenceEquals(sender, toggle))
            {
                explicitBinding = true;
            }
            DecideKey();
        }

        public void UseConfiguredKey()
        {
            if (disposed)
            {
                return;
            }
            explicitBinding = true;
            DecideKey();
        }

        private void DecideKey()
        {
            // The policy gets the configured chord, the mode and the installed managers, and
            // returns the chord to use plus optional notice and collision texts.
            var decision = ZalraRia.Almanac.Coexistence.HotkeyPolicy.Decide(toggle.Value.Serialize(),
                explicitBinding ? ZalraRia.Almanac.Coexistence.CoexistenceMode.Defer : coexistence.Value,
                HotkeyCoexistence.InstalledManagers());
            sessionKey = KeyboardShortcut.Deserialize(decision.Chord);
            if (decision.NoticeText != null)
            {
                Once(decision.NoticeText);
            }
            if (decision.CollisionWith != null)
            {
                // Because Once dedupes by text, this warning repeats only when the chord or
                // colliding name changes.
                Once($"Almanac's key {decision.Chord} is also used by {decision.CollisionWith}.");
            }
        }
        private void Once(string message) { if (notices.Add(message)) { actions.Notice?.Invoke(message); } }

        /// <summary>
        /// Flips the window, then moves the panel to the last sibling if it is open so it draws
        /// above its siblings.
        /// </summary>
        public void ToggleOpen()
        {
            if (!Available)
            {
                return;
            }
            if (actions.IsOpen())
            {
                actions.Close();
            }
            else
            {
                actions.Open();
            }
            var window = actions.Window();
            if (window?.Panel != null && window.IsOpen)
            {
                window.Panel.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Uses OwnsWindow when given, otherwise only the main window counts as owned.
        /// </summary>
        private bool Owns(KitWindow window) => Available && (actions.OwnsWindow?.Invoke(window) ?? ReferenceEquals(window, actions.Window()));
        /// <summary>
        /// True only when the selected object lies under the window panel, so other UI never
        /// receives pad actions.
        /// </summary>
        private bool SelectedHere(GameObject selected)
        {
            if (selected != null && actions.Window()?.Panel is RectTransform panel)
            {
                return selected.transform.IsChildOf(panel);
            }
            return false;
        }

        /// <summary>
        /// Skipped while text is being typed, and runs at most once per frame. Pad B counts only
        /// while a gamepad is active and is consumed; otherwise Escape triggers it. CloseTopmost
        /// gets the first try, and the whole window closes only if it doesn't return true.
        /// </summary>
        private void CancelIfDown()
        {
            if (!Open || cancelFrame == Time.frameCount || CyribexInput.Typing || KitTextField.Typing)
            {
                return;
            }
            var padCancel = CyribexInput.GamepadActive && CyribexInput.PadDown(PadButton.B);
            if (!padCancel && !ZInput.GetKeyDown(KeyCode.Escape))
            {
                return;
            }
            cancelFrame = Time.frameCount;
            if (padCancel)
            {
                CyribexInput.PadConsume(PadButton.B);
            }
            if (actions.CloseTopmost?.Invoke() != true)
            {
                actions.Close();
            }
        }

        /// <summary>
        /// Runs at most once per frame. Checks go in a fixed order: bumpers, Y, X, Back, triggers,
        /// A, then directions. The first button found down is consumed and ends the call, so each
        /// frame performs at most one action.
        /// </summary>
        private void Pad()
        {
            bool Down(PadButton button) => CyribexInput.PadDown(button);
            void Consume(PadButton button) => CyribexInput.PadConsume(button);

            if (!Open || !CyribexInput.GamepadActive || padFrame == Time.frameCount)
            {
                return;
            }
            padFrame = Time.frameCount;
            CancelIfDown();
            // Open is checked again because the cancel handling just above may have closed the
            // window.
            if (!Open || CyribexInput.Typing || KitTextField.Typing)
            {
                return;
            }
            if (Down(PadButton.LB))
            {
                Consume(PadButton.LB);
                actions.FocusPane?.Invoke(0);
                return;
            }
            if (Down(PadButton.RB))
            {
                Consume(PadButton.RB);
                actions.FocusPane?.Invoke(1);
                return;
            }
            if (Down(PadButton.Y))
            {
                Consume(PadButton.Y);
                actions.FocusSearch?.Invoke();
                return;
            }
            if (Down(PadButton.X))
            {
                Consume(PadButton.X);
                actions.ResetFocused?.Invoke();
                return;
            }
            if (Down(PadButton.Back))
            {
                Consume(PadButton.Back);
                actions.Toolbar?.Invoke();
                return;
            }
            if (Down(PadButton.LT))
            {
                Consume(PadButton.LT);
                // Triggers nudge the focused control by 10; the stick nudges sliders by 1.
                actions.NudgeFocused?.Invoke(-10);
                return;
            }
            if (Down(PadButton.RT))
            {
                Consume(PadButton.RT);
                actions.NudgeFocused?.Invoke(10);
                return;
            }
            if (Down(PadButton.A))
            {
                Consume(PadButton.A);
                Activate();
                return;
            }
            // A direction fires from either the pad button or the left stick axis, and both are
            // cleared once it fires.
            foreach (var button in Directions)
            {
                var axis = button == PadButton.Left ? "JoyLStickLeft"
                    : button == PadButton.Down ? "JoyLStickDown"
                    : button == PadButton.Up ? "JoyLStickUp"
                    : "JoyLStickRight";
                if (!Down(button) && !ZInput.GetButtonDown(axis))
                {
                    continue;
                }
                Consume(button);
                ZInput.ResetButtonStatus(axis);
                var current = EventSystem.current?.currentSelectedGameObject;
                // Left and right on a Slider inside the window adjust its value instead of moving
                // focus.
                if (SelectedHere(current) && current.GetComponent<Slider>() != null && (button == PadButton.Left || button == PadButton.Right))
                {
                    actions.NudgeFocused?.Invoke(button == PadButton.Left ? -1 : 1);
                    return;
                }
                if ((button == PadButton.Up || button == PadButton.Down) && actions.NavigateRow?.Invoke(button == PadButton.Up ? -1 : 1) == true)
                {
                    return;
                }
                // Aligns the window's focus with what the EventSystem has selected, then runs
                // KitWindow's private Pad method and reports that focus moved.
                SyncSelectedFocus();
                PadMethod.Invoke(actions.Window(), new object[] { button });
                actions.FocusMoved?.Invoke();
                return;
            }
        }

        /// <summary>
        /// Looks for the selected Selectable, or the nearest one above it, in the window's private
        /// controls map and writes its GridCell into the private focus field. Leaves focus alone
        /// when nothing in the window is selected or the map is not of the expected type.
        /// </summary>
        private void SyncSelectedFocus()
        {
            var window = actions.Window();
            var current = EventSystem.current?.currentSelectedGameObject;
            if (window == null || !SelectedHere(current))
            {
                return;
            }
            var selectable = current.GetComponent<Selectable>() ?? current.GetComponentInParent<Selectable>();
            if (selectable == null || !(ControlsField.GetValue(window) is Dictionary<GridCell, Selectable> controls))
            {
                return;
            }
            foreach (var pair in controls)
            {
                if (pair.Value == selectable)
                {
                    FocusField.SetValue(window, pair.Key);
                    return;
                }
            }
        }

        /// <summary>
        /// Tries ActivateFocused first, then a Button click, then opening an input field, and
        /// finally sends a submit event to the selected object.
        /// </summary>
        private void Activate()
        {
            if (actions.ActivateFocused?.Invoke() == true)
            {
                return;
            }
            var current = EventSystem.current?.currentSelectedGameObject;
            if (!SelectedHere(current))
            {
                return;
            }
            var button = current.GetComponent<Button>();
            if (button != null && button.IsInteractable())
            {
                button.onClick.Invoke();
                return;
            }
            if (current.GetComponent<GUIFramework.GuiInputField>() is { } input && input.IsInteractable())
            {
                var opened = false;
                // If OpenKeyboard throws, the field is activated directly, but opened stays false
                // and the unavailable-keyboard notice is still shown.
                try { opened = input.OpenKeyboard(); }
                catch { input.ActivateInputField(); }
                if (!opened)
                {
                    Once(KitText.Text("keyboard_unavailable", CyribexTranslations.GameLanguage()));
                }
                return;
            }
            if (EventSystem.current != null)
            {
                ExecuteEvents.Execute(current, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            }
        }

        /// <summary>
        /// Checks each known manager that is loaded and has an instance. It reads a public bool
        /// property, instance or static, named IsOpen for one guid and DisplayingWindow for the
        /// others. A missing or non-bool property, or a throwing getter, gives null.
        /// </summary>
        private void PollManagers()
        {
            var states = new List<ManagerWindowState>();
            foreach (var manager in ZalraRia.Almanac.Coexistence.KnownManagers.All)
            {
                if (!Chainloader.PluginInfos.TryGetValue(manager.Guid, out var plugin) || plugin.Instance == null)
                {
                    continue;
                }
                // A replaced plugin instance drops the earlier state, so no close is reported
                // across the change.
                if (!managerInstances.TryGetValue(manager.Guid, out var previousInstance) || !ReferenceEquals(previousInstance, plugin.Instance))
                {
                    managerStates.Remove(manager.Guid);
                    managerInstances[manager.Guid] = plugin.Instance;
                }
                bool? open = null;
                try
                {
                    var name = manager.Guid == "vapok.bepinex.configdrawers" ? "IsOpen" : "DisplayingWindow";
                    var property = plugin.Instance.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (property?.PropertyType == typeof(bool) && property.GetGetMethod() != null)
                    {
                        open = (bool)property.GetValue(property.GetGetMethod().IsStatic ? null : plugin.Instance, null);
                    }
                }
                catch { open = null; }
                var state = new ManagerWindowState(manager.Guid, plugin.Metadata?.Name ?? manager.Name, open);
                states.Add(state);
                // Fires only on true then false; a change from null to false is not a close.
                if (managerStates.TryGetValue(manager.Guid, out var old) && old == true && open == false)
                {
                    ManagerClosed?.Invoke(state);
                }
                managerStates[manager.Guid] = open;
            }
            // Iterates over a copy of the keys because removing while enumerating the dictionary
            // would throw; guids no longer loaded are forgotten.
            foreach (var guid in new List<string>(managerStates.Keys))
            {
                if (!states.Exists(state => state.Guid == guid))
                {
                    managerStates.Remove(guid);
                    managerInstances.Remove(guid);
                }
            }
            // Managers is replaced as a whole on each poll, never changed in place.
            Managers = states.AsReadOnly();
        }

        /// <summary>
        /// Prefix on KitWindow.Update. For an owned, open window it returns false, so the original
        /// Update is skipped. Only the main window gets cancel and pad handling here. Windows the
        /// instance doesn't own, or that are closed, keep their normal Update.
        /// </summary>
        private static bool WindowInput(KitWindow __instance)
        {
            var owner = active;
            if (owner == null || !owner.Owns(__instance) || !__instance.IsOpen)
            {
                return true;
            }
            if (ReferenceEquals(__instance, owner.actions.Window()))
            {
                owner.CancelIfDown();
                owner.Pad();
            }
            return false;
        }

        /// <summary>
        /// Blocks the main menu's keyboard handling while the window is open, and in the frame
        /// where a cancel closed it, so one Escape press isn't handled twice.
        /// </summary>
        private static bool MainMenuInput()
        {
            var owner = active;
            if (owner == null)
            {
                return true;
            }
            owner.CancelIfDown();
            return !owner.Open && owner.cancelFrame != Time.frameCount;
        }

        /// <summary>
        /// Blocks Menu.Update under the same conditions as the main menu. It still advances the
        /// shown and hidden frame counters from whether the menu root is active, so those counters
        /// keep counting frames.
        /// </summary>
        private static bool PauseMenuInput(Menu __instance)
        {
            var owner = active;
            if (owner == null)
            {
                return true;
            }
            owner.CancelIfDown();
            if (!owner.Open && owner.cancelFrame != Time.frameCount)
            {
                return true;
            }
            if (__instance.m_root.gameObject.activeSelf)
            {
                __instance.m_hiddenFrames = 0;
                __instance.m_shownFrames += 1;
            }
            else
            {
                __instance.m_shownFrames = 0;
                __instance.m_hiddenFrames += 1;
            }
            return false;
        }

        /// <summary>
        /// Safe to call more than once. It clears active only if this instance holds it, removes
        /// patches under this Harmony id, and drops ManagerClosed subscribers.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            toggle.SettingChanged -= BindingChanged;
            coexistence.SettingChanged -= BindingChanged;
            if (ReferenceEquals(active, this))
            {
                active = null;
            }
            harmony.UnpatchAll(harmony.Id);
            menus.Dispose();
            ManagerClosed = null;
        }

        /// <summary>
        /// Reflection handles to private KitWindow members, resolved once for every instance.
        /// </summary>
        private static readonly System.Reflection.MethodInfo PadMethod = AccessTools.Method(typeof(KitWindow), "Pad", new Type[] { typeof(PadButton) });
        private static readonly System.Reflection.FieldInfo ControlsField = AccessTools.Field(typeof(KitWindow), "controls");
        private static readonly System.Reflection.FieldInfo FocusField = AccessTools.Field(typeof(KitWindow), "focus");
        /// <summary>
        /// Order in which Pad checks directions; the first one pressed wins.
        /// </summary>
        private static readonly PadButton[] Directions = { PadButton.Up, PadButton.Down, PadButton.Left, PadButton.Right };
    }
}
