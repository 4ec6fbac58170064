/*
 * Cuts a player's armour for a single hit from an elite carrying the Piercing mutation. Begin
 * records the victim and the ignored fraction in shared static fields, Apply scales armour only
 * for that same player, and End clears the victim, so calls must run in that order around each
 * hit.
 */
namespace ZalraRia.Wildblood.Adopted.Mutations {
  using System.Runtime.CompilerServices;
  using ZalraRia.Wildblood.Adopted.Patches;
  using ZalraRia.Wildblood.Adopted.Runtime;
  using ZalraRia.Wildblood.Adopted.Scaling;
  using ZalraRia.Wildblood.Adopted.Traits;
  using ZalraRia.Wildblood.Traits;
  using ZalraRia.Wildblood.Adopted.Util;
  using Jotunn.Extensions;
  using UnityEngine;

  internal static class PiercingArmour {
    private static Player _victim;
    private static float _ignore;

    public static float Ignoring => _victim != null ? _ignore : 0f;

    public static void Begin(Struck struck) {
      // Cleared first so that a rejected hit never reuses the previous hit's victim.
      _victim = null;
      EliteController attacker = struck.AttackerElite;
      if (!(struck.Victim is Player player) || !struck.Owned
        || attacker == null || !attacker.Ready
        || !attacker.Traits.Has(Mutation.Piercing) || struck.Attacker == null
        || struck.Attacker.IsTamed()) {
        return;
      }
      // Clamped to 0–100 percent and stored as a fraction: 40 gives 0.4, so armour 50 becomes 50 ×
      // 0.6 = 30 in Apply.
      float percent = Mathf.Clamp(
        Enhance.Magnitude(attacker.Rules, attacker.Traits, Mutation.Piercing, "ignore armour"),
        0f, 100f);
      if (percent > 0f) {
        _victim = player;
        _ignore = percent / 100f;
      }
    }

    public static void Apply(Player player, ref float armour) {
      if (_victim != null && ReferenceEquals(player, _victim)) {
        armour = armour * (1f - _ignore);
      }
    }

    public static void End() {
      _victim = null;
    }
  }
}
