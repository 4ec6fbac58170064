using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

/// <summary>
/// The recaps of the local hero's last deaths, newest first. A recap is kept at the death; the
/// frames still being encoded then join it once the encoder has caught up.
/// </summary>
internal static class RecapStore
{
  /// <summary>Seconds a recap waits at most for its last frames.</summary>
  private const float FrameWait = 5f;

  private static readonly List<DeathRecap> _deaths = [];
  private static DeathRecap _pending;
  private static float _pendingUntil;

  public static IReadOnlyList<DeathRecap> Deaths => _deaths;

  public static event Action Changed;

  public static void OnDeath(Player player)
  {
    float now = Time.time;
    // The killing blow lands inside the damage that kills, before its own record is written.
    if (player.m_lastHit != null)
      HitLog.Record(player, player.m_lastHit);
    float before = Plugin.Settings.Get(WildbloodSettings.Recap.SecondsBeforeDeath);
    DeathRecap recap = new()
    {
      Start = now - before,
      DeathAt = before,
      Day = EnvMan.instance != null && ZNet.instance != null ? (int)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) : 0,
      Clock = DateTime.Now,
      Hits = HitLog.Since(now - before),
      Frames = FrameRing.Take(now - before, now),
    };
    HitRecord last = recap.Hits.Count > 0 ? recap.Hits[^1] : null;
    recap.Dealt = last != null && last.Attacker.Length > 0;
    recap.Killer = last == null ? "" : recap.Dealt ? last.Attacker : last.Source;
    _deaths.Insert(0, recap);
    int kept = Plugin.Settings.Get(WildbloodSettings.Recap.DeathsKept);
    if (_deaths.Count > kept)
      _deaths.RemoveRange(kept, _deaths.Count - kept);
    _pending = FrameEncoder.Pending > 0 ? recap : null;
    _pendingUntil = Time.unscaledTime + FrameWait;
    Changed?.Invoke();
    RecapNotice.Show(recap);
  }

  /// <summary>Every frame: a waiting recap takes its frames once none is left to encode.</summary>
  public static void Update()
  {
    if (_pending == null || FrameEncoder.Pending > 0 && Time.unscaledTime < _pendingUntil)
      return;
    _pending.Frames = FrameRing.Take(_pending.Start, _pending.Start + _pending.DeathAt);
    _pending = null;
    Changed?.Invoke();
  }

  public static void CancelPending() => _pending = null;

  public static void Reset()
  {
    _pending = null;
    _deaths.Clear();
    Changed?.Invoke();
  }
}
