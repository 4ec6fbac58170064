using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Bosses;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>A Brutal boss's blows launch what they strike: pushed away at the launch speed and lifted at the lift speed.</summary>
internal static class Brutal
{
	/// <summary>True when the blow is a Brutal boss's on another: its push is raised to the launch.</summary>
	public static bool Launch(Character victim, HitData hit)
	{
		EliteController boss = ReadyElites.Of(hit.GetAttacker());
		if (boss == null || victim.IsBoss() || !boss.Traits.HasAspect(Aspect.Brutal)) return false;
		hit.m_pushForce = UnityEngine.Mathf.Max(hit.m_pushForce, AspectMath.Power(Aspect.Brutal, "launch"));
		return true;
	}

	/// <summary>The lift a launched body rises with.</summary>
	public static float Lift => AspectMath.Power(Aspect.Brutal, "lift");
}
