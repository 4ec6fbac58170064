/*
 * Makes a Gilded creature glitter and flee. Start attaches a cosmetic glitter effect sized to the
 * body. On the owner, LateUpdate steers the creature away from the nearest living player inside
 * its flee distance. The static Drop is called with the dead creature's controller to leave the
 * bonus items. Tame, dead or AI-less creatures do not flee.
 */
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Visuals;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Gilded creature glitters and runs from any living player within its flee distance. When
    /// it dies it drops its bonus amount of the bonus item.
    /// </summary>
    public sealed class GildedBehaviour : MonoBehaviour
    {
        private static readonly string[] GlitterWords = { "stamina", "potion", "sparkle" };
        private EliteController _controller;
        private Character _character;
        private BaseAI _ai;
        private GameObject _glitter;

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
            if (!BlinkEffects.Headless())
            {
                GameObject source = EffectResolver.Resolve(_controller.Rules.PrefabOf(Mutation.Gilded, "glitter effect"), GlitterWords, "Gilded glitter effect");
                _glitter = CosmeticClone.Spawn(source, transform, _character.GetCenterPoint(), true);
                if (_glitter != null) _glitter.transform.localScale *= FlameVisualPolicy.BodyScale(_character.GetRadius());
            }
        }

        /// <summary>
        /// Runs after the creature's own thinking, so its flight wins over the step its mind chose.
        /// </summary>
        private void LateUpdate()
        {
            Guard.Run("GildedBehaviour.LateUpdate", Flee);
        }

        private void Flee()
        {
            if (!_controller.Ready || !_controller.IsOwner() || _ai == null || _character.IsDead() || _character.IsTamed()) return;
            float distance = Mathf.Max(0f, Enhance.Magnitude(_controller.Rules, _controller.Traits, Mutation.Gilded, "flee distance"));
            Player nearest = null;
            // Starting the best distance at the flee distance squared means only players within it
            // qualify and the nearest wins. With 10 m, players at 6 m and 8 m give 36 and 64, so
            // the 6 m one is chosen.
            float nearestSq = distance * distance;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                float sq = (player.transform.position - transform.position).sqrMagnitude;
                if (sq <= nearestSq)
                {
                    nearest = player;
                    nearestSq = sq;
                }
            }
            if (nearest == null) return;
            Vector3 away = transform.position - nearest.transform.position;
            // Flattened so the creature runs along the ground; when the player is within 0.1 m
            // horizontally it runs straight ahead instead.
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            // The goal lies one flee distance past its current spot, away from the player, and is
            // renewed every frame.
            _ai.MoveTo(Time.deltaTime, transform.position + away.normalized * distance, 0f, true);
        }

        /// <summary>The owner's bonus drop at death: the bonus amount of the bonus item, where it fell.</summary>
        internal static void Drop(EliteController controller, Vector3 at)
        {
            string item = controller.Rules.PrefabOf(Mutation.Gilded, "bonus item");
            // The magnitude is rounded to a whole count, so 2.6 drops 3 items; zero or less drops
            // nothing.
            int amount = Mathf.RoundToInt(Enhance.Magnitude(controller.Rules, controller.Traits, Mutation.Gilded, "bonus amount"));
            GameObject prefab = ObjectDB.instance != null && item.Length != 0 ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0) return;
            // Dropped half a metre above the given point, using a clone of the prefab's item data.
            ItemDrop.DropItem(drop.m_itemData.Clone(), amount, at + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}
