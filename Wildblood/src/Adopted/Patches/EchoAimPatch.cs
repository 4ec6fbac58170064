using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Aims the shots of an echo's repeated attack at where its boss's target stood.</summary>
	[HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
	public static class EchoAimPatch
	{
		private static void Postfix(Humanoid ___m_character, ref Vector3 spawnPoint, ref Vector3 aimDir)
		{
			if (!EchoLink.Any || !EchoLink.IsEcho(___m_character))
				return;

			try
			{
				EchoLink.Aim(___m_character, spawnPoint, ref aimDir);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Attack.GetProjectileSpawnPoint echo");
			}
		}
	}
}
