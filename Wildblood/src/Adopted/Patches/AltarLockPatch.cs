using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Holds the altar's roll from the moment the boss is called until it is handed over.</summary>
	[HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.SpawnBoss))]
	public static class AltarLockPatch
	{
		private static void Postfix(OfferingBowl __instance)
		{
			AltarAspect altar = __instance.GetComponent<AltarAspect>();
			if (altar != null)
				altar.Lock();
		}
	}
}
