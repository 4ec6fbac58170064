using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Stormbound boss calls lightning down on the players it fights every so often: its owner
/// stamps the storm on the boss's ZDO with a circle where each player within range stands, and
/// after the tell time every peer's own player still inside a circle's radius is struck, once.
/// </summary>
public sealed class StormboundBehaviour : MonoBehaviour
{
	/// <summary>Seconds past the tell time a late peer still takes the strike.</summary>
	private const float Late = 1f;
	private EliteController _controller;
	private long _struck;

	private void Awake() => _controller = GetComponent<EliteController>();

	private void Update()
	{
		if (_controller == null || !_controller.Ready || _controller.Creature.IsDead() || _controller.View == null || !_controller.View.IsValid()) return;
		ZDO zdo = _controller.View.GetZDO();
		long now = NetTime.NowMs(), at = TraitKeys.Long(zdo, TraitKeys.StormAt);
		if (_controller.IsOwner() && AspectMath.FightsPlayerNear(_controller.Creature, Aspect.Stormbound) && (at == 0 || (now - at) / 1000f >= AspectMath.Power(Aspect.Stormbound, "every")))
		{
			Call(zdo, now);
			at = now;
		}
		float tell = AspectMath.Power(Aspect.Stormbound, "tell time"), since = (now - at) / 1000f;
		if (at == 0 || at == _struck || since < tell) return;
		_struck = at;
		Player player = Player.m_localPlayer;
		if (since > tell + Late || player == null || player.IsDead() || !Inside(zdo, player.transform.position)) return;
		var hit = new HitData();
		hit.m_damage.m_lightning = Mathf.Max(0f, AspectMath.Power(Aspect.Stormbound, "damage"));
		hit.m_point = player.GetCenterPoint();
		hit.m_dir = -Vector3.up;
		hit.SetAttacker(_controller.Creature);
		player.Damage(hit);
	}

	/// <summary>Stamps a storm: a circle at each living player within range.</summary>
	private void Call(ZDO zdo, long now)
	{
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.StormCircles, AspectMath.PlayerSpots(transform.position, Aspect.Stormbound));
		zdo.Set(TraitKeys.StormAt, now);
	}

	private static bool Inside(ZDO zdo, Vector3 position)
	{
		byte[] data = zdo.GetByteArray(TraitKeys.StormCircles);
		if (data == null || data.Length < 4) return false;
		float radius = AspectMath.Power(Aspect.Stormbound, "radius");
		var circles = new ZPackage(data);
		for (int count = circles.ReadInt(); count > 0; count--)
		{
			Vector3 spot = circles.ReadVector3();
			if (new Vector2(spot.x - position.x, spot.z - position.z).sqrMagnitude <= radius * radius) return true;
		}
		return false;
	}
}
