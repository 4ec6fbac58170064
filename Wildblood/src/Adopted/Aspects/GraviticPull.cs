using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Gravitic boss pulls in its target's side every so often: its owner stamps the pull on the
/// boss's ZDO when a player it fights is within range, and for the pull time every peer drags its
/// own player toward the boss at the pull speed, bending pushback the same way. When the pull ends
/// the boss slams: a player still within the slam radius is struck.
/// </summary>
internal static class GraviticPull
{
	private static readonly List<EliteController> Bosses = new();
	private static int _frame = -1, _repaid = -1;
	private static EliteController _pulling;
	private static long _stamp;
	private static bool _slammed = true;

	/// <summary>The local player is being pulled now.</summary>
	public static bool Active => Pulling() != null;

	/// <summary>The pull still owes the local player this frame's drag.</summary>
	public static bool Owes => Pulling() != null && _repaid != Time.frameCount;

	internal static void Track(EliteController boss)
	{
		if (!Bosses.Contains(boss)) Bosses.Add(boss);
	}

	/// <summary>Pushback on the pulled player is turned toward the boss, keeping its strength.</summary>
	public static void Steer(Player player, ref Vector3 velocity)
	{
		EliteController boss = Pulling();
		if (boss == null || player != Player.m_localPlayer) return;
		Vector3 toward = Flat(boss.transform.position - player.transform.position);
		if (toward.sqrMagnitude > 0.01f) velocity = toward.normalized * velocity.magnitude;
	}

	/// <summary>Drags the local player one frame's pull toward the boss, stopping short of its body.</summary>
	public static void Repay(Character character)
	{
		EliteController boss = Pulling();
		if (boss == null || character != Player.m_localPlayer || _repaid == Time.frameCount) return;
		_repaid = Time.frameCount;
		Vector3 toward = Flat(boss.transform.position - character.transform.position);
		float room = toward.magnitude - boss.Creature.GetRadius() - 1f;
		if (room <= 0f) return;
		character.transform.position += toward.normalized * Mathf.Min(room, Mathf.Max(0f, AspectMath.Power(Aspect.Gravitic, "pull speed")) * Time.deltaTime);
	}

	/// <summary>Settled once a frame: owners start due pulls, and the boss pulling the local player is found.</summary>
	private static EliteController Pulling()
	{
		if (_frame == Time.frameCount) return _pulling;
		_frame = Time.frameCount;
		_pulling = null;
		Bosses.RemoveAll(boss => boss == null || boss.Creature == null);
		Player player = Player.m_localPlayer;
		long now = NetTime.NowMs();
		float range = AspectMath.Power(Aspect.Gravitic, "range");
		float pullTime = AspectMath.Power(Aspect.Gravitic, "pull time");
		foreach (EliteController boss in Bosses)
		{
			if (!boss.Ready || boss.Creature.IsDead() || boss.View == null || !boss.View.IsValid()) continue;
			ZDO zdo = boss.View.GetZDO();
			long at = TraitKeys.Long(zdo, TraitKeys.GravityAt);
			if (boss.IsOwner() && Fighting(boss, range) && (at == 0 || (now - at) / 1000f >= AspectMath.Power(Aspect.Gravitic, "every")))
			{
				TraitKeys.MigrateAuxiliary(zdo);
				zdo.Set(TraitKeys.GravityAt, now);
				at = now;
			}
			if (player == null || player.IsDead() || at == 0 || Flat(player.transform.position - boss.transform.position).sqrMagnitude > range * range) continue;
			if (at != _stamp)
			{
				_stamp = at;
				_slammed = false;
			}
			if ((now - at) / 1000f < pullTime) _pulling = boss;
			else if (!_slammed && at == _stamp) Slam(boss, player);
		}
		return _pulling;
	}

	private static bool Fighting(EliteController boss, float range)
	{
		Character target = boss.Creature.GetBaseAI() != null ? boss.Creature.GetBaseAI().GetTargetCreature() : null;
		return target is Player && (target.transform.position - boss.transform.position).sqrMagnitude <= range * range;
	}

	private static void Slam(EliteController boss, Player player)
	{
		_slammed = true;
		float radius = AspectMath.Power(Aspect.Gravitic, "slam radius");
		if ((player.transform.position - boss.transform.position).sqrMagnitude > radius * radius) return;
		var hit = new HitData();
		hit.m_damage.m_blunt = Mathf.Max(0f, AspectMath.Power(Aspect.Gravitic, "slam damage"));
		hit.m_point = player.GetCenterPoint();
		hit.m_dir = Flat(player.transform.position - boss.transform.position).normalized;
		hit.SetAttacker(boss.Creature);
		player.Damage(hit);
	}

	private static Vector3 Flat(Vector3 value) => new(value.x, 0f, value.z);
}
