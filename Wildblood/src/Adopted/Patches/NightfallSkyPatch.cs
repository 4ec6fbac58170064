using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>Paints the sky darker while the nightfall blend is under way.</summary>
	[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
	public static class NightfallSkyPatch
	{
		/// <summary>
		/// Real is the day fraction to put back; Shown is the painted value, compared before
		/// restoring; Held marks that a swap happened.
		/// </summary>
		private struct Borrow
		{
			internal float Real;
			internal float Shown;
			internal bool Held;
		}

		// A prefix, so everything that reads SetEnv's answer reads it back painted.
		private static void Prefix(EnvMan __instance, ref EnvSetup env, ref float dayInt,
			ref float nightInt, ref float morningInt, ref float eveningInt, out Borrow __state)
		{
			__state = default;

			if (!Plugin.NativeRulesReady || !WildbloodModules.Active(WildbloodModule.Bosses) || NightfallBlend.Idle)
				return;

			try
			{
				float amount = NightfallBlend.Step(__instance);

				// Nothing to paint, so nothing is borrowed and the finalizer does nothing.
				if (amount <= 0f)
					return;

				float shown = NightfallLook.Apply(__instance, amount,
					ref env, ref dayInt, ref nightInt, ref morningInt, ref eveningInt);

				__state = new Borrow { Real = __instance.m_smoothDayFraction, Shown = shown, Held = true };
				__instance.m_smoothDayFraction = shown;
			}
			catch (System.Exception e)
			{
				Guard.Report(e, "EnvMan.SetEnv nightfall");
			}
		}

		// Put back after the body has read the value, in a finalizer so a throw cannot leave it held.
		private static System.Exception Finalizer(EnvMan __instance, System.Exception __exception, Borrow __state)
		{
			// Put back only if still the painted value, so a value written meanwhile is not
			// overwritten.
			if (__state.Held && __instance != null && __instance.m_smoothDayFraction == __state.Shown)
				__instance.m_smoothDayFraction = __state.Real;

			return __exception;
		}
	}
}
