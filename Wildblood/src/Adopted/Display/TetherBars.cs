using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Display;

/// <summary>
/// Lines paired bars up beneath the level bar on a boss's own hud, one under
/// the other, ordered by id.
/// </summary>
internal static class TetherBars
{
    /// <summary>
    /// Distance between one bar and the next, in rect units.
    /// </summary>
    private const float Step = 90f;

    /// <summary>
    /// True when the character is a boss whose object carries a tether.
    /// </summary>
    public static bool IsTethered(Character character, out ZDOID id)
    {
        id = ZDOID.None;
        if (!character.IsBoss()) return false;

        ZNetView nview = character.m_nview;
        ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
        // id is filled in whenever the ZDO is valid, even for a boss without a tether, so callers
        // can use it either way; it stays ZDOID.None only when there is no ZDO.
        id = zdo != null ? zdo.m_uid : ZDOID.None;

        return zdo != null && AspectStore.GetTether(zdo) != ZDOID.None;
    }

    /// <summary>
    /// Sorts the bars by id and stacks them beneath the boss hud's level bar.
    /// </summary>
    public static void Layout(List<PhantomBars.Bar> bars)
    {
        GameObject level = EnemyHud.instance != null ? EnemyHud.instance.m_baseHudBoss : null;
        RectTransform levelRect = level != null ? level.transform as RectTransform : null;
        if (bars.Count == 0 || levelRect == null) return;

        // Sorting first makes the list index the slot, so the order is stable from frame to frame.
        bars.Sort(PhantomBars.ById);

        for (int i = 0; i < bars.Count; i++)
        {
            GameObject gui = bars[i].Gui;
            if (gui == null) continue;

            RectTransform rect = gui.transform as RectTransform;
            if (rect == null) continue;

            PhantomBarShape.Restore(gui, false);
            PhantomBarShape.Begin(rect);

            // Bar i sits Step * i below the level bar: the first at its height, the third 180
            // units lower.
            Vector2 target = levelRect.anchoredPosition + new Vector2(0f, -Step * i);
            // Written only when it differs, so an unchanged layout does not dirty the rect.
            if (!rect.anchoredPosition.Equals(target)) rect.anchoredPosition = target;

            PhantomBarShape.Capture(rect, false);
        }
    }
}
