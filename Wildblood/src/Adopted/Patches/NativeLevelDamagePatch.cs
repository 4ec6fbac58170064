using System;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Horde;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Scales the damage a ready creature deals by what it is: its star line's attack, its distance
	/// and horde factors, what it has devoured, its splinter generation and its aspects' damage cuts
	/// and bonuses.
	/// A creature that keeps the game's level has a neutral star line, so the game's own scaling
	/// stands for it.
	/// </summary>
	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	public static class NativeLevelDamagePatch
	{
		private static void Prefix(Character __instance, HitData hit)
		{
			if (hit == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
				return;

			try
			{
				Character dealer = hit.GetAttacker();
				EliteController attacker = dealer != null ? dealer.GetComponent<EliteController>() : null;
				if (attacker == null || !attacker.LootReady || attacker.View == null || !attacker.View.IsValid())
					return;
				float factor = Factor(attacker, attacker.View.GetZDO());
				if (!Mathf.Approximately(factor, 1f))
					hit.ApplyModifier(factor);
				if (attacker.Ready)
					AspectHits.Dealt(attacker, hit, __instance);
			}
			catch (Exception e)
			{
				Guard.Report(e, "Character.RPC_Damage star damage");
			}
		}

		/// <summary>A creature settled only for its loot or horde takes the horde factor alone.</summary>
		private static float Factor(EliteController elite, ZDO zdo)
		{
			float horde = HordeFactors.Attack(elite.Creature, zdo);
			if (!elite.Ready)
				return horde;
			CreatureTraits traits = elite.Traits;
			float[] attack = elite.Rules.Star.Attack;
			float factor = attack == null || attack.Length == 0 ? 1f : attack[Mathf.Clamp(traits.Stars, 0, attack.Length - 1)];
			factor *= TraitStore.GetDistanceDamage(zdo) * horde;
			factor *= 1f + Mathf.Max(0f, TraitStore.GetDevouredDamage(zdo)) / 100f;
			int generation = TraitKeys.Int(zdo, TraitKeys.Generation);
			if (generation > 0)
				factor *= Mathf.Pow(Mathf.Max(0f, elite.Rules.PowerOf(Mutation.Splintering, "damage")), generation);
			foreach (Aspect aspect in traits.Aspects())
				if (aspect != Aspect.Phantom || traits.PhantomCopy)
					factor *= AspectMath.Cut(AspectMath.Power(aspect, "less damage"));
			return factor;
		}
	}
}
