using System.Collections.Generic;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Horde;
using ZalraRia.Wildblood.Adopted.Loot;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Scales drops per star and resolves rule drop outcomes. The mob's level is held at 1 while
	/// the native roll runs, so every drop block draws as it would for a normal mob, then the level
	/// is restored and the rework applies the stars to the result.
	/// </summary>
	[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
	public static class LootPatch
	{
		/// <summary>
		/// One held level. Previous chains nested holds; Held makes Restore safe to call from the
		/// finalizer and both postfixes.
		/// </summary>
		public sealed class LevelHold
		{
			public Character Character;
			public int Level;
			public int NativeLevel;
			public LevelHold Previous;
			public bool Held;

			public void Restore()
			{
				if (!Held)
					return;

				// Cleared first, so the second and third Restore calls for the same roll do
				// nothing.
				Held = false;

				if (Character != null)
					Character.m_level = Level;

				// Only the hold on top unlinks itself; if a newer hold sits above it, the map is
				// left for that one.
				if (Character is null || !Holds.TryGetValue(Character, out LevelHold current) || current != this)
					return;

				// Handing back Previous lets an outer roll still restore the level it saw.
				if (Previous == null)
					Holds.Remove(Character);
				else
					Holds[Character] = Previous;
			}
		}

		/// <summary>Live holds, so a nested roll restores to the level before it.</summary>
		private static readonly Dictionary<Character, LevelHold> Holds = new();

		/// <summary>
		/// Priority First, so the level is held before any other prefix reads it.
		/// </summary>
		[HarmonyPriority(Priority.First)]
		private static void Prefix(CharacterDrop __instance, out LevelHold __state)
		{
			__state = null;

			if (!WildbloodModules.Active(WildbloodModule.Loot))
				return;

			Character character = __instance != null ? __instance.m_character : null;
			EliteController elite = character != null ? character.GetComponent<EliteController>() : null;

			if (elite == null || !elite.LootReady || elite.View == null || !elite.View.IsValid() || !elite.View.IsOwner())
				return;

			Holds.TryGetValue(character, out LevelHold previous);
			// In a nested roll m_level already reads 1, so the native level comes from the outer
			// hold.
			int nativeLevel = previous != null ? previous.NativeLevel : character.m_level;

			if (elite.LootOnly)
			{
				// The stars are re-judged here against the native level.
				elite.RefreshLootIdentity(nativeLevel);

				// With loot mode Vanilla nothing is held and the native roll sees the real level.
				if (RuleState.Active.Loot.Mode == Wildblood.Loot.LootMode.Vanilla)
					return;
			}
			else if (elite.KeepsNativeLevel || RuleState.Active.KeepsLevel(elite.Traits.Stars, character.IsBoss()))
				return;

			__state = new LevelHold { Character = character, Level = character.m_level, NativeLevel = nativeLevel, Previous = previous, Held = true };
			Holds[character] = __state;
			// Every drop block now draws as for a normal mob; the stars are applied afterwards.
			character.m_level = 1;
		}

		/// <summary>
		/// Restores even when the roll throws, and passes the exception on unchanged.
		/// </summary>
		private static System.Exception Finalizer(System.Exception __exception, LevelHold __state)
		{
			__state?.Restore();
			return __exception;
		}

		/// <summary>
		/// Priority First, so the level is back before any other postfix reads the mob.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPriority(Priority.First)]
		private static void RestoreLevel(LevelHold __state)
		{
			__state?.Restore();
		}

		/// <summary>Priority Last, so the rework runs after every other postfix.</summary>
		[HarmonyPriority(Priority.Last)]
		private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result, LevelHold __state)
		{
			__state?.Restore();
			Guard.Run("CharacterDrop.GenerateDropList", Rework, __instance, __result);
		}

		private static void Rework(CharacterDrop drop, List<KeyValuePair<GameObject, int>> result)
		{
			if (drop == null || result == null)
				return;

			if (!WildbloodModules.Active(WildbloodModule.Loot))
			{
				// Horde loot still applies when trait loot is off, and on every path below.
				HordeLoot.Apply(drop, result);

				return;
			}

			Character character = drop.m_character;
			EliteController elite = character != null ? character.GetComponent<EliteController>() : null;

			if (elite == null || !elite.LootReady || result == null || elite.View == null || !elite.View.IsValid() || !elite.View.IsOwner())
			{
				HordeLoot.Apply(drop, result);

				return;
			}

			// Withheld loot skips the star rework but still gets horde loot.
			if (!TetherLoot.Withhold(drop, elite, result))
				LootEngine.Rework(drop, elite, result);

			HordeLoot.Apply(drop, result);
		}
	}
}
