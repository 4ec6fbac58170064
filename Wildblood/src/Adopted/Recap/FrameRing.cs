using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Recap;

internal sealed class Frame
{
  public float Time;
  public byte[] Jpeg;
}

internal static class FrameRing
{
  private static readonly object _lock = new();
  private static readonly List<Frame> _frames = [];

  // Discards whatever is older than the history, so that a long running session does not grow over time.
  public static void Add(Frame frame, float keep)
  {
    lock (_lock)
    {
      int place = _frames.Count;
      while (place > 0 && _frames[place - 1].Time > frame.Time) place--;
      _frames.Insert(place, frame);
      int from = 0;
      while (from < _frames.Count && _frames[from].Time < frame.Time - keep) from++;
      _frames.RemoveRange(0, from);
    }
  }

  public static List<Frame> Take(float from, float to)
  {
    lock (_lock)
      return _frames.FindAll(fr => fr.Time >= from && fr.Time <= to);
  }

  public static void Clear()
  {
    lock (_lock)
      _frames.Clear();
  }
}
