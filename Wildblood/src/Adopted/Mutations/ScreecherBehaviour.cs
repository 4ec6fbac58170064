using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Screecher that loses at least its threshold percent of its max health in one hit
    /// shrieks, no sooner than its cooldown after the last shriek: players within the radius are
    /// deafened for the mute time.
    /// </summary>
    public sealed class ScreecherBehaviour : MonoBehaviour
    {
        private EliteController _controller;
        private Character _character;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            if (_controller == null || _character == null) enabled = false;
        }

        /// <summary>Called on the creature's owner with the health one hit took.</summary>
        public void Struck(float lost)
        {
            if (!enabled || !_controller.Ready || !_controller.IsOwner() || _character.IsDead()) return;
            var rules = _controller.Rules;
            if (lost < _character.GetMaxHealth() * rules.PowerOf(Mutation.Screecher, "threshold") / 100f) return;
            ZDO zdo = _controller.View.GetZDO();
            long last = TraitKeys.Long(zdo, TraitKeys.ShriekAt);
            if (last != 0 && NetTime.SecondsSince(last) < rules.PowerOf(Mutation.Screecher, "cooldown")) return;
            TraitKeys.MigrateAuxiliary(zdo);
            zdo.Set(TraitKeys.ShriekAt, NetTime.NowMs());
            float radius = Mathf.Max(0f, Enhance.Magnitude(rules, _controller.Traits, Mutation.Screecher, "radius"));
            float mute = Mathf.Max(0f, Enhance.Magnitude(rules, _controller.Traits, Mutation.Screecher, "mute time"));
            ShriekRpc.Send(_character.GetCenterPoint(), radius, mute, rules.PrefabOf(Mutation.Screecher, "shriek sound"));
            Log.Diag($"{name} shrieked: {radius:0}m, {mute:0.0}s");
        }
    }
}
