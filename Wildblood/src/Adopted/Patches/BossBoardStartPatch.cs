using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Tally;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A boss's board starts with the boss: the boss carries the TallyFlush that sends the damage
	/// counted on it to the server every few seconds.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.Start))]
	public static class BossBoardStartPatch
	{
		private static void Postfix(Character __instance)
		{
			if (!__instance.IsBoss() || !WildbloodModules.Active(WildbloodModule.Bosses) || __instance.GetComponent<TallyFlush>() != null) return;
			Guard.Run("Character.Start boss board", () => __instance.gameObject.AddComponent<TallyFlush>());
		}
	}
}
