using System;
using System.Linq;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Adapters;
using ZalraRia.Wildblood.Adopted.Breeding;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A tame's birth, while no breeding mod owns it: the young or the egg its mother brings forth
	/// is claimed, takes its stars from its parents and the keeper's bonus, and carries the rolled
	/// mutation with its mother's modifiers and biome.
	/// </summary>
	[HarmonyPatch]
	internal static class BirthPatch
	{
		/// <summary>The birth in progress: its lineage call, the parents, and the child once rolled.</summary>
		internal sealed class Birth
		{
			internal Lineage.Call Call;
			internal Character Mother;
			internal Character Sire;
			internal CreatureTraits Child;
		}

		// A newborn, a hatchling and a grown creature all wake inside the call that makes them.
		[HarmonyPatch(typeof(Character), "Awake")]
		[HarmonyPostfix]
		private static void Woke(Character __instance) => Guard.Run("Character.Awake lineage", Lineage.Claim, __instance);

		[HarmonyPatch(typeof(Procreation), "Procreate")]
		[HarmonyPrefix]
		private static void Before(Procreation __instance, out Birth __state)
		{
			__state = null;
			try
			{
				// Only the owner of a pregnant mother can give birth in this call.
				if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || __instance.m_offspring == null ||
					__instance.m_character == null || !RuleState.Active.Breeding.Enabled || !__instance.IsPregnant()) return;
				var birth = new Birth { Mother = __instance.m_character, Sire = Partner(__instance) };
				birth.Call = Lineage.Begin(_ => Blob(birth), Utils.GetPrefabName(__instance.m_offspring), __instance.m_offspring.GetComponent<ItemDrop>() != null);
				__state = birth;
			}
			catch (Exception exception) { Guard.Report(exception, "Procreation.Procreate birth"); }
		}

		[HarmonyPatch(typeof(Procreation), "Procreate")]
		[HarmonyPostfix]
		private static void After(Birth __state)
		{
			if (__state != null) Guard.Run("Procreation.Procreate birth", Settle, __state);
		}

		[HarmonyPatch(typeof(Procreation), "Procreate")]
		[HarmonyFinalizer]
		private static Exception Done(Exception __exception, Birth __state)
		{
			// Runs even when the game's call threw, so the call never stays on the stack.
			Lineage.End(__state?.Call);
			return __exception;
		}

		/// <summary>
		/// Rolls the claimed child, sets its level (or the egg's) when offspring inherit stars, then
		/// lets the lineage write its traits.
		/// </summary>
		private static void Settle(Birth birth)
		{
			Lineage.Call call = birth.Call;
			if (call.Creature != null || call.Egg != null)
			{
				ZDO mother = birth.Mother.m_nview.GetZDO();
				CreatureTraits dam = TraitStore.Load(mother);
				CreatureTraits sire = birth.Sire != null ? TraitStore.Load(birth.Sire.m_nview.GetZDO()) : null;
				Character grown = call.Creature ?? call.Egg.GetComponent<EggGrow>()?.m_grownPrefab?.GetComponent<Character>();
				birth.Child = KeeperBonus.Apply(mother, Inheritance.Offspring(dam, sire, RuleState.Active, grown != null ? MutationBars.Of(grown) : 0), dam, sire);
				if (OffspringStarsCapability.Allow())
				{
					int level = StarMath.LevelOfStars(birth.Child.Stars);
					if (call.Creature != null) call.Creature.SetLevel(level);
					else { call.Egg.m_itemData.m_quality = level; call.Egg.Save(); }
				}
			}
			Lineage.Complete(call);
			if (call.Creature != null && call.Creature.m_nview.IsOwner())
				call.Creature.m_nview.GetZDO().Set(TraitKeys.Source, (int)SpawnSource.Breeding);
			// A young one left at the game's level is parked there with the stars it rolled.
			if (birth.Child != null && call.Creature != null && call.Creature.m_nview.IsOwner() && !OffspringStarsCapability.Allow())
				TameGameLevel.Park(call.Creature.m_nview.GetZDO(), birth.Child.Stars);
		}

		/// <summary>The child's mutation over the mother's modifiers and biome.</summary>
		private static string Blob(Birth birth)
		{
			TraitBlob.TryDecode(NativeTraitsCapability.Read(birth.Mother), out TraitSet mother);
			return TraitBlob.Encode(new TraitSet(birth.Child?.Mask ?? 0, mother.Modifiers, mother.Biome));
		}

		/// <summary>The nearest other living tame of the mother's kind within the game's check range.</summary>
		private static Character Partner(Procreation procreation)
		{
			string kind = Utils.GetPrefabName(procreation.gameObject);
			Vector3 at = procreation.transform.position;
			return Character.GetAllCharacters()
				.Where(c => c != null && c != procreation.m_character && !c.IsDead() && c.IsTamed() && Utils.GetPrefabName(c.gameObject) == kind &&
					c.m_nview != null && c.m_nview.IsValid() && Vector3.Distance(c.transform.position, at) <= procreation.m_totalCheckRange)
				.OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
		}
	}
}
