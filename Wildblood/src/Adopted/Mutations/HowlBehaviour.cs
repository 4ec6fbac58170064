/*
 * Lets a creature howl once for help while it fights a player. Every half second the owning peer
 * checks that the creature is alive, untamed, ready and targeting a live player. It then marks the
 * howl on the creature's ZDO. Next it gathers nearby idle, untamed, non-boss enemies of that
 * player, keeps the nearest ones, and sends each an OnNearProjectileHit RPC with the howl point,
 * radius and player id. Finally a broadcast RPC has every peer play the howl sound. Setup disables
 * the component when the view or controller is missing or the ownership helper refuses the view.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Adopted.Visuals;
using PatchGuard = ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations;

/// <summary>
/// Calls idle creatures within earshot onto the player this creature is fighting, once per creature.
/// </summary>
public sealed class HowlBehaviour : MonoBehaviour
{
    public const string Rpc = "wildblood_howl";
    private const float CheckEvery = 0.5f;
    /// <summary>
    /// Upper bound on callers, applied after the rules' count is rounded.
    /// </summary>
    private const int MostCalled = 16;
    private static readonly int HowledHash = TraitKeys.Howled.GetStableHashCode();
    private static readonly string[] HowlWords = { "howl", "wolf", "screech", "roar" };

    /// <summary>
    /// Reused between howls and cleared at the start of each one.
    /// </summary>
    private readonly List<Character> _called = new List<Character>();

    private Character _character;
    private EliteController _controller;
    private MonsterAI _ai;
    private float _nextCheck;
    /// <summary>
    /// Stays -1 until a howl happens, then holds how many creatures that howl called.
    /// </summary>
    public int LastCalled { get; private set; } = -1;

    private void Start()
    {
        PatchGuard.Guard.Run("HowlBehaviour.Start", Setup);
    }

    private void Setup()
    {
        var character = GetComponent<Character>();
        var controller = GetComponent<EliteController>();
        if (character == null || controller == null || controller.View == null || !controller.View.IsValid())
        {
            enabled = false;
            return;
        }

        _character = character;
        _controller = controller;
        _ai = GetComponent<MonsterAI>();
        Action register = () => controller.View.Register<Vector3>(Rpc, OnHowl);
        // If the ownership helper refuses the view, the component turns itself off.
        if (!NativeRpcOwnership.View(controller.View, NativeRpcOwner.CreatureHowl, register, new[] { Rpc })) enabled = false;
    }

    private void Update()
    {
        if (_controller == null || Time.time < _nextCheck) return;
        // The next check time is set before the step runs, so steps run at most every half second.
        _nextCheck = Time.time + CheckEvery;
        PatchGuard.Guard.Run("HowlBehaviour.Update", Step);
    }

    private void Step()
    {
        var controller = _controller;
        // Only the owning peer decides, and only for a live, untamed creature with an AI.
        if (!controller.Ready || !controller.IsOwner() || _character.IsDead() || _character.IsTamed() || _ai == null || !NativeRpcOwnership.OwnsView(controller.View, NativeRpcOwner.CreatureHowl)) return;

        var zdo = controller.View.GetZDO();
        if (zdo.GetBool(HowledHash)) return;
        if (_ai.GetTargetCreature() is not Player target || target.IsDead()) return;

        // Set before the scan so a later check cannot start a second howl.
        zdo.Set(TraitKeys.Howled, true);
        Howl(controller, target);
    }

    private void Howl(EliteController controller, Player target)
    {
        var rules = controller.Rules;
        // Rounded then clamped, e.g. 3.6 gives 4, 20 gives 16, and a negative value gives 0, which
        // calls nobody.
        var count = Mathf.Clamp(Mathf.RoundToInt(rules.PowerOf(Mutation.Howling, "count")), 0, MostCalled);
        // A negative radius is raised to 0, leaving practically nothing in range.
        var radius = Mathf.Max(0f, Enhance.Magnitude(rules, controller.Traits, Mutation.Howling, "radius"));
        var here = transform.position;

        _called.Clear();
        foreach (var other in Character.GetAllCharacters())
            if (Callable(other, target, here, radius)) _called.Add(other);

        _called.Sort((a, b) =>
        {
            var offA = a.transform.position - here;
            var offB = b.transform.position - here;
            return offA.sqrMagnitude.CompareTo(offB.sqrMagnitude);
        });
        // The list is sorted nearest first, so cutting the tail keeps the closest creatures up to
        // the count.
        if (_called.Count > count) _called.RemoveRange(count, _called.Count - count);

        var targetId = target.GetZDOID();
        // Each chosen creature gets the howl point, the radius and the player's id on its own
        // view.
        foreach (var other in _called) other.m_nview.InvokeRPC("OnNearProjectileHit", here, radius, targetId);

        LastCalled = _called.Count;
        // Every peer plays the howl sound.
        controller.View.InvokeRPC(ZNetView.Everybody, Rpc, _character.GetCenterPoint());
        if (Log.Diagnostics) Log.Diag($"{name} howled: {_called.Count} creature(s) within {radius:0}m called to {target.GetPlayerName()}");
    }

    private bool Callable(Character other, Player target, Vector3 here, float radius)
    {
        if (other == null || other == _character || other.IsPlayer() || other.IsBoss() || other.IsDead() || other.IsTamed() || other.m_nview == null || !other.m_nview.IsValid())
            return false;
        // Compares squared distances, so no square root is taken.
        if ((other.transform.position - here).sqrMagnitude > radius * radius) return false;

        // Only creatures without a target of their own answer.
        if (other.GetComponent<MonsterAI>() is not { } ally || ally.GetTargetCreature() != null) return false;
        // Final gate: the creature must count the player as an enemy.
        return BaseAI.IsEnemy(other, target);
    }

    private void OnHowl(long sender, Vector3 at) => PatchGuard.Guard.Run("HowlBehaviour.Howl", () =>
    {
        // Runs on every peer, and stays silent when the component is inactive, the controller is
        // not ready, or the peer is headless.
        if (!isActiveAndEnabled || _controller == null || !_controller.Ready || BlinkEffects.Headless()) return;
        CosmeticClone.Sound(EffectResolver.ResolveSound(HowlSound(), HowlWords, "Howling howl sound"), at);
    });

    /// <summary>
    /// Falls back to an empty name when the controller is missing.
    /// </summary>
    private string HowlSound() => _controller == null ? "" : _controller.Rules.PrefabOf(Mutation.Howling, "howl sound");
}
