using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>The echoes of Echoing bosses present: bodies that move only as their boss's echo.</summary>
internal static class EchoLink
{
	private static readonly HashSet<Character> Echoes = new();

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

	internal static void Track(EliteController echo)
	{
		if (echo.Creature != null) Echoes.Add(echo.Creature);
	}
}
