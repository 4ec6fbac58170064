using System.Collections.Generic;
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
    /// The poison clouds a Miasmic creature breathes out while it fights. Its owner logs the clouds
    /// on its ZDO, clouds per second while it has a target; every peer poisons its own player once
    /// a second while the player stands in a cloud younger than the cloud life.
    /// </summary>
    public sealed class MiasmaField : MonoBehaviour
    {
        private const float CheckEvery = 0.25f;
        private const int MostClouds = 64;
        private static readonly string[] CloudWords = { "blob", "poison", "smoke" };
        private readonly List<GroundTrail.Drop> _clouds = new List<GroundTrail.Drop>();
        private EliteController _controller;
        private Character _character;
        private BaseAI _ai;
        private float _nextCheck, _owed, _nextPoison;
        private long _shown;

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            if (_controller == null || _character == null) enabled = false;
        }

        private float Power(string field) => Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Miasmic, field);

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("MiasmaField.Update", Step);
        }

        private void Step()
        {
            if (!_controller.Ready || _controller.View == null || !_controller.View.IsValid()) return;
            ZDO zdo = _controller.View.GetZDO();
            float life = Mathf.Max(0f, _controller.Rules.PowerOf(Mutation.Miasmic, "cloud life"));
            if (_controller.IsOwner()) Breathe(zdo, life);
            GroundTrail.Read(zdo, TraitKeys.MiasmaTrail, _clouds);
            Player player = Player.m_localPlayer;
            float radius = Mathf.Max(0f, Power("cloud radius"));
            bool inside = false;
            foreach (GroundTrail.Drop cloud in _clouds)
            {
                if (NetTime.SecondsSince(cloud.TimeMs) >= life) continue;
                Show(cloud);
                if (player != null && (player.transform.position - cloud.Pos).sqrMagnitude <= radius * radius) inside = true;
            }
            if (!inside || player.IsDead() || Time.time < _nextPoison) return;
            _nextPoison = Time.time + 1f;
            HitData hit = new HitData();
            hit.m_damage.m_poison = Mathf.Max(0f, Power("cloud damage"));
            hit.m_point = player.GetCenterPoint();
            hit.SetAttacker(_character);
            if (hit.m_damage.m_poison > 0f) player.Damage(hit);
        }

        /// <summary>The owner breathes clouds only while its creature is alive and has a target.</summary>
        private void Breathe(ZDO zdo, float life)
        {
            bool fighting = !_character.IsDead() && _ai != null && _ai.GetTargetCreature() != null;
            if (!fighting)
            {
                _owed = 0f;
                return;
            }
            // Fractions of a cloud carry over, so a rate of 1 a second breathes one every fourth check.
            _owed += Mathf.Max(0f, _controller.Rules.PowerOf(Mutation.Miasmic, "clouds per second")) * CheckEvery;
            if (_owed < 1f) return;
            _owed -= 1f;
            GroundTrail.Read(zdo, TraitKeys.MiasmaTrail, _clouds);
            GroundTrail.Trim(_clouds, life, MostClouds - 1);
            _clouds.Add(new GroundTrail.Drop { Id = GroundTrail.NextId(zdo, TraitKeys.MiasmaSeq), Pos = _character.GetCenterPoint(), TimeMs = NetTime.NowMs() });
            GroundTrail.Write(zdo, TraitKeys.MiasmaTrail, _clouds);
        }

        /// <summary>Each cloud's look is shown once on this peer.</summary>
        private void Show(GroundTrail.Drop cloud)
        {
            if (cloud.Id <= _shown || BlinkEffects.Headless()) return;
            _shown = cloud.Id;
            CosmeticClone.Spawn(EffectResolver.Resolve(_controller.Rules.PrefabOf(Mutation.Miasmic, "cloud effect"), CloudWords, "Miasmic cloud effect"), null, cloud.Pos, false);
        }
    }
}
