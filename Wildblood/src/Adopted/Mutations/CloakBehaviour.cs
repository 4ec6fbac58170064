using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Cloaked creature is unseen until a living player comes within its reveal distance. It
    /// fades back once no player has been within the distance plus the fade margin for the fade
    /// time. Each peer judges this from the players' positions, so nothing is sent.
    /// </summary>
    public sealed class CloakBehaviour : MonoBehaviour
    {
        private const float CheckEvery = 0.1f;
        private EliteController _controller;
        private Character _character;
        private float _nextCheck, _lastNear;

        /// <summary>The body is cloaked now.</summary>
        public bool Hidden { get; private set; }

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            if (_controller == null || _character == null) enabled = false;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("CloakBehaviour.Update", Step);
        }

        private void OnDestroy()
        {
            if (Hidden) CloneStore.Show(gameObject, true);
        }

        private void Step()
        {
            if (!_controller.Ready) return;
            var rules = _controller.Rules;
            var traits = _controller.Traits;
            float reveal = Mathf.Max(0f, Enhance.Magnitude(rules, traits, Mutation.Cloaked, "reveal distance"));
            // Once shown, the body stays shown a margin further out, so it does not flicker at the edge.
            float reach = Hidden ? reveal : reveal + Mathf.Max(0f, rules.PowerOf(Mutation.Cloaked, "fade margin"));
            bool near = _character.IsDead();
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && !player.IsDead() && (player.transform.position - transform.position).sqrMagnitude <= reach * reach)
                {
                    near = true;
                    break;
                }
            if (near) _lastNear = Time.time;
            bool hidden = !near && Time.time - _lastNear >= Mathf.Max(0f, rules.PowerOf(Mutation.Cloaked, "fade time"));
            if (hidden == Hidden) return;
            Hidden = hidden;
            // A body hiding among its clones stays unseen whatever its cloak does.
            if (!CloneStore.Hiding(_controller.View.GetZDO())) CloneStore.Show(gameObject, !hidden);
        }
    }
}
