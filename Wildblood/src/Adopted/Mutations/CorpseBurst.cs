using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Removes a slain player's ragdoll. Hold pushes the ragdoll's own removal past a fuse; Burst has
    /// the owner remove it at once with its removal effect cleared.
    /// </summary>
    public static class CorpseBurst
    {
        private const string Removal = "DestroyNow";
        private const float Grace = 1f;

        public static void Hold(Ragdoll corpse, float fuse)
        {
            // Cancels any pending removal so it cannot fire before the fuse.
            corpse.CancelInvoke(Removal);
            // A negative fuse counts as zero. With fuse 3 the first try comes at 4 seconds, then
            // one every second after.
            corpse.InvokeRepeating(Removal, Mathf.Max(fuse, 0f) + Grace, Grace);
        }

        public static ZDOID IdOf(Ragdoll corpse)
        {
            ZNetView view = corpse != null ? corpse.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return ZDOID.None;
            }

            return view.GetZDO().m_uid;
        }

        public static void Burst(ZDOID id)
        {
            GameObject instance = id != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Ragdoll ragdoll = instance != null ? instance.GetComponent<Ragdoll>() : null;
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            // Only the owner removes the ragdoll; other peers and unknown ids do nothing.
            if (ragdoll == null || view == null || !view.IsOwner())
            {
                return;
            }

            // An empty effect list means the removal plays no effect.
            ragdoll.m_removeEffect = new EffectList();
            ragdoll.Invoke(Removal, 0f);
        }
    }
}
