/*
 * Parses a trimmed HTML-style color string, returning the fallback when the text is blank or
 * cannot be parsed.
 */
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Util;

internal static class ColorParse
{
    public static Color Hex(string text, Color fallback) => !string.IsNullOrWhiteSpace(text) && ColorUtility.TryParseHtmlString(text.Trim(), out Color color) ? color : fallback;
}
