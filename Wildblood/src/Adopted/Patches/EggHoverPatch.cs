using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Adds what an egg lying in the world will hatch into to its hover text.
	/// </summary>
	[HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
	public static class EggHoverPatch
	{
		private static void Postfix(ItemDrop __instance, ref string __result)
		{
			if (EnemyHudPatch.Available)
				__result = Guard.Run("ItemDrop.GetHoverText egg", Append, __instance.m_itemData, __result);
		}

		/// <summary>
		/// The text with the egg's line on its own row below; an item that is no egg keeps its text.
		/// </summary>
		internal static string Append(ItemDrop.ItemData item, string text)
		{
			string line = EggText.For(item);
			return string.IsNullOrEmpty(line) ? text : text + "\n" + line;
		}
	}
}
