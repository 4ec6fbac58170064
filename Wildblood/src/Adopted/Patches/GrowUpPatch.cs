using System;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Adapters;
using ZalraRia.Wildblood.Adopted.Breeding;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A young creature growing up, while no breeding mod owns it: the adult it becomes carries the
	/// young one's traits, at the level the game carries over.
	/// </summary>
	[HarmonyPatch(typeof(Growup), "GrowUpdate")]
	internal static class GrowUpPatch
	{
		private static void Prefix(Growup __instance, out Lineage.Call __state)
		{
			__state = null;
			Character young = __instance.GetComponent<Character>();
			if (young == null || __instance.m_grownPrefab == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
			// Read before the game destroys the young one in the same call.
			string traits = NativeTraitsCapability.Read(young);
			__state = Lineage.Begin(_ => traits, Utils.GetPrefabName(__instance.m_grownPrefab));
		}

		private static void Postfix(Lineage.Call __state)
		{
			if (__state != null) Guard.Run("Growup.GrowUpdate grow up", call => Settle(call, SpawnSource.Growup), __state);
		}

		private static Exception Finalizer(Exception __exception, Lineage.Call __state)
		{
			Lineage.End(__state);
			return __exception;
		}

		/// <summary>Completes the lineage and marks the new creature with where it came from (also for hatching).</summary>
		internal static void Settle(Lineage.Call call, SpawnSource source)
		{
			Lineage.Complete(call);
			if (call.Creature != null && call.Creature.m_nview.IsOwner())
				call.Creature.m_nview.GetZDO().Set(TraitKeys.Source, (int)source);
		}
	}
}
