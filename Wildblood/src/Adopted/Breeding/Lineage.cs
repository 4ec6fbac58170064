/*
 * Tracks nested breeding calls so that a creature or egg spawned during one receives traits
 * afterward. Begin pushes a Call linked to the previous one. Claim and Notice record the first
 * matching non-player creature of the call's prefab, or its egg when eggs are watched. Complete
 * writes traits onto whichever was captured and must run before End pops the call, since it checks
 * that the call is still current. Nothing is recorded or written unless the fallback ownership
 * flag is active.
 */
using System;
using ZalraRia.Wildblood.Adopted.Adapters;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Breeding;

internal static class Lineage
{
	private static Call? current;

	internal static Call Begin(Func<int, string> source, string prefab, bool watchEggs = false) => current = new(current, source, prefab, watchEggs);

	internal static void End(Call? call)
	{
		// The stack is popped only when this call is on top, so ending a call that is no longer
		// current changes nothing.
		if (call != null && current == call) current = call.Previous;
	}

	public static void Claim(Character character)
	{
		Call? call = current;
		if (call == null || !ShepherdBreedingOwnership.FallbackActive) return;
		if (call.Creature != null || call.Egg != null || character.IsPlayer() || Utils.GetPrefabName(character.gameObject) != call.Prefab) return;
		call.Creature = character;
	}

	public static void Notice(ItemDrop item)
	{
		Call? call = current;
		if (call != null && ShepherdBreedingOwnership.FallbackActive && call.WatchEggs && call.Egg == null && call.Creature == null && Utils.GetPrefabName(item.gameObject) == call.Prefab) call.Egg = item;
	}

	internal static void Complete(Call? call)
	{
		if (call == null || call.Completed || current != call) return;
		call.Completed = true;
		if (!ShepherdBreedingOwnership.FallbackActive) return;
		try
		{
			if (call.Creature != null && Owned(call.Creature.m_nview))
				NativeTraitsCapability.Apply(call.Creature, call.Source(call.Creature.GetLevel()));
			else if (call.Egg != null
					&& Owned(call.Egg.m_nview)
					&& call.Egg.GetComponent<EggGrow>() != null)
			{
				var data = call.Egg.m_itemData.m_customData;
				// An egg that already carries any trait key keeps its data untouched.
				if (data.ContainsKey(TraitKeys.Blob)
						|| data.ContainsKey(TraitKeys.EggTraits)
						|| data.ContainsKey(TraitKeys.Legacy(TraitKeys.EggTraits)))
					return;
				// The egg's item quality goes to the source where a creature passes its level, and
				// the state is encoded and then decoded before it is stored.
				string state = call.Source(call.Egg.m_itemData.m_quality);
				data[TraitKeys.Blob] = NativeTraitsCapability.EggDecode(NativeTraitsCapability.EggEncode(state));
				call.Egg.Save();
			}
		}
		catch (Exception exception)
		{
			Guard.Report(exception, "breeding: minimum trait carry");
		}
	}

	private static bool Owned(ZNetView? view) => view != null && view.IsValid() && view.IsOwner();

	public sealed class Newborn(CreatureTraits traits, Heightmap.Biome biome)
	{
		public readonly CreatureTraits Traits = traits;
		public readonly Heightmap.Biome Biome = biome;
	}

	internal sealed class Call(Call? previous, Func<int, string> source, string prefab, bool watchEggs)
	{
		internal readonly Call? Previous = previous;
		internal readonly Func<int, string> Source = source;
		internal readonly string Prefab = prefab;
		internal readonly bool WatchEggs = watchEggs;
		internal Character? Creature;
		internal ItemDrop? Egg;
		internal bool Completed;
	}
}
