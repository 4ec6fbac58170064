using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Blinking creature below its health share blinks once every so often: it gives its tell,
    /// and after the tell time it is gone and stands the blink distance away, beside its target.
    /// It waits the Blink Alert Grace after it was alerted. The owner stamps the blink on the ZDO;
    /// every peer shows the tell when the stamp changes.
    /// </summary>
    public sealed class BlinkBehaviour : MonoBehaviour
    {
        private const float CheckEvery = 0.25f;
        private EliteController _controller;
        private Character _character;
        private BaseAI _ai;
        private float _nextCheck, _alertedAt = -1f;
        private long _seen;
        private bool _pending;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            if (_controller == null || _character == null) enabled = false;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("BlinkBehaviour.Update", Step);
        }

        private void Step()
        {
            if (!_controller.Ready || _controller.View == null || !_controller.View.IsValid()) return;
            ZDO zdo = _controller.View.GetZDO();
            var rules = _controller.Rules;
            long stamp = TraitKeys.Long(zdo, TraitKeys.BlinkedAt);
            if (stamp != _seen)
            {
                _seen = stamp;
                BlinkEffects.Tell(rules.PrefabOf(Mutation.Blinking, "tell effect"), rules.PrefabOf(Mutation.Blinking, "tell sound"), _character.GetCenterPoint());
            }
            if (!_controller.IsOwner() || _character.IsDead()) return;
            if (_pending)
            {
                if (NetTime.NowMs() >= stamp) Blink();
                return;
            }
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            if (_ai == null || !_ai.IsAlerted() || target == null)
            {
                _alertedAt = -1f;
                return;
            }
            if (_alertedAt < 0f) _alertedAt = Time.time;
            float grace = Plugin.Settings?.Get(WildbloodSettings.Traits.BlinkAlertGrace) ?? 3f;
            if (Time.time - _alertedAt < grace) return;
            if (_character.GetHealth() > _character.GetMaxHealth() * rules.PowerOf(Mutation.Blinking, "health")) return;
            // The stamp is the moment of the blink itself, the tell time after the tell.
            long last = stamp;
            if (last != 0 && NetTime.SecondsSince(last) < rules.PowerOf(Mutation.Blinking, "every")) return;
            long at = NetTime.NowMs() + (long)(Mathf.Max(0f, rules.PowerOf(Mutation.Blinking, "tell time")) * 1000f);
            TraitKeys.MigrateAuxiliary(zdo);
            zdo.Set(TraitKeys.BlinkedAt, at);
            _pending = true;
        }

        private void Blink()
        {
            _pending = false;
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            float distance = Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Blinking, "distance"));
            Vector2 turn = Random.insideUnitCircle.normalized;
            if (turn.sqrMagnitude < 0.5f) turn = Vector2.up;
            // Beside the target when it has one, else the distance from where it stood.
            Vector3 centre = target != null ? target.transform.position : transform.position;
            Vector3 from = transform.position;
            Vector3 to = centre + new Vector3(turn.x, 0f, turn.y) * distance;
            to.y = from.y;
            transform.position = to;
            BlinkEffects.Blink(_controller.Rules.PrefabOf(Mutation.Blinking, "blink effect"), from, to);
            Log.Diag($"{name} blinked {Vector3.Distance(from, to):0.0}m");
        }
    }
}
