/*
 * Keeps a karma value per world zone on the server and turns it into extra creature levels and
 * queued Enforcer spawns. A player's kill reaches Kill through RecordKill, or through KillRpc when
 * a client sees the kill. Kill adds the rule's PerKill and may queue a Summon through Call.
 * UpdateSummons runs every server frame: it decays karma against the shared clock, spawns due
 * summons, and once a second rescans Enforcers and removes abandoned ones. Rules come from
 * TryParseYaml and take effect only after CommitParsedConfiguration; RegisterRpcs needs ZRoutedRpc
 * to exist before clients can ask for status or report kills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Runtime;
using Toggle = ZalraRia.Wildblood.AdoptedCm.CreatureManagerPlugin.Toggle;
using KarmaSystemMode = ZalraRia.Wildblood.AdoptedCm.CreatureManagerPlugin.KarmaSystemMode;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Karma, the pressure a world keeps per 64 m sector: player kills raise it, time lowers it,
    /// and by the Karma Mode setting it shows as extra creature levels and calls Enforcers. The
    /// server holds it and saves it in the world's pressure file.
    /// </summary>
    internal static class CreatureKarmaManager
    {
        /// <summary>
        /// One scope of the karma rules. Unset fields fall back to the scope below: a biome block
        /// over Global over karma over the built-in values.
        /// </summary>
        internal sealed class Rules
        {
            /// <summary>
            /// A null field means unset, so OverlayFrom keeps the lower scope's value. For seeds
            /// every number but not Enforcer, so Enforcer stays null unless some block names a
            /// prefab.
            /// </summary>
            internal float? PerKill;
            internal float? DecayPerMinute;
            internal float? LevelEvery;
            internal float? MaxLevels;
            internal float? EnforcerAt;
            internal float? Cooldown;
            internal string Enforcer;

            /// <summary>
            /// Copies only the fields that other sets, because each ?? keeps this instance's value
            /// where other's is null. Example: this has PerKill 1 and Cooldown 600, other has
            /// PerKill null and Cooldown 300; the result is PerKill 1 and Cooldown 300.
            /// </summary>
            internal void OverlayFrom(Rules other)
            {
                // A null other leaves every field as it is; For depends on this when a biome has
                // no block of its own.
                if (other == null) return;
                PerKill = other.PerKill ?? PerKill;
                DecayPerMinute = other.DecayPerMinute ?? DecayPerMinute;
                LevelEvery = other.LevelEvery ?? LevelEvery;
                MaxLevels = other.MaxLevels ?? MaxLevels;
                EnforcerAt = other.EnforcerAt ?? EnforcerAt;
                Cooldown = other.Cooldown ?? Cooldown;
                Enforcer = other.Enforcer ?? Enforcer;
            }
        }

        /// <summary>
        /// The result of one parse, swapped in whole by CommitParsedConfiguration; nothing changes
        /// it after parsing.
        /// </summary>
        internal sealed class ParsedConfiguration
        {
            internal readonly Rules Karma = new Rules();
            internal readonly Rules Global = new Rules();
            internal readonly Dictionary<Heightmap.Biome, Rules> Biomes = new Dictionary<Heightmap.Biome, Rules>();

            /// <summary>Null when the Enforcer block names no modifiers.</summary>
            internal Dictionary<string, ModifierDefinition> EnforcerModifiers;
            /// <summary>
            /// Set from the modifier reader's cleared flag. EnforcerModifierDefinitions treats it
            /// as an explicit choice even when EnforcerModifiers is null, and then returns an empty
            /// set instead of the defaults.
            /// </summary>
            internal bool EnforcerModifiersCleared;

            /// <summary>
            /// Builds a new Rules on every call and overlays the scopes from lowest to highest, so
            /// the later scope wins. Example: karma perKill 2 and Global perKill 3 give 3 in a
            /// biome with no block, and a biome block with perKill 5 gives 5 there.
            /// </summary>
            internal Rules For(Heightmap.Biome biome)
            {
                // These numbers match the default YAML's karma block. Enforcer is left null, so
                // when no block names a prefab, Call refuses every Enforcer.
                var rules = new Rules { PerKill = 1f, DecayPerMinute = 1f, LevelEvery = 10f, MaxLevels = 2f, EnforcerAt = 30f, Cooldown = 600f };
                rules.OverlayFrom(Karma);
                rules.OverlayFrom(Global);
                rules.OverlayFrom(Biomes.TryGetValue(biome, out Rules own) ? own : null);
                return rules;
            }
        }

        /// <summary>
        /// Runtime state for one zone. Biome is the biome last recorded there by a kill or a blame,
        /// and decay in UpdateSummons reads its rules from that biome.
        /// </summary>
        private sealed class Sector
        {
            internal float Karma;
            /// <summary>
            /// Holds ZNet time in seconds and is compared with GetTimeSeconds. It is saved in the
            /// pressure file, so a cooldown lasts across a reload.
            /// </summary>
            internal double CooldownUntil;
            internal Heightmap.Biome Biome;
        }

        /// <summary>
        /// An Enforcer waiting to spawn; UpdateSummons spawns it once ZNet time reaches Due.
        /// </summary>
        private sealed class Summon
        {
            internal double Due;
            internal Vector3 Position;
            internal string Prefab;
        }

        /// <summary>
        /// A ZDO bool, so any peer that holds the object's ZDO can recognise the creature as an
        /// Enforcer.
        /// </summary>
        private const string EnforcerKey = "wildblood.cm.enforcer";
        /// <summary>
        /// ImportPressure requires the first line to equal this exactly.
        /// </summary>
        private const string FileHeader = "wildblood.karma 1";
        private const string AskRpc = "wildblood.cm.karma.ask";
        private const string StatusRpc = "wildblood.cm.karma.status";
        private const string KillRpc = "wildblood.cm.karma.kill";
        private const string NoticeRpc = "wildblood.cm.karma.notice";
        /// <summary>
        /// Distance in metres, used both to pick whom an Enforcer spawns at and to tell whether a
        /// player is still near one.
        /// </summary>
        private const float PlayerRange = 64f;

        /// <summary>
        /// Replaced as a whole, never edited in place, so every reader sees either the old rule set
        /// or the new one.
        /// </summary>
        private static ParsedConfiguration configuration = new ParsedConfiguration();
        /// <summary>
        /// Keyed by ZoneSystem zone coordinates. An entry is created by a kill or a blame and is
        /// removed only by decay.
        /// </summary>
        private static readonly Dictionary<(int X, int Y), Sector> sectors = new Dictionary<(int X, int Y), Sector>();
        private static readonly List<Summon> summons = new List<Summon>();
        /// <summary>
        /// Filled by the once-a-second scan and by Spawn. Destroyed or dead characters are dropped
        /// only at the next scan.
        /// </summary>
        private static readonly HashSet<Character> enforcers = new HashSet<Character>();
        /// <summary>
        /// Maps each Enforcer to the ZNet time since which no player has been within PlayerRange;
        /// the entry is removed when a player comes near.
        /// </summary>
        private static readonly Dictionary<Character, double> unattended = new Dictionary<Character, double>();
        /// <summary>
        /// NaN means there is no reference time yet, so the first UpdateSummons after a start or a
        /// reset applies no decay.
        /// </summary>
        private static double clock = double.NaN;
        /// <summary>
        /// Throttles the Enforcer scan and the despawn check to once per second of ZNet time.
        /// </summary>
        private static double nextScan;
        /// <summary>
        /// The last status shown under the minimap: computed locally on the server, set by
        /// StatusRpc on a client.
        /// </summary>
        private static float shownKarma;
        private static int shownLevel;
        /// <summary>
        /// Stays false until a status exists, and GetMinimapStatus returns an empty string until
        /// then.
        /// </summary>
        private static bool shown;

        // ---------- Rules ----------

        /// <summary>
        /// Names the game's biomes exactly, ignoring case; None, combined names and numbers are
        /// not biomes.
        /// </summary>
        internal static bool TryResolveBiomeName(string name, out Heightmap.Biome biome)
        {
            // Compares the trimmed name with each enum name, so a number such as "5" never
            // matches, unlike Enum.Parse.
            foreach (string candidate in Enum.GetNames(typeof(Heightmap.Biome)))
            {
                // None and All are skipped, so as scope names they fall through to the
                // unknown-scope error in TryParseYaml.
                if (candidate == "None" || candidate == "All" || !candidate.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // The candidate is an exact enum name, so this parse cannot fail.
                biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), candidate);
                return true;
            }
            biome = default;
            return false;
        }

        /// <summary>
        /// The text ends with an empty element, so the joined YAML ends with a newline. Its
        /// Enforcer prefab is what gives Call a prefab when no other block names one.
        /// </summary>
        internal static string BuildDefaultYaml()
        {
            return string.Join("\n", new[]
            {
                "# Karma: a player's kill raises the Karma of its 64 m sector; it falls again over time.",
                "# Karma Mode decides whether creatures there gain levels, Enforcers come, or both. Global",
                "# or a biome name as a block of its own overrides these fields there, and may name the",
                "# biome's own enforcer prefab.",
                "karma:",
                "  perKill: 1          # Karma one kill adds.",
                "  decayPerMinute: 1   # Karma every sector loses per minute.",
                "  levelEvery: 10      # Karma per extra creature level; 0 = none.",
                "  maxLevels: 2        # Most extra levels from Karma.",
                "  enforcerAt: 30      # Karma at which an Enforcer comes.",
                "  cooldown: 600       # Seconds before the same sector calls the next Enforcer.",
                "",
                "Enforcer:",
                "  prefab: Troll       # What comes where no biome block names an enforcer.",
                "  modifiers:          # As in modifier power; [] gives Enforcers none.",
                "    enraged: 100, 0.15",
                "    armored: 100, 0.3",
                "    swift: 100, 0.4",
                ""
            });
        }

        /// <summary>
        /// Reads the projected karma rules: karma, Global, Enforcer and biome blocks, made of the
        /// rule file's own nodes so that a problem names its line there. An empty mapping gives no
        /// rules beyond the built-in values.
        /// </summary>
        internal static bool TryParseYaml(YamlMappingNode root, string source, out ParsedConfiguration parsed)
        {
            // Set before the try so the out value is always assigned, even when the first key
            // throws.
            parsed = new ParsedConfiguration();
            try
            {
                // The shared validator checks the top-level keys before any block is read.
                CreatureYaml.ValidateUniqueMappingKeys(root, source, "root");
                foreach (KeyValuePair<YamlNode, YamlNode> pair in root.Children)
                {
                    string scope = Scalar(pair.Key, "scope");
                    // Every scope's value must be a mapping; a scalar or a list is reported with
                    // its own line.
                    if (!(pair.Value is YamlMappingNode block)) throw Error(pair.Value, scope + " must be a mapping.");
                    // Scope names match without regard to case. The karma block passes false, so
                    // an enforcer field there is an unknown-field error, while Global and biome
                    // blocks accept one.
                    if (scope.Equals("karma", StringComparison.OrdinalIgnoreCase)) ReadRules(block, parsed.Karma, scope, false);
                    else if (scope.Equals("Global", StringComparison.OrdinalIgnoreCase)) ReadRules(block, parsed.Global, scope, true);
                    else if (scope.Equals("Enforcer", StringComparison.OrdinalIgnoreCase)) ReadEnforcer(block, parsed, source);
                    else if (TryResolveBiomeName(scope, out Heightmap.Biome biome))
                    {
                        // Keys that resolve to the same biome, for example differing only in case,
                        // merge into one Rules, and the later field wins.
                        if (!parsed.Biomes.TryGetValue(biome, out Rules rules)) parsed.Biomes[biome] = rules = new Rules();
                        ReadRules(block, rules, scope, true);
                    }
                    else throw Error(pair.Key, "unknown karma scope '" + scope + "'.");
                }
                return true;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is YamlException)
            {
                // Only InvalidDataException and YamlException are caught, and others propagate.
                // The message already starts with "line N:" from Error.
                Plugin.NativeLogger?.LogWarning(source + ": " + exception.Message);
                // The caller receives an empty configuration, never a half-filled one; the live
                // configuration stays as it is until a commit.
                parsed = new ParsedConfiguration();
                return false;
            }
        }

        /// <summary>
        /// The enforcer flag decides whether the enforcer field is allowed. Field names match
        /// without regard to case through ToLowerInvariant.
        /// </summary>
        private static void ReadRules(YamlMappingNode block, Rules rules, string scope, bool enforcer)
        {
            foreach (KeyValuePair<YamlNode, YamlNode> pair in block.Children)
            {
                string field = Scalar(pair.Key, "karma field");
                switch (field.ToLowerInvariant())
                {
                    case "perkill": rules.PerKill = Number(pair.Value, field); break;
                    case "decayperminute": rules.DecayPerMinute = Number(pair.Value, field); break;
                    case "levelevery": rules.LevelEvery = Number(pair.Value, field); break;
                    case "maxlevels": rules.MaxLevels = Number(pair.Value, field); break;
                    case "enforcerat": rules.EnforcerAt = Number(pair.Value, field); break;
                    case "cooldown": rules.Cooldown = Number(pair.Value, field); break;
                    // The when guard lets the karma block fall through to the default error for
                    // this field.
                    case "enforcer" when enforcer: rules.Enforcer = Scalar(pair.Value, field); break;
                    default: throw Error(pair.Key, "unknown field '" + field + "' in " + scope + ".");
                }
            }
        }

        /// <summary>
        /// The prefab is stored in Karma.Enforcer, the lowest configured scope, so an enforcer
        /// field in Global or a biome block overrides it.
        /// </summary>
        private static void ReadEnforcer(YamlMappingNode block, ParsedConfiguration parsed, string source)
        {
            foreach (KeyValuePair<YamlNode, YamlNode> pair in block.Children)
            {
                string field = Scalar(pair.Key, "Enforcer field");
                if (field.Equals("prefab", StringComparison.OrdinalIgnoreCase)) parsed.Karma.Enforcer = Scalar(pair.Value, field);
                else if (field.Equals("modifiers", StringComparison.OrdinalIgnoreCase))
                {
                    // Any failure of the shared modifier reader becomes an InvalidDataException at
                    // the modifiers node, so TryParseYaml reports it like any other error.
                    if (!CreatureYaml.TryReadModifierBlock(pair.Value, source, "Enforcer", CreatureYaml.ModifierYamlContext.Karma,
                            out Dictionary<string, ModifierDefinition> modifiers, out bool cleared))
                        throw Error(pair.Value, "invalid Enforcer modifiers.");
                    // Both results are kept as given, and EnforcerModifierDefinitions decides from
                    // them.
                    parsed.EnforcerModifiers = modifiers;
                    parsed.EnforcerModifiersCleared = cleared;
                }
                else throw Error(pair.Key, "unknown field '" + field + "' in Enforcer.");
            }
        }

        /// <summary>
        /// Invariant-culture floats with an optional exponent are accepted. NaN, infinity and
        /// negative values are rejected. NumberStyles.Float allows no group separator, so "1,5" is
        /// an error while "1.5" gives 1.5.
        /// </summary>
        private static float Number(YamlNode node, string field)
        {
            if (!(node is YamlScalarNode scalar) ||
                !float.TryParse(scalar.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
                float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw Error(node, field + " must be a number of 0 or more.");
            return value;
        }

        private static string Scalar(YamlNode node, string label)
        {
            // Rejects non-scalar nodes and null or blank values, and returns the value trimmed.
            if (!(node is YamlScalarNode scalar) || string.IsNullOrWhiteSpace(scalar.Value))
                throw Error(node, label + " needs a non-empty scalar.");
            return scalar.Value.Trim();
        }

        /// <summary>
        /// Puts the node's start line first, so every parse warning points into the rule file.
        /// </summary>
        private static InvalidDataException Error(YamlNode node, string message) =>
            new InvalidDataException("line " + node.Start.Line + ": " + message);

        internal static void CommitParsedConfiguration(ParsedConfiguration parsed)
        {
            configuration = parsed ?? new ParsedConfiguration();
        }

        /// <summary>
        /// The Enforcer block's own modifiers when it names them, else those modifier power gives
        /// Enforcers.
        /// </summary>
        internal static Dictionary<string, ModifierDefinition> EnforcerModifierDefinitions()
        {
            // Either a named map or an explicit clear overrides the defaults. Example: modifiers:
            // [] sets the cleared flag, and if no map came with it the result is an empty
            // dictionary, so Enforcers get no modifiers.
            if (configuration.EnforcerModifiers != null || configuration.EnforcerModifiersCleared)
                return configuration.EnforcerModifiers ?? new Dictionary<string, ModifierDefinition>();
            // When the Enforcer block says nothing about modifiers, the defaults from modifier
            // power apply.
            return NativeModifierRules.EnforcerModifiers;
        }

        // ---------- Creatures ----------

        internal static bool IsEnforcer(Character character)
        {
            // IsValid is checked before GetZDO because a view without a valid ZDO has no flag to
            // read.
            ZNetView view = character != null ? character.m_nview : null;
            return view != null && view.IsValid() && view.GetZDO().GetBool(EnforcerKey);
        }

        /// <summary>An Enforcer shows the boss health bar only.</summary>
        internal static bool IsBossHudOnly(Character character) => IsEnforcer(character);

        /// <summary>
        /// Adds only Enforcers; the set ignores one that is already there.
        /// </summary>
        internal static void ObservePotentialBlocker(Character character)
        {
            if (IsEnforcer(character)) enforcers.Add(character);
        }

        /// <summary>
        /// With enforcer true, asks whether the mode spawns Enforcers; with false, whether it gives
        /// levels. Off counts for neither.
        /// </summary>
        private static bool Includes(KarmaSystemMode mode, bool enforcer) => enforcer
            ? mode == KarmaSystemMode.KarmaLevelAndEnforcer || mode == KarmaSystemMode.EnforcerOnly
            : mode == KarmaSystemMode.KarmaLevelAndEnforcer || mode == KarmaSystemMode.KarmaLevelOnly;

        /// <summary>
        /// The zone coordinates from ZoneSystem.GetZone are the sector key used everywhere in this
        /// class.
        /// </summary>
        private static (int X, int Y) SectorOf(Vector3 position)
        {
            Vector2i zone = ZoneSystem.GetZone(position);
            return (zone.x, zone.y);
        }

        /// <summary>Within the 3 x 3 sectors around the position.</summary>
        private static bool Near((int X, int Y) sector, Vector3 position)
        {
            (int X, int Y) other = SectorOf(position);
            // A neighbour differs by at most one zone on each axis. Example: sector (3,4) is near
            // a position in zone (4,5) but not one in zone (5,4).
            return Math.Abs(other.X - sector.X) <= 1 && Math.Abs(other.Y - sector.Y) <= 1;
        }

        /// <summary>Whether two positions share a 3 x 3 sector neighborhood.</summary>
        internal static bool SameNeighborhood(Vector3 a, Vector3 b) => Near(SectorOf(a), b);

        /// <summary>
        /// Walks every character on each call; only living bosses count.
        /// </summary>
        private static bool BossNear((int X, int Y) sector) =>
            Character.GetAllCharacters().Any(character => character != null && character.IsBoss() && !character.IsDead() &&
                Near(sector, character.transform.position));

        /// <summary>
        /// Counts only tracked Enforcers, so one spawned elsewhere counts only after the next scan
        /// finds it.
        /// </summary>
        private static int EnforcersNear((int X, int Y) sector) =>
            enforcers.Count(character => character != null && !character.IsDead() && Near(sector, character.transform.position));

        /// <summary>
        /// Counts a player's kill of a wild creature toward its sector; the server keeps the count,
        /// so another owner sends the kill there. An Enforcer's death is announced instead.
        /// </summary>
        internal static void RecordKill(Character victim)
        {
            // Players are never counted, and without ZNet there is neither a clock nor a server to
            // count with.
            if (victim == null || victim.IsPlayer() || ZNet.instance == null) return;
            // An Enforcer's death is announced whatever the mode or killer, and adds no karma.
            if (IsEnforcer(victim))
            {
                // Range with int arguments excludes the maximum, so the key ends in 01 to 05.
                Notice("enforcer_death_0" + UnityEngine.Random.Range(1, 6), 0);
                return;
            }
            // A kill counts only when Karma is on, the victim is not tamed, and its last hit came
            // from a Player.
            if (CreatureManagerPlugin.KarmaMode.Value == KarmaSystemMode.Off || victim.IsTamed() ||
                !(victim.m_lastHit?.GetAttacker() is Player)) return;
            CreatureSpawnSourceKind source = CreatureManagerSpawnLifecycle.GetSpawnSource(victim);
            // Only creatures whose spawn source is Unknown or Managed count toward karma.
            if (source != CreatureSpawnSourceKind.Unknown && source != CreatureSpawnSourceKind.Managed) return;
            // The omen chance is computed on the peer that saw the kill and travels with the
            // position, so the server does not have to resolve it.
            float omen = CreatureModifierManager.StoredModifierKeys(victim).Contains("omen") ? OmenChance(victim) : 0f;
            // The server applies the kill directly; any other peer sends the position and chance
            // to the server as KillRpc.
            if (ZNet.instance.IsServer()) Kill(victim.transform.position, omen);
            else ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), KillRpc, victim.transform.position, omen);
        }

        /// <summary>
        /// The chance is the omen definition's Number(0, 0f): from the creature's own resolved
        /// modifiers if they name omen, else from the global definitions, else 0.
        /// </summary>
        private static float OmenChance(Character victim)
        {
            Dictionary<string, ModifierDefinition> own = IsEnforcer(victim) ? EnforcerModifierDefinitions()
                : CreatureLevelManager.Resolve(Utils.GetPrefabName(victim.gameObject), Heightmap.FindBiome(victim.transform.position), victim.IsBoss()).Modifiers;
            ModifierDefinition definition = own != null && own.TryGetValue("omen", out ModifierDefinition found) ? found
                : CreatureLevelManager.GetGlobalModifierDefinitions().TryGetValue("omen", out found) ? found : null;
            return definition?.Number(0, 0f) ?? 0f;
        }

        /// <summary>
        /// Runs only on the server: from RecordKill there, or from the KillRpc handler.
        /// </summary>
        private static void Kill(Vector3 position, float omen)
        {
            KarmaSystemMode mode = CreatureManagerPlugin.KarmaMode.Value;
            // Checked again because the server's own setting decides, whatever the sender's
            // setting.
            if (mode == KarmaSystemMode.Off) return;
            (int X, int Y) key = SectorOf(position);
            Heightmap.Biome biome = Heightmap.FindBiome(position);
            Rules rules = configuration.For(biome);
            if (!sectors.TryGetValue(key, out Sector sector)) sectors[key] = sector = new Sector();
            // The sector's biome is updated on every kill, so decay follows the biome of the
            // latest kill.
            sector.Biome = biome;
            double now = ZNet.instance.GetTimeSeconds();
            // && binds tighter than ||, so each toggle blocks gain only together with its own
            // check. A blocked kill adds nothing but may still call an Enforcer with the karma
            // already there.
            bool blocked = CreatureManagerPlugin.BlockKarmaGainWhileBossActive.Value == Toggle.On && BossNear(key) ||
                CreatureManagerPlugin.BlockKarmaGainWhileEnforcerActive.Value == Toggle.On && EnforcersNear(key) > 0;
            if (!blocked) sector.Karma += rules.PerKill ?? 0f;
            // In level-only mode the kill only adds karma.
            if (!Includes(mode, true)) return;
            // Needs the threshold reached, the cooldown over, and Call to accept. Example:
            // EnforcerAt 30, karma 31 and a queued Enforcer leave karma 1 and a cooldown until now
            // plus 600.
            if (sector.Karma >= rules.EnforcerAt && now >= sector.CooldownUntil && Call(key, position, rules, now))
            {
                // The result is clamped so karma never goes below zero.
                sector.Karma = Math.Max(0f, sector.Karma - (rules.EnforcerAt ?? 0f));
                sector.CooldownUntil = now + (rules.Cooldown ?? 0f);
                return;
            }
            // An Omen's death may force an Enforcer; during the sector's cooldown only when the
            // setting allows it.
            bool cooling = now < sector.CooldownUntil;
            // Random.value lies between 0 and 1, so an omen of 0.25 queues an Enforcer about one
            // time in four. A forced Enforcer starts the cooldown but takes no karma.
            if (omen > 0f && !(cooling && CreatureManagerPlugin.BlockOmenEnforcerDuringCooldown.Value == Toggle.On) &&
                UnityEngine.Random.value < omen && Call(key, position, rules, now))
                sector.CooldownUntil = now + (rules.Cooldown ?? 0f);
        }

        /// <summary>
        /// Queues an Enforcer unless a boss is active near and that blocks it, or the neighborhood
        /// already has the most allowed. Inside a dungeon it comes after the delay, with a warning.
        /// </summary>
        private static bool Call((int X, int Y) key, Vector3 position, Rules rules, double now)
        {
            // Without a prefab nothing is queued, and Kill keeps the sector's karma.
            if (string.IsNullOrEmpty(rules.Enforcer)) return false;
            if (CreatureManagerPlugin.BlockEnforcerWhileBossActive.Value == Toggle.On && BossNear(key)) return false;
            // Living Enforcers and queued summons in the 3 x 3 neighbourhood both count. Example:
            // with a maximum of 1, one queued summon nearby refuses the next call.
            if (EnforcersNear(key) + summons.Count(summon => Near(key, summon.Position)) >= CreatureManagerPlugin.MaximumEnforcersPerSector.Value)
                return false;
            // The delay is in seconds and applies only inside interiors; outside, the summon is
            // due at once.
            int delay = Character.InInterior(position) ? CreatureManagerPlugin.DungeonEnforcerSpawnDelay.Value : 0;
            summons.Add(new Summon { Due = now + delay, Position = position, Prefab = rules.Enforcer });
            // The warning carries the delay as its argument.
            if (delay > 0) Notice("enforcer_warning", delay);
            return true;
        }

        /// <summary>
        /// Runs each frame on the server while pressure is on: Karma decays, due Enforcers come,
        /// and an Enforcer no player has come near for the despawn time leaves.
        /// </summary>
        internal static void UpdateSummons()
        {
            // Karma, summons and Enforcers are handled only by the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            double now = ZNet.instance.GetTimeSeconds();
            // Decay needs a reference time and time that has moved on, so the gap before a reset
            // or a start is never counted.
            if (!double.IsNaN(clock) && now > clock)
            {
                // The loop iterates a copy because it removes sectors as it goes.
                foreach (KeyValuePair<(int X, int Y), Sector> pair in sectors.ToList())
                {
                    // Decay is proportional to elapsed time. Example: DecayPerMinute 1 and 0.5 s
                    // elapsed take away 1 × 0.5 / 60, about 0.0083.
                    float decay = (configuration.For(pair.Value.Biome).DecayPerMinute ?? 0f) * (float)(now - clock) / 60f;
                    pair.Value.Karma = Math.Max(0f, pair.Value.Karma - decay);
                    // A sector is dropped only when its karma is zero and its cooldown has passed,
                    // so a cooldown outlives the karma that caused it.
                    if (pair.Value.Karma <= 0f && now >= pair.Value.CooldownUntil) sectors.Remove(pair.Key);
                }
            }
            // The clock is advanced on every call, so each decay step covers only the time since
            // the last frame.
            clock = now;
            // Due summons are copied first, and each is removed before Spawn, so one whose prefab
            // is missing is not retried.
            foreach (Summon summon in summons.Where(summon => summon.Due <= now).ToList())
            {
                summons.Remove(summon);
                Spawn(summon);
            }
            // Everything below runs at most once a second.
            if (now < nextScan) return;
            nextScan = now + 1.0;
            // The scan finds Enforcers by their ZDO flag, including those this peer did not spawn.
            foreach (Character character in Character.GetAllCharacters())
                ObservePotentialBlocker(character);
            // Unity's null check drops destroyed objects along with dead ones.
            enforcers.RemoveWhere(character => character == null || character.IsDead());
            // A value of zero or less never despawns an Enforcer.
            int despawn = CreatureManagerPlugin.EnforcerAbandonedDespawnSeconds.Value;
            foreach (Character enforcer in enforcers.ToList())
            {
                // Any player within PlayerRange resets the Enforcer's timer.
                if (Player.GetAllPlayers().Any(player => Vector3.Distance(player.transform.position, enforcer.transform.position) <= PlayerRange))
                {
                    unattended.Remove(enforcer);
                    continue;
                }
                // The first scan that finds no player near starts the timer.
                if (!unattended.TryGetValue(enforcer, out double since)) unattended[enforcer] = since = now;
                // Only the owner destroys the Enforcer. Example: despawn 300 with no player near
                // since time 100 removes it at the first scan at or after 400.
                if (despawn > 0 && now - since >= despawn && enforcer.m_nview.IsOwner())
                {
                    enforcers.Remove(enforcer);
                    unattended.Remove(enforcer);
                    ZNetScene.instance?.Destroy(enforcer.gameObject);
                }
            }
        }

        /// <summary>
        /// The Enforcer comes at the nearest player within range of where it was called, else
        /// there, marked and given the Enforcer modifiers before the spawn batch closes.
        /// </summary>
        private static void Spawn(Summon summon)
        {
            // The prefab is looked up by name at spawn time, so a missing prefab is reported here
            // and not at parse time.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(summon.Prefab) : null;
            if (prefab == null)
            {
                Plugin.NativeLogger?.LogWarning("Wildblood karma: enforcer prefab '" + summon.Prefab + "' does not exist.");
                return;
            }
            // Chooses the nearest player within PlayerRange of the call position, if any.
            Player near = Player.GetAllPlayers()
                .Where(player => Vector3.Distance(player.transform.position, summon.Position) <= PlayerRange)
                .OrderBy(player => Vector3.Distance(player.transform.position, summon.Position)).FirstOrDefault();
            // The spawn point is 8 m along x from that player or from the call position.
            Vector3 position = (near != null ? near.transform.position : summon.Position) + new Vector3(8f, 0f, 0f);
            // The context is closed in finally, even on the early return or an exception.
            CreatureManagerSpawnLifecycle.BeginSpawnContext();
            try
            {
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                Character character = spawned.GetComponent<Character>();
                ZNetView view = spawned.GetComponent<ZNetView>();
                // Without a Character or a valid view, nothing is marked or tracked and no spawn
                // notice follows.
                if (character == null || view == null || !view.IsValid()) return;
                // The flag is set before Roll and RecordAwake, so IsEnforcer already answers true
                // during them.
                view.GetZDO().Set(EnforcerKey, true);
                CreatureModifierManager.Roll(character);
                CreatureManagerSpawnLifecycle.RecordAwake(character);
                enforcers.Add(character);
            }
            finally
            {
                CreatureManagerSpawnLifecycle.EndSpawnContext();
            }
            // The key ends in 01 to 05, as with the death notice.
            Notice("enforcer_spawn_0" + UnityEngine.Random.Range(1, 6), 0);
        }

        // ---------- Status ----------

        private static (float Karma, int Level) StatusAt(Vector3 position)
        {
            // A position with no sector entry has karma 0.
            float karma = sectors.TryGetValue(SectorOf(position), out Sector sector) ? sector.Karma : 0f;
            Rules rules = configuration.For(Heightmap.FindBiome(position));
            // The level is min(MaxLevels, floor(karma / LevelEvery)), and 0 when LevelEvery is 0.
            // Example: with every 10 and max 2, karma 15 gives 1 and karma 25 gives 2. The rules
            // come from the biome at the position, not from the sector's stored biome.
            int level = rules.LevelEvery > 0f ? Math.Min((int)(rules.MaxLevels ?? 0f), (int)(karma / rules.LevelEvery.Value)) : 0;
            return (karma, level);
        }

        /// <summary>The levels a creature appearing here gains, while Karma Mode gives levels.</summary>
        internal static int LevelsAt(Vector3 position) =>
            Includes(CreatureManagerPlugin.KarmaMode.Value, false) ? StatusAt(position).Level : 0;

        /// <summary>
        /// The line under the minimap; a client shows the server's last answer and asks again.
        /// </summary>
        internal static string GetMinimapStatus(Vector3 position)
        {
            KarmaSystemMode mode = CreatureManagerPlugin.KarmaMode.Value;
            if (mode == KarmaSystemMode.Off || ZNet.instance == null) return "";
            // The server computes the status itself. A client sends a fresh ask on every call and
            // meanwhile shows the previous answer.
            if (ZNet.instance.IsServer())
            {
                (shownKarma, shownLevel) = StatusAt(position);
                shown = true;
            }
            else ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, position);
            if (!shown) return "";
            // Karma is floored for display, so 12.9 shows as 12.
            string karma = Mathf.FloorToInt(shownKarma).ToString(CultureInfo.InvariantCulture);
            return Includes(mode, false)
                ? WildbloodText.Format("karma_level_value", karma, shownLevel)
                : WildbloodText.Format("karma_value", karma);
        }

        /// <summary>
        /// Broadcast to every peer through NoticeRpc. Without routed RPC the text is shown only
        /// locally.
        /// </summary>
        private static void Notice(string key, int argument)
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, NoticeRpc, key, argument);
            else WildbloodText.TopLeft(WildbloodText.Format(key, argument));
        }

        internal static void RegisterRpcs()
        {
            // Registration is skipped while no routed RPC instance exists.
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return;
            // The four RPC names are registered under the CMKarma owner; the second callback does
            // nothing.
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.CMKarma, () =>
            {
                bus.Register<Vector3>(AskRpc, (sender, position) =>
                {
                    // Only the server answers, and it sends the status back to the asking peer.
                    if (!ZNet.instance.IsServer()) return;
                    (float karma, int level) = StatusAt(position);
                    bus.InvokeRoutedRPC(sender, StatusRpc, karma, level);
                });
                bus.Register<float, int>(StatusRpc, (sender, karma, level) =>
                {
                    // Status is accepted only from the server, so no other peer can set what the
                    // minimap shows.
                    if (sender != bus.GetServerPeerID()) return;
                    (shownKarma, shownLevel, shown) = (karma, level, true);
                });
                bus.Register<Vector3, float>(KillRpc, (sender, position, omen) =>
                {
                    // Kills count only on the server, which alone holds sectors.
                    if (ZNet.instance.IsServer()) Kill(position, omen);
                });
                bus.Register<string, int>(NoticeRpc, (sender, key, argument) =>
                {
                    // Shown only when the server sent it and the key starts with enforcer_.
                    if (sender == bus.GetServerPeerID() && (key.StartsWith("enforcer_", StringComparison.Ordinal)))
                        WildbloodText.TopLeft(WildbloodText.Format(key, argument));
                });
            }, () => { }, AskRpc, StatusRpc, KillRpc, NoticeRpc);
        }

        // ---------- Persistence ----------

        /// <summary>
        /// Lines of "x y karma cooldownUntil biome" after a header and the world id; anything else
        /// throws, leaving the current pressure in place.
        /// </summary>
        internal static void ImportPressure(string text, long world)
        {
            // Empty lines are dropped, and both line-ending styles are accepted.
            string[] lines = (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2 || lines[0] != FileHeader)
                throw new InvalidDataException("Not a Wildblood pressure file.");
            // The second line must be "world" followed by this world's id.
            if (lines[1] != "world " + world.ToString(CultureInfo.InvariantCulture))
                throw new InvalidDataException("Pressure file belongs to another world.");
            // Lines are read into a separate map, so one bad line throws before the live sectors
            // change.
            var read = new Dictionary<(int X, int Y), Sector>();
            foreach (string line in lines.Skip(2))
            {
                string[] parts = line.Split(' ');
                // Needs exactly five single-space-separated fields. Karma must be finite and not
                // negative, the cooldown finite, and each sector may appear only once.
                if (parts.Length != 5 ||
                    !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ||
                    !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y) ||
                    !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float karma) ||
                    !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double cooldown) ||
                    !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int biome) ||
                    float.IsNaN(karma) || float.IsInfinity(karma) || karma < 0f || double.IsNaN(cooldown) || double.IsInfinity(cooldown) ||
                    read.ContainsKey((x, y)))
                    throw new InvalidDataException("Bad pressure line: " + line);
                read[(x, y)] = new Sector { Karma = karma, CooldownUntil = cooldown, Biome = (Heightmap.Biome)biome };
            }
            // All sectors are replaced; summons, Enforcers and the clock stay as they are.
            sectors.Clear();
            foreach (KeyValuePair<(int X, int Y), Sector> pair in read) sectors[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Sorts by X, then Y, so identical pressure always gives identical text. The "R" format
        /// lets ImportPressure read back the same float and double, as in a line "3 -2 12.5 1234.5
        /// 1".
        /// </summary>
        internal static string ExportPressure(long world)
        {
            var builder = new StringBuilder();
            builder.Append(FileHeader).Append('\n');
            builder.Append("world ").Append(world.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<(int X, int Y), Sector> pair in sectors.OrderBy(pair => pair.Key.X).ThenBy(pair => pair.Key.Y))
            {
                builder.Append(pair.Key.X.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Key.Y.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Value.Karma.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(pair.Value.CooldownUntil.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(((int)pair.Value.Biome).ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>Decay restarts from the next update instead of counting the time before.</summary>
        internal static void ResetPressureClock()
        {
            // The next UpdateSummons only sets the clock, with no decay for the time before.
            clock = double.NaN;
        }

        /// <summary>
        /// Clears all runtime pressure but leaves the committed rules. shownKarma and shownLevel
        /// keep their values, but shown false hides them.
        /// </summary>
        internal static void ResetRuntimeState()
        {
            sectors.Clear();
            summons.Clear();
            enforcers.Clear();
            unattended.Clear();
            clock = double.NaN;
            nextScan = 0;
            shown = false;
        }

        /// <summary>
        /// A Blamer's Karma for the sector it stands in, added on the server while Karma is on;
        /// false when nothing was added.
        /// </summary>
        internal static bool AddBlame(Vector3 position, float karma)
        {
            // Adds only on the server, only a positive amount, and only while Karma is on.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || karma <= 0f ||
                CreatureManagerPlugin.KarmaMode.Value == KarmaSystemMode.Off) return false;
            (int X, int Y) key = SectorOf(position);
            // A new sector takes the biome at the position; an existing one keeps the biome it
            // had.
            if (!sectors.TryGetValue(key, out Sector sector)) sectors[key] = sector = new Sector { Biome = Heightmap.FindBiome(position) };
            // Neither the boss or Enforcer block toggles nor an Enforcer call apply here; only
            // Kill applies those.
            sector.Karma += karma;
            return true;
        }
    }
}
