/*
 * While relentless senses are active, the player's stealth factor is pinned to 1 and crouching
 * reads as false. A player's noise range is also passed through RelentlessSenses.StandingNoise.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
	public static class RelentlessStealthPatch
	{
		private static void Postfix(ref float __result)
		{
			if (RelentlessSenses.Active)
				__result = 1f;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.IsCrouching))]
	public static class RelentlessCrouchPatch
	{
		private static void Postfix(ref bool __result)
		{
			if (RelentlessSenses.Active)
				__result = false;
		}
	}

	[HarmonyPatch(typeof(Character), nameof(Character.GetNoiseRange))]
	public static class RelentlessNoisePatch
	{
		private static void Postfix(Character __instance, ref float __result)
		{
			// Only players are adjusted; other characters keep the game's noise range.
			if (!RelentlessSenses.Active || !(__instance is Player player))
				return;

			try
			{
				__result = RelentlessSenses.StandingNoise(player, __result);
			}
			catch (System.Exception e)
			{
				// On a throw, __result still holds the game's value, because the assignment never
				// happened.
				AdoptedLibs.PatchGuard.Guard.Report(e, "Character.GetNoiseRange relentless");
			}
		}
	}
}
