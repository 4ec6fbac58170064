using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// The mutation colours of the Display palette setting, parsed once per change.
/// </summary>
public static class PaletteSettings
{
    private static string text;
    private static IReadOnlyDictionary<Mutation, string> colours;
    private static int version;

    /// <summary>Moves on each time the palette text changes, so drawn text can tell it is stale.</summary>
    public static int Version
    {
        get
        {
            Refresh();
            return version;
        }
    }

    /// <summary>The mutation's colour; the shipped default stands in for a missing or malformed entry.</summary>
    public static Color Of(Mutation mutation)
    {
        Refresh();
        // The palette is canonical "#RRGGBB", so the six digits parse as one hex number.
        int rgb = int.Parse(colours[mutation].Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }

    private static void Refresh()
    {
        // Before settings are bound, the shipped palette is used.
        string current = Plugin.Settings?.Get(WildbloodSettings.Display.Palette) ?? MutationPalette.Default;
        if (current == text && colours != null) return;
        text = current;
        colours = MutationPalette.Parse(current);
        version++;
    }
}
