using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>A Mending boss heals itself: each second the regen percent of its max health, on its owner.</summary>
public sealed class MendingBehaviour : MonoBehaviour
{
	private EliteController _controller;

	private void Awake() => _controller = GetComponent<EliteController>();

	private void Update()
	{
		if (_controller == null || !_controller.Ready || !_controller.IsOwner() || _controller.Creature.IsDead()) return;
		Character boss = _controller.Creature;
		float max = boss.GetMaxHealth(), health = boss.GetHealth();
		if (health <= 0f || health >= max) return;
		boss.SetHealth(Mathf.Min(max, health + max * Mathf.Max(0f, AspectMath.Power(Aspect.Mending, "regen")) / 100f * Time.deltaTime));
	}
}
