using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// How far a Tethered boss has pulled ahead of its partner: the more health it has left over its
/// partner's, the faster it swings and the less it takes, in full at the full gap. A partner that
/// has fallen leaves it fully ahead.
/// </summary>
internal static class TetherStrain
{
	/// <summary>From 0 to 1: its share of health above its partner's, over the full gap in percent.</summary>
	public static float Of(EliteController boss)
	{
		if (boss == null || !boss.Traits.HasAspect(Aspect.Tethered) || boss.View == null || !boss.View.IsValid()) return 0f;
		float gap = AspectMath.Power(Aspect.Tethered, "full gap");
		if (gap <= 0f) return 0f;
		ZDOID partner = AspectStore.GetTether(boss.View.GetZDO());
		ZDO other = partner != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(partner) : null;
		float theirs = 0f;
		if (other != null && other.IsValid())
		{
			float max = Mathf.Max(1f, other.GetFloat(ZDOVars.s_maxHealth, 1f));
			theirs = Mathf.Clamp01(other.GetFloat(ZDOVars.s_health, max) / max);
		}
		float own = Mathf.Clamp01(boss.Creature.GetHealth() / Mathf.Max(1f, boss.Creature.GetMaxHealth()));
		return Mathf.Clamp01((own - theirs) * 100f / gap);
	}

	/// <summary>Its swing speed factor: the attack speed percent, by how far ahead it is.</summary>
	public static float Swing(EliteController boss) =>
		1f + AspectMath.Power(Aspect.Tethered, "attack speed") / 100f * Of(boss);
}
