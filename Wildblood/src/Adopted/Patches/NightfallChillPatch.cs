using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Lets the local hero feel the cold of the nightfall storm.</summary>
	[HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
	public static class NightfallChillPatch
	{
		// A prefix, so the chill is in place before the body decides what the storm costs.
		private static void Prefix(Player __instance, out bool __state)
		{
			__state = false;

			if (!Plugin.NativeRulesReady || !WildbloodModules.Active(WildbloodModule.Bosses)
				|| !NightfallBlend.Storming || __instance != Player.m_localPlayer)
				return;

			try
			{
				// __state records whether Begin took effect, so End is called only then.
				__state = NightfallChill.Begin();
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "Player.UpdateEnvStatusEffects nightfall");
			}
		}

		/// <summary>
		/// A finalizer, so End runs even when the body throws and the chill is never left on.
		/// </summary>
		private static System.Exception Finalizer(System.Exception __exception, bool __state)
		{
			if (__state)
				NightfallChill.End();

			return __exception;
		}
	}
}
