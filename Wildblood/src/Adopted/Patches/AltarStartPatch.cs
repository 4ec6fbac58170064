using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Gives every altar that calls up a boss its roll of the next boss.</summary>
	[HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.Awake))]
	public static class AltarStartPatch
	{
		private static void Postfix(OfferingBowl __instance)
		{
			Guard.Run("OfferingBowl.Awake altar aspect", () =>
			{
				Character boss = __instance.m_bossPrefab != null ? __instance.m_bossPrefab.GetComponent<Character>() : null;
				if (boss != null && boss.IsBoss() && __instance.GetComponent<AltarAspect>() == null)
					__instance.gameObject.AddComponent<AltarAspect>();
			});
		}
	}
}
