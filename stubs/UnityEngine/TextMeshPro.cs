// Stand-in for TextMeshPro (TMPro): TMP_Text/TextMeshProUGUI keep their text and settings and answer preferred
// sizes by plain arithmetic on the characters; TMP_InputField keeps its text, shows it in its text component (or
// its placeholder when empty) and raises onValueChanged, onSubmit, onEndEdit, onSelect and onDeselect.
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
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public int maxVisibleLines { get; set; } = 99999;
        public int maxVisibleCharacters { get; set; } = 99999;
        public bool autoSizeTextContainer { get; set; }
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }

        /// <summary>Each character is half the font size wide, each line 1.2 font sizes high; rich-text tags take no room.</summary>
        private float CharWidth => fontSize * 0.5f + characterSpacing;
        private float LineHeight => fontSize * 1.2f + lineSpacing;
        private string Visible(string s) => richText ? Regex.Replace(s ?? "", "<[^<>]*>", "") : s ?? "";
        private Vector2 Measure(string s, float width)
        {
            string[] lines = Visible(s).Replace("\r", "").Split('\n');
            bool wrap = enableWordWrapping && width > 0 && !float.IsInfinity(width);
            int perLine = wrap ? Math.Max(1, (int)Math.Floor((width - margin.x - margin.z) / CharWidth)) : int.MaxValue;
            int count = lines.Sum(l => wrap && l.Length > perLine ? (l.Length + perLine - 1) / perLine : 1);
            int longest = lines.Max(l => wrap ? Math.Min(l.Length, perLine) : l.Length);
            return new Vector2(longest * CharWidth + margin.x + margin.z, count * LineHeight + margin.y + margin.w);
        }
        public float preferredWidth => Measure(text, float.PositiveInfinity).x;
        public float preferredHeight => Measure(text, rectTransform != null ? rectTransform.rect.width : 0).y;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => Measure(text, width);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);
        public float renderedWidth => Math.Min(preferredWidth, rectTransform != null ? rectTransform.rect.width : preferredWidth);
        public float renderedHeight => Math.Min(preferredHeight, rectTransform != null ? rectTransform.rect.height : preferredHeight);
        public TMP_TextInfo textInfo
        {
            get
            {
                string shown = Visible(text);
                return new TMP_TextInfo { characterCount = shown.Length, lineCount = shown.Length == 0 ? 0 : (int)Math.Round(preferredHeight / LineHeight) };
            }
        }
        /// <summary>The box the visible text takes inside the rect, placed by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
                if (Visible(text).Length == 0) return new Bounds(r.center, Vector3.zero);
                float w = renderedWidth, h = renderedHeight;
                int ha = (int)horizontalAlignment, va = (int)verticalAlignment;
                float x = ha == (int)HorizontalAlignmentOptions.Right ? r.xMax - margin.z - w / 2 : ha == (int)HorizontalAlignmentOptions.Center ? r.center.x : r.xMin + margin.x + w / 2;
                float y = va == (int)VerticalAlignmentOptions.Top ? r.yMax - margin.y - h / 2 : va == (int)VerticalAlignmentOptions.Bottom ? r.yMin + margin.w + h / 2 : r.center.y;
                return new Bounds(new Vector3(x, y, 0), new Vector3(w, h, 0));
            }
        }
        public bool isTextOverflowing => rectTransform != null && (preferredHeight > rectTransform.rect.height || (!enableWordWrapping && preferredWidth > rectTransform.rect.width));
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
    }

    public class TMP_InputField : Selectable, ISubmitHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = "";
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public int caretWidth { get; set; } = 1;
        public int caretPosition { get; set; }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public int selectionStringAnchorPosition { get => selectionAnchorPosition; set => selectionAnchorPosition = value; }
        public int selectionStringFocusPosition { get => selectionFocusPosition; set => selectionFocusPosition = value; }
        public bool isFocused { get; private set; }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (caretPosition > value.Length) caretPosition = selectionAnchorPosition = selectionFocusPosition = value.Length;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }
        public void ForceLabelUpdate() => UpdateLabel();
        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password || inputType == InputType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField() { if (IsActive() && IsInteractable()) { isFocused = true; caretPosition = m_Text.Length; } }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect.Invoke(m_Text); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); onDeselect.Invoke(m_Text); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable() && !isFocused) ActivateInputField(); }
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        protected override void OnEnable() { base.OnEnable(); UpdateLabel(); }
        protected override void OnDisable() { isFocused = false; base.OnDisable(); }
    }
}
