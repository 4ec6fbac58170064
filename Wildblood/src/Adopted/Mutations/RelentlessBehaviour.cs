using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Relentless creature that has taken a player as its target hunts that player until the
    /// player dies or gets beyond the chase distance: it keeps the player in mind when the player
    /// slips away, hears the player, and chases even when its own mind would idle. The quarry is
    /// kept on the ZDO, so the hunt survives a change of owner.
    /// </summary>
    public sealed class RelentlessBehaviour : MonoBehaviour
    {
        private const float CheckEvery = 0.5f;
        private EliteController _controller;
        private BaseAI _ai;
        private float _nextCheck;

        /// <summary>The player being hunted, or null.</summary>
        public Player Quarry { get; private set; }

        public float ChaseDistance => _controller == null ? 0f : Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Relentless, "chase distance"));

        /// <summary>The hunt is on: a living quarry within the chase distance.</summary>
        public bool Hunting => _controller != null && _controller.Ready && Quarry != null && !Quarry.IsDead() && InReach(Quarry);

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _ai = GetComponent<BaseAI>();
            if (_controller == null || _ai == null)
            {
                enabled = false;
                return;
            }
            RelentlessHunters.Add(_ai, this);
        }

        private void OnDestroy() => RelentlessHunters.Remove(_ai);

        /// <summary>The quarry to take up again when the native search would look for another.</summary>
        public Character Resume() => Hunting ? Quarry : null;

        /// <summary>Whether the creature hears its target: always, while it hunts one it may target.</summary>
        public bool Pursue(bool hearIsNew, bool canHearTarget, bool canSeeTarget) => canHearTarget || (hearIsNew && Hunting);

        /// <summary>Runs at the quarry in place of idling; true when it took the step.</summary>
        public bool ChaseUnarmed(float dt)
        {
            if (!Hunting) return false;
            _ai.MoveTo(dt, Quarry.transform.position, 1f, true);
            return true;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("RelentlessBehaviour.Update", Step);
        }

        private void Step()
        {
            if (!_controller.Ready || _controller.View == null || !_controller.View.IsValid()) return;
            ZDO zdo = _controller.View.GetZDO();
            if (_ai.GetTargetCreature() is Player target && !target.IsDead() && InReach(target)) Quarry = target;
            else if (Quarry == null)
                Quarry = ZNetScene.instance != null && ZNetScene.instance.FindInstance(TraitKeys.Id(zdo, TraitKeys.Quarry)) is GameObject kept ? kept.GetComponent<Player>() : null;
            if (Quarry != null && (Quarry.IsDead() || !InReach(Quarry))) Quarry = null;
            if (!_controller.IsOwner()) return;
            ZDOID id = Quarry != null ? Quarry.GetZDOID() : ZDOID.None;
            if (TraitKeys.Id(zdo, TraitKeys.Quarry) == id) return;
            TraitKeys.MigrateAuxiliary(zdo);
            zdo.Set(TraitKeys.Quarry, id);
        }

        private bool InReach(Player player)
        {
            float reach = ChaseDistance;
            return (player.transform.position - transform.position).sqrMagnitude <= reach * reach;
        }
    }
}
