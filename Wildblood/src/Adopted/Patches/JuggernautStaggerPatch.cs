/*
 * A juggernaut receiving the stagger RPC calls Juggernaut.Shrug instead of the game's handler.
 * Other bodies, and any exception, let the native RPC handler run.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Character), "RPC_Stagger")]
	public static class JuggernautStaggerPatch
	{
		private static bool Prefix(Character __instance)
		{
			try
			{
				if (!Juggernaut.Holds(__instance))
					return true;

				Juggernaut.Shrug(__instance);
				return false;
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.RPC_Stagger juggernaut");
				return true;
			}
		}
	}
}
