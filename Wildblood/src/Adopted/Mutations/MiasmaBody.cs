/*
 * Keeps a cosmetic copy of the Miasmic body effect at the creature's centre, scaled to its body.
 * The copy is shown only while the controller is ready and the body is visible, given the cloak
 * and clone hiding. It is built at Start, and when it cannot be built, including on headless
 * clients, the component disables itself.
 */
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Visuals;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The rules' body effect kept around a Miasmic creature, shown only while the body is visible.
    /// </summary>
    public sealed class MiasmaBody : MonoBehaviour
    {
        private static readonly string[] Keywords = { "blob", "poison", "smoke" };
        private GameObject _clone;
        private EliteController _controller;
        private CloakBehaviour _cloak;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _cloak = GetComponent<CloakBehaviour>();
            Character character = GetComponent<Character>();
            if (_controller != null && character != null && !BlinkEffects.Headless())
            {
                GameObject source = EffectResolver.Resolve(_controller.Rules.PrefabOf(Mutation.Miasmic, "body effect"), Keywords, "Miasmic body effect");
                _clone = CosmeticClone.Spawn(source, transform, character.GetCenterPoint(), true);
                if (_clone != null) _clone.transform.localScale *= FlameVisualPolicy.BodyScale(character.GetRadius());
            }
            enabled = _clone != null;
        }

        private void Update()
        {
            Guard.Run("MiasmaBody.Update", () =>
            {
                // Nothing is toggled while the network view is missing or invalid, since its ZDO
                // is read next.
                if (_clone == null || _controller.View == null || !_controller.View.IsValid()) return;
                bool visible = _controller.Ready && FlameVisualPolicy.BodyVisible(
                    _cloak != null && _cloak.Hidden, CloneStore.Hiding(_controller.View.GetZDO()));
                // Toggled only on a change, so an unchanged state costs no SetActive call.
                if (_clone.activeSelf != visible) _clone.SetActive(visible);
            });
        }
    }
}
