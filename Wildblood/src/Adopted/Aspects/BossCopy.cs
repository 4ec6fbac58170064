using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// Copies of a boss its Aspects call up: a Twin's twin, a Tethered boss's partner, a Phantom's
/// phantoms, an Echoing boss's echo. A copy takes the boss's stars and Aspects, its encounter token and its link; its own
/// controller settles it from these.
/// </summary>
public static class BossCopy
{
	private const float Apart = 4f;

	/// <summary>A copy of the boss linked as kind says (Twin, Tethered, Phantom or Echoing); null when none could be made.</summary>
	public static Character Make(EliteController boss, Aspect kind)
	{
		GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(boss.gameObject)) : null;
		if (prefab == null || boss.View == null || !boss.View.IsValid()) return null;
		Vector2 side = Random.insideUnitCircle.normalized * Apart;
		GameObject body = Object.Instantiate(prefab, boss.transform.position + new Vector3(side.x, 0f, side.y), boss.transform.rotation);
		Character copy = body.GetComponent<Character>();
		ZNetView view = body.GetComponent<ZNetView>();
		if (copy == null || view == null || !view.IsValid())
		{
			Object.Destroy(body);
			return null;
		}
		ZDO parent = boss.View.GetZDO(), zdo = view.GetZDO();
		CreatureTraits traits = boss.Traits;
		TraitStore.SetSire(zdo, new CreatureTraits(traits.Stars, 0));
		zdo.Set(TraitKeys.Aspect, (int)traits.Aspect);
		zdo.Set(TraitKeys.AspectExtra, traits.ExtraAspects);
		BossProgress.Inherit(parent, zdo);
		switch (kind)
		{
			case Aspect.Twin:
				AspectStore.SetTwin(zdo, parent.m_uid);
				AspectStore.SetTwin(parent, zdo.m_uid);
				break;
			case Aspect.Tethered:
				AspectStore.SetTether(zdo, parent.m_uid);
				AspectStore.SetTether(parent, zdo.m_uid);
				break;
			case Aspect.Echoing:
				AspectStore.SetEchoOf(zdo, parent.m_uid);
				break;
			default:
				AspectStore.SetPhantomOf(zdo, parent.m_uid);
				break;
		}
		return copy;
	}
}
