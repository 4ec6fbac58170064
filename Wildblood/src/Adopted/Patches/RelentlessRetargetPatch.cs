using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// When the target has slipped away, a relentless hunter resumes the chase
	/// from its own memory before the native search is asked.
	/// </summary>
	[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
	public static class RelentlessRetargetPatch
	{
		private static bool Prefix(BaseAI __instance, ref Character __result)
		{
			if (!RelentlessHunters.TryGet(__instance, out RelentlessBehaviour relentless))
				return true;

			try
			{
				Character chase = relentless.Resume();

				// No remembered target, so the native search runs as usual.
				if (chase == null)
					return true;

				__result = chase;
				// The remembered target is returned and the native search is skipped.
				return false;
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "BaseAI.FindEnemy relentless");
				return true;
			}
		}
	}
}
