using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Keeps the custom world tier in step with the rules and the level cap.</summary>
	[HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
	public static class HudTierPatch
	{
		/// <summary>
		/// Runs after every Hud.Update, so the tier display follows changes on the next frame.
		/// </summary>
		private static void Postfix()
		{
			Guard.Run("Hud world tier", TierHud.Refresh);
		}
	}
}
