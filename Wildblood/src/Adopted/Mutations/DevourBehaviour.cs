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
    /// A Devouring creature eats weaker wild creatures near it, once per devour cooldown: each meal
    /// adds its absorb health percent of the prey's max health to its own, and its absorb damage
    /// percent to its damage. It leaves players be until one strikes it.
    /// </summary>
    public sealed class DevourBehaviour : MonoBehaviour
    {
        private const float CheckEvery = 1f;
        private const float Reach = 1.5f;
        private const float Scent = 20f;
        private EliteController _controller;
        private Character _character;
        private BaseAI _ai;
        private float _nextCheck;

        /// <summary>A player has struck this creature, so it goes for players like any other.</summary>
        public bool IsProvoked { get; private set; }

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            if (_controller == null || _character == null)
            {
                enabled = false;
                return;
            }
            Devourers.Add(_character, this);
        }

        private void OnDestroy() => Devourers.Remove(_character);

        /// <summary>A hit from a player or a tame.</summary>
        public void Provoke() => IsProvoked = true;

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("DevourBehaviour.Update", Step);
        }

        private void Step()
        {
            if (!_controller.Ready || !_controller.IsOwner() || _character.IsDead() || _character.IsTamed()) return;
            ZDO zdo = _controller.View.GetZDO();
            if (TraitStore.GetDevourReadyAt(zdo) > NetTime.NowMs()) return;
            Character prey = Prey();
            if (prey == null) return;
            float reach = _character.GetRadius() + prey.GetRadius() + Reach;
            if ((prey.transform.position - transform.position).sqrMagnitude > reach * reach)
            {
                // Out of reach, it closes in; the meal waits for a later check.
                if (_ai != null) _ai.MoveTo(CheckEvery, prey.transform.position, reach * 0.5f, true);
                return;
            }
            Eat(zdo, prey);
        }

        /// <summary>The nearest wild, living, non-boss creature within scent whose max health is no more than the max prey health.</summary>
        private Character Prey()
        {
            float most = Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Devouring, "max prey health");
            Character best = null;
            float bestSq = Scent * Scent;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == _character || other.IsPlayer() || other.IsBoss() || other.IsDead() || other.IsTamed()
                    || other.m_nview == null || !other.m_nview.IsValid() || other.GetMaxHealth() > most
                    || TraitStore.GetDevouredBy(other.m_nview.GetZDO()) != ZDOID.None || other.GetComponent<DevourBehaviour>() != null) continue;
                float sq = (other.transform.position - transform.position).sqrMagnitude;
                if (sq < bestSq)
                {
                    best = other;
                    bestSq = sq;
                }
            }
            return best;
        }

        private void Eat(ZDO zdo, Character prey)
        {
            var rules = _controller.Rules;
            var traits = _controller.Traits;
            float health = prey.GetMaxHealth() * Mathf.Max(0f, Enhance.Magnitude(rules, traits, Mutation.Devouring, "absorb health")) / 100f;
            float damage = Mathf.Max(0f, Enhance.Magnitude(rules, traits, Mutation.Devouring, "absorb damage"));
            ZDO meal = prey.m_nview.GetZDO();
            TraitStore.MarkDevouredBy(meal, zdo.m_uid);
            TraitStore.AddDevoured(zdo, health, damage);
            AddMeal(zdo, Utils.GetPrefabName(prey.gameObject));
            TraitStore.SetDevourReadyAt(zdo, NetTime.NowMs() + (long)(Mathf.Max(0f, rules.PowerOf(Mutation.Devouring, "devour cooldown")) * 1000f));
            // The prey is gone whole; its owner removes it, or it dies of the bite.
            if (prey.m_nview.IsOwner()) ZNetScene.instance.Destroy(prey.gameObject);
            else
            {
                HitData bite = new HitData();
                bite.m_damage.m_damage = prey.GetMaxHealth() * 10f;
                bite.SetAttacker(_character);
                prey.Damage(bite);
            }
            float fraction = _character.GetHealth() / Mathf.Max(1f, _character.GetMaxHealth());
            StatApplier.ApplyHealth(_character, rules, traits, false);
            _controller.ApplySpeed();
            _character.SetHealth(_character.GetMaxHealth() * fraction + health);
            Log.Diag($"{name} devoured {prey.name}: +{health:0} health, +{damage:0}% damage");
        }

        /// <summary>The meals eaten, by prefab name, as a count then each name; at most 16 are kept.</summary>
        private static void AddMeal(ZDO zdo, string prefab)
        {
            var meals = new List<string>();
            byte[] data = zdo.GetByteArray(TraitKeys.DevouredMeals);
            if (data != null && data.Length > 0)
            {
                var read = new ZPackage(data);
                for (int count = Mathf.Min(read.ReadInt(), 16); count > 0; count--) meals.Add(read.ReadString());
            }
            meals.Add(prefab);
            if (meals.Count > 16) meals.RemoveRange(0, meals.Count - 16);
            var pkg = new ZPackage();
            pkg.Write(meals.Count);
            foreach (string meal in meals) pkg.Write(meal);
            zdo.Set(TraitKeys.DevouredMeals, pkg.GetArray());
        }
    }
}
