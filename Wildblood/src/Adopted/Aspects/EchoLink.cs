using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>The echoes of Echoing bosses present: bodies that move and attack only as their boss's echo.</summary>
internal static class EchoLink
{
	private static readonly HashSet<Character> Echoes = new();
	private static readonly Dictionary<Character, Vector3> Aims = new();
	private static Character _replaying;

	/// <summary>Any echo is present, so motion has to be checked at all.</summary>
	public static bool Any
	{
		get
		{
			if (Echoes.Count == 0) return false;
			Echoes.RemoveWhere(echo => echo == null);
			return Echoes.Count > 0;
		}
	}

	public static bool IsEcho(Character character) => character != null && Echoes.Contains(character);

	/// <summary>The echo may attack now: its boss's attack is being repeated.</summary>
	public static bool Replaying(Character echo) => echo != null && echo == _replaying;

	internal static void Track(EliteController echo)
	{
		if (echo.Creature != null) Echoes.Add(echo.Creature);
	}

	/// <summary>The echo of the boss, if one is present.</summary>
	public static Character Of(ZDOID boss)
	{
		foreach (Character echo in Echoes)
			if (echo != null && echo.m_nview != null && echo.m_nview.IsValid() && AspectStore.GetEchoOf(echo.m_nview.GetZDO()) == boss)
				return echo;
		return null;
	}

	/// <summary>Repeats a boss's attack on the echo, aimed where its target stood then.</summary>
	public static void Replay(Humanoid echo, Character target, Vector3 aim)
	{
		Aims[echo] = aim;
		_replaying = echo;
		try
		{
			echo.StartAttack(target, false);
		}
		finally
		{
			_replaying = null;
		}
	}

	/// <summary>A shot of the echo's repeated attack flies to where its boss's target stood.</summary>
	public static void Aim(Character echo, Vector3 spawnPoint, ref Vector3 aimDir)
	{
		if (!Aims.TryGetValue(echo, out Vector3 aim)) return;
		Vector3 toward = aim - spawnPoint;
		if (toward.sqrMagnitude > 0.01f) aimDir = toward.normalized;
	}
}
