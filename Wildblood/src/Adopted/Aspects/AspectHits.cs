using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// What a boss's Aspects make of the blows it deals and takes: Enraged and Elementalist raise its
/// physical and elemental damage, Fixated raises it on the marked player and lowers it on the
/// rest; Shielded cuts the shots it takes, a Tethered boss ahead of its partner hardens, and a
/// Reflective boss hands part of what it loses back to the attacker, up to the Reflection Damage Cap.
/// </summary>
internal static class AspectHits
{
	/// <summary>A blow of the boss, before it lands on its victim.</summary>
	public static void Dealt(EliteController boss, HitData hit, Character victim)
	{
		CreatureTraits traits = boss.Traits;
		if (traits.HasAspect(Aspect.Enraged))
		{
			float bonus = 1f + AspectMath.Power(Aspect.Enraged, "physical bonus") / 100f;
			hit.m_damage.m_blunt *= bonus;
			hit.m_damage.m_slash *= bonus;
			hit.m_damage.m_pierce *= bonus;
		}
		if (traits.HasAspect(Aspect.Elementalist))
		{
			float bonus = 1f + AspectMath.Power(Aspect.Elementalist, "elemental bonus") / 100f;
			hit.m_damage.m_fire *= bonus;
			hit.m_damage.m_frost *= bonus;
			hit.m_damage.m_lightning *= bonus;
			hit.m_damage.m_poison *= bonus;
			hit.m_damage.m_spirit *= bonus;
		}
		if (traits.HasAspect(Aspect.Fixated)) hit.ApplyModifier(FixatedBehaviour.Factor(boss, victim));
	}

	/// <summary>A blow on the boss, before it lands.</summary>
	public static void Taken(EliteController boss, HitData hit)
	{
		CreatureTraits traits = boss.Traits;
		if (traits.HasAspect(Aspect.Shielded) && hit.m_ranged)
			hit.ApplyModifier(AspectMath.Cut(AspectMath.Power(Aspect.Shielded, "arrow reduction")));
		if (traits.HasAspect(Aspect.Tethered))
			hit.ApplyModifier(AspectMath.Cut(AspectMath.Power(Aspect.Tethered, "armour") * TetherStrain.Of(boss)));
	}

	/// <summary>A blow that took health off the boss: a Reflective boss strikes the attacker back.</summary>
	public static void Landed(EliteController boss, Character attacker, float lost)
	{
		if (!boss.Traits.HasAspect(Aspect.Reflective) || attacker == null || attacker == boss.Creature || attacker.IsDead() || lost <= 0f) return;
		float back = lost * AspectMath.Power(Aspect.Reflective, "reflect") / 100f;
		int cap = Plugin.Settings?.Get(WildbloodSettings.Traits.ReflectionDamageCap) ?? 0;
		if (cap > 0) back = Mathf.Min(back, cap);
		if (back <= 0f) return;
		var hit = new HitData();
		hit.m_damage.m_damage = back;
		hit.m_point = attacker.GetCenterPoint();
		hit.m_dir = (attacker.transform.position - boss.transform.position).normalized;
		// No attacker is named, so the boss's own damage scaling never raises it past the cap.
		attacker.Damage(hit);
	}
}
