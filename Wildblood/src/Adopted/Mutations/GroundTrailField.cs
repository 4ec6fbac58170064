/*
 * Each trail field ticks every quarter second. The creature's owner appends patches (position,
 * network time, id from a sequence counter) to a log on its ZDO, and every peer rebuilds its local
 * patch list whenever that sequence changes. Each peer then tests only its own player against live
 * patches and applies the first covering patch's slow, icy footing and once-a-second burn. Icy
 * footing is shared static state, so _gripHolder records which field last set it and only that
 * field clears it. Subclasses choose fire, frost or mud through Kind, which Start maps to a
 * mutation and its pair of ZDO keys.
 */
using System;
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
    /// Patches a creature leaves on the ground as it walks. The creature's owner lays them into a
    /// log on its ZDO, one every patch spacing; every peer reads the log and acts on its own player
    /// while the player's feet stand in a live patch: slowed, set on ice, or burnt.
    /// </summary>
    public abstract class GroundTrailField : MonoBehaviour
    {
        private const float CheckEvery = 0.25f;
        /// <summary>
        /// Lay passes one fewer than this to Trim before appending the new patch.
        /// </summary>
        private const int MostPatches = 64;
        private const string SlowName = "wildblood_trail_slow";
        /// <summary>
        /// Fallback keywords for EffectResolver when the rules' trail effect name matches no
        /// prefab; earlier words win.
        /// </summary>
        private static readonly string[] TrailWords = { "blob", "tar", "frost", "fire" };

        /// <summary>The field that last set the player's footing, so only it clears it.</summary>
        private static GroundTrailField _gripHolder;
        /// <summary>
        /// Built once and shared by every field; DontUnloadUnusedAsset keeps the unreferenced
        /// instance from being unloaded.
        /// </summary>
        private static SE_Stats _slowTemplate;

        private readonly List<GroundTrail.Drop> _drops = new List<GroundTrail.Drop>();
        private readonly List<GroundPatch> _patches = new List<GroundPatch>();
        private EliteController _controller;
        private Character _character;
        private Mutation _mutation;
        private string _key, _seqKey;
        /// <summary>
        /// _seenSeq is the sequence Feel last rebuilt from; _shown is the highest patch id whose
        /// effect this peer has spawned.
        /// </summary>
        private long _seenSeq = -1, _shown;
        private Vector3 _lastDrop;
        private bool _dropped;
        private float _nextCheck, _nextBurn;
        /// <summary>
        /// Cached so Update does not allocate a new delegate on every tick.
        /// </summary>
        private Action _step;

        private protected abstract TrailKind Kind { get; }

        private void Start()
        {
            _controller = GetComponent<EliteController>();
            _character = GetComponent<Character>();
            if (_controller == null || _character == null)
            {
                enabled = false;
                return;
            }
            // Any kind other than Fire or Frost is treated as mud.
            _mutation = Kind == TrailKind.Fire ? Mutation.Flamebound : Kind == TrailKind.Frost ? Mutation.Frostbound : Mutation.Mudbound;
            _key = Kind == TrailKind.Fire ? TraitKeys.FireTrail : Kind == TrailKind.Frost ? TraitKeys.FrostTrail : TraitKeys.MudTrail;
            _seqKey = Kind == TrailKind.Fire ? TraitKeys.FireTrailSeq : Kind == TrailKind.Frost ? TraitKeys.FrostTrailSeq : TraitKeys.MudTrailSeq;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;
            Guard.Run("GroundTrailField.Update", _step ??= Step);
        }

        private void OnDestroy()
        {
            // Only the holder clears footing, so destroying one field never undoes footing another
            // field set.
            if (ReferenceEquals(_gripHolder, this)) Release();
        }

        private float Power(string field) => Enhance.Magnitude(_controller.Rules, _controller.Traits, _mutation, field);

        private void Step()
        {
            // GetZDO needs a valid view, so nothing runs until the controller is ready and the
            // view is valid.
            if (!_controller.Ready || _controller.View == null || !_controller.View.IsValid()) return;
            ZDO zdo = _controller.View.GetZDO();
            // Only the living owner writes the log; every peer, owner included, reads it in Feel.
            if (_controller.IsOwner() && !_character.IsDead()) Lay(zdo);
            Feel(zdo);
        }

        /// <summary>The owner drops a patch each time the creature has moved the spacing from the last one.</summary>
        private void Lay(ZDO zdo)
        {
            Vector3 feet = transform.position;
            // The floor keeps a zero or negative spacing from laying a patch on every tick; with
            // spacing 3 the creature must move 3 m from its last drop.
            float spacing = Mathf.Max(0.25f, Power("patch spacing"));
            // Before the first drop, a patch is laid at once wherever the creature stands.
            if (_dropped && (feet - _lastDrop).sqrMagnitude < spacing * spacing) return;
            _dropped = true;
            _lastDrop = feet;
            // The list is reloaded from the ZDO, so the write carries the whole current log, not
            // only what this peer laid.
            GroundTrail.Read(zdo, _key, _drops);
            GroundTrail.Trim(_drops, Mathf.Max(0f, Power("trail life")), MostPatches - 1);
            _drops.Add(new GroundTrail.Drop { Id = GroundTrail.NextId(zdo, _seqKey), Pos = feet, TimeMs = NetTime.NowMs() });
            GroundTrail.Write(zdo, _key, _drops);
        }

        /// <summary>Every peer rebuilds the live patches when the log grows, then checks its own player.</summary>
        private void Feel(ZDO zdo)
        {
            long seq = GroundTrail.Seq(zdo, _seqKey.GetStableHashCode());
            float life = Mathf.Max(0f, Power("trail life"));
            if (seq != _seenSeq)
            {
                _seenSeq = seq;
                Rebuild(zdo, life);
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                if (ReferenceEquals(_gripHolder, this)) Release();
                return;
            }
            // Patches expire on local Time.time, set from network time in Rebuild.
            float now = Time.time;
            GroundPatch? under = null;
            // The first covering patch wins, even when a later one would be stronger.
            foreach (GroundPatch patch in _patches)
                if (patch.Until > now && patch.Covers(player.transform.position)) { under = patch; break; }
            if (under is not GroundPatch on)
            {
                if (ReferenceEquals(_gripHolder, this)) Release();
                return;
            }
            if (on.Slow > 0f) Slow(player, on.Slow);
            // A grip of 1 means no ice; kinds other than frost always have 1.
            if (on.Grip < 1f)
            {
                IceFooting.Set(on.Grip);
                _gripHolder = this;
            }
            // Burning is dealt once a second, so the damage reads per second.
            if (on.Burn > 0f && now >= _nextBurn)
            {
                _nextBurn = now + 1f;
                FireGround.Ignite(player, on.Burn);
            }
        }

        private void Rebuild(ZDO zdo, float life)
        {
            GroundTrail.Read(zdo, _key, _drops);
            _patches.Clear();
            float radius = Mathf.Max(0f, Power("patch radius"));
            // A slow power of 40 becomes 0.4, applied later as a -0.4 speed modifier.
            float slow = Mathf.Clamp(Power("slow"), 0f, 100f) / 100f;
            // Frost's grip is the share of footing left on the ice, in percent.
            float grip = Kind == TrailKind.Frost ? Mathf.Clamp(Power("grip"), 1f, 100f) / 100f : 1f;
            float burn = Kind == TrailKind.Fire ? Mathf.Max(0f, Power("damage")) : 0f;
            // A headless peer resolves no effect.
            GameObject look = BlinkEffects.Headless() ? null : EffectResolver.Resolve(
                _controller.Rules.PrefabOf(_mutation, "trail effect"), TrailWords, _mutation + " trail effect");
            foreach (GroundTrail.Drop drop in _drops)
            {
                // This converts network age into a local deadline: with a life of 10 s and a drop
                // 4 s old, Until is now plus 6.
                float left = life - NetTime.SecondsSince(drop.TimeMs);
                if (left <= 0f) continue;
                _patches.Add(new GroundPatch { Point = drop.Pos, RadiusSq = radius * radius, Until = Time.time + left, Slow = slow, Grip = grip, Burn = burn });
                // Only patches with an id above the highest already shown spawn an effect, so each
                // look appears once per peer.
                if (drop.Id > _shown)
                {
                    _shown = drop.Id;
                    // A null look makes Spawn return null; otherwise the copy is not kept and is
                    // removed after five seconds.
                    CosmeticClone.Spawn(look, null, drop.Pos, false);
                }
            }
        }

        private static void Release()
        {
            IceFooting.Clear();
            _gripHolder = null;
        }

        /// <summary>A short slow, renewed while the player stays in the patch.</summary>
        private static void Slow(Player player, float share)
        {
            if (_slowTemplate == null)
            {
                _slowTemplate = ScriptableObject.CreateInstance<SE_Stats>();
                _slowTemplate.name = SlowName;
                _slowTemplate.m_name = SlowName;
                _slowTemplate.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            // The slow lasts twice the check interval, so it lapses about half a second after the
            // player leaves, unless Feel renews it.
            _slowTemplate.m_ttl = CheckEvery * 2f;
            StatusEffect status = player.GetSEMan().AddStatusEffect(_slowTemplate, true);
            if (status is SE_Stats stats) stats.m_speedModifier = -share;
        }
    }
}
