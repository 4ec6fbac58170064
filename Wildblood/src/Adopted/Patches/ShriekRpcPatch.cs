using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // The shriek RPC is registered once the zone system has started.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
    public static class ShriekRpcPatch
    {
        /// <summary>
        /// Runs on every ZoneSystem start; errors are reported and kept out of Start.
        /// </summary>
        static void Postfix()
            => Guard.Run("ZoneSystem.Start screecher deafen", ShriekRpc.EnsureRegistered);
    }
}
