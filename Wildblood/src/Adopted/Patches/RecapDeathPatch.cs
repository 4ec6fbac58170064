using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Recap;
using static ZalraRia.Wildblood.Adopted.Patches.SafeCall;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Records the local hero's death for the recap, before the game marks the hero dead.
	/// </summary>
	[HarmonyPatch(typeof(Player), "OnDeath")]
	public static class RecapDeathPatch
	{
		private static void Prefix(Player __instance, bool __runOriginal)
		{
			// Skipped if the hero already counts as dead, so a repeated call records nothing, and
			// while an earlier prefix defers the death: its replay records it once.
			if (__runOriginal && WildbloodRecap.Recording && __instance == Player.m_localPlayer && !__instance.IsDead())
				Run("Player.OnDeath death recap", () => Adopted.Recap.RecapStore.OnDeath(__instance));
		}
	}
}
