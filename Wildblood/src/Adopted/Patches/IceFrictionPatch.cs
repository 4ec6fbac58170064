/*
 * While ice footing is slipping, the local player's collider material is loosened after the game
 * has set body friction for the frame.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	[HarmonyPatch(typeof(Character), nameof(Character.UpdateBodyFriction))]
	public static class IceFrictionPatch
	{
		private static void Postfix(Character __instance)
		{
			if (!IceFooting.Slipping || !ReferenceEquals(__instance, Player.m_localPlayer))
				return;

			try
			{
				// Dead, airborne or collider-less bodies keep the game's own friction.
				if (!__instance.IsDead() && __instance.IsOnGround() && __instance.m_collider != null)
					IceFooting.Loosen(__instance.m_collider.material);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.UpdateBodyFriction ice");
			}
		}
	}
}
