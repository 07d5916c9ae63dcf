// Stand-in for Valheim's GUIFramework.GuiInputField: the game's TMP input field that can open an on-screen keyboard.
using TMPro;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
        // The stand-in runs without Steam's on-screen keyboard, so none opens.
        public bool OpenKeyboard() { return false; }
    }
}
