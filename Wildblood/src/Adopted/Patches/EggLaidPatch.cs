using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Breeding;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>An egg laid inside a birth is noticed, so the birth's traits are written into it.</summary>
	[HarmonyPatch(typeof(ItemDrop), "Awake")]
	internal static class EggLaidPatch
	{
		private static void Postfix(ItemDrop __instance) => Guard.Run("ItemDrop.Awake lineage", Lineage.Notice, __instance);
	}
}
