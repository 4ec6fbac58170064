using System;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Adapters;
using ZalraRia.Wildblood.Adopted.Breeding;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// An egg hatching, while no breeding mod owns it: the creature it hatches into carries the
	/// traits the egg holds, at the level the game gives it from the egg.
	/// </summary>
	[HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
	internal static class HatchPatch
	{
		private static void Prefix(EggGrow __instance, out Lineage.Call __state)
		{
			__state = null;
			ItemDrop egg = __instance.m_item;
			if (egg == null || __instance.m_grownPrefab == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
			// Read before the game destroys the egg in the same call.
			string traits = NativeTraitsCapability.Read(egg.m_itemData);
			__state = Lineage.Begin(_ => traits, Utils.GetPrefabName(__instance.m_grownPrefab));
		}

		private static void Postfix(Lineage.Call __state)
		{
			if (__state != null) Guard.Run("EggGrow.GrowUpdate hatch", call => GrowUpPatch.Settle(call, SpawnSource.Egg), __state);
		}

		private static Exception Finalizer(Exception __exception, Lineage.Call __state)
		{
			Lineage.End(__state);
			return __exception;
		}
	}
}
