using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Localization;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// The adopted creature modifiers: their catalogue and rules tuples, the roll onto a creature's
    /// stored traits, forced and restored modifier sets, and the Undodgeable and Vortex scopes that
    /// the attack, projectile and damage patches open.
    /// </summary>
    internal static class CreatureModifierManager
    {
        /// <summary>
        /// Every modifier key in the rules' order with its parameter names after chance%; a
        /// leading @ marks a text parameter.
        /// </summary>
        private static readonly (string Key, string[] Parameters)[] Catalog =
        {
            ("enraged", new[] { "outgoingDamageBonus" }),
            ("fire", new[] { "addedFireDamage" }),
            ("frost", new[] { "addedFrostDamage" }),
            ("lightning", new[] { "addedLightningDamage" }),
            ("spirit", new[] { "addedSpiritDoT" }),
            ("armorPiercing", new[] { "ignoredPlayerArmor" }),
            ("staggering", new[] { "staggerBonus" }),
            ("undodgeable", new[] { "damageReduction" }),
            ("armored", new[] { "damageReduction" }),
            ("deathward", new[] { "restoredHealth", "cooldownSeconds", "maxActivations" }),
            ("regenerating", new[] { "maxHealthRatioPerSecond", "healthPerSecondCap" }),
            ("reflection", new[] { "actualMeleeDamageReflected", "procChance" }),
            ("vortex", new[] { "projectileIgnoreProc" }),
            ("adaptive", new[] { "rememberedTypeDamageReduction" }),
            ("unflinching", new string[0]),
            ("chameleon", new[] { "immunitySwitchSeconds" }),
            ("exposed", new[] { "damageTaken", "proc", "duration" }),
            ("weakened", new[] { "outgoingDamageReduction", "proc", "duration" }),
            ("withered", new[] { "healingReduction", "proc", "duration" }),
            ("crippling", new[] { "moveReduction", "jumpReduction", "proc", "duration" }),
            ("disruptive", new[] { "staminaRegenReduction", "eitrRegenReduction", "proc", "duration" }),
            ("adrenalineDrain", new[] { "currentAdrenalineRemoved", "adrenalineGainReduction", "procChance", "duration" }),
            ("corrosive", new[] { "durabilityLossBonus", "procChance", "duration" }),
            ("toxicDeath", new[] { "maxHealthDamage", "radius", "@triggerEffect" }),
            ("swift", new[] { "movementSpeedBonus" }),
            ("attackSpeed", new[] { "attackSpeedBonus" }),
            ("vampiric", new[] { "actualDirectDamageHealing" }),
            ("reaping", new[] { "heal/base", "healMaxActivations", "maxHealth/base", "maxHealthCap", "damagePerKill", "damageCap", "scalePerKill", "scaleCap" }),
            ("blink", new[] { "cooldown", "maxRange", "@startEffect" }),
            ("omen", new[] { "forcedEnforcerChance" }),
            ("juggernaut", new[] { "minimumPushForce", "cooldownSeconds" }),
            ("blamer", new[] { "karmaPerSecond", "maxKarmaGain", "fleeHealthRatio" })
        };

        /// <summary>The afflictions a hit leaves on a player, registered as status effects.</summary>
        private static readonly Modifier[] Afflictions =
        {
            Modifier.Exposed, Modifier.Weakened, Modifier.Withered, Modifier.Crippling, Modifier.Disruptive, Modifier.AdrenalineDrain
        };

        private const string RolledKey = "wildblood.cm.modifiers_rolled";
        private const string ForceRpc = "wildblood.cm.force";
        private const string ForceReplyRpc = "wildblood.cm.force.reply";

        internal enum UndodgeableSourcePath
        {
            None,
            Melee,
            Area
        }

        internal struct UndodgeableScopeState
        {
            internal bool Open;
        }

        internal struct VortexProjectileImpactScopeState
        {
            internal bool Open;
        }

        internal struct UndodgeableDamageScopeState
        {
            internal bool Open;
        }

        internal struct VortexDirectProjectileDamageState
        {
            internal HitData Hit;
            internal HitData.DamageTypes Damage;
        }

        private sealed class Impact
        {
            internal Character Owner;
            internal Character Target;
            internal bool Ignored;
        }

        private sealed class Stored
        {
            internal uint Revision;
            internal HashSet<Modifier> Modifiers;
        }

        // Open scopes, innermost last. Each Begin that returns an open state pushes one entry and
        // its End pops it.
        private static readonly List<Character> undodgeableSources = new List<Character>();
        private static readonly List<Character> undodgeableDamage = new List<Character>();
        private static readonly List<Impact> impacts = new List<Impact>();
        private static readonly Dictionary<int, Stored> stored = new Dictionary<int, Stored>();
        private static readonly HashSet<int> reapingSuspended = new HashSet<int>();
        private static Dictionary<string, ModifierDefinition> pinned;

        // ---------- Catalogue and texts ----------

        internal static IEnumerable<string> GetKnownModifierKeys() => Catalog.Select(entry => entry.Key);

        /// <summary>
        /// Matches a key ignoring case and spaces; Crushing reads as juggernaut.
        /// </summary>
        internal static bool TryGetModifierKey(string name, out string key, out string[] parameters)
        {
            string text = (name ?? "").Replace(" ", "").Trim();
            if (text.Equals("crushing", StringComparison.OrdinalIgnoreCase)) text = "juggernaut";
            foreach ((string Key, string[] Parameters) entry in Catalog)
            {
                if (!entry.Key.Equals(text, StringComparison.OrdinalIgnoreCase)) continue;
                key = entry.Key;
                parameters = entry.Parameters;
                return true;
            }
            key = null;
            parameters = null;
            return false;
        }

        private static string KeyOf(Modifier modifier) =>
            Catalog.Select(entry => entry.Key).First(key => Modifiers.FromCreatureManager(key, out _) == modifier);

        internal static string GetModifierDisplayName(string key)
        {
            Modifier? modifier = Modifiers.FromCreatureManager(key, out Mutation? merged);
            if (modifier.HasValue) return WildbloodText.Text(WildbloodTextKeys.ModifierName(modifier.Value));
            return merged.HasValue ? WildbloodText.Text(WildbloodTextKeys.MutationName(merged.Value)) : key;
        }

        /// <summary>
        /// The rule tuple spelled out: chance, then each parameter by name; "-" marks one the rules
        /// leave unset.
        /// </summary>
        internal static string GetModifierCompendiumText(string key, ModifierDefinition definition)
        {
            if (!TryGetModifierKey(key, out string _, out string[] parameters)) return key;
            definition ??= new ModifierDefinition();
            var parts = new List<string> { "chance " + (definition.Chance ?? 0f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%" };
            for (int i = 0; i < parameters.Length; i++)
                parts.Add(parameters[i].TrimStart('@') + " " + (i < definition.Values.Count ? definition.Values[i] : "-"));
            return string.Join("; ", parts);
        }

        internal static long HudModifierMask(Character character, GameObject gui)
        {
            HashSet<Modifier> modifiers = StoredModifiers(character);
            return modifiers == null ? 0L : LegacyMasks.ToCreatureManagerModifiers(modifiers);
        }

        /// <summary>
        /// Only the mask's modifiers are named here; its two mutation bits reach the line as
        /// mutations.
        /// </summary>
        internal static void AddHudModifierNames(long mask, List<string> names)
        {
            foreach (Modifier modifier in LegacyMasks.FromCreatureManager(mask).Modifiers)
                names.Add(WildbloodText.Text(WildbloodTextKeys.ModifierName(modifier)));
        }

        internal static void ApplyNameFont(TMP_Text text, TMP_Text name)
        {
            if (text != null && name != null && name.font != null) text.font = name.font;
        }

        internal static void RegisterStatusEffects(ObjectDB database)
        {
            if (database == null || database.m_StatusEffects == null) return;
            foreach (Modifier affliction in Afflictions)
            {
                string name = "SE_Wildblood_" + Modifiers.Id(affliction);
                if (database.m_StatusEffects.Any(effect => effect != null && effect.name == name)) continue;
                SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = name;
                effect.m_name = WildbloodText.Text(WildbloodTextKeys.ModifierName(affliction));
                database.m_StatusEffects.Add(effect);
            }
        }

        // ---------- Stored modifiers ----------

        /// <summary>
        /// The creature's modifiers from its trait blob, re-read whenever its ZDO changed. Null
        /// without a valid view.
        /// </summary>
        private static HashSet<Modifier> StoredModifiers(Character character)
        {
            ZDO zdo = Zdo(character);
            if (zdo == null) return null;
            int id = character.GetInstanceID();
            if (!stored.TryGetValue(id, out Stored entry) || entry.Revision != zdo.DataRevision)
            {
                entry = new Stored { Revision = zdo.DataRevision, Modifiers = new HashSet<Modifier>(TraitStore.ReadSet(zdo).Modifiers) };
                stored[id] = entry;
            }
            return entry.Modifiers;
        }

        /// <summary>
        /// A modifier acts while the traits module is on; a tame's act only while tames keep their
        /// traits.
        /// </summary>
        private static bool Acts(Character character, Modifier modifier)
        {
            if (character == null || !WildbloodModules.Active(WildbloodModule.Traits)) return false;
            if (character.IsTamed() && Plugin.Settings?.Get(WildbloodSettings.Traits.TamedKeepTraits) == false) return false;
            HashSet<Modifier> modifiers = StoredModifiers(character);
            return modifiers != null && modifiers.Contains(modifier);
        }

        internal static List<string> StoredModifierKeys(Character character)
        {
            ZDO zdo = Zdo(character);
            if (zdo == null) return new List<string>();
            TraitSet set = TraitStore.ReadSet(zdo);
            List<string> keys = set.Modifiers.Select(KeyOf).ToList();
            // The two merged keys are kept as mutations, so they count as stored when that bit is.
            foreach (string key in new[] { "blink", "corrosive" })
                if (Modifiers.FromCreatureManager(key, out Mutation? merged) == null && merged.HasValue && (set.Mutations & Mutations.Bit(merged.Value)) != 0)
                    keys.Add(key);
            return keys;
        }

        internal static string CaptureModifierState(Character character)
        {
            ZDO zdo = Zdo(character);
            return zdo == null ? string.Empty : string.Join(",", TraitStore.ReadSet(zdo).Modifiers.Select(KeyOf));
        }

        /// <summary>
        /// Replaces the creature's modifiers with a captured set; only the owner writes.
        /// </summary>
        internal static bool RestoreModifierState(Character character, string serializedState)
        {
            ZDO zdo = Zdo(character);
            if (zdo == null || !zdo.IsOwner() ||
                !TryNormalizeForcedModifierKeys(serializedState.Split(','), out List<string> keys, out string _))
                return false;
            List<Modifier> modifiers = keys.Select(key => Modifiers.FromCreatureManager(key, out _))
                .Where(modifier => modifier.HasValue).Select(modifier => modifier.Value).ToList();
            if (!TraitStore.TryUpdateModifiers(zdo, modifiers)) return false;
            zdo.Set(RolledKey, true);
            return true;
        }

        internal static bool TryNormalizeForcedModifierKeys(IEnumerable<string> names, out List<string> keys, out string reason)
        {
            keys = new List<string>();
            foreach (string name in names ?? Enumerable.Empty<string>())
            {
                if (!TryGetModifierKey(name, out string key, out string[] _))
                {
                    reason = "unknown modifier '" + name + "'";
                    keys = new List<string>();
                    return false;
                }
                if (!keys.Contains(key)) keys.Add(key);
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Adds the named modifiers on the owner, each replacing what the creature had in its
        /// group, so of two forced in one group the later stays. Blink and corrosive set their
        /// mutation. A non-owner sends the request to the owner, which answers the sender.
        /// </summary>
        internal static bool TryApplyForcedModifiers(Character character, List<string> keys, out string reason)
        {
            ZDO zdo = Zdo(character);
            if (zdo == null)
            {
                reason = "the creature has no network view";
                return false;
            }
            if (!TryNormalizeForcedModifierKeys(keys, out List<string> normalized, out reason)) return false;
            if (!zdo.IsOwner())
            {
                var package = new ZPackage();
                package.Write(string.Join(",", normalized));
                character.m_nview.InvokeRPC(ForceRpc, package);
                reason = "sent to the creature's owner";
                return false;
            }
            List<Modifier> modifiers = TraitStore.ReadSet(zdo).Modifiers.ToList();
            int mutations = 0;
            foreach (string key in normalized)
            {
                Modifier? modifier = Modifiers.FromCreatureManager(key, out Mutation? merged);
                if (merged.HasValue) mutations |= Mutations.Bit(merged.Value);
                if (!modifier.HasValue) continue;
                modifiers.RemoveAll(existing => Modifiers.GroupOf(existing) == Modifiers.GroupOf(modifier.Value));
                modifiers.Add(modifier.Value);
            }
            if (!TraitStore.TryUpdateModifiers(zdo, modifiers, mutations))
            {
                reason = "the creature's stored traits cannot be rewritten";
                return false;
            }
            zdo.Set(RolledKey, true);
            reason = "";
            return true;
        }

        /// <summary>
        /// Copies each owned key from the older "CreatureManager_" name once, without replacing a
        /// value already set, then sets the marker.
        /// </summary>
        internal static void MigrateOwnedKeys(ZDO zdo, string[] keys, string marker)
        {
            if (zdo == null || !zdo.IsOwner() || zdo.GetBool(marker)) return;
            const string Owned = "wildblood.cm.";
            foreach (string key in keys)
            {
                if (!key.StartsWith(Owned, StringComparison.Ordinal)) continue;
                string legacy = "CreatureManager_" + key.Substring(Owned.Length);
                float number = zdo.GetFloat(legacy, float.NaN);
                if (!float.IsNaN(number))
                {
                    if (float.IsNaN(zdo.GetFloat(key, float.NaN))) zdo.Set(key, number);
                    continue;
                }
                int value = zdo.GetInt(legacy, int.MinValue);
                if (value != int.MinValue && zdo.GetInt(key, int.MinValue) == int.MinValue) zdo.Set(key, value);
            }
            zdo.Set(marker, true);
        }

        // ---------- Roll ----------

        /// <summary>
        /// Rolls a creature's modifiers once on its owner: an Enforcer from the Enforcer rules,
        /// any other from its resolved level row, at most one per group up to the cap setting.
        /// Bred, hatched, grown or restored tames and creatures that already carry modifiers keep
        /// what they have. Blink and corrosive stay with the mutation rolls.
        /// </summary>
        internal static void Roll(Character character)
        {
            ZDO zdo = Zdo(character);
            if (zdo == null || !zdo.IsOwner() || character.IsPlayer() || zdo.GetBool(RolledKey) ||
                !NativeModifierRules.Ready || !WildbloodModules.Active(WildbloodModule.Traits) ||
                !TraitStore.CanUpdateModifiers(zdo))
                return;
            CreatureSpawnSourceKind source = CreatureManagerSpawnLifecycle.GetSpawnSource(character);
            bool inherited = source == CreatureSpawnSourceKind.Breeding || source == CreatureSpawnSourceKind.Egg ||
                source == CreatureSpawnSourceKind.Growup || source == CreatureSpawnSourceKind.TamedRestore ||
                TraitStore.ReadSet(zdo).Modifiers.Count > 0;
            if (!inherited)
            {
                Vector3 position = character.transform.position;
                bool enforcer = CreatureKarmaManager.IsEnforcer(character);
                ModifierCap cap = enforcer ? ModifierCap.Max4 : character.IsBoss()
                    ? Plugin.Settings?.Get(WildbloodSettings.Bosses.BossModifiers) ?? ModifierCap.Off
                    : Plugin.Settings?.Get(WildbloodSettings.Traits.CreatureModifiers) ?? ModifierCap.Max2;
                LevelDefinition row = enforcer ? null : CreatureLevelManager.Resolve(
                    Utils.GetPrefabName(character.gameObject), Heightmap.FindBiome(position), character.IsBoss());
                Dictionary<string, ModifierDefinition> definitions = enforcer ? CreatureKarmaManager.EnforcerModifierDefinitions() : row.Modifiers;
                float scale = Plugin.Settings?.Get(WildbloodSettings.Stars.DistanceScaling) == true && row?.ModifierDistanceScaling is { Count: 3 } band
                    ? ZalraRia.Wildblood.Stars.DistanceScaling.Multiplier(ZalraRia.Wildblood.Stars.DistanceScaling.Horizontal(position.x, position.z),
                        new[] { band[0], 0f, band[1], band[2] }, 0)
                    : 1f;
                var chances = new Dictionary<Modifier, float>();
                foreach (KeyValuePair<string, ModifierDefinition> pair in definitions ?? new Dictionary<string, ModifierDefinition>())
                {
                    Modifier? modifier = Modifiers.FromCreatureManager(pair.Key, out _);
                    if (modifier.HasValue && pair.Value.Chance.HasValue) chances[modifier.Value] = pair.Value.Chance.Value * scale;
                }
                IReadOnlyList<Modifier> rolled = TraitRoller.RollModifiers(chances, cap, UnityDice.Instance);
                if (rolled.Count > 0 && !TraitStore.TryUpdateModifiers(zdo, rolled)) return;
            }
            zdo.Set(RolledKey, true);
        }

        /// <summary>
        /// The tuple that applies to this creature for one key: its own rules, else Global, else
        /// the pinned defaults.
        /// </summary>
        private static ModifierDefinition Definition(Character character, string key)
        {
            Dictionary<string, ModifierDefinition> own = CreatureKarmaManager.IsEnforcer(character)
                ? CreatureKarmaManager.EnforcerModifierDefinitions()
                : CreatureLevelManager.Resolve(Utils.GetPrefabName(character.gameObject),
                    Heightmap.FindBiome(character.transform.position), character.IsBoss()).Modifiers;
            if (own != null && own.TryGetValue(key, out ModifierDefinition found)) return found;
            if (CreatureLevelManager.GetGlobalModifierDefinitions().TryGetValue(key, out found)) return found;
            if (pinned == null)
            {
                CreatureYaml.TryReadLevelDefinitions(NativeModifierDefaults.BuildDefaultLevelOverrideYaml(), "pinned CM defaults",
                    out List<LevelDefinition> rows);
                pinned = rows.FirstOrDefault(row => row.Target == "Global" && row.Biome == null)?.Modifiers
                    ?? new Dictionary<string, ModifierDefinition>(StringComparer.OrdinalIgnoreCase);
            }
            return pinned.TryGetValue(key, out found) ? found : new ModifierDefinition();
        }

        // ---------- Undodgeable and Vortex scopes ----------

        private static UndodgeableScopeState OpenSource(Character attacker)
        {
            if (!Acts(attacker, Modifier.Undodgeable)) return default;
            undodgeableSources.Add(attacker);
            return new UndodgeableScopeState { Open = true };
        }

        /// <summary>
        /// The path only names which attack opened the scope; every path opens the same scope.
        /// </summary>
        internal static UndodgeableScopeState BeginUndodgeableAttackScope(Attack attack, UndodgeableSourcePath path) =>
            OpenSource(attack != null ? attack.m_character : null);

        internal static UndodgeableScopeState BeginUndodgeableProjectileScope(Projectile projectile, IDestructible destructible) =>
            OpenSource(projectile != null ? projectile.m_owner : null);

        internal static UndodgeableScopeState BeginUndodgeableAoeScope(Aoe aoe, Collider collider) =>
            OpenSource(aoe != null ? aoe.m_owner : null);

        internal static void EndUndodgeableScope(ref UndodgeableScopeState state)
        {
            if (!state.Open) return;
            state.Open = false;
            if (undodgeableSources.Count > 0) undodgeableSources.RemoveAt(undodgeableSources.Count - 1);
        }

        /// <summary>
        /// Opened around each projectile impact: records its owner for the damage scope and, when
        /// it strikes a Vortex creature, rolls whether the creature lets it pass.
        /// </summary>
        internal static VortexProjectileImpactScopeState BeginVortexProjectileImpact(Projectile projectile, Collider collider, bool water)
        {
            if (projectile == null) return default;
            Character target = !water && collider != null ? collider.GetComponentInParent<Character>() : null;
            bool ignored = target != null && target != projectile.m_owner && Acts(target, Modifier.Vortex) &&
                UnityEngine.Random.value < Definition(target, "vortex").Number(0, 0f);
            impacts.Add(new Impact { Owner = projectile.m_owner, Target = target, Ignored = ignored });
            return new VortexProjectileImpactScopeState { Open = true };
        }

        internal static void EndVortexProjectileImpact(ref VortexProjectileImpactScopeState state)
        {
            if (!state.Open) return;
            state.Open = false;
            if (impacts.Count > 0) impacts.RemoveAt(impacts.Count - 1);
        }

        /// <summary>
        /// Carries an open Undodgeable source, or the owner of the projectile now striking, into
        /// the damage call so the dodge query inside it sees the attacker.
        /// </summary>
        internal static UndodgeableDamageScopeState BeginUndodgeableDamageScope()
        {
            Character attacker = undodgeableSources.Count > 0 ? undodgeableSources[undodgeableSources.Count - 1] : null;
            if (attacker == null && impacts.Count > 0 && Acts(impacts[impacts.Count - 1].Owner, Modifier.Undodgeable))
                attacker = impacts[impacts.Count - 1].Owner;
            if (attacker == null) return default;
            undodgeableDamage.Add(attacker);
            return new UndodgeableDamageScopeState { Open = true };
        }

        internal static void EndUndodgeableDamageScope(ref UndodgeableDamageScopeState state)
        {
            if (!state.Open) return;
            state.Open = false;
            if (undodgeableDamage.Count > 0) undodgeableDamage.RemoveAt(undodgeableDamage.Count - 1);
        }

        /// <summary>
        /// A player cannot dodge while any open scope belongs to another creature with
        /// Undodgeable.
        /// </summary>
        internal static void ApplyUndodgeableDodgeOverride(Player player, ref bool result)
        {
            if (!result || askingDodge) return;
            if (undodgeableSources.Concat(undodgeableDamage).Any(attacker => attacker != null && attacker != player))
                result = false;
        }

        /// <summary>
        /// The projectile a Vortex creature lets pass deals it no damage; the hit's damage is
        /// given back once the damage call returns.
        /// </summary>
        internal static VortexDirectProjectileDamageState PrepareVortexDirectProjectileDamage(Character character, HitData hit)
        {
            if (hit == null || impacts.Count == 0) return default;
            Impact impact = impacts[impacts.Count - 1];
            if (!impact.Ignored || impact.Target != character) return default;
            // One impact lets one damage call pass.
            impact.Ignored = false;
            var state = new VortexDirectProjectileDamageState { Hit = hit, Damage = hit.m_damage };
            hit.m_damage = default;
            return state;
        }

        internal static void RestoreVortexDirectProjectileDamage(ref VortexDirectProjectileDamageState state)
        {
            if (state.Hit == null) return;
            state.Hit.m_damage = state.Damage;
            state.Hit = null;
        }

        // ---------- Reaping runtime ----------

        /// <summary>
        /// True when this call suspended a Reaping creature's runtime, so the caller resumes it;
        /// a nested call finds it suspended and returns false.
        /// </summary>
        internal static bool SuspendReapingRuntime(Character character, bool health, bool scale)
        {
            return Acts(character, Modifier.Reaping) && reapingSuspended.Add(character.GetInstanceID());
        }

        internal static void ResumeReapingRuntime(Character character, bool health, bool scale)
        {
            if (character != null) reapingSuspended.Remove(character.GetInstanceID());
        }

        /// <summary>
        /// Drops the cached modifiers so the next use reads what the ZDO holds now.
        /// </summary>
        internal static void ApplyStoredRuntimeState(Character character)
        {
            if (character != null) stored.Remove(character.GetInstanceID());
        }

        internal static void ForgetCreatureCaches(Character character)
        {
            if (character == null) return;
            stored.Remove(character.GetInstanceID());
            reapingSuspended.Remove(character.GetInstanceID());
            remembered.Remove(character.GetInstanceID());
            swiftBase.Remove(character.GetInstanceID());
            reapingScale.Remove(character.GetInstanceID());
            crushedAt.Remove(character.GetInstanceID());
        }

        // ---------- Modifier behaviours ----------

        /// <summary>
        /// One hit being applied at its victim's owner: who struck, whom, and the victim's health
        /// before it, for the effects that follow what the hit really took.
        /// </summary>
        internal sealed class HitScope
        {
            internal Character Victim;
            internal Character Attacker;
            internal HitData Hit;
            internal float Before;
        }

        private static readonly List<HitScope> hitScopes = new List<HitScope>();
        private static readonly Dictionary<int, AdaptiveMemory> remembered = new Dictionary<int, AdaptiveMemory>();
        private static readonly Dictionary<(int, Modifier), float> afflictions = new Dictionary<(int, Modifier), float>();
        private static readonly Dictionary<int, (float Walk, float Run, float Speed, float Applied)> swiftBase =
            new Dictionary<int, (float, float, float, float)>();
        private static readonly Dictionary<int, float> reapingScale = new Dictionary<int, float>();
        private static readonly Dictionary<int, double> crushedAt = new Dictionary<int, double>();
        // Set while the player's own dodge is asked, so the Undodgeable override stays out of it.
        private static bool askingDodge;

        private sealed class AdaptiveMemory
        {
            internal int Type = -1;
        }

        private const string DeathwardCountKey = "wildblood.cm.deathward_count";
        private const string DeathwardAtKey = "wildblood.cm.deathward_at";
        private const string ChameleonTypeKey = "wildblood.cm.chameleon_type";
        private const string ChameleonAtKey = "wildblood.cm.chameleon_at";
        private const string BlamerKarmaKey = "wildblood.cm.blamer_karma";
        private const string ReapingKillsKey = "wildblood.cm.reaping_kills";
        private const string ReapingHealthKey = "wildblood.cm.reaping_health";

        /// <summary>The damage types Adaptive remembers and Chameleon turns immune to, in this order.</summary>
        private static readonly string[] DamageTypeNames = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };

        private static float Power(Character character, string key, int index) => Definition(character, key).Number(index, 0f);

        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        private static float TypeOf(ref HitData.DamageTypes damage, int type, float? set = null)
        {
            switch (type)
            {
                case 0: if (set.HasValue) damage.m_blunt = set.Value; return damage.m_blunt;
                case 1: if (set.HasValue) damage.m_slash = set.Value; return damage.m_slash;
                case 2: if (set.HasValue) damage.m_pierce = set.Value; return damage.m_pierce;
                case 3: if (set.HasValue) damage.m_fire = set.Value; return damage.m_fire;
                case 4: if (set.HasValue) damage.m_frost = set.Value; return damage.m_frost;
                case 5: if (set.HasValue) damage.m_lightning = set.Value; return damage.m_lightning;
                case 6: if (set.HasValue) damage.m_poison = set.Value; return damage.m_poison;
                case 7: if (set.HasValue) damage.m_spirit = set.Value; return damage.m_spirit;
                default: return 0f;
            }
        }

        private static string AfflictionName(Modifier affliction) => "SE_Wildblood_" + Modifiers.Id(affliction);

        /// <summary>
        /// The power of an affliction the player carries now; 0 when its status has run out.
        /// </summary>
        private static float Afflicted(Character character, Modifier affliction)
        {
            if (!(character is Player) || character.GetSEMan() == null ||
                !character.GetSEMan().HaveStatusEffect(AfflictionName(affliction)))
                return 0f;
            return afflictions.TryGetValue((character.GetInstanceID(), affliction), out float power) ? power : 0f;
        }

        /// <summary>
        /// Before a hit lands at its victim's owner: the attacker's offense (Enraged, the added
        /// Fire, Frost, Lightning and Spirit, Reaping's damage), a Weakened player's lesser blows,
        /// then the victim's defense (Armored, Adaptive's remembered type, Chameleon's immune
        /// type) and an Exposed player's greater hurt.
        /// </summary>
        internal static HitScope BeginHit(Character victim, HitData hit)
        {
            if (victim == null || hit == null || victim.m_nview == null || !victim.m_nview.IsValid() || !victim.m_nview.IsOwner())
                return null;
            Character attacker = hit.GetAttacker();
            if (attacker == victim) attacker = null;
            if (attacker != null)
            {
                if (Acts(attacker, Modifier.Enraged)) hit.ApplyModifier(1f + Power(attacker, "enraged", 0));
                ZDO reaper = Acts(attacker, Modifier.Reaping) ? Zdo(attacker) : null;
                if (reaper != null)
                    hit.ApplyModifier(1f + Mathf.Min(reaper.GetInt(ReapingKillsKey) * Power(attacker, "reaping", 4), Power(attacker, "reaping", 5)));
                float total = hit.GetTotalDamage();
                if (Acts(attacker, Modifier.Fire)) hit.m_damage.m_fire += total * Power(attacker, "fire", 0);
                if (Acts(attacker, Modifier.Frost)) hit.m_damage.m_frost += total * Power(attacker, "frost", 0);
                if (Acts(attacker, Modifier.Lightning)) hit.m_damage.m_lightning += total * Power(attacker, "lightning", 0);
                if (Acts(attacker, Modifier.Spirit)) hit.m_damage.m_spirit += total * Power(attacker, "spirit", 0);
                float weakened = Afflicted(attacker, Modifier.Weakened);
                if (weakened > 0f) hit.ApplyModifier(Mathf.Max(0f, 1f - weakened));
            }
            if (Acts(victim, Modifier.Armored)) hit.ApplyModifier(Mathf.Max(0f, 1f - Power(victim, "armored", 0)));
            if (Acts(victim, Modifier.Adaptive) && remembered.TryGetValue(victim.GetInstanceID(), out AdaptiveMemory memory) && memory.Type >= 0)
                TypeOf(ref hit.m_damage, memory.Type, TypeOf(ref hit.m_damage, memory.Type) * Mathf.Max(0f, 1f - Power(victim, "adaptive", 0)));
            if (Acts(victim, Modifier.Chameleon)) TypeOf(ref hit.m_damage, Zdo(victim).GetInt(ChameleonTypeKey), 0f);
            float exposed = Afflicted(victim, Modifier.Exposed);
            if (exposed > 0f) hit.ApplyModifier(1f + exposed);
            var scope = new HitScope { Victim = victim, Attacker = attacker, Hit = hit, Before = victim.GetHealth() };
            hitScopes.Add(scope);
            return scope;
        }

        /// <summary>
        /// After the hit: Adaptive remembers its largest type; of what it really took, Reflection
        /// sends a share of a melee blow back (at most the Reflection Damage Cap), Vampiric heals
        /// its attacker, and an attacker's afflictions may stay on a player it hurt.
        /// </summary>
        internal static void EndHit(HitScope scope, bool landed)
        {
            if (scope == null) return;
            hitScopes.Remove(scope);
            if (!landed) return;
            Character victim = scope.Victim, attacker = scope.Attacker;
            HitData hit = scope.Hit;
            if (victim != null && Acts(victim, Modifier.Adaptive))
            {
                int largest = -1;
                float most = 0f;
                for (int type = 0; type < DamageTypeNames.Length; type++)
                    if (TypeOf(ref hit.m_damage, type) > most) { most = TypeOf(ref hit.m_damage, type); largest = type; }
                if (largest >= 0)
                {
                    if (!remembered.TryGetValue(victim.GetInstanceID(), out AdaptiveMemory memory))
                        remembered[victim.GetInstanceID()] = memory = new AdaptiveMemory();
                    memory.Type = largest;
                }
            }
            float taken = victim != null ? Mathf.Max(0f, scope.Before - victim.GetHealth()) : 0f;
            if (attacker == null || taken <= 0f) return;
            if (!hit.m_ranged && Acts(victim, Modifier.Reflection) && UnityEngine.Random.value < Power(victim, "reflection", 1))
            {
                float reflected = taken * Power(victim, "reflection", 0);
                int cap = CreatureManagerPlugin.ReflectionDamageCap.Value;
                if (cap > 0) reflected = Mathf.Min(reflected, cap);
                if (reflected > 0f)
                {
                    var back = new HitData { m_point = attacker.GetCenterPoint(), m_dir = (attacker.transform.position - victim.transform.position).normalized };
                    back.m_damage.m_damage = reflected;
                    attacker.Damage(back);
                }
            }
            if (Acts(attacker, Modifier.Vampiric)) attacker.Heal(taken * Power(attacker, "vampiric", 0));
            if (victim is Player player)
                foreach (Modifier affliction in Afflictions)
                    if (Acts(attacker, affliction)) Afflict(player, attacker, affliction);
        }

        /// <summary>
        /// Rolls the attacker's proc for one affliction and, on success, puts its status on the
        /// player for the duration with the attacker's power; Crippling slows, Disruptive slows
        /// stamina regeneration.
        /// </summary>
        private static void Afflict(Player player, Character attacker, Modifier affliction)
        {
            string key = KeyOf(affliction);
            TryGetModifierKey(key, out string _, out string[] parameters);
            int count = parameters.Length;
            if (UnityEngine.Random.value >= Power(attacker, key, count - 2)) return;
            StatusEffect effect = player.GetSEMan()?.AddStatusEffect(AfflictionName(affliction).GetStableHashCode(), true);
            if (effect == null) return;
            effect.m_ttl = Power(attacker, key, count - 1);
            float power = Power(attacker, key, 0);
            afflictions[(player.GetInstanceID(), affliction)] = power;
            if (effect is SE_Stats stats)
            {
                if (affliction == Modifier.Crippling) stats.m_speedModifier = -power;
                if (affliction == Modifier.Disruptive) stats.m_staminaRegenMultiplier = Mathf.Max(0f, 1f - power);
            }
        }

        /// <summary>The hit now being applied to this character, if any.</summary>
        private static HitScope HitOn(Character victim)
        {
            for (int i = hitScopes.Count - 1; i >= 0; i--)
                if (hitScopes[i].Victim == victim) return hitScopes[i];
            return null;
        }

        /// <summary>Armor Piercing: a player struck by one keeps only part of its armor.</summary>
        internal static void ApplyArmorPiercing(Player player, ref float armor)
        {
            Character attacker = HitOn(player)?.Attacker;
            if (attacker != null && Acts(attacker, Modifier.ArmorPiercing))
                armor *= Mathf.Max(0f, 1f - Power(attacker, "armorPiercing", 0));
        }

        /// <summary>
        /// An Undodgeable hit that goes through a dodge deals its damageReduction less.
        /// </summary>
        internal static void ApplyUndodgeableDamage(Character victim, HitData hit)
        {
            if (!(victim is Player player) || hit == null || !hit.m_dodgeable || !player.m_nview.IsOwner()) return;
            Character attacker = undodgeableDamage.Count > 0 ? undodgeableDamage[undodgeableDamage.Count - 1] : hit.GetAttacker();
            if (attacker == null || attacker == player || !Acts(attacker, Modifier.Undodgeable)) return;
            askingDodge = true;
            bool dodging;
            try { dodging = player.IsDodgeInvincible(); }
            finally { askingDodge = false; }
            if (dodging) hit.ApplyModifier(Mathf.Max(0f, 1f - Power(attacker, "undodgeable", 0)));
        }

        /// <summary>
        /// Stagger damage: an Unflinching creature takes none; a Staggering attacker's counts
        /// its staggerBonus more.
        /// </summary>
        internal static bool AdjustStaggerDamage(Character character, ref float damage)
        {
            if (Acts(character, Modifier.Unflinching)) return false;
            Character attacker = HitOn(character)?.Attacker;
            if (attacker != null && Acts(attacker, Modifier.Staggering)) damage *= 1f + Power(attacker, "staggering", 0);
            return true;
        }

        /// <summary>
        /// Pushback: an Unflinching creature is not pushed; a Juggernaut attacker pushes at least
        /// its minimumPushForce, once per cooldown.
        /// </summary>
        internal static bool AdjustPushback(Character character, ref float pushForce)
        {
            if (Acts(character, Modifier.Unflinching)) return false;
            Character attacker = HitOn(character)?.Attacker;
            if (attacker == null || !Acts(attacker, Modifier.Crushing)) return true;
            float minimum = Power(attacker, "juggernaut", 0);
            double now = Now();
            if (pushForce >= minimum || crushedAt.TryGetValue(attacker.GetInstanceID(), out double last) && now - last < Power(attacker, "juggernaut", 1))
                return true;
            crushedAt[attacker.GetInstanceID()] = now;
            pushForce = minimum;
            return true;
        }

        /// <summary>
        /// Deathward: a blow that would leave the creature at no health leaves it at
        /// restoredHealth of its most instead, once per cooldown, up to maxActivations times.
        /// </summary>
        internal static void ApplyDeathward(Character character, ref float health)
        {
            if (health > 0f || !Acts(character, Modifier.Deathward) || character.IsDead()) return;
            ZDO zdo = Zdo(character);
            if (!zdo.IsOwner()) return;
            int count = zdo.GetInt(DeathwardCountKey);
            double now = Now();
            float last = zdo.GetFloat(DeathwardAtKey, float.NegativeInfinity);
            if (count >= (int)Power(character, "deathward", 2) || now - last < Power(character, "deathward", 1)) return;
            zdo.Set(DeathwardCountKey, count + 1);
            zdo.Set(DeathwardAtKey, (float)now);
            health = character.GetMaxHealth() * Power(character, "deathward", 0);
        }

        /// <summary>Withered: a player carrying it heals its healingReduction less.</summary>
        internal static void ApplyWithered(Character character, ref float health)
        {
            float withered = Afflicted(character, Modifier.Withered);
            if (withered > 0f) health *= Mathf.Max(0f, 1f - withered);
        }

        /// <summary>Attack Speed: the creature's swings play its attackSpeedBonus faster.</summary>
        internal static float AttackSpeedFactor(Character character) =>
            Acts(character, Modifier.AttackSpeed) ? 1f + Power(character, "attackSpeed", 0) : 1f;

        /// <summary>
        /// Each frame on the creature's owner: Regenerating heals, Swift's speed is kept stamped,
        /// Chameleon turns immune to another type each immunitySwitchSeconds, a hurt Blamer
        /// raises its sector's Karma, and Reaping's growth is kept on its size.
        /// </summary>
        internal static void UpdateCharacter(Character character, float dt)
        {
            if (character == null || character.IsPlayer() || character.IsDead()) return;
            HashSet<Modifier> modifiers = StoredModifiers(character);
            if (modifiers == null || modifiers.Count == 0 && !swiftBase.ContainsKey(character.GetInstanceID())) return;
            ZDO zdo = Zdo(character);
            UpdateSwift(character);
            UpdateReapingScale(character, zdo);
            if (!zdo.IsOwner()) return;
            if (Acts(character, Modifier.Regenerating) && character.GetHealth() < character.GetMaxHealth())
            {
                float heal = character.GetMaxHealth() * Power(character, "regenerating", 0) * dt;
                float cap = Power(character, "regenerating", 1);
                if (cap > 0f) heal = Mathf.Min(heal, cap * dt);
                character.SetHealth(character.GetHealth() + heal);
            }
            if (Acts(character, Modifier.Chameleon) && Now() - zdo.GetFloat(ChameleonAtKey, float.NegativeInfinity) >= Power(character, "chameleon", 0))
            {
                zdo.Set(ChameleonAtKey, (float)Now());
                zdo.Set(ChameleonTypeKey, UnityEngine.Random.Range(0, DamageTypeNames.Length));
            }
            if (Blaming(character))
            {
                float most = Power(character, "blamer", 1), gained = zdo.GetFloat(BlamerKarmaKey);
                float karma = Power(character, "blamer", 0) * dt;
                if (most > 0f) karma = Mathf.Min(karma, most - gained);
                if (karma > 0f && CreatureKarmaManager.AddBlame(character.transform.position, karma)) zdo.Set(BlamerKarmaKey, gained + karma);
            }
        }

        /// <summary>A Blamer at or below its fleeHealthRatio of health flees and blames.</summary>
        internal static bool Blaming(Character character) =>
            Acts(character, Modifier.Blamer) &&
            character.GetHealth() <= character.GetMaxHealth() * Power(character, "blamer", 2);

        private static void UpdateSwift(Character character)
        {
            int id = character.GetInstanceID();
            float bonus = SwiftMovement.Bonus(Acts(character, Modifier.Swift), Power(character, "swift", 0));
            if (!swiftBase.TryGetValue(id, out (float Walk, float Run, float Speed, float Applied) stamped))
            {
                if (bonus <= 0f) return;
                stamped = (character.m_walkSpeed, character.m_runSpeed, character.m_speed, 0f);
            }
            if (!SwiftMovement.NeedsReapply(stamped.Applied, bonus)) return;
            character.m_walkSpeed = stamped.Walk * (1f + bonus);
            character.m_runSpeed = stamped.Run * (1f + bonus);
            character.m_speed = stamped.Speed * (1f + bonus);
            swiftBase[id] = (stamped.Walk, stamped.Run, stamped.Speed, bonus);
        }

        /// <summary>
        /// A creature's death: a Reaping killer grows, and a Toxic Death creature bursts, hurting
        /// the creatures hostile to it within its radius by maxHealthDamage of its own most health.
        /// </summary>
        internal static void OnCharacterDeath(Character victim)
        {
            if (victim == null || victim.IsDead()) return;
            Character killer = victim.m_lastHit?.GetAttacker();
            if (killer != null && killer != victim && Acts(killer, Modifier.Reaping)) Reap(killer);
            if (victim.IsPlayer() || !Acts(victim, Modifier.ToxicDeath) || !victim.m_nview.IsOwner()) return;
            float damage = victim.GetMaxHealth() * Power(victim, "toxicDeath", 0), radius = Power(victim, "toxicDeath", 1);
            string effect = Definition(victim, "toxicDeath").Values.ElementAtOrDefault(2);
            GameObject prefab = !string.IsNullOrEmpty(effect) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(effect) : null;
            if (prefab != null) UnityEngine.Object.Instantiate(prefab, victim.transform.position, Quaternion.identity);
            foreach (Character other in Character.GetAllCharacters().ToList())
            {
                if (other == null || other == victim || other.IsDead() || !BaseAI.IsEnemy(victim, other) ||
                    Vector3.Distance(other.transform.position, victim.transform.position) > radius)
                    continue;
                var hit = new HitData { m_point = other.GetCenterPoint(), m_dir = (other.transform.position - victim.transform.position).normalized };
                hit.m_damage.m_poison = damage;
                other.Damage(hit);
            }
        }

        /// <summary>
        /// A Reaping creature's kill on its owner: it heals heal/base of its base health (up to
        /// healMaxActivations kills), its most health grows maxHealth/base per kill up to
        /// maxHealthCap, and its damage and size grow per kill up to their caps.
        /// </summary>
        private static void Reap(Character reaper)
        {
            ZDO zdo = Zdo(reaper);
            if (zdo == null || !zdo.IsOwner() || reaper.IsDead()) return;
            int kills = zdo.GetInt(ReapingKillsKey) + 1;
            zdo.Set(ReapingKillsKey, kills);
            float bonus = zdo.GetFloat(ReapingHealthKey);
            float basis = reaper.GetMaxHealth() - bonus;
            float grown = basis * Mathf.Min(kills * Power(reaper, "reaping", 2), Power(reaper, "reaping", 3));
            if (!reapingSuspended.Contains(reaper.GetInstanceID()) && grown > bonus)
            {
                zdo.Set(ReapingHealthKey, grown);
                reaper.SetMaxHealth(basis + grown);
            }
            if (kills <= (int)Power(reaper, "reaping", 1)) reaper.SetHealth(reaper.GetHealth() + basis * Power(reaper, "reaping", 0));
            UpdateReapingScale(reaper, zdo);
        }

        private static void UpdateReapingScale(Character character, ZDO zdo)
        {
            int id = character.GetInstanceID();
            if (reapingSuspended.Contains(id) || !Acts(character, Modifier.Reaping)) return;
            float scale = 1f + Mathf.Min(zdo.GetInt(ReapingKillsKey) * Power(character, "reaping", 6), Power(character, "reaping", 7));
            float applied = reapingScale.TryGetValue(id, out float was) ? was : 1f;
            if (Mathf.Approximately(scale, applied)) return;
            character.transform.localScale *= scale / applied;
            reapingScale[id] = scale;
        }

        // ---------- Transport ----------

        /// <summary>
        /// The routed reply an owner sends back to a player whose forced modifiers it applied.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return;
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.CMModifierEffects,
                () => bus.Register<string>(ForceReplyRpc, (sender, text) => WildbloodText.TopLeft(text)),
                () => { }, ForceReplyRpc);
        }

        /// <summary>
        /// Registers the creature's forced-modifier request and, on its owner, rolls its
        /// modifiers the first time it is seen.
        /// </summary>
        internal static void RegisterCharacterRpcs(Character character)
        {
            ZNetView view = character != null ? character.m_nview : null;
            if (view == null || !view.IsValid()) return;
            NativeRpcOwnership.View(view, NativeRpcOwner.CMModifierCharacter,
                () => view.Register<ZPackage>(ForceRpc, (sender, package) => ReceiveForce(character, sender, package)), ForceRpc);
            Roll(character);
        }

        private static void ReceiveForce(Character character, long sender, ZPackage package)
        {
            if (character == null || !character.m_nview.IsOwner()) return;
            List<string> keys = package.ReadString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string reply = TryApplyForcedModifiers(character, keys, out string reason)
                ? WildbloodText.Format("spawn_modifiers_applied", string.Join(", ", StoredModifierKeys(character).Select(GetModifierDisplayName)))
                : WildbloodText.Format("spawn_modifiers_failed", reason);
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ForceReplyRpc, reply);
        }

        internal static void ResetRuntimeState()
        {
            undodgeableSources.Clear();
            undodgeableDamage.Clear();
            impacts.Clear();
            stored.Clear();
            reapingSuspended.Clear();
            hitScopes.Clear();
            remembered.Clear();
            afflictions.Clear();
            swiftBase.Clear();
            reapingScale.Clear();
            crushedAt.Clear();
            pinned = null;
        }

        private static ZDO Zdo(Character character)
        {
            ZNetView view = character != null ? character.m_nview : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
