using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Tells an Echoing boss each attack it starts, so its echo repeats it later.</summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	public static class EchoCuePatch
	{
		private static void Postfix(Humanoid __instance, bool __result, Character target)
		{
			// Only a started attack by a boss is reported; other characters skip the component lookup.
			if (!__result || __instance == null || !__instance.IsBoss())
				return;

			EchoBehaviour echoing = __instance.GetComponent<EchoBehaviour>();
			if (echoing != null)
				Guard.Run("Humanoid.StartAttack (echo cue)", echoing.Cue, target);
		}
	}
}
