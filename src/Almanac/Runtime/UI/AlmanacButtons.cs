/*
 * Creates kit buttons whose caption text is stretched to fill the whole button, and measures a
 * caption's preferred width.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ZalraRia.Almanac.Runtime.UI {
    using Kit = ZalraRia.Cyribex.Crucible.UI.KitButton;
    internal static class AlmanacButtons {
        public static Button Create(RectTransform parent, string name, string caption, System.Action click, Vector2 at, Vector2 size) { Button button = Kit.Create(parent, name, caption, click, at, size); StretchCaption(button); return button; }
        /// <summary>
        /// Returns 0 when there is no button or caption text; otherwise returns the preferred width
        /// of the current text.
        /// </summary>
        public static float CaptionWidth(Button button) { TMP_Text text = button == null ? null : button.GetComponentInChildren<TMP_Text>(true); return text == null ? 0 : text.GetPreferredValues(text.text).x; }
        /// <summary>
        /// Full anchors with zero offsets make the text rect match the button's rect exactly.
        /// </summary>
        public static void StretchCaption(Button button) { TMP_Text text = button?.GetComponentInChildren<TMP_Text>(true); if (text == null) return; RectTransform rect = text.rectTransform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero; }
    }
}
