using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Portalbound boss opens a portal above its target when it starts an attack on a target within
/// range: the attack's shots come out of the portal, at least the min height over the target and
/// off to one side by the clearance, aimed down at the target.
/// </summary>
public sealed class PortalboundBehaviour : MonoBehaviour
{
	private EliteController _controller;
	private Attack _attack;
	private Character _target;
	private Vector3 _spot;

	private void Awake() => _controller = GetComponent<EliteController>();

	/// <summary>An attack of the boss started: a portal opens when its target is within range.</summary>
	public void Started(Attack attack)
	{
		_attack = null;
		if (_controller == null || !_controller.Ready || !_controller.IsOwner()) return;
		Character target = _controller.Creature.GetBaseAI() != null ? _controller.Creature.GetBaseAI().GetTargetCreature() : null;
		float range = AspectMath.Power(Aspect.Portalbound, "range");
		if (target == null || target.IsDead() || (target.transform.position - transform.position).sqrMagnitude > range * range) return;
		Vector2 side = Random.insideUnitCircle.normalized * Mathf.Max(0f, AspectMath.Power(Aspect.Portalbound, "clearance"));
		_spot = target.transform.position + new Vector3(side.x, Mathf.Max(0f, AspectMath.Power(Aspect.Portalbound, "min height")), side.y);
		_attack = attack;
		_target = target;
		ZDO zdo = _controller.View.GetZDO();
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.PortalSpot, _spot);
		zdo.Set(TraitKeys.PortalAt, NetTime.NowMs());
	}

	/// <summary>A shot of the attack that opened the portal leaves from the portal toward the target.</summary>
	public void Redirect(Attack attack, ref Vector3 spawnPoint, ref Vector3 aimDir)
	{
		if (_attack == null || !ReferenceEquals(attack, _attack) || _target == null || _target.IsDead()) return;
		spawnPoint = _controller.View.GetZDO().GetVec3(TraitKeys.PortalSpot, _spot);
		Vector3 toward = _target.GetCenterPoint() - spawnPoint;
		if (toward.sqrMagnitude > 0.01f) aimDir = toward.normalized;
	}
}
