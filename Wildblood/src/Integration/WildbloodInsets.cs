/*
 * Adds an inset rectangle to a UI panel, anchored at the panel's top-left corner. With pivot and
 * anchors there, at (10, -20) puts the inset 10 right of and 20 below that corner, and size is its
 * exact size.
 */
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Wildblood.Integration;

internal static class WildbloodInsets
{
    internal static void Add(RectTransform panel, string name, Vector2 at, Vector2 size)
    {
        RectTransform inset = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        inset.gameObject.layer = panel.gameObject.layer;
        inset.SetParent(panel, false);
        inset.pivot = new Vector2(0, 1); inset.anchorMin = inset.anchorMax = new Vector2(0, 1);
        inset.anchoredPosition = at; inset.sizeDelta = size;
        KitForged.Inset(inset, 6);
    }
}
