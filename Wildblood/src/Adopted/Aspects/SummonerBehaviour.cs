using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Stars;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Summoner boss calls up a wave each time it loses another every percent of its max health: the
/// count of creatures from its summons list (per boss in the rules), each with the stars given. The
/// waves called are kept on its ZDO.
/// </summary>
public sealed class SummonerBehaviour : MonoBehaviour
{
	private const float CheckEvery = 0.5f;
	private const float Apart = 3f;
	private EliteController _controller;
	private float _nextCheck;

	private void Awake() => _controller = GetComponent<EliteController>();

	private void Update()
	{
		if (Time.time < _nextCheck) return;
		_nextCheck = Time.time + CheckEvery;
		AdoptedLibs.PatchGuard.Guard.Run("SummonerBehaviour.Update", Step);
	}

	private void Step()
	{
		if (_controller == null || !_controller.Ready || !_controller.IsOwner() || _controller.Creature.IsDead()) return;
		float every = AspectMath.Power(Aspect.Summoner, "every");
		if (every <= 0f || ZNetScene.instance == null
			|| !RuleState.Active.Boss.Aspects.Bosses.TryGetValue(Utils.GetPrefabName(gameObject), out BossAspectRule rule) || rule.Summons.Count == 0)
			return;
		Character boss = _controller.Creature;
		float lost = (1f - boss.GetHealth() / Mathf.Max(1f, boss.GetMaxHealth())) * 100f;
		ZDO zdo = _controller.View.GetZDO();
		int done = TraitKeys.Int(zdo, TraitKeys.SummonWaves);
		if (Mathf.FloorToInt(lost / every) <= done) return;
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.SummonWaves, done + 1);
		int stars = Mathf.Max(0, Mathf.RoundToInt(AspectMath.Power(Aspect.Summoner, "stars")));
		for (int i = Mathf.RoundToInt(AspectMath.Power(Aspect.Summoner, "count")); i > 0; i--)
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(rule.Summons[Random.Range(0, rule.Summons.Count)]);
			if (prefab == null || prefab.GetComponent<Character>() == null) continue;
			Vector2 side = Random.insideUnitCircle.normalized * (Apart + boss.GetRadius());
			GameObject made = Instantiate(prefab, transform.position + new Vector3(side.x, 0f, side.y), Quaternion.identity);
			ZNetView view = made.GetComponent<ZNetView>();
			if (view == null || !view.IsValid()) continue;
			// The creature's own controller takes the stars it is handed as its roll.
			view.GetZDO().Set(TraitKeys.Source, (int)SpawnSource.Ability);
			TraitStore.SetSire(view.GetZDO(), new CreatureTraits(stars, 0));
			if (stars > 0) made.GetComponent<Character>().SetLevel(StarMath.LevelOfStars(stars));
		}
	}
}
