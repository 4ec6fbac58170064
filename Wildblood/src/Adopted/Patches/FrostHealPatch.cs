using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Frost mends a Frostbound creature: the frost of a hit on it does no harm and heals it by its
	/// frost heal percent of that frost instead. A frost heal of 0 leaves frost to hurt as it does.
	/// </summary>
	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	public static class FrostHealPatch
	{
		private static void Prefix(Character __instance, HitData hit)
		{
			if (hit != null && hit.m_damage.m_frost > 0f && __instance != null && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
				Guard.Run("Character.RPC_Damage frost heal", Heal, __instance, hit);
		}

		private static void Heal(Character creature, HitData hit)
		{
			EliteController frostbound = ReadyElites.Of(creature);
			if (frostbound == null || !frostbound.Traits.Has(Mutation.Frostbound) || creature.IsDead()) return;
			float percent = Enhance.Magnitude(frostbound.Rules, frostbound.Traits, Mutation.Frostbound, "frost heal");
			if (percent <= 0f) return;
			float heal = hit.m_damage.m_frost * percent / 100f;
			hit.m_damage.m_frost = 0f;
			creature.Heal(heal, true);
		}
	}
}
