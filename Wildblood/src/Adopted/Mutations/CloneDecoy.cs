/*
 * Removes a Cloning decoy once its decoy life has run out or the creature it copies no longer
 * exists, showing the vanish effect unless running headless. Only the owner acts, and the check
 * runs twice a second rather than every frame.
 */
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The decoy a Cloning creature leaves behind. Its owner removes it once it has stood its
    /// decoy life, or at once when the creature it stands for is gone.
    /// </summary>
    public sealed class CloneDecoy : MonoBehaviour
    {
        private const float CheckEvery = 0.5f;
        private static readonly string[] VanishWords = { "despawn", "vanish", "smoke" };
        private EliteController _controller;
        private float _born, _nextCheck;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _born = Time.time;
            // Without a controller there are no rules or ownership to read, so the component
            // stops; Step relies on this.
            if (_controller == null) enabled = false;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("CloneDecoy.Update", Step);
        }

        private void Step()
        {
            if (!_controller.Ready || !_controller.IsOwner() || ZNetScene.instance == null) return;
            ZDO zdo = _controller.View.GetZDO();
            // The original is found through the ZDO id stored under CloneOf; without a ZDO manager
            // it counts as gone.
            ZDO original = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(TraitKeys.Id(zdo, TraitKeys.CloneOf)) : null;
            // Age is counted in seconds from this instance's Start on the local client, against
            // the Cloning decoy life.
            bool expired = Time.time - _born >= _controller.Rules.PowerOf(Mutation.Cloning, "decoy life");
            if (!expired && original != null && original.IsValid()) return;
            if (!BlinkEffects.Headless())
                CosmeticClone.Spawn(EffectResolver.Resolve(_controller.Rules.PrefabOf(Mutation.Cloning, "vanish effect"), VanishWords, "Cloning vanish effect"), null, transform.position, false);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
