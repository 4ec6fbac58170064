using System.Linq;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Colossal boss is slower by its slower percent, each of its blows sends a shockwave that
/// strikes its enemies within the shockwave radius beyond the blow's own reach, and its corpse
/// keeps its size.
/// </summary>
internal static class Colossal
{
	/// <summary>Slows the boss's walk and run; once per body, when its Aspects are installed.</summary>
	public static void Slow(EliteController boss)
	{
		float factor = AspectMath.Cut(AspectMath.Power(Aspect.Colossal, "slower"));
		Character body = boss.Creature;
		body.m_speed *= factor;
		body.m_walkSpeed *= factor;
		body.m_runSpeed *= factor;
	}

	/// <summary>A melee blow of a Colossal boss just struck: the shockwave strikes the rest.</summary>
	public static void Shockwave(Attack attack, Humanoid boss)
	{
		EliteController elite = ReadyElites.Of(boss);
		if (elite == null || !elite.Traits.HasAspect(Aspect.Colossal) || attack.m_weapon == null || !elite.IsOwner()) return;
		float radius = AspectMath.Power(Aspect.Colossal, "shockwave radius"), reach = attack.m_attackRange + boss.GetRadius();
		foreach (Character victim in Character.GetAllCharacters().ToList())
		{
			if (victim == null || victim == boss || victim.IsDead() || !BaseAI.IsEnemy(boss, victim)) continue;
			float distance = Vector3.Distance(victim.transform.position, boss.transform.position) - victim.GetRadius();
			if (distance <= reach || distance > radius) continue;
			var hit = new HitData { m_damage = attack.m_weapon.m_shared.m_damages };
			hit.m_damage.Modify(attack.m_damageMultiplier);
			hit.m_point = victim.GetCenterPoint();
			hit.m_dir = (victim.transform.position - boss.transform.position).normalized;
			hit.SetAttacker(boss);
			victim.Damage(hit);
		}
	}

	/// <summary>The corpse of a Colossal boss takes the boss's size, kept on its ZDO for every peer.</summary>
	public static void CorpseMade(Character creature, Ragdoll ragdoll)
	{
		EliteController elite = ReadyElites.Of(creature);
		ZNetView view = ragdoll.GetComponent<ZNetView>();
		if (elite == null || !elite.Traits.HasAspect(Aspect.Colossal) || view == null || !view.IsValid() || !view.IsOwner()) return;
		float scale = creature.transform.localScale.x;
		TraitKeys.MigrateAuxiliary(view.GetZDO());
		view.GetZDO().Set(TraitKeys.CorpseScale, scale);
		ragdoll.transform.localScale *= scale;
	}

	/// <summary>A corpse woken from its ZDO takes the size stored there.</summary>
	public static void CorpseWake(Ragdoll ragdoll)
	{
		ZNetView view = ragdoll.GetComponent<ZNetView>();
		float scale = view != null && view.IsValid() ? TraitKeys.Float(view.GetZDO(), TraitKeys.CorpseScale) : 0f;
		if (scale > 0f) ragdoll.transform.localScale *= scale;
	}
}
