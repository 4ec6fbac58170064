// Stands in for the framework's UI-kit HUD panels (Crucible.UI's KitHudPanel): a GameObject that
// a product places under a HUD root, with a Content child that it fills; shown or hidden each
// frame by Update. A host lists KitHudPanel.Visible and reads texts with KitCanvas.Texts(Root).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitHudPanel : IDisposable
    {
        private static readonly List<KitHudPanel> all = new List<KitHudPanel>();
        private readonly Image backdrop;
        private Graphic interactive;

        public string Id { get; }
        public string Product { get; }
        public string Key { get; }
        public RectTransform Root { get; private set; }
        public Transform Content { get; private set; }

        /// <summary>Panels shown now.</summary>
        public static IReadOnlyList<KitHudPanel> Visible => all.Where(p => p.Root != null && p.Root.gameObject.activeInHierarchy).ToList();

        private KitHudPanel(string id, string product, string key, RectTransform root, Transform content)
        {
            Id = id; Product = product; Key = key; Root = root; Content = content;
            backdrop = root.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.6f);
            backdrop.raycastTarget = false;
        }

        /// <summary>A hidden panel of size at position (from the parent's top-left, y down); null while the kit is not active.</summary>
        public static KitHudPanel Create(Transform parent, string id, Vector2 size, Vector2 position, string product, string key)
        {
            if (!CrucibleUiPlugin.Active || parent == null) return null;
            RectTransform root = KitLayout.Child(parent, id, position, size);
            root.gameObject.SetActive(false);
            RectTransform content = KitLayout.Child(root, "Content", Vector2.zero, size);
            var panel = new KitHudPanel(id, product, key, root, content);
            all.Add(panel);
            return panel;
        }

        public void SetPosition(Vector2 position) { if (Root != null) Root.anchoredPosition = new Vector2(position.x, -position.y); }

        /// <summary>The graphic that takes clicks while the panel is interactive.</summary>
        public void SetInteractive(Graphic graphic) => interactive = graphic;

        /// <summary>Shows or hides the panel; opacity 0 makes it invisible, backdrop 0 drops its background.</summary>
        public void Update(bool visible, bool interactive, int opacity, int backdrop)
        {
            if (Root == null) return;
            Root.gameObject.SetActive(visible && opacity > 0);
            this.backdrop.enabled = backdrop != 0;
            if (this.interactive != null) this.interactive.raycastTarget = interactive;
        }

        public void Dispose()
        {
            all.Remove(this);
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
            Root = null; Content = null;
        }
    }
}
