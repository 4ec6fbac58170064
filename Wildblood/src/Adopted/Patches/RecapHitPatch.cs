using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Recap;
using static ZalraRia.Wildblood.Adopted.Patches.SafeCall;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// Where the local hero's hits are recorded: reading the damage at its source is what lets
	/// the recap attribute each blow.
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
	public static class RecapHitPatch
	{
		private static void Prefix(Character __instance, out float __state)
		{
			// -1 marks a hit not to record: recording off, not the local hero, or already dead.
			__state = WildbloodRecap.Recording && __instance == Player.m_localPlayer && !__instance.IsDead() ? __instance.GetHealth() : -1f;
		}

		private static void Postfix(Character __instance, HitData hit, float __state)
		{
			// Recorded only when health fell: 80 before and 65 after is recorded, 80 and 80 is
			// not.
			if (WildbloodRecap.Recording && __state > 0f && __instance.GetHealth() < __state)
				Run("Character.ApplyDamage death recap", (Character player, HitData blow) => HitLog.Record((Player)player, blow), __instance, hit);
		}
	}

	/// <summary>
	/// Notes the source of a hit on the local hero once the damage RPC has attached it.
	/// </summary>
	public static class RecapSourcePatch
	{
		internal static void Note(Character victim, HitData hit)
		{
			if (WildbloodRecap.Recording && hit != null && victim == Player.m_localPlayer)
				Run("Character.RPC_Damage death recap", (HitData blow) => HitLog.NoteSource(blow), hit);
		}
	}
}
