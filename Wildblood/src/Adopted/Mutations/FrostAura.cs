/*
 * Slows stamina regeneration for the local player while it stands inside a Frostbound creature's
 * aura, checking twice a second. Each client handles only its own player. It applies a short-lived
 * status effect built from one shared template, and sets the effect's multiplier from the rules'
 * percentage. The look is handed to FrostAuraLook at Start.
 */
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The cold around a Frostbound creature: the local player inside its aura radius regains
    /// stamina slower by the rules' stamina regen percent. It also wears the aura's look.
    /// </summary>
    public sealed class FrostAura : MonoBehaviour
    {
        private const float CheckEvery = 0.5f;
        private const string ChillName = "wildblood_frost_aura";
        /// <summary>
        /// Shared by every aura and created on first use; the hide flag keeps it from being
        /// unloaded as an unused asset.
        /// </summary>
        private static SE_Stats _template;
        private EliteController _controller;
        private Character _character;
        private float _nextCheck;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            if (_controller == null || _character == null)
            {
                enabled = false;
                return;
            }
            _controller.InstallBehaviour<FrostAuraLook>();
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("FrostAura.Update", Step);
        }

        private void Step()
        {
            Player player = Player.m_localPlayer;
            if (!_controller.Ready || player == null || player.IsDead() || _character.IsDead()) return;
            float radius = Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Frostbound, "aura radius"));
            // Compared as squares to avoid a root: a radius of 5 admits players up to 25 in
            // squared distance.
            if ((player.transform.position - transform.position).sqrMagnitude > radius * radius) return;
            float cut = Mathf.Clamp(Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Frostbound, "stamina regen"), 0f, 100f);
            if (cut <= 0f) return;
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<SE_Stats>();
                _template.name = ChillName;
                _template.m_name = ChillName;
                _template.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            // Lasts a little past the next check, so it holds while the player stays inside.
            _template.m_ttl = CheckEvery * 2f;
            // The multiplier is written to the returned live effect, not the template: a cut of 30
            // gives 0.7, and 100 stops regeneration.
            if (player.GetSEMan().AddStatusEffect(_template, true) is SE_Stats chill)
                chill.m_staminaRegenMultiplier = 1f - cut / 100f;
        }
    }
}
