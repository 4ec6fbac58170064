using System.Collections.Generic;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// The owner of what Wildblood draws on creature huds: the trait line over each elite's name
	/// and the tethered bosses' bars in one line. Available while the Display module is on.
	/// </summary>
	[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.Update))]
	public static class EnemyHudPatch
	{
		internal static bool Available { get; private set; }

		/// <summary>
		/// Shared buffer of this frame's tethered bars; the guis laid out last frame.
		/// </summary>
		private static readonly List<PhantomBars.Bar> Bars = new List<PhantomBars.Bar>();
		private static readonly HashSet<GameObject> Laid = new HashSet<GameObject>();

		internal static void Tick()
		{
			bool available = Plugin.NativeRulesReady && Plugin.AllowsUi && WildbloodModules.Active(WildbloodModule.Display);
			// Going off takes every line and bar back once.
			if (Available && !available) Reset();
			Available = available;
		}

		internal static void Reset()
		{
			Available = false;
			TraitLine.InHudUpdate = false;
			if (EnemyHud.instance != null)
				foreach (EnemyHud.HudData data in EnemyHud.instance.m_huds.Values)
				{
					TraitLine line = data.m_gui != null ? data.m_gui.GetComponent<TraitLine>() : null;
					if (line != null) line.Remove();
					StarBadge badge = data.m_gui != null ? data.m_gui.GetComponent<StarBadge>() : null;
					if (badge != null) badge.Remove();
				}
			foreach (GameObject gui in Laid) PhantomBarShape.Restore(gui, true);
			Laid.Clear();
			Bars.Clear();
		}

		/// <summary>
		/// While the huds are placed, names read plain where a trait line shows.
		/// </summary>
		private static void Prefix() => TraitLine.InHudUpdate = Available;

		private static void Postfix(EnemyHud __instance)
		{
			if (Available) Guard.Run("EnemyHud.Update traits", Draw, __instance);
		}

		private static void Finalizer() => TraitLine.InHudUpdate = false;

		private static void Draw(EnemyHud hud)
		{
			Bars.Clear();
			foreach (EnemyHud.HudData data in hud.m_huds.Values)
			{
				if (data.m_gui == null || data.m_character == null) continue;
				EliteController controller = ReadyElites.Of(data.m_character);
				if (controller != null)
				{
					Guard.Run("EnemyHud trait line", TraitLine.Apply, data, controller);
					Guard.Run("EnemyHud star badge", StarBadge.Apply, data, controller);
				}
				else
				{
					// A creature that is no longer a ready elite loses its line and its stars.
					TraitLine line = data.m_gui.GetComponent<TraitLine>();
					if (line != null) line.Remove();
					StarBadge badge = data.m_gui.GetComponent<StarBadge>();
					if (badge != null) badge.Remove();
				}
				if (TetherBars.IsTethered(data.m_character, out ZDOID id)) Bars.Add(new PhantomBars.Bar { Id = id, Gui = data.m_gui });
			}
			// A bar out of the line since last frame goes back to its own place.
			foreach (GameObject gui in Laid)
				if (gui != null && !Bars.Exists(bar => bar.Gui == gui)) PhantomBarShape.Restore(gui, true);
			Laid.Clear();
			foreach (PhantomBars.Bar bar in Bars) Laid.Add(bar.Gui);
			TetherBars.Layout(Bars);
		}
	}
}
