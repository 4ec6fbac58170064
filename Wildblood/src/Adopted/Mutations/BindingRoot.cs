/*
 * Roots a player for a few seconds when a ready, untamed elite with the Binding mutation lands a
 * damaging hit that was not dodged or parried. TryRoot takes the hold time from the elite's rules
 * and starts one static cooldown. It then adds a Rooted status made from a shared template that is
 * built on first use, and sets that status's duration. Rooted checks for the status by the hash of
 * the same key that names the template.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    // Binding roots the player struck by an elite carrying the mutation.
    internal static class BindingRoot
    {
        public const string StatusKey = "wildblood_rooted";
        static readonly int StatusHash = StatusKey.GetStableHashCode();

        static SE_Stats _template;
        static float _nextAt;

        public static bool Rooted(Player player) => player.GetSEMan().HaveStatusEffect(StatusHash);

        public static void TryRoot(Struck struck, bool dodged)
        {
            HitData hit = struck.Hit;
            EliteController attacker = struck.AttackerElite;
            if (hit == null || dodged || !(struck.Victim is Player player) || !struck.Owned
                || player.IsDead() || attacker == null || !attacker.Ready
                || !attacker.Traits.Has(Mutation.Binding)
                || struck.Attacker == null || struck.Attacker.IsTamed()
                || ThievingParryPatch.Parried(hit) || hit.GetTotalDamage() <= 0f
                || Time.time < _nextAt)
                return;

            // The magnitude is clamped to 0–10 seconds: 14 becomes 10, and a negative value
            // becomes 0, which ends the call on the next line.
            float hold = Mathf.Clamp(Enhance.Magnitude(attacker.Rules, attacker.Traits,
                Mutation.Binding, "root time"), 0f, 10f);
            if (hold <= 0f) return;
            // The next root waits at least as long as this one lasts: hold 4 with cooldown 2
            // allows another root after 4 s, and cooldown 6 after 6 s. The field is static, so
            // every Binding elite shares it.
            _nextAt = Time.time + Mathf.Max(hold, attacker.Rules.PowerOf(Mutation.Binding, "cooldown"));

            StatusEffect status = player.GetSEMan().AddStatusEffect(Template(), true);
            // A null result leaves nothing timed, though the cooldown is already spent.
            if (status != null) status.m_ttl = hold;
        }

        // One shared template, created on first use; the status added from it
        // gets its own duration.
        static SE_Stats Template()
        {
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<SE_Stats>();
                _template.name = StatusKey;
                _template.m_name = "Rooted";
                _template.m_tooltip = "Binding roots hold your feet: you cannot move until they let go.";
                _template.m_speedModifier = -1f;
                // Keeps Unity's unused-asset unloading from destroying the template, which only
                // this static field holds.
                _template.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            // This runs on every call, not only at creation, so a template made before ObjectDB
            // held the icons picks one up later; Icon may still return null.
            if (_template.m_icon == null) _template.m_icon = Icon();
            return _template;
        }

        // The Tared status icon, else the first icon of the Root item.
        static Sprite Icon()
        {
            ObjectDB db = ObjectDB.instance;
            var tared = db != null ? db.GetStatusEffect("Tared".GetStableHashCode()) : null;
            if (tared != null && tared.m_icon != null) return tared.m_icon;
            GameObject item = db != null ? db.GetItemPrefab("Root") : null;
            ItemDrop root = item != null ? item.GetComponent<ItemDrop>() : null;
            Sprite[] icons = root != null ? root.m_itemData.m_shared.m_icons : null;
            return icons == null || icons.Length == 0 ? null : icons[0];
        }
    }
}
