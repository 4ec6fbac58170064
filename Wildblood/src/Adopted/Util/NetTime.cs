using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Util;

/// <summary>
/// Clocks read from the game's network time, <c>ZNet.GetTimeSeconds()</c>, and its day/night cycle.
/// </summary>
public static class NetTime
{
    /// <summary>
    /// Returns 0 until ZNet is up, so stamps taken that early read as time zero.
    /// </summary>
    public static long NowMs() =>
        ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0;

    public static float SecondsSince(long stampMs)
    {
        // The difference is taken in milliseconds before converting, so the long subtraction keeps
        // its precision.
        return (NowMs() - stampMs) / 1000f;
    }

    /// <summary>
    /// The length of the current day, from the game's own day/night clock, with the vanilla
    /// default for the frames before the sky is up.
    /// </summary>
    public static double DaySeconds() =>
        EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
}
