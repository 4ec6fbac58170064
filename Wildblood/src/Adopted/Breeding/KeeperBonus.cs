/*
 * Raises a child's stars by a boost stored on the ZDO, capped at one above the higher parent's
 * stars, or at zero when stars are disabled.
 */
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Breeding;

internal static class KeeperBonus
{
	public const string StarUpKey = "grindstone_star_up";

	public static CreatureTraits Apply(ZDO zdo, CreatureTraits child, CreatureTraits mother, CreatureTraits? sire)
	{
		int boost = zdo.GetInt(StarUpKey);
		if (boost <= 0) return child;
		bool starsAllowed =
			Plugin.Settings == null
			|| Plugin.Settings.Get(WildbloodSettings.Traits.TamedStars);
		bool enabled = RuleState.Active.CreatureStars && starsAllowed;
		int limit = enabled ? Mathf.Max(mother.Stars, sire?.Stars ?? 0) + 1 : 0;
		int stars = Mathf.Min(child.Stars + boost, limit);
		// When the cap allows no gain, the stored boost is cleared.
		if (stars <= child.Stars)
		{
			zdo.Set(StarUpKey, 0);
			return child;
		}
		return new(stars, child.Mask);
	}
}
