// Stand-in for Crucible's UI kit virtual list: a ScrollRect ("Viewport"/"Content") that binds only the rows inside
// its visible height into row rects made by the list's row factory, and unbinds and reuses them when they leave.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitVirtualRow
    {
        public KitVirtualRow(string key, float height, Action<RectTransform> bind, Action<RectTransform> unbind)
        {
            Key = key;
            Height = height;
            Bind = bind;
            Unbind = unbind;
        }

        public string Key { get; }
        public float Height { get; }
        internal Action<RectTransform> Bind { get; }
        internal Action<RectTransform> Unbind { get; }
    }

    public sealed class KitVirtualList
    {
        private readonly Func<RectTransform, RectTransform> factory;
        private readonly List<RectTransform> pool = new List<RectTransform>();
        private readonly Dictionary<string, (KitVirtualRow Row, RectTransform Rect)> bound = new Dictionary<string, (KitVirtualRow, RectTransform)>();
        private IReadOnlyList<KitVirtualRow> rows = Array.Empty<KitVirtualRow>();
        private long revision = -1;
        private bool stale;

        private KitVirtualList(RectTransform root, RectTransform content, ScrollRect scroll, Func<RectTransform, RectTransform> factory)
        {
            Root = root;
            Content = content;
            Scroll = scroll;
            this.factory = factory;
        }

        public RectTransform Root { get; }
        public RectTransform Content { get; }
        public ScrollRect Scroll { get; }

        public string FocusedKey
        {
            get
            {
                var selected = EventSystem.current?.currentSelectedGameObject;
                return selected == null ? null : bound.FirstOrDefault(pair => selected.transform.IsChildOf(pair.Value.Rect)).Key;
            }
        }

        public static KitVirtualList Create(RectTransform parent, string name, Vector2 size, Func<RectTransform, RectTransform> rowFactory)
        {
            var root = KitCanvas.Rect(name, parent, Vector2.zero, size);
            var scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = KitCanvas.Rect("Viewport", root, Vector2.zero, size);
            scroll.content = KitCanvas.Rect("Content", scroll.viewport, Vector2.zero, new Vector2(size.x, 0));
            return new KitVirtualList(root, scroll.content, scroll, rowFactory);
        }

        public void SetRows(IReadOnlyList<KitVirtualRow> value, long revision)
        {
            rows = value ?? Array.Empty<KitVirtualRow>();
            stale |= revision != this.revision;
            this.revision = revision;
            Tick();
        }

        public void Tick()
        {
            float view = Root.sizeDelta.y, width = Root.sizeDelta.x, total = rows.Sum(row => row.Height);
            float offset = Mathf.Clamp(Content.anchoredPosition.y, 0, Math.Max(0, total - view));
            Scroll.viewport.sizeDelta = Root.sizeDelta;
            KitCanvas.Place(Content, new Vector2(0, offset), new Vector2(width, total));
            var shown = new Dictionary<string, (KitVirtualRow Row, float Top)>();
            float top = 0;
            foreach (var row in rows)
            {
                if (top + row.Height > offset && top < offset + view) shown[row.Key] = (row, top);
                top += row.Height;
            }
            int sibling = 0;
            foreach (var key in bound.Keys.ToList())
            {
                var old = bound[key];
                if (shown.TryGetValue(key, out var now) && ReferenceEquals(now.Row, old.Row)) continue;
                bound.Remove(key);
                old.Row.Unbind?.Invoke(old.Rect);
                old.Rect.gameObject.SetActive(false);
                pool.Add(old.Rect);
            }
            foreach (var pair in shown)
            {
                bool fresh = !bound.TryGetValue(pair.Key, out var entry);
                if (fresh)
                {
                    RectTransform rect;
                    if (pool.Count > 0) { rect = pool[pool.Count - 1]; pool.RemoveAt(pool.Count - 1); }
                    else rect = factory(Content);
                    rect.gameObject.SetActive(true);
                    bound[pair.Key] = entry = (pair.Value.Row, rect);
                }
                KitCanvas.Place(entry.Rect, new Vector2(0, -pair.Value.Top), new Vector2(width, pair.Value.Row.Height));
                entry.Rect.SetSiblingIndex(sibling++);
                if (fresh || stale) pair.Value.Row.Bind?.Invoke(entry.Rect);
            }
            stale = false;
        }

        public void Focus(string key)
        {
            float top = 0, view = Root.sizeDelta.y, total = rows.Sum(row => row.Height);
            var row = rows.FirstOrDefault(candidate => candidate.Key == key);
            if (row == null) return;
            foreach (var candidate in rows.TakeWhile(candidate => candidate != row)) top += candidate.Height;
            float offset = Content.anchoredPosition.y;
            if (top < offset) offset = top;
            else if (top + row.Height > offset + view) offset = top + row.Height - view;
            Content.anchoredPosition = new Vector2(0, Mathf.Clamp(offset, 0, Math.Max(0, total - view)));
            Tick();
            if (!bound.TryGetValue(key, out var entry)) return;
            var control = entry.Rect.GetComponentsInChildren<Selectable>(false).FirstOrDefault(candidate => candidate.IsInteractable());
            if (control != null) EventSystem.current?.SetSelectedGameObject(control.gameObject);
        }

        public void Dispose()
        {
            foreach (var entry in bound.Values) entry.Row.Unbind?.Invoke(entry.Rect);
            bound.Clear();
            pool.Clear();
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }
    }
}
