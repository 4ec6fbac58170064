using System.Linq;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A Phantom boss splits off phantom copies of itself as its health falls through each split
/// point, per player near: the split points are percents of its max health, taken in order, and
/// the count done is kept on its ZDO.
/// </summary>
public sealed class PhantomBehaviour : MonoBehaviour
{
	private const float CheckEvery = 0.5f;
	private const float PlayersNear = 100f;
	private EliteController _controller;
	private float _nextCheck;

	private void Awake() => _controller = GetComponent<EliteController>();

	private void Update()
	{
		if (Time.time < _nextCheck) return;
		_nextCheck = Time.time + CheckEvery;
		AdoptedLibs.PatchGuard.Guard.Run("PhantomBehaviour.Update", Step);
	}

	private void Step()
	{
		if (_controller == null || !_controller.Ready || !_controller.IsOwner() || _controller.Creature.IsDead()) return;
		float[] splits = RuleState.Active.Boss.AspectPower.TryGetValue(Aspect.Phantom, out var power) && power.TryGetValue("split at", out var points)
			? points.OrderByDescending(point => point).ToArray() : System.Array.Empty<float>();
		ZDO zdo = _controller.View.GetZDO();
		int done = TraitKeys.Int(zdo, TraitKeys.PhantomSplits);
		if (done >= splits.Length) return;
		Character boss = _controller.Creature;
		if (boss.GetHealth() > boss.GetMaxHealth() * splits[done] / 100f) return;
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.PhantomSplits, done + 1);
		int count = Mathf.Max(1, Player.GetPlayersInRangeXZ(transform.position, PlayersNear)) * Mathf.Max(0, Mathf.RoundToInt(AspectMath.Power(Aspect.Phantom, "per player")));
		for (int i = 0; i < count; i++) BossCopy.Make(_controller, Aspect.Phantom);
	}
}
