using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Sends a Colossal boss's shockwave out after each of its melee blows.</summary>
	[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
	public static class ColossalAttackPatch
	{
		private static void Postfix(Attack __instance, Humanoid ___m_character)
		{
			// Non-bosses return before the controller lookup.
			if (___m_character == null || !___m_character.IsBoss())
				return;

			Guard.Run("Attack.DoMeleeAttack colossal", Colossal.Shockwave, __instance, ___m_character);
		}
	}
}
