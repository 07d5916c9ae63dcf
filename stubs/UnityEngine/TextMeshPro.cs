// Stand-in for TextMeshPro (TMPro): TMP_Text/TextMeshProUGUI keep their text and settings and answer sizes by
// plain arithmetic on the characters; TMP_InputField keeps its text, shows it in its text component (or its
// placeholder when empty), takes focus when selected and raises onValueChanged, onSubmit and onEndEdit.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Text : Graphic
    {
        private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>Each character is half the font size wide, each line 1.2 font sizes high; rich-text tags take no room.</summary>
        private string Visible(string s) => richText ? Regex.Replace(s ?? "", "<[^<>]*>", "") : s ?? "";
        private Vector2 Measure(string s, float width)
        {
            string[] lines = Visible(s).Replace("\r", "").Split('\n');
            float charWidth = fontSize * 0.5f;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && textWrappingMode != TextWrappingModes.PreserveWhitespaceNoWrap && width > 0 && !float.IsInfinity(width);
            int perLine = wrap ? Math.Max(1, (int)(width / charWidth)) : int.MaxValue;
            int count = lines.Sum(l => wrap && l.Length > perLine ? (l.Length + perLine - 1) / perLine : 1);
            return new Vector2(lines.Max(l => Math.Min(l.Length, perLine)) * charWidth, count * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);
        /// <summary>
        /// A new TMP_TextInfo carrying only characterCount is built on every read. TextMeshPro
        /// instead keeps one TMP_TextInfo per text object and fills it when the text is laid out.
        /// </summary>
        public TMP_TextInfo textInfo => new TMP_TextInfo { characterCount = Visible(text).Length };
        /// <summary>The box the visible text takes inside the rect, placed by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
                if (Visible(text).Length == 0) return new Bounds(r.center, Vector3.zero);
                Vector2 size = Measure(text, r.width);
                float w = Math.Min(size.x, r.width), h = Math.Min(size.y, r.height);
                int across = (int)alignment & 0xFF, down = (int)alignment & 0xFF00;
                float x = across == 4 ? r.xMax - w / 2 : across == 1 ? r.xMin + w / 2 : r.center.x;
                float y = down == 256 ? r.yMax - h / 2 : down == 1024 ? r.yMin + h / 2 : r.center.y;
                return new Bounds(new Vector3(x, y, 0), new Vector3(w, h, 0));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = "";
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                UpdateLabel();
                onValueChanged.Invoke(m_Text);
            }
        }
        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// Here focus is set at once when the field is active and interactable. TextMeshPro's input
        /// field waits for its next update before it activates.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        /// <summary>Focus leaves the field: onEndEdit.</summary>
        internal void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }
        public virtual void OnSelect(BaseEventData eventData) => ActivateInputField();
        public virtual void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        /// <summary>
        /// Disabling only clears focus here and does not go through DeactivateInputField, so
        /// onEndEdit is not raised. TextMeshPro's input field deactivates itself when it is
        /// disabled.
        /// </summary>
        protected override void OnDisable() => isFocused = false;
    }
}
