using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Recap;

/// <summary>
/// One death of the local hero: the blows and frames of the seconds before it. Times within the
/// clip count from Start, in seconds.
/// </summary>
internal sealed class DeathRecap
{
  /// <summary>Game time the clip starts at.</summary>
  public float Start;
  /// <summary>Seconds from Start to the death, where the clip ends.</summary>
  public float DeathAt;
  public float Duration => DeathAt;
  /// <summary>Who dealt the killing blow, or what it was when no one did.</summary>
  public string Killer = "";
  /// <summary>True when a creature or player dealt the killing blow.</summary>
  public bool Dealt;
  public int Day;
  public DateTime Clock;
  public List<HitRecord> Hits = [];
  public List<Frame> Frames = [];

  public bool HasVideo => Frames.Count > 0;

  public float HitTime(int index) => Hits[index].Time - Start;

  /// <summary>The last blow at or before a time in the clip; -1 before the first.</summary>
  public int HitAt(float at) => Last(Hits.Count, index => HitTime(index) <= at);

  /// <summary>The last frame at or before a time in the clip; -1 before the first.</summary>
  public int FrameAt(float at) => Last(Frames.Count, index => Frames[index].Time - Start <= at);

  private static int Last(int count, Func<int, bool> atOrBefore)
  {
    int found = -1;
    for (int index = 0; index < count && atOrBefore(index); index++)
      found = index;
    return found;
  }
}
