using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Hints;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A fight with a boss that has fallen before opens with its hint, sent by the server as the
	/// boss appears there. Copies, echoes and decoys bring none.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.Start))]
	public static class BossHintStartPatch
	{
		private static void Postfix(Character __instance)
		{
			if (!__instance.IsBoss() || __instance.IsDead() || !WildbloodModules.Active(WildbloodModule.Bosses)) return;
			if (__instance.m_nview == null || !__instance.m_nview.IsValid() || ZNet.instance == null || !ZNet.instance.IsServer()) return;
			Guard.Run("Character.Start boss hint", () =>
			{
				if (BossProgress.Eligible(__instance, TraitStore.Load(__instance.m_nview.GetZDO())))
					BossHintRpc.Send(Utils.GetPrefabName(__instance.gameObject));
			});
		}
	}
}
