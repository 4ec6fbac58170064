using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Shows the next boss's stars, Aspects and material reward on the altar.</summary>
	[HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
	public static class AltarHoverPatch
	{
		private static void Postfix(OfferingBowl __instance, ref string __result)
		{
			AltarAspect altar = __instance.GetComponent<AltarAspect>();
			if (altar != null)
				__result = Guard.Run<AltarAspect, string>("OfferingBowl.GetHoverText altar aspect", (a, text) => text + a.Line(), altar, __result);
		}
	}
}
