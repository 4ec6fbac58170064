using System.Globalization;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

internal static class RecapText
{
  /// <summary>
  /// A time within a clip as minutes, seconds and tenths: 72.34 s reads "1:12.3"; below zero
  /// reads as zero.
  /// </summary>
  public static string Clip(float seconds)
  {
    int tenths = Mathf.RoundToInt(Mathf.Max(0f, seconds) * 10f);
    return (tenths / 600).ToString(CultureInfo.InvariantCulture) + ":" + (tenths % 600 / 10).ToString("00", CultureInfo.InvariantCulture) + "." + (tenths % 10).ToString(CultureInfo.InvariantCulture);
  }
}
