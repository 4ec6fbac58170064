/*
 * Only while Ignoring is above zero, PiercingArmour.Apply may rewrite the player's body armour
 * total after the game computes it. Exceptions are only reported.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
	public static class PiercingArmourPatch
	{
		private static void Postfix(Player __instance, ref float __result)
		{
			if (PiercingArmour.Ignoring <= 0f)
				return;

			try
			{
				PiercingArmour.Apply(__instance, ref __result);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Player.GetBodyArmor piercing");
			}
		}
	}
}
