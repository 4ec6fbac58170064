/*
 * A juggernaut takes pushback through Juggernaut.OwnRecoil. The game's ApplyPushback still runs
 * for other bodies, when OwnRecoil returns true, or after any exception.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), typeof(Vector3), typeof(float))]
	public static class JuggernautPushbackPatch
	{
		private static bool Prefix(Character __instance, Vector3 dir, float pushForce)
		{
			// Zero force goes straight to the game.
			if (pushForce == 0f)
				return true;

			try
			{
				return !Juggernaut.Holds(__instance) || Juggernaut.OwnRecoil(__instance, dir, pushForce);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.ApplyPushback juggernaut");
				return true;
			}
		}
	}
}
