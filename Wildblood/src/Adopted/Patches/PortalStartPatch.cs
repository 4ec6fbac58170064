using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using static ZalraRia.Wildblood.Adopted.Patches.SafeCall;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Tells a Portalbound boss the moment one of its attacks starts, so the
	/// opening shot can be handled like the ones after it.
	/// </summary>
	[HarmonyPatch(typeof(Attack), "Start")]
	public static class PortalStartPatch
	{
		private static void Postfix(Attack __instance, bool __result, Humanoid character)
		{
			// Only a started attack by a boss is reported; other characters skip the component
			// lookup.
			if (!__result || character == null || !character.IsBoss())
				return;

			Run("Attack started (Portalbound)", () => Started(__instance, character));
		}

		private static void Started(Attack attack, Humanoid boss)
		{
			PortalboundBehaviour portalbound = boss.GetComponent<PortalboundBehaviour>();

			// Bosses without the Portalbound behaviour are left alone.
			if (portalbound != null)
				portalbound.Started(attack);
		}
	}
}
