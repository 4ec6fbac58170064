using System;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // Runs one extra around a vanilla method and keeps a failure of the extra
    // away from the method itself. The exception is reported to the shared log.
    internal static class SafeCall
    {
        public static void Run(string context, Action action)
        {
            // The exception is reported and swallowed, so the caller goes on as if the action had
            // returned normally.
            try { action(); }
            catch (Exception ex) { Guard.Report(ex, context); }
        }

        /// <summary>
        /// These overloads pass their arguments straight to the action.
        /// </summary>
        public static void Run<TArg>(string context, Action<TArg> action, TArg arg)
        {
            try { action(arg); }
            catch (Exception ex) { Guard.Report(ex, context); }
        }

        public static void Run<T1, T2>(string context, Action<T1, T2> action, T1 first, T2 second)
        {
            try { action(first, second); }
            catch (Exception ex) { Guard.Report(ex, context); }
        }
    }
}
