/*
 * After a successful EquipItem, the humanoid and item are passed to LoadedWeapons.Equipped. A
 * failed equip is ignored, and an exception is reported, never rethrown.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Restocks a loaded crossbow the moment it comes out.</summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
	public static class LoadedWeaponEquipPatch
	{
		private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
		{
			if (!__result)
				return;

			try
			{
				LoadedWeapons.Equipped(__instance, item);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "loaded crossbow equip");
			}
		}
	}
}
