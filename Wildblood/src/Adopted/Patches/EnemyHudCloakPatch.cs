using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A Cloaked creature's plate, its name and bar, is hidden while the creature is, and shows
	/// again once it is revealed.
	/// </summary>
	[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.Update))]
	public static class EnemyHudCloakPatch
	{
		private static void Postfix(EnemyHud __instance) => Guard.Run("EnemyHud.Update cloak", Hide, __instance);

		private static void Hide(EnemyHud hud)
		{
			foreach (EnemyHud.HudData data in hud.m_huds.Values)
			{
				if (data.m_gui == null || data.m_character == null) continue;
				CloakBehaviour cloak = data.m_character.GetComponent<CloakBehaviour>();
				if (cloak != null && data.m_gui.activeSelf == cloak.Hidden) data.m_gui.SetActive(!cloak.Hidden);
			}
		}
	}
}
