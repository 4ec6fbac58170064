using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Config;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Writes the star names into the hover name of any elite in reach, so
	/// anything that reads character.GetHoverName() carries them.
	/// Guarded and gated by the trait name setting.
	/// </summary>
	[HarmonyPatch(typeof(Character), "GetHoverName")]
	public static class HoverNamePatch
	{
		/// <summary>
		/// Set only while Plain runs, so the postfix hands back the game's own name untouched.
		/// </summary>
		private static bool bypass;

		/// <summary>
		/// The game's own name, read without the change below, for anyone that
		/// needs the character they're actually looking at.
		/// </summary>
		internal static string Plain(Character character)
		{
			bypass = true;

			try
			{
				return character.GetHoverName();
			}
			finally
			{
				// Cleared in finally, so a throw inside GetHoverName cannot leave every later name
				// undecorated.
				bypass = false;
			}
		}

		private static void Postfix(Character __instance, ref string __result)
		{
			if (bypass || TraitLine.ShowsPlainName(__instance))
				return;

			if (EnemyHudPatch.Available && Configuration.ShowTraitNames.Value)
				__result = Guard.Run("Character.GetHoverName", Decorate, __instance, __result);
		}

		private static string Decorate(Character character, string name)
		{
			EliteController elite = ReadyElites.Of(character);

			if (elite == null || !Within(character) || Disguise.Holds(character))
				return name;

			return elite.Name.Decorate(elite.Traits, name);
		}

		internal static bool Within(Character character)
		{
			float range = Configuration.NameplateDistance.Value;
			Player local = Player.m_localPlayer;

			// A range of zero or less, or no local player, means no distance limit at all.
			if (range <= 0f || local == null)
				return true;

			UnityEngine.Vector3 gap = local.transform.position - character.transform.position;

			// Squared lengths avoid a square root; a range of 10 admits a squared gap up to 100.
			return gap.sqrMagnitude <= range * range;
		}
	}
}
