using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Leeching creature heals by its lifesteal percent of the damage it deals, and out of combat
    /// regains its regen percent of its max health each second, at most the regen cap a second.
    /// Combat is any hit dealt or taken within the combat cooldown.
    /// </summary>
    public sealed class LeechBehaviour : MonoBehaviour
    {
        private EliteController _controller;
        private Character _character;
        private float _lastFight = float.NegativeInfinity, _nextRegen;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            if (_controller == null || _character == null) enabled = false;
        }

        /// <summary>A hit this creature took.</summary>
        public void Fought() => _lastFight = Time.time;

        /// <summary>A hit this creature dealt, with the health the victim lost.</summary>
        public void Dealt(float damage)
        {
            _lastFight = Time.time;
            if (!enabled || !_controller.Ready || damage <= 0f || _character.IsDead()) return;
            float steal = damage * Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Leeching, "lifesteal")) / 100f;
            // Heal goes to the creature's owner, wherever the hit was applied.
            if (steal > 0f) _character.Heal(steal, true);
        }

        private void Update()
        {
            if (Time.time < _nextRegen) return;
            _nextRegen = Time.time + 1f;
            Guard.Run("LeechBehaviour.Update", Regen);
        }

        private void Regen()
        {
            if (!_controller.Ready || !_controller.IsOwner() || _character.IsDead()) return;
            if (Time.time - _lastFight < _controller.Rules.PowerOf(Mutation.Leeching, "combat cooldown")) return;
            float missing = _character.GetMaxHealth() - _character.GetHealth();
            if (missing <= 0f) return;
            float regen = _character.GetMaxHealth() * Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Leeching, "regen")) / 100f;
            regen = Mathf.Min(regen, Mathf.Max(0f, _controller.Rules.PowerOf(Mutation.Leeching, "regen cap")), missing);
            if (regen > 0f) _character.Heal(regen, false);
        }
    }
}
