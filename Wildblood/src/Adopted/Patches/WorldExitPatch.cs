using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // The descendant registry is cleared when the scene shuts down, so the next
    // world starts with it empty.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
    public static class WorldExitPatch
    {
        /// <summary>
        /// As a postfix, the clear runs after the scene's own shutdown.
        /// </summary>
        static void Postfix() => DescendantRegistry.Clear();
    }
}
