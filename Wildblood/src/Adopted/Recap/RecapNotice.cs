/*
 * Shows a top-left message naming the killer after a death, rotating through three wordings kept
 * separately for kills dealt by someone and other deaths, and appending the hotkey when one is
 * set.
 */
using System;
using ZalraRia.Wildblood.AdoptedLibs.Hotkeys;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

internal static class RecapNotice
{
  private static int killedVariant;
  private static int diedVariant;

  public static void Show(DeathRecap recap)
  {
    if (!RecapSettings.Notice.Value || MessageHud.instance == null)
      return;
    // Cut after 256 characters without splitting a surrogate pair
    int cut = Math.Min(recap.Killer.Length, 256);
    if (cut < recap.Killer.Length && cut > 0 && char.IsHighSurrogate(recap.Killer[cut - 1]) && char.IsLowSurrogate(recap.Killer[cut]))
      cut--;
    // Angle brackets are swapped for look-alike characters so the name cannot be read as markup
    // tags.
    string killer = recap.Killer[..cut].Replace("<", "‹").Replace(">", "›");
    int variant = recap.Dealt ? killedVariant : diedVariant;
    string key = recap.Dealt ? "recap_killed" : "recap_died";
    // Variant 0 uses the bare key; variants 1 and 2 add "_2" and "_3".
    if (variant != 0)
      key += $"_{variant + 1}";
    string text = WildbloodText.Format(key, killer);

    string shortcut = OpenWith();
    // An empty shortcut leaves out the hint.
    WildbloodText.TopLeft(shortcut.Length == 0 ? text : WildbloodText.Format("recap_notice", text, shortcut));

    // Each counter cycles 0, 1, 2, 0.
    if (recap.Dealt)
      killedVariant = (variant + 1) % 3;
    else
      diedVariant = (variant + 1) % 3;
  }

  public static string OpenWith() => KeyNames.Short(RecapSettings.Key.Value);
}
