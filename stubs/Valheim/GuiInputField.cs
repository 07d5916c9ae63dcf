// Stand-in for Valheim's GUIFramework.GuiInputField: the game's TMP input field that can open an on-screen keyboard.
// With a gamepad, selecting it does not start typing: the player opens it (A opens the keyboard or activates it).
using TMPro;
using UnityEngine.EventSystems;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
        // The stand-in runs without Steam's on-screen keyboard, so none opens.
        public bool OpenKeyboard() { return false; }

        public override void OnSelect(BaseEventData eventData) { if (!ZInput.IsGamepadActive()) base.OnSelect(eventData); }
    }
}
