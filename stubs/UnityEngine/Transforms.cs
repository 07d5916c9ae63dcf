// Stand-in for Unity's Transform and RectTransform: parent/children order, Find by path, sibling order, local and
// world points (position and scale; nothing rotates here), and the RectTransform layout values (anchors, pivot,
// sizeDelta, anchoredPosition, offsets, rect, world corners) as plain arithmetic on what was set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public int GetSiblingIndex() => m_Parent is null ? EngineHost.RootIndex(this) : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_Parent is null) { EngineHost.SetRootIndex(this, index); return; }
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(Math.Max(0, Math.Min(index, m_Parent.m_Children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent) { for (Transform t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true; return false; }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            Vector3 world = position, scale = lossyScale;
            var before = EngineHost.ActiveStates(gameObject);
            if (m_Parent is not null) m_Parent.m_Children.Remove(this); else EngineHost.RemoveRoot(this);
            m_Parent = parent;
            if (parent is not null) parent.m_Children.Add(this); else EngineHost.AddRoot(this);
            if (worldPositionStays)
            {
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                position = world;
            }
            EngineHost.ActiveChanged(before);
        }
        private static float Div(float a, float b) => b == 0 ? a : a / b;

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.m_Children.FirstOrDefault(c => !c.m_Destroyed && c.name == part);
                if (t is null) return null;
            }
            return t;
        }
        /// <summary>
        /// The loop runs over a copy of the child list taken when it starts, so children reparented
        /// or added during a foreach do not change it. Unity's enumerator reads the live child list
        /// by index, so removing children mid-loop shifts what it visits.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        internal virtual Vector3 LocalPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        private Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 position
        {
            get => m_Parent is null ? LocalPosition : m_Parent.TransformPoint(LocalPosition);
            set => LocalPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = Vector3.Scale(m_LocalScale, p) + LocalPosition;
            return m_Parent is null ? inParent : m_Parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (m_Parent is null ? p : m_Parent.InverseTransformPoint(p)) - LocalPosition;
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_SizeDelta = new Vector2(100, 100);
        private Vector3 m_AnchoredPosition;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition.x = value.x; m_AnchoredPosition.y = value.y; } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, pivot);
            set { Vector2 d = value - offsetMin; m_SizeDelta = m_SizeDelta - d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; m_SizeDelta = m_SizeDelta + d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>The parent's rect (none for a root): size = parent size times the anchor span plus sizeDelta.</summary>
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }
        /// <summary>anchoredPosition is the pivot's offset from the point between the anchors (weighted by the pivot).</summary>
        internal override Vector3 LocalPosition
        {
            get { Vector2 r = AnchorReference; return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_AnchoredPosition.z); }
            set { Vector2 r = AnchorReference; m_AnchoredPosition = new Vector3(value.x - r.x, value.y - r.y, value.z); }
        }
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return p.position + Vector2.Scale(a, p.size);
            }
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }
}
