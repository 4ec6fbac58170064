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
            if (!result) return;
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
            pinned = null;
        }

        private static ZDO Zdo(Character character)
        {
            ZNetView view = character != null ? character.m_nview : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }
    }
}
