using ZalraRia.Wildblood.Adopted.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Cloning creature's state on its ZDO: the decoy it hides behind, when it last cloned and how
    /// often it has.
    /// </summary>
    public static class CloneStore
    {
        /// <summary>The creature is hiding: a decoy of it stands in its place.</summary>
        public static bool Hiding(ZDO zdo) => zdo != null && Decoy(zdo) != ZDOID.None;

        internal static ZDOID Decoy(ZDO zdo) => TraitKeys.Id(zdo, TraitKeys.CloneDecoy);
        internal static long At(ZDO zdo) => TraitKeys.Long(zdo, TraitKeys.CloneAt);
        internal static int Uses(ZDO zdo) => TraitKeys.Int(zdo, TraitKeys.Clones);

        /// <summary>Only the owner writes; legacy values are carried over first.</summary>
        internal static void Hide(ZDO zdo, ZDOID decoy, long nowMs)
        {
            if (zdo == null || !zdo.IsOwner()) return;
            TraitKeys.MigrateAuxiliary(zdo);
            zdo.Set(TraitKeys.CloneDecoy, decoy);
            zdo.Set(TraitKeys.CloneAt, nowMs);
            zdo.Set(TraitKeys.Clones, Uses(zdo) + 1);
        }

        internal static void Reveal(ZDO zdo)
        {
            if (zdo == null || !zdo.IsOwner()) return;
            TraitKeys.MigrateAuxiliary(zdo);
            zdo.Set(TraitKeys.CloneDecoy, ZDOID.None);
        }

        /// <summary>Turns a body's renderers on or off; nothing else of it changes.</summary>
        internal static void Show(GameObject body, bool visible)
        {
            foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true))
                if (renderer.enabled != visible) renderer.enabled = visible;
        }
    }
}
