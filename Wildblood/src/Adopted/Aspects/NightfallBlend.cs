using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// How far the sky has turned to a Nightfall boss's night, from 0 to 1: it rises while a living
/// Nightfall boss is within range of the local player, and falls back once none is.
/// </summary>
internal static class NightfallBlend
{
	/// <summary>Seconds the sky takes to turn fully, either way.</summary>
	private const float Turn = 5f;
	private static readonly List<EliteController> Bosses = new();
	private static float _amount;
	private static int _frame = -1;

	/// <summary>The storm is on the local player: the night has begun to fall.</summary>
	public static bool Storming => _amount > 0f;

	/// <summary>Nothing to paint: the sky is clear and no Nightfall boss is near.</summary>
	public static bool Idle => _amount <= 0f && !Near();

	internal static void Track(EliteController boss)
	{
		if (!Bosses.Contains(boss)) Bosses.Add(boss);
	}

	/// <summary>Moves the blend one frame toward its target and returns it; a frame moves it once.</summary>
	public static float Step(EnvMan env)
	{
		if (_frame == Time.frameCount) return _amount;
		_frame = Time.frameCount;
		_amount = Mathf.MoveTowards(_amount, Near() ? 1f : 0f, Time.deltaTime / Turn);
		return _amount;
	}

	private static bool Near()
	{
		Player player = Player.m_localPlayer;
		if (player == null || Bosses.Count == 0) return false;
		Bosses.RemoveAll(boss => boss == null || boss.Creature == null);
		float range = AspectMath.Power(Aspect.Nightfall, "range");
		foreach (EliteController boss in Bosses)
			if (boss.Ready && !boss.Creature.IsDead() && (boss.transform.position - player.transform.position).sqrMagnitude <= range * range)
				return true;
		return false;
	}
}
