using System;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Hands every hit its victim's owner applies to the mutations and aspects that act on hits:
	/// before it lands, tamed pressure, adaptive resistance, the victim's other aspects, piercing and plates;
	/// after it lands, binding, leeching, thieving, reflection, and the victim's screech, ward, cloning and provocation.
	/// </summary>
	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	public static class HitPatch
	{
		/// <summary>The hit and the victim's health before it.</summary>
		public sealed class Landing
		{
			internal Struck Struck;
			internal float Before;
		}

		private static void Prefix(Character __instance, HitData hit, out Landing __state)
		{
			__state = null;
			if (hit == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
				return;

			try
			{
				var struck = new Struck(__instance, hit);
				__state = new Landing { Struck = struck, Before = __instance.GetHealth() };
				if (!struck.Owned)
					return;

				NativeTamedPressure.Apply(struck);
				EliteController victim = ReadyElites.Of(__instance);
				if (victim != null && victim.Traits.HasAspect(Aspect.Adaptive))
				{
					victim.InstallBehaviour<AdaptiveBehaviour>();
					AdaptiveResist.Apply(victim, hit);
				}
				if (victim != null)
					AspectHits.Taken(victim, hit);
				PiercingArmour.Begin(struck);
				PlatedArmour.Apply(struck);
			}
			catch (Exception e)
			{
				Guard.Report(e, "Character.RPC_Damage struck");
			}
		}

		/// <summary>
		/// A finalizer, so piercing is always disarmed; the after-hit effects run only for a hit that
		/// went through.
		/// </summary>
		private static Exception Finalizer(Character __instance, Exception __exception, Landing __state)
		{
			PiercingArmour.End();
			if (__exception == null && __state != null && __state.Struck.Owned)
				Guard.Run("Character.RPC_Damage landed", Landed, __instance, __state);
			return __exception;
		}

		private static void Landed(Character victim, Landing landing)
		{
			Struck struck = landing.Struck;
			HitData hit = struck.Hit;
			float lost = Math.Max(0f, landing.Before - victim.GetHealth());
			bool dodged = victim is Player player && hit.m_dodgeable && player.IsDodgeInvincible();
			BindingRoot.TryRoot(struck, dodged);

			EliteController attacker = struck.AttackerElite;
			if (attacker != null)
			{
				attacker.GetComponent<LeechBehaviour>()?.Dealt(lost);
				if (!dodged && lost > 0f && attacker.Traits.Has(Mutation.Thieving) && !ThievingParryPatch.Parried(hit))
					ThievingRpc.Steal(struck);
			}

			EliteController elite = ReadyElites.Of(victim);
			if (elite == null)
				return;

			AspectHits.Landed(elite, struck.Attacker, lost);
			elite.GetComponent<LeechBehaviour>()?.Fought();
			elite.GetComponent<ScreecherBehaviour>()?.Struck(lost);
			WardingReflection.Reflect(struck, elite, lost);
			Character by = struck.Attacker;
			if (by != null && (by.IsPlayer() || by.IsTamed()))
			{
				elite.GetComponent<CloneBehaviour>()?.Struck();
				elite.GetComponent<DevourBehaviour>()?.Provoke();
			}
		}
	}
}
