// Stands in for the framework's UI-kit windows (Crucible.UI's KitWindow and KitWindows): a window
// is a GameObject under the kit canvas with a Panel that callers fill; open means active. A host
// lists KitWindows.Open and reads each window's texts with KitCanvas.Texts(window.Panel).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitWindow
    {
        private readonly GameObject root;
        private readonly Dictionary<Selectable, Vector2Int> grid = new Dictionary<Selectable, Vector2Int>();

        public string Id { get; }
        public RectTransform Panel { get; }
        public bool HidesHud { get; }
        public bool IsOpen => root != null && root.activeSelf;
        public event Action Closed;

        private KitWindow(string id, GameObject root, RectTransform panel, bool hidesHud) { Id = id; this.root = root; Panel = panel; HidesHud = hidesHud; }

        /// <summary>A closed window of the given size centred on the kit canvas; null while the kit is not active.</summary>
        public static KitWindow Create(string id, Vector2 size, string title = null, bool modal = true, bool hidesHud = true)
        {
            if (!CrucibleUiPlugin.Active || KitCanvas.Front == null) return null;
            var root = new GameObject("KitWindow " + id, typeof(RectTransform));
            root.transform.SetParent(KitCanvas.Front, false);
            root.SetActive(false);
            var panel = (RectTransform)new GameObject("Panel", typeof(RectTransform), typeof(Image)).transform;
            panel.SetParent(root.transform, false);
            panel.sizeDelta = size;
            if (modal) root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            var window = new KitWindow(id, root, panel, hidesHud);
            if (title != null) KitAlmanacDialog.Label(panel, "Title", title, new Vector2(20, -12), new Vector2(size.x - 40, 32), 24).font = KitCanvas.Heading;
            KitWindows.all.Add(window);
            return window;
        }

        public void Open()
        {
            if (root == null || IsOpen) return;
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            Selectable first = grid.OrderBy(p => p.Value.y).ThenBy(p => p.Value.x).Select(p => p.Key).FirstOrDefault(s => s != null);
            if (first != null && UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            Closed?.Invoke();
        }

        public void Destroy()
        {
            KitWindows.all.Remove(this);
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        /// <summary>Places a control in the window's gamepad grid at column x, row y.</summary>
        public void Focusable(Selectable control, int x, int y = 0)
        {
            if (control != null) grid[control] = new Vector2Int(x, y);
        }
    }

    public static class KitWindows
    {
        internal static readonly List<KitWindow> all = new List<KitWindow>();

        /// <summary>The windows open now.</summary>
        public static IReadOnlyList<KitWindow> Open => all.Where(w => w.IsOpen).ToList();

        public static bool AnyOpen => all.Any(w => w.IsOpen);

        /// <summary>An open window that hides the HUD.</summary>
        public static bool HudBlocked => all.Any(w => w.IsOpen && w.HidesHud);
    }
}
