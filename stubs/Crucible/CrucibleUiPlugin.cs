// Stands in for the framework's UI kit plug-in (loader id com.cyribex.crucible.ui) and its canvas
// (Crucible.UI's CrucibleUiPlugin and KitCanvas): one front canvas GameObject under which kit
// windows and notices are built, and the kit's fonts. A host adds this component after Plugin.
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin(Guid, "Crucible UI", "0.3.21")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        internal const string Guid = "com.cyribex.crucible.ui";

        /// <summary>The kit is running and may build UI in this process.</summary>
        public static bool Active { get; private set; }

        private void Awake()
        {
            if (!CyribexHeadless.AllowsUi) { Logger.LogInfo("Crucible UI idle on a headless process."); return; }
            KitCanvas.Build();
            Active = true;
        }

        private void Update() => KitNotices.Expire();

        private void OnDestroy()
        {
            Active = false;
            KitCanvas.Release();
        }
    }

    public static class KitCanvas
    {
        public static TMP_FontAsset Font { get; private set; }
        public static TMP_FontAsset Heading { get; private set; }
        /// <summary>The front canvas that kit windows and notices hang under.</summary>
        public static Transform Front { get; private set; }

        internal static void Build()
        {
            Front = new GameObject("CrucibleCanvas", typeof(RectTransform)).transform;
            Font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Font.name = "CrucibleBody";
            Heading = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Heading.name = "CrucibleHeading";
        }

        internal static void Release()
        {
            if (Front != null) Object.Destroy(Front.gameObject);
            Front = null; Font = null; Heading = null;
        }

        /// <summary>Host: the texts shown under root, top to bottom (active objects only).</summary>
        public static IReadOnlyList<string> Texts(Transform root)
        {
            var lines = new List<string>();
            if (root == null || !root.gameObject.activeInHierarchy) return lines;
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>())
                if (graphic is TMP_Text tmp && tmp.text.Length != 0) lines.Add(tmp.text);
                else if (graphic is Text text && text.text.Length != 0) lines.Add(text.text);
            return lines;
        }
    }

    /// <summary>Makes a kit element placed from the top-left of its parent, y counting down.</summary>
    internal static class KitLayout
    {
        internal static RectTransform Child(Transform parent, string id, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(id, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            KitAlmanacDialog.Place(rect, position, size);
            return rect;
        }
    }
}
