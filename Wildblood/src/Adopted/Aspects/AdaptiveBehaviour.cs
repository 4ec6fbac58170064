using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// An Adaptive boss hardens against the damage type that has hurt it most within the window. The
/// owner decides and keeps the type on the boss's ZDO, so a new owner takes it over.
/// </summary>
public sealed class AdaptiveBehaviour : MonoBehaviour
{
	private readonly AdaptiveWindow _window = new();
	private EliteController _controller;

	private void Awake() => _controller = GetComponent<EliteController>();

	/// <summary>The type the boss is hardened against now.</summary>
	public AdaptiveType Current
	{
		get
		{
			ZNetView view = _controller != null ? _controller.View : null;
			if (view == null || !view.IsValid()) return AdaptiveType.None;
			int stored = TraitKeys.Int(view.GetZDO(), TraitKeys.Adapted);
			return stored > 0 && stored <= (int)AdaptiveType.Spirit ? (AdaptiveType)stored : AdaptiveType.None;
		}
	}

	/// <summary>Adds one blow's damage, as the boss really takes it, and adapts to the dominant type.</summary>
	public void Record(HitData.DamageTypes damage)
	{
		if (_controller == null || !_controller.IsOwner()) return;
		float now = Time.time;
		for (var type = AdaptiveType.Blunt; type <= AdaptiveType.Spirit; type++)
			_window.Add(now, type, AdaptiveTypes.Of(damage, type));
		AdaptiveType current = Current;
		AdaptiveType next = _window.Dominant(now, AspectMath.Power(Aspect.Adaptive, "window"), current);
		if (next == current) return;
		ZDO zdo = _controller.View.GetZDO();
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.Adapted, (int)next);
	}
}
