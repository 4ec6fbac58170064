using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// The ragdoll of a bloated creature is held until its blast, which then removes it.
	/// </summary>
	[HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
	public static class DeathRagdollPatch
	{
		private static void Postfix(Ragdoll __instance)
		{
			DeathPatch.Fuse fuse = DeathPatch.Current;
			if (fuse == null || fuse.Corpse != ZDOID.None || __instance == null)
				return;
			Guard.Run("Ragdoll.Setup bloated", () =>
			{
				fuse.Corpse = CorpseBurst.IdOf(__instance);
				CorpseBurst.Hold(__instance, fuse.Delay);
			});
		}
	}
}
