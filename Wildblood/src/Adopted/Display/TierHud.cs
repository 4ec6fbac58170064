/*
 * Keeps one karma text panel on the game hud, sized and placed from the small minimap's lower
 * edge. Draw builds the panel when first needed and hides it when there is nothing to show. It
 * also disposes and rebuilds the panel when the hud root or minimap root it was built under
 * changes, or when the panel's root is gone. The static fields hold that panel, its label and
 * those two transforms between calls.
 */
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Wildblood.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Wildblood.Adopted.Display;

internal static class TierHud
{
    private static KitHudPanel panel;
    /// <summary>
    /// The hud root and minimap root the panel was built under; a mismatch on a later Draw forces a
    /// rebuild.
    /// </summary>
    private static Transform owner, minimap;
    private static TMP_Text label;
    private const float Height = 18f;
    private const float Inset = 4f;

    public static void Refresh() => WildbloodStatus.RefreshHud();

    internal static void Draw(string karma, bool consumed)
    {
        Transform root = Hud.instance != null ? Hud.instance.m_rootObject?.transform : null;
        Transform small = Minimap.instance != null && Minimap.instance.m_smallRoot != null ? Minimap.instance.m_smallRoot.transform : null;
        RectTransform minimapRect = Minimap.instance != null && Minimap.instance.m_mapImageSmall != null ? Minimap.instance.m_mapImageSmall.rectTransform : null;
        // Runs before the hide test, so a panel left from a replaced hud is disposed rather than
        // merely hidden.
        if (panel != null && (panel.Root == null || owner != root || minimap != small)) Reset();
        if (consumed || karma.Length == 0 || !(root is RectTransform rootRect) || !(small is RectTransform smallRect) || !smallRect.gameObject.activeInHierarchy) {
            panel?.Update(false, false, 1, 1);
            return;
        }

        if (panel == null) {
            panel = KitHudPanel.Create(root, "WildbloodTierKarma", new Vector2(200, Height), Vector2.zero,
                Plugin.Guid, "WildbloodTierKarma");
            if (panel == null) return;
            owner = root; minimap = small;
            label = KitAlmanacDialog.Label(panel.Content, "Karma", "", Vector2.zero, new Vector2(200, Height), 12f);
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(1f, .78f, .25f, 1f);
            label.richText = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        RectTransform reference = minimapRect != null ? minimapRect : smallRect;
        // Bottom-left and bottom-right corners of the minimap image, or of its root when there is
        // no image, in hud-root space.
        Vector3 a = rootRect.InverseTransformPoint(reference.TransformPoint(new Vector3(reference.rect.xMin, reference.rect.yMin, 0)));
        Vector3 b = rootRect.InverseTransformPoint(reference.TransformPoint(new Vector3(reference.rect.xMax, reference.rect.yMin, 0)));
        // Example: root xMin -960 and corners at x 700 and 900 give left 1664 and width min(1856,
        // 1920) - 1664 = 192; both clamp at zero.
        float left = Mathf.Max(0, a.x - rootRect.rect.xMin + Inset);
        float width = Mathf.Max(0, Mathf.Min(b.x - rootRect.rect.xMin - Inset, rootRect.rect.width) - left);
        panel.Root.sizeDelta = new Vector2(width, Height);
        label.rectTransform.sizeDelta = new Vector2(width, Height);
        // The vertical offset is the distance from the root's top edge to the minimap's lower
        // edge, plus Inset.
        panel.SetPosition(new Vector2(left, rootRect.rect.yMax - a.y + Inset));
        if (label.text != karma) label.text = karma;
        panel.Update(true, false, 1, 0);
    }


    /// <summary>
    /// Clears every field, so the next Draw that has karma to show builds a fresh panel.
    /// </summary>
    internal static void Reset()
    {
        panel?.Dispose();
        panel = null;
        minimap = null;
        owner = null;
        label = null;
    }
}
