using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Fixated boss marks the player it fights, and marks again every so often: its blows on the
/// marked player hit harder by the marked bonus, on anyone else softer by the others less. The
/// owner keeps the mark on the boss's ZDO, so every peer weighs the blows alike.
/// </summary>
public sealed class FixatedBehaviour : MonoBehaviour
{
	private EliteController _controller;

	private void Awake() => _controller = GetComponent<EliteController>();

	private void Update()
	{
		if (_controller == null || !_controller.Ready || !_controller.IsOwner() || _controller.Creature.IsDead()) return;
		Character target = _controller.Creature.GetBaseAI() != null ? _controller.Creature.GetBaseAI().GetTargetCreature() : null;
		if (!(target is Player) || target.IsDead()) return;
		ZDO zdo = _controller.View.GetZDO();
		long at = TraitKeys.Long(zdo, TraitKeys.FixatedAt), now = NetTime.NowMs();
		if (at != 0 && (now - at) / 1000f < AspectMath.Power(Aspect.Fixated, "every")) return;
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.Fixated, target.GetZDOID());
		zdo.Set(TraitKeys.FixatedAt, now);
	}

	/// <summary>What a blow of the boss on the victim is multiplied by; 1 while nobody is marked.</summary>
	public static float Factor(EliteController boss, Character victim)
	{
		if (victim == null || boss.View == null || !boss.View.IsValid()) return 1f;
		ZDOID marked = TraitKeys.Id(boss.View.GetZDO(), TraitKeys.Fixated);
		if (marked == ZDOID.None) return 1f;
		return victim.GetZDOID() == marked
			? 1f + AspectMath.Power(Aspect.Fixated, "marked bonus") / 100f
			: AspectMath.Cut(AspectMath.Power(Aspect.Fixated, "others less"));
	}
}
