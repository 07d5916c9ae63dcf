// Stand-in for Valheim's ZInput: the game's named buttons (m_buttons, each a ButtonDef bound to one key or gamepad
// button, with its Input System action path), KeyCodeToPath, GetKeyDown, GetButtonDown, ResetButtonStatus and
// IsGamepadActive. Initialize creates the instance with a few of the game's default bindings. The gamepad's
// buttons are the engine stand-in's JoystickButton0..19 keys (see Pad for which is which).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maps named buttons to single KeyCodes, with gamepad buttons as JoystickButton0 onward in Pad's
/// order. KeyCodeToPath turns a key into an Input System path, for example W gives
/// "&lt;Keyboard&gt;/w", LeftControl gives "&lt;Keyboard&gt;/leftCtrl" and JoystickButton0 gives
/// "&lt;Gamepad&gt;/buttonSouth". It returns an empty string when the key does not belong to the
/// requested device. ResetButtonStatus blocks GetButtonDown for that button for the rest of the
/// current frame.
/// </summary>
public class ZInput
{
    public static ZInput instance;
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private static bool m_gamepadActive;
    private static readonly string[] Pad = { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder",
        "rightShoulder", "select", "start", "leftTrigger", "rightTrigger", "dpad/up", "dpad/down", "dpad/left", "dpad/right",
        "leftStick/up", "leftStick/down", "leftStick/left", "leftStick/right", "leftStickPress", "rightStickPress" };

    public class ButtonDef
    {
        public KeyCode m_key;
        public int m_resetFrame = -1;

        public string GetActionPath(bool keyboard) => KeyCodeToPath(m_key, !keyboard);
    }

    public static void Initialize()
    {
        instance = new ZInput();
        foreach (var (name, key) in new[] { ("Forward", KeyCode.W), ("Backward", KeyCode.S), ("Left", KeyCode.A),
            ("Right", KeyCode.D), ("Jump", KeyCode.Space), ("Crouch", KeyCode.LeftControl), ("Run", KeyCode.LeftShift),
            ("Use", KeyCode.E), ("Inventory", KeyCode.Tab), ("Map", KeyCode.M), ("AutoRun", KeyCode.Q),
            ("Attack", KeyCode.Mouse0), ("Block", KeyCode.Mouse1) })
            instance.m_buttons[name] = new ButtonDef { m_key = key };
        string[] pad = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyBack", "JoyStart",
            "JoyLTrigger", "JoyRTrigger", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
            "JoyLStickUp", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight" };
        for (int i = 0; i < pad.Length; i++) instance.m_buttons[pad[i]] = new ButtonDef { m_key = KeyCode.JoystickButton0 + i };
    }

    private static string KeyCodeToPath(KeyCode key, bool gamepad)
    {
        string name = key.ToString();
        if (key == KeyCode.None || gamepad != (key >= KeyCode.JoystickButton0 && key <= KeyCode.JoystickButton19)) return "";
        if (gamepad) return "<Gamepad>/" + Pad[key - KeyCode.JoystickButton0];
        switch (key)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Return: return "<Keyboard>/enter";
            case KeyCode.BackQuote: return "<Keyboard>/backquote";
        }
        if (name.StartsWith("Mouse")) return "<Mouse>/button" + name.Substring(5);
        if (name.StartsWith("Joystick")) return "";
        name = name.Replace("Alpha", "").Replace("Keypad", "Numpad").Replace("Control", "Ctrl");
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    public static bool GetButtonDown(string name)
    {
        return instance != null && instance.m_buttons.TryGetValue(name, out var button) && button.m_key != KeyCode.None &&
            button.m_resetFrame != Time.frameCount && Input.GetKeyDown(button.m_key);
    }

    public static void ResetButtonStatus(string name)
    {
        if (instance != null && instance.m_buttons.TryGetValue(name, out var button)) button.m_resetFrame = Time.frameCount;
    }

    // The gamepad is active from a gamepad button press until the next keyboard or mouse press.
    public static bool IsGamepadActive()
    {
        if (!Input.anyKeyDown) return m_gamepadActive;
        bool pad = false;
        for (var key = KeyCode.JoystickButton0; key <= KeyCode.JoystickButton19; key++) pad |= Input.GetKeyDown(key);
        return m_gamepadActive = pad;
    }
}
