using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Tally;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A boss dying at its owner sends its last counted damage to the server, which closes the
	/// boss's board.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
	public static class BossBoardDeathPatch
	{
		private static void Prefix(Character __instance)
		{
			// A repeated call on a boss already dead closes nothing again.
			if (!__instance.IsBoss() || __instance.IsDead() || !WildbloodModules.Active(WildbloodModule.Bosses)) return;
			if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
			BossDamagePatch.Settle(__instance);
			Guard.Run("Character.OnDeath boss board", DamageTally.Defeated, __instance);
		}
	}
}
