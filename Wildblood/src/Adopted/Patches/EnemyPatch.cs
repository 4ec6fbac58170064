using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A Devouring creature leaves players be until one strikes it: till then a player and it are
	/// no enemies of each other. Once provoked, the game's own verdict applies again.
	/// </summary>
	[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy))]
	public static class EnemyPatch
	{
		private static void Postfix(Character a, Character b, ref bool __result)
		{
			// Only a true verdict is overridden; a false one stays false.
			if (__result && a != null && b != null && (Unprovoked(a) && b.IsPlayer() || Unprovoked(b) && a.IsPlayer()))
				__result = false;
		}

		private static bool Unprovoked(Character creature) =>
			Devourers.BehaviourOf(creature) is DevourBehaviour devourer && devourer.enabled && !devourer.IsProvoked;
	}
}
