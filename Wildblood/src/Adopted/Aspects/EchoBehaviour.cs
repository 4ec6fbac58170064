using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// An Echoing boss has an echo: a copy of itself that walks the boss's path and repeats its
/// attacks the delay later, at the targets where they stood then. The boss's owner calls the echo
/// up, records the path and the attacks, and plays them back on the echo; when the boss falls, its
/// echo goes with it.
/// </summary>
public sealed class EchoBehaviour : MonoBehaviour
{
	private readonly Queue<(float At, Vector3 Position, Quaternion Rotation)> _path = new();
	private readonly Queue<(float At, Character Target, Vector3 Aim)> _cues = new();
	private EliteController _controller;
	private Character _echo;
	private bool _called;

	private void Awake() => _controller = GetComponent<EliteController>();

	/// <summary>An attack of the boss started: its echo repeats it the delay later.</summary>
	public void Cue(Character target)
	{
		if (_controller == null || !_controller.Ready || !_controller.IsOwner()) return;
		_cues.Enqueue((Time.time, target, target != null ? target.GetCenterPoint() : transform.position + transform.forward));
	}

	private void Update()
	{
		if (_controller == null || !_controller.Ready || !_controller.IsOwner() || _controller.Creature.IsDead()) return;
		if (_echo == null)
		{
			// One echo a boss: once it is gone, no other takes its place.
			if (_called) return;
			_echo = EchoLink.Of(_controller.View.GetZDO().m_uid) ?? BossCopy.Make(_controller, Aspect.Echoing);
			if (_echo == null) return;
			_called = true;
			// Tracked at once, so the echo never moves or swings on its own before it settles.
			EliteController settling = _echo.GetComponent<EliteController>();
			if (settling != null) EchoLink.Track(settling);
		}
		float now = Time.time, due = now - AspectMath.Power(Aspect.Echoing, "delay");
		_path.Enqueue((now, transform.position, transform.rotation));
		while (_path.Count > 0 && _path.Peek().At <= due)
		{
			var step = _path.Dequeue();
			_echo.transform.position = step.Position;
			_echo.transform.rotation = step.Rotation;
			if (_echo.m_nview != null && _echo.m_nview.IsValid() && _echo.m_nview.IsOwner()) _echo.m_nview.GetZDO().SetPosition(step.Position);
		}
		while (_cues.Count > 0 && _cues.Peek().At <= due)
		{
			var cue = _cues.Dequeue();
			if (_echo is Humanoid echo && !echo.IsDead()) EchoLink.Replay(echo, cue.Target, cue.Aim);
		}
	}

	/// <summary>A boss that fell takes its echo with it.</summary>
	private void OnDestroy()
	{
		if (_controller == null || _controller.Creature == null || !_controller.Creature.IsDead() || _echo == null) return;
		if (_echo.m_nview != null && _echo.m_nview.IsValid() && _echo.m_nview.IsOwner() && ZNetScene.instance != null)
			ZNetScene.instance.Destroy(_echo.gameObject);
	}
}
