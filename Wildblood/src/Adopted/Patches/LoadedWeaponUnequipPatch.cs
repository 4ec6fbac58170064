/*
 * This runs before UnequipItem on every call, so LoadedWeapons.Unequipping sees the item before
 * the game's unequip runs. Exceptions are reported rather than rethrown.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Forgets a loaded crossbow once it is put away.</summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
	public static class LoadedWeaponUnequipPatch
	{
		private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
		{
			try
			{
				LoadedWeapons.Unequipping(__instance, item);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "loaded crossbow unequip");
			}
		}
	}
}
