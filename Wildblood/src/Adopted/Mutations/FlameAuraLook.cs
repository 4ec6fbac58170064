/*
 * Attaches a looping copy of a burning effect to a creature and shows it only while the body is
 * visible. Start runs Build under Guard. Build needs both a Character and an EliteController, or
 * it disables itself. It spawns the clone at the body's center, scales it by the body radius,
 * silences its audio and sets every particle system to loop. It then applies visibility once
 * through Step. Update repeats Step each frame only when a cloak or CloneBehaviour exists.
 */
using System;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Visuals;
using ZalraRia.Wildblood.Visuals;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Keeps a cloned burning effect around a creature's body, shown only while the body is visible.
    /// </summary>
    public sealed class FlameAuraLook : MonoBehaviour
    {
        private static readonly string[] Keywords = { "burning", "flame", "fire" };
        private const string Source = "vfx_Burning";
        private GameObject _clone;
        private ParticleSystem[] _systems = Array.Empty<ParticleSystem>();
        private EliteController _controller;
        private CloakBehaviour _cloak;
        /// <summary>
        /// Caches the Step delegate so Update does not build a new delegate from the method group
        /// every frame.
        /// </summary>
        private Action _step;

        private void Start()
        {
            Guard.Run("FlameAuraLook.Start", Build);
        }

        private void Build()
        {
            Character character = GetComponent<Character>();
            _controller = GetComponent<EliteController>();
            _cloak = GetComponent<CloakBehaviour>();
            if (character == null || _controller == null)
            {
                enabled = false;
                return;
            }

            GameObject source = EffectResolver.Resolve(Source, Keywords, "Flamebound body fire");
            _clone = CosmeticClone.Spawn(source, transform, character.GetCenterPoint(), true);
            if (_clone != null)
            {
                Dress(_clone, FlameVisualPolicy.BodyScale(character.GetRadius()));
                Step();
            }
            // Without a cloak or CloneBehaviour, Update stays off, so the visibility set by the
            // first Step is kept.
            enabled = _clone != null && (_cloak != null || GetComponent<CloneBehaviour>() != null);
        }

        private void Dress(GameObject clone, float scale)
        {
            // Multiplies the clone's existing scale, which keeps its proportions.
            clone.transform.localScale *= scale;
            foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour is AudioSource || behaviour is ZSFX)
                {
                    behaviour.enabled = false;
                }
            }

            // Includes inactive children, so systems on disabled objects also loop and are
            // restarted in Step.
            _systems = clone.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in _systems)
            {
                ParticleSystem.MainModule main = system.main;
                main.loop = true;
                system.Play(false);
            }
        }

        private void Update()
        {
            Guard.Run("FlameAuraLook.Update", _step ?? (_step = Step));
        }

        private void Step()
        {
            // With no clone or an invalid network view, the current shown or hidden state is left
            // as it is.
            if (_clone == null || !_controller.View.IsValid())
            {
                return;
            }

            bool visible = _controller.Ready && FlameVisualPolicy.BodyVisible(
                _cloak != null && _cloak.Hidden, CloneStore.Hiding(_controller.View.GetZDO()));
            // Returning when nothing changed limits SetActive and the restart to actual
            // transitions.
            if (_clone.activeSelf == visible)
            {
                return;
            }

            _clone.SetActive(visible);
            if (visible)
            {
                foreach (ParticleSystem system in _systems)
                {
                    system.Play(false);
                }
            }
        }
    }
}
