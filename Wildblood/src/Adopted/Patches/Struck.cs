using ZalraRia.Wildblood.Adopted.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    /// <summary>
    /// One hit as it reaches its victim: the hit itself, who takes it, who dealt it and the
    /// dealer's controller while it is ready. Owned is true on the peer that applies the hit.
    /// </summary>
    public sealed class Struck
    {
        public Struck(Character victim, HitData hit)
        {
            Victim = victim;
            Hit = hit;
            Attacker = hit != null ? hit.GetAttacker() : null;
            AttackerElite = ReadyElites.Of(Attacker);
            Owned = victim != null && victim.m_nview != null && victim.m_nview.IsOwner();
        }

        public HitData Hit { get; }
        public Character Victim { get; }
        public Character Attacker { get; }
        public EliteController AttackerElite { get; }
        public bool Owned { get; }
    }
}
