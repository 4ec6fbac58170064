using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>An echo attacks only when it repeats its boss's attack, never on its own.</summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	public static class EchoAttackPatch
	{
		private static bool Prefix(Humanoid __instance, ref bool __result)
		{
			if (!EchoLink.Any || !EchoLink.IsEcho(__instance) || EchoLink.Replaying(__instance))
				return true;

			__result = false;
			return false;
		}
	}
}
