// Stand-in for Crucible's UI kit basics: the shared canvas, text labels, panels, buttons and tooltips, built as
// GameObjects of the engine stand-in (nothing is rendered; only names, texts, sizes and positions are kept).
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class KitCanvas
    {
        private static RectTransform root;

        public static TMP_FontAsset Heading { get; set; }

        internal static RectTransform Root
        {
            get
            {
                if (root != null) return root;
                root = (RectTransform)new GameObject("CrucibleCanvas", typeof(RectTransform), typeof(Canvas)).transform;
                if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem));
                return root;
            }
        }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions alignment, bool wrap = false)
        {
            var label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return label;
        }

        internal static RectTransform Rect(string name, Transform parent, Vector2 at, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            Place(rect, at, size);
            return rect;
        }

        internal static void Place(RectTransform rect, Vector2 at, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
        }
    }

    public static class KitPanel
    {
        public static Image Background(RectTransform panel)
        {
            var child = panel.Find("Background");
            return child == null ? null : child.GetComponent<Image>();
        }

        public static void Refresh(RectTransform panel)
        {
            var background = Background(panel);
            if (background == null) return;
            var rect = (RectTransform)background.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = panel.sizeDelta;
        }
    }

    public static class KitButton
    {
        private static readonly Color Normal = new Color(0.25f, 0.2f, 0.15f), Chosen = new Color(0.55f, 0.4f, 0.2f);

        public static Button Create(RectTransform parent, string name, string caption, Action click, Vector2 at, Vector2 size)
        {
            var rect = KitCanvas.Rect(name, parent, at, size);
            rect.gameObject.AddComponent<Image>().color = Normal;
            var button = rect.gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => click?.Invoke());
            var text = KitCanvas.Text(rect, "Text", caption, 16, Color.white, TextAlignmentOptions.Center);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.sizeDelta = Vector2.zero;
            return button;
        }

        public static void Tint(this Button button, bool selected) => button.GetComponent<Image>().color = selected ? Chosen : Normal;
    }

    public static class KitTooltip
    {
        public static void Set(GameObject target, string title, string text)
        {
            var tip = target.GetComponent<UITooltip>();
            if (tip == null) tip = target.AddComponent<UITooltip>();
            tip.m_topic = title ?? "";
            tip.m_text = text ?? "";
        }
    }
}
