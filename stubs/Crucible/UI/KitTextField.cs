// Stand-in for Crucible's UI kit text fields and on/off toggles: the game's GuiInputField, a TMP_InputField (with "Text" and "Placeholder"
// labels) and a Button whose caption shows the on or off label.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>Free and Text fields commit whenever editing ends; a HeaderInput field commits only on Enter.</summary>
    public enum KitFieldMode { Free, Text, HeaderInput }

    public sealed class KitFieldEdit
    {
        internal KitFieldEdit(string text, bool commit) { Text = text; Commit = commit; }
        public string Text { get; }
        public bool Commit { get; }
    }

    public sealed class KitTextField
    {
        private bool submitted;

        private KitTextField(TMP_InputField input, KitFieldMode mode)
        {
            Input = input;
            input.onValueChanged.AddListener(value => Changed?.Invoke(value));
            input.onSubmit.AddListener(_ => submitted = true);
            input.onEndEdit.AddListener(value =>
            {
                bool commit = submitted || mode != KitFieldMode.HeaderInput;
                submitted = false;
                Ended?.Invoke(new KitFieldEdit(value, commit));
            });
        }

        public static bool Typing => CyribexInput.Typing;
        public TMP_InputField Input { get; }
        public RectTransform Rect => (RectTransform)Input.transform;
        public string Text { get => Input.text; set => Input.text = value ?? ""; }
        public Func<string, bool> Validator { get; set; }
        public bool Valid => Validator?.Invoke(Input.text) ?? true;
        public bool Focused => Input.isFocused;
        public event Action<string> Changed;
        public event Action<KitFieldEdit> Ended;

        public static KitTextField Create(RectTransform parent, string name, KitFieldMode mode, Vector2 at, Vector2 size, string placeholder = null, string text = null)
        {
            var rect = KitCanvas.Rect(name, parent, at, size);
            rect.gameObject.AddComponent<Image>();
            var input = rect.gameObject.AddComponent<GUIFramework.GuiInputField>();
            input.textComponent = KitCanvas.Text(rect, "Text", "", 16, Color.white, TextAlignmentOptions.MidlineLeft);
            input.placeholder = KitCanvas.Text(rect, "Placeholder", placeholder, 16, Color.gray, TextAlignmentOptions.MidlineLeft);
            input.text = text ?? "";
            return new KitTextField(input, mode);
        }

        public void Focus()
        {
            EventSystem.current?.SetSelectedGameObject(Input.gameObject);
            Input.ActivateInputField();
        }

        public void SetUsable(bool usable) => Input.interactable = usable;
        public void Destroy() => UnityEngine.Object.Destroy(Input.gameObject);
    }

    public sealed class KitToggle
    {
        private readonly TMP_Text caption;
        private string on, off;
        private bool value;

        private KitToggle(Button button, bool value, string on, string off)
        {
            Button = button;
            caption = button.GetComponentInChildren<TMP_Text>(true);
            this.on = on;
            this.off = off;
            SetValue(value);
        }

        public Button Button { get; }

        public static KitToggle Create(RectTransform parent, string name, bool value, Action<bool> changed, Vector2 at, Vector2 size, string on, string off)
        {
            KitToggle toggle = null;
            var button = KitButton.Create(parent, name, "", () => { toggle.SetValue(!toggle.value); changed?.Invoke(toggle.value); }, at, size);
            return toggle = new KitToggle(button, value, on, off);
        }

        public void SetValue(bool value)
        {
            this.value = value;
            caption.text = value ? on : off;
            Button.Tint(value);
        }

        public void SetLabels(string on, string off)
        {
            this.on = on;
            this.off = off;
            SetValue(value);
        }

        public void SetUsable(bool usable, string reason)
        {
            Button.interactable = usable;
            if (!usable && !string.IsNullOrEmpty(reason)) Tooltip(caption.text, reason);
        }

        public void Tooltip(string title, string text) => KitTooltip.Set(Button.gameObject, title, text);
        public void Dispose() => UnityEngine.Object.Destroy(Button.gameObject);
    }
}
