using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// What a creature's owner settles as it dies: a boss's defeat and material reward, the
	/// descendant count, and the death acts of its mutations: splintering, the bloated blast, the
	/// thief's pouch and the gilded bonus.
	/// </summary>
	[HarmonyPatch(typeof(Character), "OnDeath")]
	public static class DeathPatch
	{
		private const int Splinters = 2;
		private static readonly string[] BlastWords = { "explosion", "blast" };
		private static readonly string[] WarningWords = { "smoke" };

		/// <summary>The bloated blast of the creature dying now, for its ragdoll to carry.</summary>
		internal static Fuse Current;

		/// <summary>One pending bloated blast and the corpse it removes.</summary>
		internal sealed class Fuse
		{
			internal Vector3 At;
			internal BlastSpec Spec;
			internal float Delay;
			internal ZDOID Corpse = ZDOID.None;
		}

		/// <summary>The reward plan opened for this death, closed again when the death is done.</summary>
		public sealed class Dying
		{
			internal BossMaterialRewards.Context Reward;
		}

		private static void Prefix(Character __instance, out Dying __state)
		{
			__state = null;
			Current = null;
			if (__instance == null || __instance.IsDead() || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
				return;

			try
			{
				DescendantRegistry.Died(__instance);
				EliteController controller = ReadyElites.Of(__instance);
				ZDO zdo = __instance.m_nview.GetZDO();
				var pouch = PouchStore.Load(zdo);
				if (pouch.Count != 0)
					PouchDrop.DropAll(pouch, __instance.transform.position, zdo.m_uid, zdo, true);
				if (controller == null)
					return;

				__state = new Dying { Reward = BossMaterialRewards.Begin(__instance, controller) };
				BossProgress.Death fact = BossProgress.Prepare(__instance, controller, zdo, true);
				if (fact != null && fact.Terminal)
					BossProgress.Complete(fact);

				CreatureTraits traits = controller.Traits;
				if (traits.Has(Mutation.Splintering))
					Splinter(controller, zdo);
				if (traits.Has(Mutation.Bloated))
					Arm(controller);
				if (traits.Has(Mutation.Gilded))
					GildedBehaviour.Drop(controller, __instance.transform.position);
			}
			catch (Exception e)
			{
				Guard.Report(e, "Character.OnDeath wildblood");
			}
		}

		private static Exception Finalizer(Exception __exception, Dying __state)
		{
			if (__state != null)
				BossMaterialRewards.End(__state.Reward);
			Current = null;
			return __exception;
		}

		/// <summary>
		/// The dying creature falls into two, each rolling its stars down from the parent's. A
		/// splinter with no stars left no longer splinters. The max generations and max descendants
		/// cap the line when above zero.
		/// </summary>
		private static void Splinter(EliteController controller, ZDO zdo)
		{
			var rules = controller.Rules;
			CreatureTraits traits = controller.Traits;
			int generation = TraitKeys.Int(zdo, TraitKeys.Generation);
			if (traits.Stars <= 0 && generation > 0)
				return;
			int maxGenerations = Mathf.RoundToInt(rules.PowerOf(Mutation.Splintering, "max generations"));
			if (maxGenerations > 0 && generation >= maxGenerations)
				return;
			string root = zdo.GetString(TraitKeys.CascadeRoot, "");
			if (root.Length == 0)
				root = Utils.GetPrefabName(controller.gameObject) + ":" + zdo.m_uid.UserID + ":" + zdo.m_uid.ID;
			int count = Splinters;
			int maxDescendants = Mathf.RoundToInt(rules.PowerOf(Mutation.Splintering, "max descendants"));
			if (maxDescendants > 0)
				count = Mathf.Min(count, maxDescendants - DescendantRegistry.Count(root));
			GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(controller.gameObject)) : null;
			if (prefab == null)
				return;

			for (int i = 0; i < count; i++)
			{
				Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized;
				GameObject child = UnityEngine.Object.Instantiate(prefab, controller.transform.position + new Vector3(offset.x, 0f, offset.y), controller.transform.rotation);
				ZNetView view = child.GetComponent<ZNetView>();
				if (view == null || !view.IsValid())
					continue;
				int stars = SplinterTable.RollChildStars(traits.Stars);
				int mask = stars > 0 ? traits.Mask : traits.Mask & ~Wildblood.Traits.Mutations.Bit(Mutation.Splintering);
				ZDO copy = view.GetZDO();
				TraitStore.SetSire(copy, new CreatureTraits(stars, mask));
				copy.Set(TraitKeys.Generation, generation + 1);
				copy.Set(TraitKeys.CascadeRoot, root);
				DescendantRegistry.Register(root, child);
			}
			Log.Diag($"{controller.name} splintered into {count} (generation {generation + 1})");
		}

		/// <summary>
		/// Shows the warning where the bloated creature fell and lights the fuse; the blast comes
		/// after the delay and takes the corpse with it.
		/// </summary>
		private static void Arm(EliteController controller)
		{
			var rules = controller.Rules;
			var traits = controller.Traits;
			Vector3 at = controller.Creature.GetCenterPoint();
			var fuse = new Fuse
			{
				At = at,
				Delay = Mathf.Max(0f, rules.PowerOf(Mutation.Bloated, "delay")),
				Spec = new BlastSpec(Mathf.Max(0f, Enhance.Magnitude(rules, traits, Mutation.Bloated, "damage")),
					Mathf.Max(0f, Enhance.Magnitude(rules, traits, Mutation.Bloated, "radius")), traits.Stars,
					rules.PrefabOf(Mutation.Bloated, "blast effect"), rules.PrefabOf(Mutation.Bloated, "blast sound"))
			};
			Current = fuse;
			if (!BlinkEffects.Headless())
				CosmeticClone.Spawn(EffectResolver.Resolve(rules.PrefabOf(Mutation.Bloated, "warning effect"), WarningWords, "Bloated warning effect"), null, at, false);
			if (ZNetScene.instance != null)
				ZNetScene.instance.StartCoroutine(Burn(fuse));
		}

		private static IEnumerator Burn(Fuse fuse)
		{
			yield return new WaitForSeconds(fuse.Delay);
			Guard.Run("Bloated blast", Blast, fuse);
		}

		/// <summary>Every living character within the radius takes the blast's damage.</summary>
		private static void Blast(Fuse fuse)
		{
			BlastSpec spec = fuse.Spec;
			if (!BlinkEffects.Headless())
			{
				CosmeticClone.Spawn(EffectResolver.Resolve(spec.Effect, BlastWords, "Bloated blast effect"), null, fuse.At, false);
				CosmeticClone.Sound(EffectResolver.ResolveSound(spec.Sound, BlastWords, "Bloated blast sound"), fuse.At);
			}
			foreach (Character character in Character.GetAllCharacters().ToArray())
			{
				if (character == null || character.IsDead() || (character.transform.position - fuse.At).sqrMagnitude > spec.Radius * spec.Radius)
					continue;
				var hit = new HitData();
				hit.m_damage.m_blunt = spec.Damage;
				hit.m_point = character.GetCenterPoint();
				hit.m_dir = (character.transform.position - fuse.At).normalized;
				hit.m_pushForce = spec.Radius;
				character.Damage(hit);
			}
			if (fuse.Corpse != ZDOID.None)
				CorpseBurst.Burst(fuse.Corpse);
		}
	}
}
