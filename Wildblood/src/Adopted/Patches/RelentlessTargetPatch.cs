/*
 * After UpdateTarget, a body with a relentless behaviour has canHearTarget replaced by the outcome
 * of Pursue, which also sees the sight flag. Other bodies are left untouched.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Lets a relentless hunter decide whether it hears the hero.
	/// </summary>
	[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
	public static class RelentlessTargetPatch
	{
		private static void Postfix(MonsterAI __instance, Humanoid humanoid, ref bool canHearTarget, ref bool canSeeTarget)
		{
			if (!RelentlessHunters.TryGet(__instance, out RelentlessBehaviour relentless))
				return;

			try
			{
				// The first Pursue argument is true only for a present humanoid whose
				// m_aiCannotTargetOthers is false.
				bool hearIsNew = humanoid != null && !humanoid.m_aiCannotTargetOthers;
				canHearTarget = relentless.Pursue(hearIsNew, canHearTarget, canSeeTarget);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "MonsterAI.UpdateTarget relentless");
			}
		}
	}
}
