using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Keeps the native motion off an echoed body, and lets a gravitic pull
	/// settle what it owes before the native motion runs.
	/// </summary>
	[HarmonyPatch(typeof(Character), "UpdateMotion")]
	public static class MotionPatch
	{
		private static bool Prefix(Character __instance)
		{
			// An echoed body skips native motion, and no gravitic repayment is made for it.
			if (EchoLink.Any && EchoLink.IsEcho(__instance))
				return false;

			if (!GraviticPull.Owes)
				return true;

			try
			{
				GraviticPull.Repay(__instance);
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Character.UpdateMotion gravitic");
			}
			// Native motion always runs afterwards, even if the repayment threw.
			return true;
		}
	}
}
