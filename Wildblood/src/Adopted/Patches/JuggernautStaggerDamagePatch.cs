/*
 * Stagger damage on a juggernaut is diverted into Juggernaut.Absorb and the game's
 * AddStaggerDamage is skipped. Other bodies, and any exception, fall through to the native method.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
	public static class JuggernautStaggerDamagePatch
	{
		private static bool Prefix(Character __instance, float damage, HitData hit, ref bool __result)
		{
			try
			{
				if (!Juggernaut.Holds(__instance))
					return true;

				Juggernaut.Absorb(__instance, damage, hit);
				// The skipped method's result is set to false for the caller.
				__result = false;
				return false;
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.AddStaggerDamage juggernaut");
				return true;
			}
		}
	}
}
