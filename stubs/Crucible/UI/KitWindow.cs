// Stand-in for Crucible's UI kit windows: a panel under the kit canvas (or under a parent window for dialogs) that
// opens and closes, and moves gamepad focus over a grid of focusable controls. The frame loop calls Update.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public readonly record struct GridCell
    {
        public GridCell(int x, int y) { X = x; Y = y; }
        public int X { get; }
        public int Y { get; }
    }

    public sealed class KitWindow : MonoBehaviour
    {
        private static readonly List<KitWindow> all = new List<KitWindow>();
        private static readonly PadButton[] Directions = { PadButton.Up, PadButton.Down, PadButton.Left, PadButton.Right };
        private readonly Dictionary<GridCell, Selectable> controls = new Dictionary<GridCell, Selectable>();
        private GridCell focus;
        private RectTransform panel;

        public event Action Opened;
        public event Action Closed;
        public RectTransform Panel => panel == null ? null : panel;
        public bool IsOpen => panel != null && panel.gameObject.activeInHierarchy;
        internal static IEnumerable<KitWindow> All => all;

        public static KitWindow Create(string title, Vector2 size) => Create(title, size, KitCanvas.Root);

        internal static KitWindow Create(string title, Vector2 size, RectTransform parent)
        {
            var rect = (RectTransform)new GameObject(title, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            new GameObject("Background", typeof(RectTransform), typeof(Image)).transform.SetParent(rect, false);
            KitPanel.Refresh(rect);
            rect.gameObject.SetActive(false);
            var window = rect.gameObject.AddComponent<KitWindow>();
            window.panel = rect;
            all.Add(window);
            return window;
        }

        public void Open()
        {
            if (panel == null || panel.gameObject.activeSelf) return;
            panel.gameObject.SetActive(true);
            panel.SetAsLastSibling();
            Opened?.Invoke();
        }

        public void Close()
        {
            if (panel == null || !panel.gameObject.activeSelf) return;
            panel.gameObject.SetActive(false);
            Closed?.Invoke();
        }

        public void Destroy()
        {
            Close();
            all.Remove(this);
            if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
        }

        public void Focusable(Selectable control, int column, int row = 0)
        {
            Unfocusable(control);
            controls[new GridCell(column, row)] = control;
        }

        public void Unfocusable(Selectable control)
        {
            foreach (var cell in controls.Where(pair => pair.Value == control).Select(pair => pair.Key).ToList()) controls.Remove(cell);
        }

        private void Update()
        {
            foreach (var button in Directions)
            {
                if (!CyribexInput.PadDown(button)) continue;
                CyribexInput.PadConsume(button);
                Pad(button);
            }
        }

        private void Pad(PadButton button)
        {
            int dx = button == PadButton.Left ? -1 : button == PadButton.Right ? 1 : 0;
            int dy = button == PadButton.Up ? -1 : button == PadButton.Down ? 1 : 0;
            bool here = controls.TryGetValue(focus, out var current) && Usable(current);
            GridCell? best = null;
            int bestScore = int.MaxValue;
            foreach (var pair in controls)
            {
                if (!Usable(pair.Value)) continue;
                int x = pair.Key.X - focus.X, y = pair.Key.Y - focus.Y;
                int score = !here ? pair.Key.Y * 1000 + pair.Key.X
                    : dx != 0 ? (y == 0 && Math.Sign(x) == dx ? Math.Abs(x) : int.MaxValue)
                    : Math.Sign(y) == dy ? Math.Abs(y) * 1000 + Math.Abs(x) : int.MaxValue;
                if (score < bestScore) { bestScore = score; best = pair.Key; }
            }
            if (best == null) return;
            focus = best.Value;
            EventSystem.current?.SetSelectedGameObject(controls[focus].gameObject);
        }

        private static bool Usable(Selectable control) => control != null && control.gameObject.activeInHierarchy && control.IsInteractable();

        private void OnDestroy() => all.Remove(this);
    }

    public static class KitWindows
    {
        public static bool AnyOpen => KitWindow.All.Any(window => window.IsOpen);
    }
}
