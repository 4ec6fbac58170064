using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Adds what an egg in an inventory will hatch into to its tooltip (the static form, which
	/// the inventory's tooltips use).
	/// </summary>
	[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int) })]
	public static class EggTooltipPatch
	{
		private static void Postfix(ItemDrop.ItemData item, ref string __result)
		{
			if (EnemyHudPatch.Available)
				__result = Guard.Run("ItemDrop.ItemData.GetTooltip egg", EggHoverPatch.Append, item, __result);
		}
	}
}
