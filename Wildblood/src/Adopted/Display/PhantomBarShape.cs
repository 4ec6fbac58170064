using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Display;

/// <summary>
/// Where a boss bar sat before it was laid out (native) and where it was last laid, so that a
/// bar moved by the game is put back in line and a bar leaving the line goes back to its place.
/// </summary>
internal static class PhantomBarShape
{
    private sealed class Shape
    {
        public Vector2 Native, Laid;
        public bool HasLaid;
    }

    /// <summary>
    /// Weak keys: a shape lives only as long as its bar.
    /// </summary>
    private static readonly ConditionalWeakTable<RectTransform, Shape> Shapes = new();

    /// <summary>
    /// Puts the bar back where it was laid, or, with native, where it sat before and forgets it.
    /// </summary>
    public static void Restore(GameObject gui, bool native)
    {
        if (gui == null || gui.transform is not RectTransform rect || !Shapes.TryGetValue(rect, out Shape shape)) return;
        if (native) Shapes.Remove(rect);
        else if (!shape.HasLaid) return;
        Vector2 at = native ? shape.Native : shape.Laid;
        if (!rect.anchoredPosition.Equals(at)) rect.anchoredPosition = at;
    }

    /// <summary>
    /// Takes the bar's own place the first time it is laid out.
    /// </summary>
    public static void Begin(RectTransform rect)
    {
        if (!Shapes.TryGetValue(rect, out _)) Shapes.Add(rect, new Shape { Native = rect.anchoredPosition });
    }

    /// <summary>
    /// Takes the bar's present place as its native one, or as the one it was laid at.
    /// </summary>
    public static void Capture(RectTransform rect, bool native)
    {
        if (!Shapes.TryGetValue(rect, out Shape shape)) return;
        if (native) shape.Native = rect.anchoredPosition;
        else { shape.Laid = rect.anchoredPosition; shape.HasLaid = true; }
    }
}
