// Stand-in for Unity's UI (uGUI: UnityEngine.UI, plus UnityEngine's Canvas and CanvasGroup): the components keep
// their settings and state; Button runs onClick on a click or submit, Slider clamps its value, ScrollRect moves its
// content by plain arithmetic, Selectable honours interactable and the CanvasGroups above it. Nothing renders.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        /// <summary>A root canvas covers the screen, as the engine drives its RectTransform.</summary>
        private void Awake()
        {
            if (transform.parent != null || !(transform is RectTransform rect)) return;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.anchoredPosition = rect.sizeDelta / 2f;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        /// <summary>Interactable, and no enabled CanvasGroup above says otherwise.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every CanvasGroup up the parent chain counts, inactive ones included. Unity stops
            // climbing at a group that has ignoreParentGroups set, and this CanvasGroup has no
            // such setting.
            foreach (CanvasGroup group in GetComponentsInParent<CanvasGroup>(true)) if (group.enabled && !group.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        private void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        /// <summary>
        /// Any pointer button triggers a press here because eventData is ignored. Unity's Button
        /// reacts only to the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float m_Min, m_Max = 1f, m_Value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }
        private void Set(float input)
        {
            float v = Mathf.Clamp(input, Math.Min(m_Min, m_Max), Math.Max(m_Min, m_Max));
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }

        /// <summary>1 with the content's top at the view's top, 0 with its bottom at the view's bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0;
                (float bottom, float hidden, float view) = Span();
                return hidden <= 0 ? (view > bottom ? 1 : 0) : (view - bottom) / hidden;
            }
            set
            {
                if (content == null) return;
                (float bottom, float hidden, float view) = Span();
                content.anchoredPosition += new Vector2(0, view - value * hidden - bottom);
            }
        }
        private (float bottom, float hidden, float view) Span()
        {
            RectTransform view = viewport != null ? viewport : (RectTransform)transform;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float bottom = view.InverseTransformPoint(corners[0]).y, top = view.InverseTransformPoint(corners[1]).y;
            return (bottom, top - bottom - view.rect.height, view.rect.yMin);
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }
}
