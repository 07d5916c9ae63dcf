// Stand-in for Crucible's UI kit number editor and custom-drawer host: a number field with "Less"/"More" buttons and,
// when the range is known, a "Slider" snapped to its step; and a host that runs a mod's IMGUI-style drawer each frame
// and hands the value it set to the owner's write instead.
using System;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitAlmanacNumber
    {
        private readonly RectTransform root;
        private readonly Action<string> commit;
        private readonly Func<int, string> step;
        private readonly Func<double, string> format;
        private readonly double min, max, sliderStep;
        private readonly TMP_Text percent;
        private bool setting;

        private KitAlmanacNumber(RectTransform root, Action<string> commit, Func<int, string> step, double? min, double? max, double sliderStep, bool percent, Func<double, string> format)
        {
            this.root = root;
            this.commit = commit;
            this.step = step;
            this.format = format;
            this.sliderStep = sliderStep;
            Field = KitTextField.Create(root, "Field", KitFieldMode.HeaderInput, Vector2.zero, new Vector2(100, 30));
            Field.Ended += edit => { if (edit.Commit && Field.Valid) commit(edit.Text); };
            Less = KitButton.Create(root, "Less", "-", () => Step(-1), Vector2.zero, new Vector2(30, 30));
            More = KitButton.Create(root, "More", "+", () => Step(1), Vector2.zero, new Vector2(30, 30));
            if (min == null || max == null) return;
            this.min = min.Value;
            this.max = max.Value;
            Slider = KitCanvas.Rect("Slider", root, Vector2.zero, new Vector2(100, 24)).gameObject.AddComponent<Slider>();
            Slider.minValue = (float)this.min;
            Slider.maxValue = (float)this.max;
            Slider.onValueChanged.AddListener(Slid);
            if (percent) this.percent = KitCanvas.Text(root, "Percent", "", 14, Color.white, TextAlignmentOptions.MidlineLeft);
        }

        public KitTextField Field { get; }
        public Button Less { get; }
        public Button More { get; }
        public Slider Slider { get; }

        public static KitAlmanacNumber Create(RectTransform parent, string name, Vector2 at, Vector2 size, string text, Func<string, bool> valid, Action<string> commit, Func<int, string> step,
            double? min = null, double? max = null, double sliderStep = 1, bool percent = false, Func<double, string> format = null)
        {
            var number = new KitAlmanacNumber(KitCanvas.Rect(name, parent, at, size), commit, step, min, max, sliderStep, percent, format);
            number.Field.Validator = valid;
            number.Place(at, size.x);
            number.Set(text, double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : number.min);
            return number;
        }

        public void Place(Vector2 at, float width)
        {
            KitCanvas.Place(root, at, new Vector2(width, Slider != null ? 62 : 30));
            KitCanvas.Place(Field.Rect, Vector2.zero, new Vector2(Math.Max(36, width - 64), 30));
            KitCanvas.Place((RectTransform)Less.transform, new Vector2(width - 62, 0), new Vector2(30, 30));
            KitCanvas.Place((RectTransform)More.transform, new Vector2(width - 30, 0), new Vector2(30, 30));
            if (Slider != null) KitCanvas.Place((RectTransform)Slider.transform, new Vector2(0, -34), new Vector2(percent != null ? width - 60 : width, 24));
            if (percent != null) KitCanvas.Place(percent.rectTransform, new Vector2(width - 56, -34), new Vector2(56, 24));
        }

        public void Set(string text, double value)
        {
            setting = true;
            try
            {
                if (!Field.Focused) Field.Text = text;
                if (Slider != null) Slider.value = (float)value;
                if (percent != null) percent.text = (max > min ? (value - min) / (max - min) * 100 : 0).ToString("0", CultureInfo.InvariantCulture) + "%";
            }
            finally { setting = false; }
        }

        public void Step(int amount)
        {
            var text = step?.Invoke(amount);
            if (text != null) commit(text);
        }

        public void SetUsable(bool usable)
        {
            Field.SetUsable(usable);
            Less.interactable = More.interactable = usable;
            if (Slider != null) Slider.interactable = usable;
        }

        public void Dispose() => UnityEngine.Object.Destroy(root.gameObject);

        private void Slid(float value)
        {
            if (setting) return;
            double snapped = sliderStep > 0 ? min + Math.Round((value - min) / sliderStep) * sliderStep : value;
            snapped = Math.Min(max, Math.Max(min, snapped));
            commit(format != null ? format(snapped) : snapped.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    public sealed class KitAlmanacDrawer : MonoBehaviour
    {
        private ConfigEntryBase entry;
        private Action draw;
        private Func<bool> usable;
        private Action<object> write;
        private Action<Exception> failed;

        public static KitAlmanacDrawer Create(RectTransform parent, ConfigEntryBase entry, Action draw, Func<bool> enabled, Action<object> write, Action<Exception> failed)
        {
            var drawer = parent.gameObject.AddComponent<KitAlmanacDrawer>();
            drawer.entry = entry;
            drawer.draw = draw;
            drawer.usable = enabled;
            drawer.write = write;
            drawer.failed = failed;
            return drawer;
        }

        private void Update()
        {
            var before = entry.BoxedValue;
            try { draw(); }
            catch (Exception error) { failed?.Invoke(error.GetBaseException()); return; }
            var after = entry.BoxedValue;
            if (Equals(before, after)) return;
            entry.BoxedValue = before;
            if (usable?.Invoke() ?? true) write(after);
        }

        public void Dispose() => Destroy(this);
    }
}
