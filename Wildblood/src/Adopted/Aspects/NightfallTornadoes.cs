using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Nightfall boss sends tornadoes at the players it fights, a wave every so often (a random time
/// between every and every max): its owner stamps the wave on the boss's ZDO with a tornado where
/// each player within range stands. A tornado forms for the form time and then stands for the rest
/// of its life as a funnel, base width at the ground widening to top width at its height; every
/// peer's own player caught in it takes the damage and is tossed the toss distance away, once a wave.
/// </summary>
public sealed class NightfallTornadoes : MonoBehaviour
{
	private EliteController _controller;
	private float _wait;
	private long _caught;

	private void Awake() => _controller = GetComponent<EliteController>();

	private void Update()
	{
		if (_controller == null || !_controller.Ready || _controller.Creature.IsDead() || _controller.View == null || !_controller.View.IsValid()) return;
		ZDO zdo = _controller.View.GetZDO();
		long now = NetTime.NowMs(), at = TraitKeys.Long(zdo, TraitKeys.TornadoAt);
		if (_controller.IsOwner() && AspectMath.FightsPlayerNear(_controller.Creature, Aspect.Nightfall) && (at == 0 || (now - at) / 1000f >= _wait))
		{
			Send(zdo, now);
			at = now;
		}
		float since = (now - at) / 1000f;
		if (at == 0 || at == _caught || since < AspectMath.Power(Aspect.Nightfall, "form time") || since > AspectMath.Power(Aspect.Nightfall, "life")) return;
		Player player = Player.m_localPlayer;
		if (player == null || player.IsDead() || !(Caught(zdo, player.transform.position) is Vector3 eye)) return;
		_caught = at;
		var hit = new HitData();
		hit.m_damage.m_blunt = Mathf.Max(0f, AspectMath.Power(Aspect.Nightfall, "damage"));
		hit.m_point = player.GetCenterPoint();
		hit.m_dir = Away(eye, player.transform.position);
		hit.SetAttacker(_controller.Creature);
		player.Damage(hit);
		Vector3 tossed = player.transform.position + hit.m_dir * Mathf.Max(0f, AspectMath.Power(Aspect.Nightfall, "toss distance"));
		player.transform.position = tossed;
		player.m_nview.GetZDO().SetPosition(tossed);
	}

	/// <summary>Stamps a wave: a tornado where each living player within range stands; the next is due after a random wait.</summary>
	private void Send(ZDO zdo, long now)
	{
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.TornadoWave, AspectMath.PlayerSpots(transform.position, Aspect.Nightfall));
		zdo.Set(TraitKeys.TornadoAt, now);
		float every = AspectMath.Power(Aspect.Nightfall, "every");
		_wait = Random.Range(every, Mathf.Max(every, AspectMath.Power(Aspect.Nightfall, "every max")));
	}

	/// <summary>The eye of the wave's tornado that holds the position: its funnel's width at that height, halved, reaches it.</summary>
	private static Vector3? Caught(ZDO zdo, Vector3 position)
	{
		byte[] data = zdo.GetByteArray(TraitKeys.TornadoWave);
		if (data == null || data.Length < 4) return null;
		float height = AspectMath.Power(Aspect.Nightfall, "height");
		var wave = new ZPackage(data);
		for (int count = wave.ReadInt(); count > 0; count--)
		{
			Vector3 eye = wave.ReadVector3();
			float up = position.y - eye.y;
			if (up < 0f || up > height) continue;
			float width = Mathf.Lerp(AspectMath.Power(Aspect.Nightfall, "base width"), AspectMath.Power(Aspect.Nightfall, "top width"), height > 0f ? up / height : 0f);
			if (new Vector2(eye.x - position.x, eye.z - position.z).magnitude <= width / 2f) return eye;
		}
		return null;
	}

	private static Vector3 Away(Vector3 eye, Vector3 position)
	{
		Vector3 away = new(position.x - eye.x, 0f, position.z - eye.z);
		return away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
	}
}
