/*
 * Keeps star visuals on corpses of starred creatures. When a corpse is made, only the owning
 * client writes the creature's star count into the ragdoll's ZDO and shows the visuals. Wake reads
 * that stored count back, so any client that later loads the ragdoll shows the same look. Both
 * paths call MigrateAuxiliary on the ZDO before touching the corpse key.
 */
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Visuals;

internal static class StarCorpse
{
    public static void Made(Character creature, Ragdoll ragdoll)
    {
        int stars = StarLook.StarsOf(creature);
        ZNetView view = ragdoll.GetComponent<ZNetView>();
        if (stars <= 0 || view == null || !view.IsValid() || !view.IsOwner()) return;
        ZalraRia.Wildblood.Adopted.Traits.TraitKeys.MigrateAuxiliary(view.GetZDO());
        view.GetZDO().Set(ZalraRia.Wildblood.Adopted.Traits.TraitKeys.CorpseStars, stars);
        Show(ragdoll, stars);
    }

    public static void Wake(Ragdoll ragdoll)
    {
        ZNetView view = ragdoll.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZalraRia.Wildblood.Adopted.Traits.TraitKeys.MigrateAuxiliary(view.GetZDO());
        int stars = view != null && view.IsValid() ? ZalraRia.Wildblood.Adopted.Traits.TraitKeys.Int(view.GetZDO(), ZalraRia.Wildblood.Adopted.Traits.TraitKeys.CorpseStars, 0) : 0;
        if (stars > 0) Show(ragdoll, stars);
    }

    private static void Show(Ragdoll ragdoll, int stars)
    {
        foreach (var effects in ragdoll.GetComponentsInChildren<LevelEffects>()) StarLook.Show(effects, stars);
    }
}
