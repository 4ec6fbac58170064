using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Hints;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A boss that died at the server, its defeat counted, shows its hint for the count it has
	/// reached.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
	public static class BossHintDeathPatch
	{
		private static void Postfix(Character __instance)
		{
			if (!__instance.IsBoss() || !__instance.IsDead() || !WildbloodModules.Active(WildbloodModule.Bosses)) return;
			EliteController controller = __instance.GetComponent<EliteController>();
			if (controller == null || !controller.Ready || ZNet.instance == null || !ZNet.instance.IsServer()) return;
			Guard.Run("Character.OnDeath boss hint", () =>
			{
				if (BossProgress.Eligible(__instance, controller.Traits, true))
					BossHintRpc.Send(Utils.GetPrefabName(__instance.gameObject));
			});
		}
	}
}
