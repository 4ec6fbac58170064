/*
 * A Harmony prefix on ZNetScene.Destroy(GameObject) that runs before an owned networked object is
 * destroyed. When its ZDO still holds retained theft archive data, that data is retired first.
 */
using HarmonyLib;
using UnityEngine;
using PatchGuard = ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;

namespace ZalraRia.Wildblood.Runtime
{
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), [typeof(GameObject)])]
    internal static class ThievingArchiveDestroy
    {
        static void Prefix(GameObject go)
        {
            var view = go ? go.GetComponent<ZNetView>() : null;
            // Only the current owner of a valid view acts. Other peers leave the archive to the
            // owner.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            var state = view.GetZDO();
            if (!ThievingArchive.Retained(state)) return;
            // PatchGuard contains any failure in retiring, so the destroy itself still proceeds.
            PatchGuard.Guard.Run("ZNetScene.Destroy theft archive", () =>
            {
                ThievingArchive.Retire(ThievingArchive.Outcomes(state), true);
            });
        }
    }
}
