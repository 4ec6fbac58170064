using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Util;

namespace ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

/// <summary>
/// Runs one hook, tick or handler and keeps its failure away from the game: a throw is reported
/// to the shared log and swallowed, so one failing hook never breaks the method it rides on.
/// </summary>
public static class Guard
{
    public static void Run(string context, Action action)
    {
        try { action(); }
        catch (Exception ex) { Report(ex, context); }
    }

    /// <summary>
    /// These overloads pass their arguments straight to the action.
    /// </summary>
    public static void Run<T>(string context, Action<T> action, T arg)
    {
        try { action(arg); }
        catch (Exception ex) { Report(ex, context); }
    }

    public static void Run<T1, T2>(string context, Action<T1, T2> action, T1 first, T2 second)
    {
        try { action(first, second); }
        catch (Exception ex) { Report(ex, context); }
    }

    /// <summary>
    /// Rewrites a value: on a throw the value comes back as it was passed in, as if the hook had
    /// not run.
    /// </summary>
    public static T2 Run<T1, T2>(string context, Func<T1, T2, T2> rewrite, T1 first, T2 second)
    {
        try { return rewrite(first, second); }
        catch (Exception ex) { Report(ex, context); return second; }
    }

    private static readonly HashSet<string> reported = new(StringComparer.Ordinal);

    /// <summary>
    /// Logs a swallowed failure with the place it happened. A hook that fails the same way every
    /// frame is logged once.
    /// </summary>
    public static void Report(Exception exception, string context)
    {
        bool first;
        lock (reported) first = reported.Add(context + "\n" + exception.GetType().FullName + "\n" + exception.Message);
        if (first) Log.Warn($"{context} failed: {exception}");
    }
}
