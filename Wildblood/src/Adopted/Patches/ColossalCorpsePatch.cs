using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Hands a Colossal boss's size to its corpse when the corpse is made; Humanoid has its own
	/// OnRagdollCreated, so both are patched.
	/// </summary>
	[HarmonyPatch]
	public static class ColossalCorpseMadePatch
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(Character), nameof(Character.OnRagdollCreated));
			yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated));
		}

		private static void Postfix(Character __instance, Ragdoll ragdoll)
		{
			// Non-bosses return before the controller lookup.
			if (__instance != null && __instance.IsBoss())
				Guard.Run<Character, Ragdoll>("OnRagdollCreated (colossal corpse)", Colossal.CorpseMade, __instance, ragdoll);
		}
	}

	/// <summary>A corpse that wakes from its stored object takes the stored size.</summary>
	[HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Awake))]
	public static class ColossalCorpseWakePatch
	{
		private static void Postfix(Ragdoll __instance)
			=> Guard.Run<Ragdoll>("Ragdoll.Awake (colossal corpse)", Colossal.CorpseWake, __instance);
	}
}
