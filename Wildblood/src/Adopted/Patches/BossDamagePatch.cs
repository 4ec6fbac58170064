using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Tally;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Counts a player's blow on a boss at the boss's owner, by the health it took.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
	public static class BossDamagePatch
	{
		/// <summary>
		/// The blow in flight: the boss, the player who struck it and the boss's health before it.
		/// </summary>
		private static Character struck;
		private static Player striker;
		private static float before;

		private static void Prefix(Character __instance, HitData hit)
		{
			if (__instance.IsBoss() && !__instance.IsDead() && WildbloodModules.Active(WildbloodModule.Bosses))
				Guard.Run("Character.ApplyDamage boss damage", Hold, __instance, hit);
		}

		private static void Hold(Character boss, HitData hit)
		{
			if (hit.GetAttacker() is not Player player) return;
			struck = boss;
			striker = player;
			before = boss.GetHealth();
		}

		private static void Postfix(Character __instance) => Settle(__instance);

		/// <summary>
		/// Counts the blow in flight on boss once. A killing blow is settled by the death patch,
		/// which runs inside ApplyDamage, before the board closes.
		/// </summary>
		internal static void Settle(Character boss)
		{
			if (struck == null || struck != boss) return;
			Player player = striker;
			float damage = before - Mathf.Max(0f, boss.GetHealth());
			struck = null;
			striker = null;
			Guard.Run("boss damage tally", () => DamageTally.Add(boss, player, damage));
		}
	}
}
