using ZalraRia.Wildblood.Adopted.Runtime;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    // When a boss completes terminally, a legendary inscription is offered at the boss's position.
    [HarmonyPatch(typeof(BossProgress), nameof(BossProgress.Complete))]
    internal static class InscribeLegendaryBossPatch
    {
        private static void Postfix(BossProgress.Death fact)
        {
            // Skips non-terminal completions, and does nothing before the object manager exists,
            // so no lookup runs early.
            if (fact == null || !fact.Terminal || ZDOMan.instance == null)
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(fact.Source);
            // A source with no object record offers nothing, since there is no position to place
            // it.
            if (zdo != null)
            {
                InscribeLegendary.Offer("boss", fact.Boss, zdo.GetPosition());
            }
        }
    }
}
