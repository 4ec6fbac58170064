using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Lets a Portalbound boss redirect its shots by editing the point its
	/// own attack already asked for.
	/// </summary>
	[HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
	public static class PortalSpawnPointPatch
	{
		/// <summary>
		/// A postfix with ref arguments, so Redirect edits the point and aim the native method
		/// already worked out.
		/// </summary>
		private static void Postfix(Attack __instance, Humanoid ___m_character, ref Vector3 spawnPoint, ref Vector3 aimDir)
		{
			// Non-bosses return before the component lookup.
			if (___m_character == null || !___m_character.IsBoss())
				return;

			try
			{
				PortalboundBehaviour portalbound = ___m_character.GetComponent<PortalboundBehaviour>();

				if (portalbound != null)
					portalbound.Redirect(__instance, ref spawnPoint, ref aimDir);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Attack.GetProjectileSpawnPoint portalbound");
			}
		}
	}
}
