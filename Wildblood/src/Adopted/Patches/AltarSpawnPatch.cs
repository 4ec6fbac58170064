using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Hands the altar's roll to the boss it has just spawned: the newest unsettled boss of the
	/// altar's kind at the spawn point.
	/// </summary>
	[HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.DelayedSpawnBoss))]
	public static class AltarSpawnPatch
	{
		private const float Near = 2f;

		private static void Postfix(OfferingBowl __instance)
		{
			AltarAspect altar = __instance.GetComponent<AltarAspect>();
			if (altar == null || __instance.m_bossPrefab == null)
				return;
			Guard.Run("OfferingBowl.DelayedSpawnBoss altar aspect", () =>
			{
				var all = Character.GetAllCharacters();
				for (int i = all.Count - 1; i >= 0; i--)
				{
					Character boss = all[i];
					if (boss == null || boss.m_nview == null || !boss.m_nview.IsValid() || !boss.m_nview.IsOwner()
						|| Utils.GetPrefabName(boss.gameObject) != __instance.m_bossPrefab.name
						|| TraitStore.IsResolved(boss.m_nview.GetZDO())
						|| (boss.transform.position - __instance.m_bossSpawnPoint).sqrMagnitude > Near * Near)
						continue;
					altar.Hand(boss);
					return;
				}
			});
		}
	}
}
