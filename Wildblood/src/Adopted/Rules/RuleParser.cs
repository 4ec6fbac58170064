/*
 * Turns the text of rules.yml into a RuleSet. Parse loads the YAML and turns any syntax fault into
 * a single located error. It then hands the root mapping to a Reader, which writes each recognised
 * block over a fresh copy of the defaults and collects errors and warnings in a shared Result.
 * Rules are returned only when no error was recorded, so one bad value discards the whole file,
 * while unknown names merely warn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Conversion;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// Reads rules.yml in the layout the default file is written in, over the shipped defaults: what
/// the file leaves out keeps its default. Each fault names its line.
/// </summary>
public static class RuleParser
{
    /// <summary>
    /// Returned by every Parse call; each error and warning starts with the line of the node it
    /// concerns.
    /// </summary>
    public sealed class Result
    {
        /// <summary>Null when the file holds no rules or any error was found.</summary>
        public RuleSet Rules;

        /// <summary>Faults that make the file unusable.</summary>
        public readonly List<string> Errors = new();

        /// <summary>Entries that were skipped: an unknown name or key.</summary>
        public readonly List<string> Warnings = new();
    }

    /// <summary>
    /// Keys other sections of the same file read from biome and creature entries; they are left
    /// to them without a warning.
    /// </summary>
    private static readonly HashSet<string> Foreign = new(StringComparer.OrdinalIgnoreCase)
    {
        "level", "damage", "damagePerLevel", "health", "healthPerLevel", "scalePerLevel",
        "modifierDistanceScaling", "modifiers"
    };

    public static Result Parse(string text)
    {
        var result = new Result();
        YamlNode root;
        // A null text reads as empty, which loads no document.
        var parser = new Parser(new StringReader(text ?? ""));
        try
        {
            var stream = new YamlStream();
            // Syntax faults are thrown from Load, so the two catches below cover them.
            stream.Load(parser);
            // An empty or comment-only file holds no document, and so no rules and no error.
            if (stream.Documents.Count == 0) return result;
            // Only the first document is read; any later ones in the stream are ignored.
            root = stream.Documents[0].RootNode;
        }
        catch (YamlException ex)
        {
            // The exception's own start position gives the line and column, and Reason strips the
            // copy of it inside the message.
            result.Errors.Add("line " + ex.Start.Line + ", column " + ex.Start.Column + ": " + Reason(ex.Message));
            return result;
        }
        catch (Exception ex)
        {
            // YamlDotNet throws a bare InvalidOperationException for a list left open; the line
            // is that of the last node read.
            result.Errors.Add((parser.Current != null ? "line " + parser.Current.Start.Line + ": " : "") + ex.Message);
            return result;
        }
        // A document that is only a null or empty scalar also counts as no rules and no error.
        if (root is YamlScalarNode { Value: null or "" }) return result;
        // A list or a plain value at the top cannot hold named blocks.
        if (root is not YamlMappingNode map)
        {
            result.Errors.Add(At(root) + "the rules must be a mapping of named blocks.");
            return result;
        }

        // Each parse starts from a fresh default set, so nothing from an earlier parse carries
        // over; the Reader then writes over it.
        var rules = RuleDefaults.BuildDefault();
        var reader = new Reader(result);
        reader.Root(map, rules);
        // Warnings alone still let the rules through.
        if (result.Errors.Count == 0) result.Rules = rules;
        return result;
    }

    /// <summary>YamlDotNet puts the position in front of its message; the line is given apart.</summary>
    private static string Reason(string message)
    {
        // For a message such as '(a) - (b): text' the first '): ' falls after '(b)', leaving
        // 'text'; a message not starting with '(' is kept whole.
        int cut = message.IndexOf("): ", StringComparison.Ordinal);
        return message.StartsWith("(", StringComparison.Ordinal) && cut > 0 ? message.Substring(cut + 3) : message;
    }

    private static string At(YamlNode node) => "line " + node.Start.Line + ": ";

    /// <summary>
    /// Errors and warnings from every helper land in the Result given here.
    /// </summary>
    private sealed class Reader(Result result)
    {
        private void Error(YamlNode node, string message) => result.Errors.Add(At(node) + message);
        private void Warn(YamlNode node, string message) => result.Warnings.Add(At(node) + message);

        internal void Root(YamlMappingNode root, RuleSet rules)
        {
            // Biomes and creatures are laid over the defaults, so they are read after the rest
            // wherever they stand in the file.
            YamlNode biomes = null, creatures = null;
            // Pairs lower-cases keys, so 'Creature Stars' matches too; blocks not listed here are
            // passed over without a warning.
            foreach (var (key, value) in Pairs(root))
            {
                switch (key)
                {
                    case "difficulty":
                        // A value that is not a single scalar has already been reported by Text,
                        // and difficulty stays as it was.
                        if (Text(value) is string name)
                        {
                            if (DifficultyNames.TryParse(name, out Difficulty difficulty)) rules.Difficulty = difficulty;
                            else Error(value, "difficulty must be Easy, Medium, Hard, Very Hard, Extreme or Custom.");
                        }
                        break;
                    case "creature stars": Flag(value, v => rules.CreatureStars = v); break;
                    // Only checked to be true or false here; its value is not stored in the rules.
                    case "lock to server": Flag(value, _ => { }); break;
                    case "max mutations": Whole(value, v => rules.MaxMutations = v); break;
                    case "mutations enabled": Enabled(value, rules); break;
                    case "defaults": Fields(value, rules.Defaults, true); break;
                    case "respawning": Respawn(value, rules.Respawn); break;
                    case "world tiers": Tiers(value, rules); break;
                    case "breeding": Breeding(value, rules.Breeding); break;
                    case "bosses": BossBlock(value, rules.Boss); break;
                    case "loot": Loot(value, rules.Loot); break;
                    case "biomes": biomes = value; break;
                    case "creatures": creatures = value; break;
                    // Any other block belongs to another section of the same file.
                }
            }
            // Biome rows clone rules.Defaults at this point, so they include the file's defaults
            // block.
            if (biomes != null) Biomes(biomes, rules);
            if (creatures != null) Creatures(creatures, rules);
        }

        /// <summary>
        /// Each entry names a mutation and switches its bit on or off; mutations not listed keep
        /// their default state.
        /// </summary>
        private void Enabled(YamlNode node, RuleSet rules)
        {
            foreach (var (name, value) in Pairs(node))
            {
                var mutation = MutationCatalog.FromName(name);
                if (mutation == null) { Warn(value, "unknown mutation '" + name + "'."); continue; }
                int bit = Wildblood.Traits.Mutations.Bit(mutation.Value);
                // Sets or clears the mutation's bit in the enabled mask: with bit 4 and a mask of
                // 1, true gives 5 and false leaves 1.
                Flag(value, on => rules.Enabled = on ? rules.Enabled | bit : rules.Enabled & ~bit);
            }
        }

        /// <summary>The entries a biome, a creature or the defaults may set.</summary>
        private bool Field(string key, YamlNode value, BiomeRules rules)
        {
            // Returns whether the key was recognised, so the caller decides whether an unknown key
            // warns.
            switch (key)
            {
                case "large star power": Number(value, v => rules.LargeStarPower = v); return true;
                case "star power": StarLines(value, rules.Star); return true;
                case "star chances": Numbers(value, v => rules.StarChances = v); return true;
                case "mutation chance": Numbers(value, v => rules.MutationChance = v); return true;
                case "mutation chances":
                    // Each named mutation gets its own ladder; an unknown name warns and is
                    // skipped.
                    foreach (var (name, ladder) in Pairs(value))
                        if (MutationNamed(ladder, name) is Mutation mutation) Numbers(ladder, v => rules.MutationChances[mutation] = v);
                    return true;
                case "mutation power":
                    foreach (var (name, fields) in Pairs(value))
                        if (MutationNamed(fields, name) is Mutation mutation) Power(fields, mutation, rules);
                    return true;
                // Compared in lower case because Pairs lowers every key, so 'distanceScaling' in
                // the file lands here.
                case "distancescaling": Numbers(value, v => rules.DistanceScaling = v); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Reads a block of rule fields; unknown keys warn only when warn is true.
        /// </summary>
        private void Fields(YamlNode node, BiomeRules rules, bool warn)
        {
            foreach (var (key, value) in Pairs(node))
                if (!Field(key, value, rules) && warn) Warn(value, "unknown key '" + key + "'.");
        }

        /// <summary>A field holds a number, or the name of an effect or item.</summary>
        private void Power(YamlNode node, Mutation mutation, BiomeRules rules)
        {
            foreach (var (field, value) in Pairs(node))
            {
                // A field that is not a single value is reported and skipped.
                if (Text(value) is not string raw) continue;
                // A field that reads as a number, such as '2.5', goes to the power table; anything
                // else, such as an effect name, is stored as a prefab name.
                if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                    Table(rules.MutationPower, mutation)[field] = number;
                else
                    Table(rules.MutationPrefabs, mutation)[field] = raw;
            }
        }

        private static Dictionary<string, T> Table<T>(Dictionary<Mutation, Dictionary<string, T>> tables, Mutation mutation)
        {
            // The per-mutation table is created on first use and then shared by later fields.
            if (!tables.TryGetValue(mutation, out var table)) tables[mutation] = table = new Dictionary<string, T>();
            return table;
        }

        /// <summary>
        /// Each line replaces one array of the given star power; the same reader serves rule rows
        /// and the boss block.
        /// </summary>
        private void StarLines(YamlNode node, StarPower power)
        {
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    case "growth": Numbers(value, v => power.Growth = v); break;
                    case "hp": Numbers(value, v => power.Hp = v); break;
                    case "attack": Numbers(value, v => power.Attack = v); break;
                    case "swing speed": Numbers(value, v => power.SwingSpeed = v); break;
                    case "speed": Numbers(value, v => power.Speed = v); break;
                    case "drops": Numbers(value, v => power.Drops = v); break;
                    default: Warn(value, "unknown star power line '" + key + "'."); break;
                }
            }
        }

        private void Respawn(YamlNode node, RespawnRules respawn)
        {
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    case "camps": Flag(value, v => respawn.Camps = v); break;
                    case "camp days": Number(value, v => respawn.CampDays = v); break;
                    case "dungeons": Flag(value, v => respawn.Dungeons = v); break;
                    case "dungeon days": Number(value, v => respawn.DungeonDays = v); break;
                    case "dungeon loot": Flag(value, v => respawn.DungeonLoot = v); break;
                    case "dungeon loot days": Number(value, v => respawn.DungeonLootDays = v); break;
                    default: Warn(value, "unknown key '" + key + "'."); break;
                }
            }
        }

        /// <summary>Whether tiers count and which keys count them are settings; the file's boosts are read.</summary>
        private void Tiers(YamlNode node, RuleSet rules)
        {
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    // Both values are checked for shape and then dropped.
                    case "enabled": Flag(value, _ => { }); break;
                    case "bosses": Names(value, _ => { }); break;
                    case "star boost": Numbers(value, v => rules.StarBoost = v); break;
                    case "mutation boost": Numbers(value, v => rules.MutationBoost = v); break;
                    default: Warn(value, "unknown key '" + key + "'."); break;
                }
            }
        }

        private void Breeding(YamlNode node, BreedingRules breeding)
        {
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    case "enabled": Flag(value, v => breeding.Enabled = v); break;
                    case "mutation chance": Number(value, v => breeding.MutationChance = v); break;
                    default: Warn(value, "unknown key '" + key + "'."); break;
                }
            }
        }

        /// <summary>
        /// Here 'stars' switches boss stars on, and 'star power' uses the same lines as creature
        /// star power.
        /// </summary>
        private void BossBlock(YamlNode node, BossRules boss)
        {
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    case "stars": Flag(value, v => boss.Enabled = v); break;
                    case "star chances": Numbers(value, v => boss.StarChances = v); break;
                    case "rewards": Flag(value, v => boss.Rewards = v); break;
                    case "harder each kill": Flag(value, v => boss.HarderEachKill = v); break;
                    case "star power": StarLines(value, boss.Star); break;
                    case "aspects": AspectBlock(value, boss); break;
                    default: Warn(value, "unknown key '" + key + "'."); break;
                }
            }
        }

        private void AspectBlock(YamlNode node, BossRules boss)
        {
            var aspects = boss.Aspects;
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    case "enabled": Flag(value, v => aspects.Enabled = v); break;
                    case "shift seconds": Number(value, v => aspects.ShiftSeconds = v); break;
                    // Each chance and loot factor is a single number keyed by Aspect; unknown
                    // names warn and are skipped.
                    case "chances":
                        foreach (var (name, weight) in Pairs(value))
                            if (AspectNamed(weight, name) is Aspect aspect) Number(weight, v => aspects.Chances[aspect] = v);
                        break;
                    case "loot":
                        foreach (var (name, factor) in Pairs(value))
                            if (AspectNamed(factor, name) is Aspect aspect) Number(factor, v => aspects.Loot[aspect] = v);
                        break;
                    case "power":
                        foreach (var (name, fields) in Pairs(value))
                            if (AspectNamed(fields, name) is Aspect aspect) AspectPower(fields, aspect, boss);
                        break;
                    case "per boss": PerBoss(value, aspects); break;
                    default: Warn(value, "unknown key '" + key + "'."); break;
                }
            }
        }

        /// <summary>
        /// Reads an Aspect's power fields; for Bountiful, the first 'extra aspects' number is also
        /// cast to an int, so 2.7 gives 2.
        /// </summary>
        private void AspectPower(YamlNode node, Aspect aspect, BossRules boss)
        {
            // The Aspect's table is created on first use, so several power blocks for one Aspect
            // merge.
            if (!boss.AspectPower.TryGetValue(aspect, out var power)) boss.AspectPower[aspect] = power = new Dictionary<string, float[]>();
            // Every field is read as a list of numbers, replacing only the fields named and
            // keeping the rest.
            foreach (var (field, value) in Pairs(node))
                Numbers(value, v => power[field] = v);
            // Bountiful's count of extra Aspects is the core's own field.
            if (aspect == Aspect.Bountiful && power.TryGetValue("extra aspects", out var extras) && extras.Length > 0)
                boss.Aspects.BountifulExtras = (int)extras[0];
        }

        /// <summary>A file that lists bosses replaces the shipped list.</summary>
        private void PerBoss(YamlNode node, AspectRules aspects)
        {
            if (node is not YamlSequenceNode list) { Error(node, "per boss must be a list of entries."); return; }
            // Cleared before reading, so even an empty list leaves none of the shipped bosses.
            aspects.Bosses.Clear();
            foreach (var entry in list.Children)
            {
                // An entry without a match name has already been reported and is left out.
                if (Match(entry) is not string prefab) continue;
                var rule = new BossAspectRule();
                foreach (var (key, value) in Pairs(entry))
                {
                    switch (key)
                    {
                        case "match": break;
                        case "summons": Names(value, names => rule.Summons.AddRange(names)); break;
                        case "aspects":
                            // Unknown Aspect names warn and are dropped; the rest keep the order
                            // they were listed in, forming the rotation.
                            Names(value, names => rule.Rotation = names
                                .Select(name => AspectNamed(value, name)).Where(a => a != null).Select(a => a.Value).ToList());
                            break;
                        default: Warn(value, "unknown key '" + key + "'."); break;
                    }
                }
                // A later entry for the same prefab replaces an earlier one.
                aspects.Bosses[prefab] = rule;
            }
        }

        private void Loot(YamlNode node, LootRules loot)
        {
            foreach (var (key, value) in Pairs(node))
            {
                switch (key)
                {
                    case "mode":
                        if (Text(value) is string name)
                        {
                            // Matched after trimming and ignoring case; IsDefined rejects numeric
                            // strings such as '9' that parse to values outside the enum.
                            if (Enum.TryParse(name.Trim(), true, out LootMode mode) && Enum.IsDefined(typeof(LootMode), mode)) loot.Mode = mode;
                            else Error(value, "loot mode must be Vanilla, Scaled, Rolled, Amount or Curated.");
                        }
                        break;
                    case "extra roll chance": Numbers(value, v => loot.ExtraRollChance = v); break;
                    case "max extra rolls": Whole(value, v => loot.MaxExtraRolls = v); break;
                    case "global multiplier": Number(value, v => loot.GlobalMultiplier = v); break;
                    case "boss multiplier": Number(value, v => loot.BossMultiplier = v); break;
                    case "multiply trophies": Flag(value, v => loot.MultiplyTrophies = v); break;
                    default: Warn(value, "unknown key '" + key + "'."); break;
                }
            }
        }

        /// <summary>A biome entry holds the defaults with its own entries over them.</summary>
        private void Biomes(YamlNode node, RuleSet rules)
        {
            // A biomes block that is not a list is one error and reads no biomes.
            if (node is not YamlSequenceNode list) { Error(node, "biomes must be a list of entries."); return; }
            foreach (var entry in list.Children)
            {
                if (Match(entry) is not string name) continue;
                // Numeric strings are refused the same way, and Other is not a biome a row may
                // name.
                if (!Enum.TryParse(name, true, out Biome biome) || !Enum.IsDefined(typeof(Biome), biome) || biome == Biome.Other)
                {
                    Warn(entry, "unknown biome '" + name + "'.");
                    continue;
                }
                // Each biome starts from a copy of the defaults, so a repeated biome replaces the
                // earlier row rather than adding to it.
                var row = rules.Defaults.Clone();
                Row(entry, row);
                rules.Biomes[biome] = row;
            }
        }

        /// <summary>
        /// A creature's rule entries are laid over its biome's rules when it is looked up; its loot
        /// entries make its loot rule.
        /// </summary>
        private void Creatures(YamlNode node, RuleSet rules)
        {
            if (node is not YamlSequenceNode list) { Error(node, "creatures must be a list of entries."); return; }
            foreach (var entry in list.Children)
            {
                if (Match(entry) is not string prefab) continue;
                CreatureLootRule loot = null;
                foreach (var (key, value) in Pairs(entry))
                {
                    switch (key)
                    {
                        // The loot rule is created only when a loot key appears, so a creature
                        // with rule entries alone gets none.
                        case "drops": Numbers(value, v => (loot ??= new CreatureLootRule()).Drops = v); break;
                        case "multiply trophies": Flag(value, v => (loot ??= new CreatureLootRule()).MultiplyTrophies = v); break;
                        case "drop overrides": Drops(value, (loot ??= new CreatureLootRule()).Overrides); break;
                        case "extra drops": Drops(value, (loot ??= new CreatureLootRule()).Extras); break;
                    }
                }
                if (loot != null) rules.CreatureLoot[prefab] = loot;
                // Read once now so its faults are reported, then again, quietly, over each biome's
                // rules it is looked up with.
                Row(entry, rules.Defaults.Clone());
                var own = (YamlMappingNode)entry;
                // A repeated entry for the same prefab chains after the earlier one, so both apply
                // in file order and the later wins where they overlap.
                Action<BiomeRules> earlier = rules.Creatures.TryGetValue(prefab, out var previous) ? previous : null;
                rules.Creatures[prefab] = target =>
                {
                    earlier?.Invoke(target);
                    // The fresh Result is never read, so faults from these later readings go
                    // nowhere.
                    new Reader(new Result()).Row(own, target);
                };
            }
        }

        /// <summary>
        /// Creature-only keys handled by Creatures, accepted without a warning when the same entry
        /// is read as a rule row.
        /// </summary>
        private static readonly HashSet<string> CreatureKeys = new(StringComparer.OrdinalIgnoreCase)
            { "match", "drops", "multiply trophies", "drop overrides", "extra drops" };

        /// <summary>
        /// Reads every field of an entry into the given rules; this reader's Result receives any
        /// faults.
        /// </summary>
        private void Row(YamlNode entry, BiomeRules rules)
        {
            // A key warns only when it is no rule field, no creature key, no key of another
            // section and no biome name.
            foreach (var (key, value) in Pairs(entry))
                if (!Field(key, value, rules) && !CreatureKeys.Contains(key) && !Foreign.Contains(key) && !IsBiomeName(key))
                    Warn(value, "unknown key '" + key + "'.");
        }

        /// <summary>Another section nests per-biome entries in a creature entry under the biome's name.</summary>
        private static bool IsBiomeName(string key) => Enum.TryParse(key, true, out Biome _);

        /// <summary>
        /// Reads a list of drop rows; each entry is a mapping of item, amount, chance, remove and
        /// per star.
        /// </summary>
        private void Drops(YamlNode node, List<DropRule> rows)
        {
            if (node is not YamlSequenceNode list) { Error(node, "drop rows must be a list."); return; }
            foreach (var entry in list.Children)
            {
                var row = new DropRule();
                foreach (var (key, value) in Pairs(entry))
                {
                    switch (key)
                    {
                        // The item name is trimmed; a value that is not a single scalar is
                        // reported by Text.
                        case "item": if (Text(value) is string item) row.Item = item.Trim(); break;
                        case "amount":
                            Numbers(value, v =>
                            {
                                if (v.Length == 0) { Error(value, "amount needs one or two numbers."); return; }
                                // One number sets both ends, and more than two use the first and
                                // last, each truncated: [2, 5] gives 2 to 5 and [3] gives 3 to 3.
                                row.AmountMin = (int)v[0];
                                row.AmountMax = (int)v[v.Length - 1];
                            });
                            break;
                        case "chance": Number(value, v => row.Chance = v); break;
                        case "remove": Flag(value, v => row.Remove = v); break;
                        case "per star": Flag(value, v => row.PerStar = v); break;
                        default: Warn(value, "unknown key '" + key + "'."); break;
                    }
                }
                // A row is kept only with an item; without one it is reported, so the whole parse
                // yields no rules.
                if (row.Item.Length == 0) Error(entry, "a drop row needs an item.");
                else rows.Add(row);
            }
        }

        // --- values -------------------------------------------------------------------------

        /// <summary>A mapping's entries by trimmed, lower-case key; anything else is an error.</summary>
        private IEnumerable<(string Key, YamlNode Value)> Pairs(YamlNode node)
        {
            // A missing or empty value yields no entries without complaint; any other value that
            // is not a mapping is an error.
            if (node is not YamlMappingNode map)
            {
                if (node is not YamlScalarNode { Value: null or "" }) Error(node, "expected named entries.");
                yield break;
            }
            foreach (var pair in map.Children)
            {
                // Keys are trimmed and lower-cased here, which is why every switch compares
                // against lower-case text; a key that is not a scalar is an error and skipped.
                if (pair.Key is YamlScalarNode { Value: string key }) yield return (key.Trim().ToLowerInvariant(), pair.Value);
                else Error(pair.Key, "a key must be a plain name.");
            }
        }

        private string Match(YamlNode entry)
        {
            // Takes the first match key's value; a missing, empty or blank one is reported and
            // gives null.
            string match = Pairs(entry).Where(pair => pair.Key == "match").Select(pair => Text(pair.Value)).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(match)) Error(entry, "the entry needs a match name.");
            return string.IsNullOrWhiteSpace(match) ? null : match.Trim();
        }

        private string Text(YamlNode node)
        {
            // A null scalar, as in a key with nothing after it, reads as the empty string.
            if (node is YamlScalarNode scalar) return scalar.Value ?? "";
            Error(node, "expected a single value.");
            return null;
        }

        /// <summary>
        /// Reports through Text when the value is not a single scalar, and calls set only with a
        /// valid number.
        /// </summary>
        private void Number(YamlNode node, Action<float> set)
        {
            if (Text(node) is not string raw) return;
            // NaN and infinity parse but are refused, so every stored number is finite.
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && !float.IsNaN(value) && !float.IsInfinity(value)) set(value);
            else Error(node, "'" + raw + "' is not a number.");
        }

        private void Whole(YamlNode node, Action<int> set)
        {
            if (Text(node) is not string raw) return;
            // Negative whole numbers are refused along with anything that is not an integer.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0) set(value);
            else Error(node, "'" + raw + "' is not a whole number of 0 or more.");
        }

        private void Flag(YamlNode node, Action<bool> set)
        {
            if (Text(node) is not string raw) return;
            // The value is trimmed first and accepted only as true or false, in any letter case.
            if (bool.TryParse(raw.Trim(), out bool value)) set(value);
            else Error(node, "'" + raw + "' is not true or false.");
        }

        /// <summary>A list of numbers; a single number reads as a list of one.</summary>
        private void Numbers(YamlNode node, Action<float[]> set)
        {
            // A single value becomes a list of one, so '5' and [5] both give an array holding 5.
            var items = node is YamlSequenceNode list ? list.Children : new List<YamlNode> { node };
            var values = new float[items.Count];
            // Counting errors before and after lets one bad item block the whole list, while
            // earlier errors play no part in the decision.
            int errors = result.Errors.Count;
            // Number calls back at once, so each lambda fills slot i before i moves on.
            for (int i = 0; i < values.Length; i++) Number(items[i], v => values[i] = v);
            if (result.Errors.Count == errors) set(values);
        }

        private void Names(YamlNode node, Action<List<string>> set)
        {
            var items = node is YamlSequenceNode list ? list.Children : new List<YamlNode> { node };
            var names = new List<string>();
            // Blank names are skipped, and the setter is called even when nothing remains.
            foreach (var item in items)
                if (Text(item) is string name && name.Trim().Length > 0) names.Add(name.Trim());
            set(names);
        }

        private Mutation? MutationNamed(YamlNode node, string name)
        {
            var mutation = MutationCatalog.FromName(name);
            // An unknown mutation only warns, and the caller skips its entry.
            if (mutation == null) Warn(node, "unknown mutation '" + name + "'.");
            return mutation;
        }

        private Aspect? AspectNamed(YamlNode node, string name)
        {
            var aspect = AspectCatalog.FromName(name);
            if (aspect == null) Warn(node, "unknown aspect '" + name + "'.");
            return aspect;
        }
    }
}
