/*
 * Attaches a cosmetic copy of the Frostbound aura effect at the body's centre, sized to the body.
 * Each frame it shows or hides that copy to match whether the body is visible, taking the cloak
 * and clone hiding into account. Headless clients and creatures missing a Character or controller
 * build nothing and disable the component.
 */
using System;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Visuals;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Keeps the rules' frost aura effect around a creature's body, shown only while the body is
    /// visible.
    /// </summary>
    public sealed class FrostAuraLook : MonoBehaviour
    {
        private static readonly string[] Keywords = { "frost", "cold", "ice" };
        private GameObject _clone;
        private EliteController _controller;
        private CloakBehaviour _cloak;
        private Action _step;

        private void Start()
        {
            Guard.Run("FrostAuraLook.Start", Build);
        }

        private void Build()
        {
            Character character = GetComponent<Character>();
            _controller = GetComponent<EliteController>();
            _cloak = GetComponent<CloakBehaviour>();
            if (character == null || _controller == null || BlinkEffects.Headless())
            {
                enabled = false;
                return;
            }
            // The keywords are handed to EffectResolver together with the rules' named prefab and
            // a label for it.
            GameObject source = EffectResolver.Resolve(_controller.Rules.PrefabOf(Mutation.Frostbound, "aura effect"), Keywords, "Frostbound aura effect");
            _clone = CosmeticClone.Spawn(source, transform, character.GetCenterPoint(), true);
            if (_clone != null) _clone.transform.localScale *= FlameVisualPolicy.BodyScale(character.GetRadius());
            enabled = _clone != null;
        }

        private void Update()
        {
            // The Step delegate is created once and reused, so no new delegate is made each frame.
            Guard.Run("FrostAuraLook.Update", _step ??= Step);
        }

        private void Step()
        {
            if (_clone == null || _controller.View == null || !_controller.View.IsValid()) return;
            bool visible = _controller.Ready && FlameVisualPolicy.BodyVisible(
                _cloak != null && _cloak.Hidden, CloneStore.Hiding(_controller.View.GetZDO()));
            // SetActive is only called when the state changes.
            if (_clone.activeSelf != visible) _clone.SetActive(visible);
        }
    }
}
