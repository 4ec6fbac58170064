/*
 * Patches Character.RPC_Damage. The prefix records a player's health before the hit, and the
 * postfix runs the wear only when the hit lowered that health, so blocked or harmless blows cost
 * nothing. The amount of wear comes from the attacker's Corrodent durability magnitude.
 */
using System.Globalization;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A Corrodent creature's blow that takes health from a player wears each item the player has
	/// equipped by its durability, and tells the player what is left of each.
	/// </summary>
	[HarmonyPatch(typeof(Character), "RPC_Damage")]
	public static class CorrodentPatch
	{
		/// <summary>
		/// A player with a valid view records its health before the hit; anything else records 0.
		/// </summary>
		private static void Prefix(Character __instance, out float __state) =>
			__state = __instance is Player && __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.GetHealth() : 0f;

		private static void Postfix(Character __instance, HitData hit, float __state)
		{
			if (__instance is Player player && hit != null && __instance.GetHealth() < __state)
				Guard.Run("Character.RPC_Damage corrodent", Wear, player, hit);
		}

		private static void Wear(Player player, HitData hit)
		{
			EliteController corrodent = ReadyElites.Of(hit.GetAttacker());
			if (corrodent == null || !corrodent.Traits.Has(Mutation.Corrodent)) return;
			float wear = Mathf.Max(0f, Enhance.Magnitude(corrodent.Rules, corrodent.Traits, Mutation.Corrodent, "durability"));
			if (wear <= 0f) return;
			foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
			{
				if (!item.m_equipped || item.m_durability <= 0f) continue;
				// Each equipped item loses the same amount, floored at 0: 50 with a wear of 12
				// leaves 38. Items already at 0 are skipped.
				item.m_durability = Mathf.Max(0f, item.m_durability - wear);
				if (player != Player.m_localPlayer) continue;
				string name = global::Localization.instance != null ? global::Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
				// The remaining durability is rounded up for the message, so 7.2 shows as 8, and
				// only the local player is told.
				WildbloodText.TopLeft(WildbloodText.Format("corrodent_wear", name, Mathf.CeilToInt(item.m_durability).ToString(CultureInfo.CurrentCulture)));
			}
		}
	}
}
