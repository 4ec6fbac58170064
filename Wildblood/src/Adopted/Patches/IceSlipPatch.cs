/*
 * While ice footing is slipping, the local player's slippery-motion velocity goes to
 * IceFooting.Slide after the game computes it, and Slide can rewrite it by reference. Exceptions
 * are only reported.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Character), nameof(Character.ApplySlippery))]
	public static class IceSlipPatch
	{
		private static void Postfix(Character __instance, ref Vector3 currentVel, Vector3 bodyVel)
		{
			if (!IceFooting.Slipping || !ReferenceEquals(__instance, Player.m_localPlayer))
				return;

			try
			{
				IceFooting.Slide(ref currentVel, bodyVel);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.ApplySlippery ice");
			}
		}
	}
}
