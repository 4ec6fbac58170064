using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

internal static class AdaptiveResist
{
	public static void Apply(EliteController boss, HitData hit)
	{
		var state = boss.GetComponent<AdaptiveBehaviour>();
		if (state == null) return;

		// The reaction depends on the blow the boss will really take,
		// not the raw hit. Immunities and weaknesses must therefore be
		// applied exactly as the damage handler is about to apply them.
		var mitigated = AfterResistances(boss.Creature, hit);
		AdaptiveType type = state.Current;
		if (type != AdaptiveType.None)
		{
			float amount = AspectMath.Power(Aspect.Adaptive, "resist");
			AdaptiveTypes.Scale(hit, type, AspectMath.Cut(amount));
		}

		// Only hits from players or tamed creatures count toward the next adaptation.
		if (FromPlayerSide(hit.GetAttacker()))
			state.Record(mitigated);
	}

	private static HitData.DamageTypes AfterResistances(Character boss, HitData hit)
	{
		// A clone is used so the real hit is not changed by this estimate.
		var normal = hit.Clone();
		normal.ApplyResistance(boss.GetDamageModifiers(boss.GetWeakSpot(hit.m_weakSpot)), out _);
		return normal.m_damage;
	}

	private static bool FromPlayerSide(Character? attacker)
	{
		return attacker != null && (attacker.IsPlayer() || attacker.IsTamed());
	}
}
