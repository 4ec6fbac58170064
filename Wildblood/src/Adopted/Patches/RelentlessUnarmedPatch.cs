using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Lets a hunting relentless body chase while unarmed in place of its idle movement.
	/// </summary>
	[HarmonyPatch(typeof(BaseAI), "IdleMovement")]
	public static class RelentlessUnarmedPatch
	{
		private static bool Prefix(BaseAI __instance, float dt)
		{
			// Bodies that aren't relentless or aren't hunting idle as normal.
			if (!RelentlessHunters.TryGet(__instance, out RelentlessBehaviour relentless) || !relentless.Hunting)
				return true;

			try
			{
				// When ChaseUnarmed takes the step, idle movement is skipped; otherwise it runs.
				return !relentless.ChaseUnarmed(dt);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "BaseAI.IdleMovement relentless");
				return true;
			}
		}
	}
}
