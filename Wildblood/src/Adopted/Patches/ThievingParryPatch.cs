using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Remembers each hit a humanoid blocked, so a blocked blow neither steals nor roots.
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
	public static class ThievingParryPatch
	{
		private static readonly ConditionalWeakTable<HitData, object> Blocked = new ConditionalWeakTable<HitData, object>();
		private static readonly object Mark = new object();

		/// <summary>The hit was blocked.</summary>
		public static bool Parried(HitData hit) => hit != null && Blocked.TryGetValue(hit, out _);

		private static void Postfix(HitData hit, bool __result)
		{
			if (__result && hit != null && !Blocked.TryGetValue(hit, out _))
				Blocked.Add(hit, Mark);
		}
	}
}
