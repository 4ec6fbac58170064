using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Lets a Brutal boss's blow launch its victim: before the blow lands its push is raised to the
	/// launch, and once the push is on the victim it is lifted.
	/// </summary>
	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	public static class BrutalBlowPatch
	{
		/// <summary>__state holds the push the victim had before, for a Brutal blow only.</summary>
		private static void Prefix(Character __instance, HitData hit, UnityEngine.Vector3 ___m_pushForce, out UnityEngine.Vector3? __state)
		{
			__state = null;
			if (hit == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
				return;

			try
			{
				if (Brutal.Launch(__instance, hit))
					__state = ___m_pushForce;
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.RPC_Damage brutal");
			}
		}

		/// <summary>Only a blow whose push reached the victim lifts it; a dodged or refused blow leaves it be.</summary>
		private static void Postfix(UnityEngine.Vector3? __state, ref UnityEngine.Vector3 ___m_pushForce)
		{
			if (__state.HasValue && ___m_pushForce != __state.Value)
				___m_pushForce.y = Brutal.Lift;
		}
	}
}
