using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Keeps a body's relentless senses in effect for the whole of its own thinking pass.
	/// </summary>
	[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
	public static class RelentlessThinkPatch
	{
		private static void Prefix(MonsterAI __instance)
		{
			RelentlessSenses.Enter(__instance);
		}

		/// <summary>
		/// A finalizer, so every Enter is matched by Exit even when UpdateAI throws.
		/// </summary>
		private static System.Exception Finalizer(System.Exception __exception)
		{
			RelentlessSenses.Exit();
			return __exception;
		}
	}
}
