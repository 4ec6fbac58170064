using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Cloning creature struck by a player leaves a decoy of itself where it stood and slips
    /// away unseen to a spot within range. It shows itself again when the decoy is gone or its
    /// life is over. It clones at most times often, no sooner than the cooldown apart.
    /// </summary>
    public sealed class CloneBehaviour : MonoBehaviour
    {
        private const float CheckEvery = 0.25f;
        private static readonly string[] VanishWords = { "despawn", "vanish", "smoke" };
        private static readonly string[] RevealWords = { "spawn" };
        private EliteController _controller;
        private Character _character;
        private bool _hidden;
        private float _nextCheck;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            if (_controller == null || _character == null) enabled = false;
        }

        private float Power(string field) => _controller.Rules.PowerOf(Mutation.Cloning, field);

        /// <summary>Called on the creature's owner for a hit from a player or a tame.</summary>
        public void Struck()
        {
            if (!enabled || !_controller.Ready || !_controller.IsOwner() || _character.IsDead()) return;
            ZDO zdo = _controller.View.GetZDO();
            if (CloneStore.Hiding(zdo) || CloneStore.Uses(zdo) >= Mathf.RoundToInt(Power("times"))) return;
            long now = NetTime.NowMs();
            if (CloneStore.Uses(zdo) > 0 && now - CloneStore.At(zdo) < Power("cooldown") * 1000f) return;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
            if (prefab == null) return;
            GameObject decoy = Instantiate(prefab, transform.position, transform.rotation);
            ZNetView view = decoy.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                Destroy(decoy);
                return;
            }
            ZDO copy = view.GetZDO();
            // The decoy takes the creature's stars and mutations and is marked as its clone, so it
            // wears them without any of them acting.
            TraitStore.SetSire(copy, new CreatureTraits(_controller.Traits.Stars, _controller.Traits.Mask));
            copy.Set(TraitKeys.CloneOf, zdo.m_uid);
            CloneStore.Hide(zdo, copy.m_uid, now);
            Vector2 offset = Random.insideUnitCircle * Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Cloning, "range"));
            transform.position += new Vector3(offset.x, 0f, offset.y);
            Log.Diag($"{name} cloned; hiding {offset.magnitude:0.0}m away");
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("CloneBehaviour.Update", Step);
        }

        private void Step()
        {
            if (!_controller.Ready || _controller.View == null || !_controller.View.IsValid()) return;
            ZDO zdo = _controller.View.GetZDO();
            if (_controller.IsOwner() && CloneStore.Hiding(zdo) && DecoyGone(zdo)) CloneStore.Reveal(zdo);
            bool hidden = CloneStore.Hiding(zdo);
            if (hidden == _hidden) return;
            _hidden = hidden;
            CloakBehaviour cloak = GetComponent<CloakBehaviour>();
            CloneStore.Show(gameObject, !hidden && (cloak == null || !cloak.Hidden));
            if (BlinkEffects.Headless()) return;
            var rules = _controller.Rules;
            if (hidden)
                CosmeticClone.Spawn(EffectResolver.Resolve(rules.PrefabOf(Mutation.Cloning, "vanish effect"), VanishWords, "Cloning vanish effect"), null, transform.position, false);
            else
            {
                CosmeticClone.Spawn(EffectResolver.Resolve(rules.PrefabOf(Mutation.Cloning, "reveal effect"), RevealWords, "Cloning reveal effect"), null, transform.position, false);
                CosmeticClone.Sound(EffectResolver.ResolveSound(rules.PrefabOf(Mutation.Cloning, "reveal sound"), RevealWords, "Cloning reveal sound"), transform.position);
            }
        }

        /// <summary>The decoy is gone, dead, or has outlived the decoy life.</summary>
        private bool DecoyGone(ZDO zdo)
        {
            ZDO decoy = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(CloneStore.Decoy(zdo)) : null;
            return decoy == null || !decoy.IsValid() || decoy.GetFloat(ZDOVars.s_health, 1f) <= 0f
                || NetTime.SecondsSince(CloneStore.At(zdo)) >= Power("decoy life");
        }
    }
}
