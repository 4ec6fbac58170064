using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // The tier is read before a global key is set and compared after it, so
    // only a call that actually raises the tier announces a rise.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey))]
    public static class TierRisePatch
    {
        static void Prefix(out int __state)
        {
            // If the read fails, this stays 0 and the postfix compares against tier 0.
            int before = 0;
            // The lambda writes the captured local, which is then handed to the postfix as state.
            Guard.Run("ZoneSystem.RPC_SetGlobalKey tier before", () => before = WorldTierReader.Current());
            __state = before;
        }

        static void Postfix(int __state)
            => Guard.Run("ZoneSystem.RPC_SetGlobalKey tier after", () => TierAnnounce.IfRisen(__state));
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
    public static class TierStartPatch
    {
        static void Postfix()
            => Guard.Run("ZoneSystem.Start tiers", Start);

        static void Start()
        {
            // Registration comes first, so a failing warning still leaves the announcement
            // registered.
            TierAnnounce.EnsureRegistered();
            WorldTierReader.WarnUnknownKeys();
        }
    }
}
