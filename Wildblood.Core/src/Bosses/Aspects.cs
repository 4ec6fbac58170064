/*
 * Lists the aspect values and converts between aspects, bit masks and lower-case ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Bosses;

public static class Aspects
{
    /// <summary>
    /// Enum.GetValues returns the values sorted by their underlying value, and None is filtered out
    /// here.
    /// </summary>
    public static IReadOnlyList<Aspect> InOrder { get; } = Array.AsReadOnly(
        ((Aspect[])Enum.GetValues(typeof(Aspect))).Where(a => a != Aspect.None).ToArray());
    public static IReadOnlyList<Aspect> Outcomes { get; } = Array.AsReadOnly((Aspect[])Enum.GetValues(typeof(Aspect)));
    /// <summary>
    /// The bit is 1 shifted by the underlying value, so a value of 3 gives 8.
    /// </summary>
    public static int Bit(Aspect aspect) => 1 << (int)aspect;
    /// <summary>
    /// Decodes a mask back into aspects, in Outcomes order.
    /// </summary>
    public static IReadOnlyList<Aspect> Of(int mask) => Outcomes.Where(a => (mask & Bit(a)) != 0).ToList();
    public static string Id(Aspect aspect) => aspect.ToString().ToLowerInvariant();
}
