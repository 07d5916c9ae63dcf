// Stand-in for Crucible's input service (CyribexInput): shortcuts pressed this frame in a context, whether the
// player is typing into a text field, and gamepad buttons down and consumed, read from the engine stand-in's
// Input and EventSystem and the game stand-in's ZInput.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ZalraRia.Cyribex.Crucible;

public enum PadButton { A, B, X, Y, LB, RB, LT, RT, Back, Up, Down, Left, Right }

public enum InputContext { Game }

public static class CyribexInput
{
    private static readonly HashSet<PadButton> consumed = new HashSet<PadButton>();
    private static int consumedFrame = -1;

    /// <summary>The shortcut's key went down this frame with its modifiers held; in the game context not while typing.</summary>
    public static bool Pressed(KeyboardShortcut shortcut, InputContext context)
    {
        if (shortcut.MainKey == KeyCode.None || (context == InputContext.Game && Typing)) return false;
        if (!UnityEngine.Input.GetKeyDown(shortcut.MainKey)) return false;
        foreach (var modifier in shortcut.Modifiers) if (!UnityEngine.Input.GetKey(modifier)) return false;
        return true;
    }

    /// <summary>True while the selected control is a focused text field.</summary>
    public static bool Typing
    {
        get
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected == null) return false;
            var input = selected.GetComponent<TMPro.TMP_InputField>();
            return input != null && input.isFocused;
        }
    }

    public static bool GamepadActive => ZInput.IsGamepadActive();

    public static bool PadDown(PadButton button)
    {
        if (consumedFrame == Time.frameCount && consumed.Contains(button)) return false;
        return ZInput.GetButtonDown(Name(button));
    }

    public static void PadConsume(PadButton button)
    {
        if (consumedFrame != Time.frameCount) { consumed.Clear(); consumedFrame = Time.frameCount; }
        consumed.Add(button);
        ZInput.ResetButtonStatus(Name(button));
    }

    private static string Name(PadButton button) => button switch
    {
        PadButton.A => "JoyButtonA", PadButton.B => "JoyButtonB", PadButton.X => "JoyButtonX", PadButton.Y => "JoyButtonY",
        PadButton.LB => "JoyLBumper", PadButton.RB => "JoyRBumper", PadButton.LT => "JoyLTrigger", PadButton.RT => "JoyRTrigger",
        PadButton.Back => "JoyBack", PadButton.Up => "JoyDPadUp", PadButton.Down => "JoyDPadDown", PadButton.Left => "JoyDPadLeft",
        _ => "JoyDPadRight"
    };
}
