/*
 * Once the game has added its pushback to a character's velocity, an active gravitic pull may
 * steer the local player's velocity through the ref parameter. Exceptions are reported rather than
 * rethrown.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Character), nameof(Character.AddPushbackForce))]
	public static class GraviticPullPatch
	{
		private static void Postfix(Character __instance, ref UnityEngine.Vector3 velocity)
		{
			if (!GraviticPull.Active || !(__instance is Player player) || player != Player.m_localPlayer)
				return;

			try
			{
				GraviticPull.Steer(player, ref velocity);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.AddPushbackForce gravitic");
			}
		}
	}
}
