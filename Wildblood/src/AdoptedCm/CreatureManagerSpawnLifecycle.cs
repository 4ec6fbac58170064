/*
 * Tracks where creatures came from and which ones appeared during bracketed spawn operations. Two
 * independent mechanisms feed RecordAwake. A stack of source contexts tags each awakening
 * Character with that source, in memory and, when this peer owns it, in its ZDO. A nesting counter
 * of spawn contexts collects characters so that the outermost EndSpawnContext hands each one to
 * the karma and spawn-blocker observers once. GetSpawnSource later combines the in-memory id sets,
 * the ZDO values and tameness into one answer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.AdoptedCm
{
    internal static class CreatureManagerSpawnLifecycle
    {
        /// <summary>
        /// Secondary per-ZDO key, consulted only when TraitKeys.Source is absent or undefined; a
        /// stored 0 means no source. Nothing in this class writes it.
        /// </summary>
        private const string SpawnSourceKey = "CreatureManager_SpawnSource";

        /// <summary>
        /// Characters that awoke during the current outermost spawn context; cleared when that
        /// context begins and when it ends.
        /// </summary>
        private static readonly List<Character> SpawnedCharacters = new();
        /// <summary>
        /// Instance ids of characters recorded inside a spawn context; unlike SpawnedCharacters,
        /// these persist after the context ends until ForgetCharacter or ResetRuntimeState.
        /// </summary>
        private static readonly HashSet<int> ManagedSpawnCharacterIds = new();
        private static readonly HashSet<int> CommandSpawnCharacterIds = new();
        /// <summary>
        /// The innermost source wins, because RecordAwake reads only the top of the stack.
        /// </summary>
        private static readonly Stack<CreatureSpawnSourceKind> SourceContexts = new();
        /// <summary>
        /// Counts nested BeginSpawnContext calls so only the outermost pair clears and flushes
        /// SpawnedCharacters.
        /// </summary>
        private static int SpawnContextDepth;

        internal static bool ShouldTrackCommandSpawn(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Only the first space-separated word counts, lowercased: "  Spawn Troll 3" yields
            // "spawn" and returns true, and any command that begins with spawn also matches.
            string commandName = text.TrimStart().Split(' ')[0].ToLowerInvariant();
            return commandName.StartsWith("spawn", System.StringComparison.Ordinal);
        }

        internal static void BeginSpawnContext()
        {
            if (SpawnContextDepth == 0)
                SpawnedCharacters.Clear();
            SpawnContextDepth++;
        }

        internal static void BeginCommandSpawnContext()
        {
            BeginSourceContext(CreatureSpawnSourceKind.Command);
        }

        internal static void EndCommandSpawnContext()
        {
            EndSourceContext();
        }

        internal static void BeginSourceContext(
            CreatureSpawnSourceKind source)
        {
            SourceContexts.Push(source);
        }

        internal static void EndSourceContext()
        {
            if (SourceContexts.Count > 0) SourceContexts.Pop();
        }

        internal static void EndSpawnContext()
        {
            // An unmatched End is ignored rather than driving the depth negative.
            if (SpawnContextDepth <= 0) return;
            SpawnContextDepth--;
            if (SpawnContextDepth > 0) return;

            // The finally clears the list and invalidates spawn-blocker queries even if an
            // observer throws, so a failure cannot leak characters into the next context.
            try
            {
                // Distinct keeps a character that was added twice from being observed twice.
                foreach (var character in SpawnedCharacters
                    .Where(character => character != null).Distinct())
                {
                    CreatureKarmaManager.ObservePotentialBlocker(character);
                    CreatureSpawnBlocker.ObserveCharacter(character);
                }
            }
            finally
            {
                SpawnedCharacters.Clear();
                CreatureSpawnBlocker.InvalidateQueries();
            }
        }

        internal static void RecordAwake(Character character)
        {
            if (character == null) return;
            // A source context takes precedence: the character is tagged and the method returns
            // early, so it is neither collected nor added to the managed ids, even inside a spawn
            // context.
            if (SourceContexts.Count > 0)
            {
                MarkSpawnSource(character, SourceContexts.Peek());
                return;
            }

            if (SpawnContextDepth <= 0) return;
            SpawnedCharacters.Add(character);
            ManagedSpawnCharacterIds.Add(character.GetInstanceID());
        }

        internal static bool IsManagedSpawn(Character character)
        {
            return character != null &&
                ManagedSpawnCharacterIds.Contains(character.GetInstanceID());
        }

        internal static bool IsCommandSpawn(Character character)
        {
            return GetSpawnSource(character) == CreatureSpawnSourceKind.Command;
        }

        internal static CreatureSpawnSourceKind GetSpawnSource(Character character)
        {
            if (character == null) return CreatureSpawnSourceKind.Unknown;
            // Checked first because MarkSpawnSource records command spawns here even when this
            // peer cannot write the ZDO.
            if (CommandSpawnCharacterIds.Contains(character.GetInstanceID()))
                return CreatureSpawnSourceKind.Command;

            var nview = character.m_nview;
            if (nview != null && nview.IsValid())
            {
                var zdo = nview.GetZDO();
                if (zdo != null)
                {
                    var source = GetSpawnSource(zdo);
                    if (source != CreatureSpawnSourceKind.Unknown) return source;
                }
            }
            // Order of precedence is the in-memory command tag, then the ZDO value, then the
            // managed id, then tameness; an untamed, unmarked character is Unknown.
            if (IsManagedSpawn(character)) return CreatureSpawnSourceKind.Managed;
            return character.IsTamed()
                ? CreatureSpawnSourceKind.TamedRestore
                : CreatureSpawnSourceKind.Unknown;
        }

        internal static CreatureSpawnSourceKind GetSpawnSource(ZDO zdo)
        {
            if (zdo is null) return CreatureSpawnSourceKind.Unknown;
            // -1 marks the shared key as absent; values outside the SpawnSource enum fall through
            // to the secondary key.
            int sharedSource = zdo.GetInt(TraitKeys.Source, -1);
            if (sharedSource >= 0
                && System.Enum.IsDefined(typeof(SpawnSource), sharedSource))
                return FromWildblood((SpawnSource)sharedSource);
            int stored = zdo.GetInt(SpawnSourceKey, 0);
            return stored != 0 && System.Enum.IsDefined(
                typeof(CreatureSpawnSourceKind), stored)
                ? (CreatureSpawnSourceKind)stored
                : CreatureSpawnSourceKind.Unknown;
        }

        /// <summary>
        /// Applies a spawn source description to every Character synchronously
        /// created while an already-established native spawn path enumerates.
        /// It creates no alternative spawn path and discards its state after
        /// each step.
        /// </summary>
        internal static IEnumerator WrapSourceContext(
            IEnumerator inner,
            CreatureSpawnSourceKind source)
        {
            while (true)
            {
                object current;
                // The context is pushed only around each MoveNext and popped before yielding, so
                // code the caller runs between steps is not attributed to this source. The finally
                // also pops when the inner enumerator throws.
                BeginSourceContext(source);
                try
                {
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                finally { EndSourceContext(); }
                yield return current;
            }
        }

        /// <summary>
        /// Classifies one equipped weapon by its native blood-magic skill. This
        /// deliberately does not interpret inventory names or creator data.
        /// </summary>
        internal static bool IsBloodMagicItem(ItemDrop.ItemData item)
        {
            try
            {
                return item?.m_shared != null &&
                    item.m_shared.m_skillType == Skills.SkillType.BloodMagic;
            }
            catch
            {
                return false;
            }
        }

        internal static void ForgetCharacter(Character character)
        {
            if (character == null) return;
            int characterId = character.GetInstanceID();
            ManagedSpawnCharacterIds.Remove(characterId);
            CommandSpawnCharacterIds.Remove(characterId);
            // Also prunes null entries while removing this character.
            SpawnedCharacters.RemoveAll(candidate => candidate == null || candidate == character);
        }

        internal static void ResetRuntimeState()
        {
            SpawnedCharacters.Clear();
            ManagedSpawnCharacterIds.Clear();
            CommandSpawnCharacterIds.Clear();
            SourceContexts.Clear();
            SpawnContextDepth = 0;
        }

        private static void MarkSpawnSource(
            Character character,
            CreatureSpawnSourceKind source)
        {
            // The in-memory command tag is set on every peer, while the ZDO write below happens
            // only on the owner.
            if (source == CreatureSpawnSourceKind.Command)
                CommandSpawnCharacterIds.Add(character.GetInstanceID());

            var nview = character.m_nview;
            if (nview == null || !nview.IsValid()) return;
            var zdo = nview.GetZDO();
            if (zdo is null) return;
            // Non-owners skip the write and keep only the in-memory command tag.
            if (zdo.IsOwner())
                zdo.Set(TraitKeys.Source, (int)ToWildblood(source));
        }

        // Existing Wildblood source identifiers are already authoritative when
        // present. CM's enum remains a deterministic adoption bridge only for ZDOs
        // that carry CM's own source key.
        private static CreatureSpawnSourceKind FromWildblood(SpawnSource source)
        {
            // Any defined SpawnSource without its own case maps to Managed.
            return source switch
            {
                SpawnSource.Command => CreatureSpawnSourceKind.Command,
                SpawnSource.PlayerSummon => CreatureSpawnSourceKind.PlayerSummon,
                SpawnSource.Breeding => CreatureSpawnSourceKind.Breeding,
                SpawnSource.Egg => CreatureSpawnSourceKind.Egg,
                SpawnSource.Growup => CreatureSpawnSourceKind.Growup,
                SpawnSource.TamedRestore => CreatureSpawnSourceKind.TamedRestore,
                SpawnSource.Unknown => CreatureSpawnSourceKind.Unknown,
                _ => CreatureSpawnSourceKind.Managed
            };
        }

        private static SpawnSource ToWildblood(CreatureSpawnSourceKind source)
        {
            // Managed has no SpawnSource counterpart and is written as Unknown, which reads back
            // from the shared key as Unknown.
            return source switch
            {
                CreatureSpawnSourceKind.Command => SpawnSource.Command,
                CreatureSpawnSourceKind.PlayerSummon => SpawnSource.PlayerSummon,
                CreatureSpawnSourceKind.Breeding => SpawnSource.Breeding,
                CreatureSpawnSourceKind.Egg => SpawnSource.Egg,
                CreatureSpawnSourceKind.Growup => SpawnSource.Growup,
                CreatureSpawnSourceKind.TamedRestore => SpawnSource.TamedRestore,
                CreatureSpawnSourceKind.Managed => SpawnSource.Unknown,
                _ => SpawnSource.Unknown
            };
        }
    }
}
