/*
 * Builds the default tuning that the adopted rule system starts from. This covers star tier
 * weights and power arrays for ordinary creatures and for bosses, roll chances per mutation,
 * numeric power values per mutation keyed by field name, and effect and sound prefab names per
 * mutation. BuildDefault joins Baseline, BaselineBoss and a new RespawnRules into one RuleSet. The
 * numeric and prefab lookups return a fallback when a key is missing instead of throwing: 1 for a
 * power field and an empty string for a prefab. Baseline copies each power dictionary, so editing
 * a returned BiomeRules leaves the shared static table unchanged.
 */
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Rules
{
    internal static class RuleDefaults
    {
        /// <summary>
        /// Filled once during type initialization by BuildTable and the two helpers it chains to.
        /// The inner dictionaries are shared, so code that hands them out must copy them, as
        /// Baseline does.
        /// </summary>
        private static readonly Dictionary<Mutation, Dictionary<string, float>> Table = BuildTable();

        /// <summary>
        /// Prefab names keyed by mutation, then by field. Mutations with no entry here, such as Mad
        /// or Plated, make Prefab return an empty string for every field.
        /// </summary>
        private static readonly Dictionary<Mutation, Dictionary<string, string>> PrefabTable =
            new Dictionary<Mutation, Dictionary<string, string>>
            {
                [Mutation.Bloated] = new Dictionary<string, string>
                {
                    ["blast effect"] = "fx_dynamite_explosion",
                    ["blast sound"] = "sfx_bombdynamite_explosion",
                    ["warning effect"] = "vfx_Smoked"
                },
                [Mutation.Miasmic] = new Dictionary<string, string>
                {
                    ["cloud effect"] = "vfx_blob_death",
                    ["body effect"] = "vfx_blob_death"
                },
                [Mutation.Gilded] = new Dictionary<string, string>
                {
                    ["bonus item"] = "Coins",
                    ["glitter effect"] = "vfx_Potion_stamina_medium"
                },
                [Mutation.Blinking] = new Dictionary<string, string>
                {
                    ["blink effect"] = "vfx_ghost_spawn",
                    ["tell effect"] = "vfx_WishbonePing",
                    ["tell sound"] = "sfx_WishbonePing_near"
                },
                [Mutation.Screecher] = new Dictionary<string, string>
                {
                    ["shriek sound"] = "sfx_fallenvalkyrie_screech"
                },
                [Mutation.Frostbound] = new Dictionary<string, string>
                {
                    ["aura effect"] = "vfx_Frost",
                    ["trail effect"] = "vfx_blob_frost_death"
                },
                [Mutation.Mudbound] = new Dictionary<string, string>
                {
                    ["trail effect"] = "vfx_blobtar_death"
                },
                [Mutation.Flamebound] = new Dictionary<string, string>
                {
                    ["trail effect"] = "vfx_blobtar_death"
                },
                [Mutation.Howling] = new Dictionary<string, string>
                {
                    ["howl sound"] = "sfx_fenring_howl"
                },
                [Mutation.Cloning] = new Dictionary<string, string>
                {
                    ["reveal effect"] = "vfx_spawn_small",
                    ["reveal sound"] = "sfx_spawn",
                    ["vanish effect"] = "vfx_odin_despawn"
                }
            };

        /// <summary>
        /// Each call builds a new rule set. Both StarChances and MutationChance hold six entries,
        /// and the StarChances weights add up to 100 (73+10+10+5+1+1).
        /// </summary>
        public static BiomeRules Baseline()
        {
            var rules = new BiomeRules
            {
                StarChances = new[] { 73f, 10f, 10f, 5f, 1f, 1f },
                Star = BaselineStarPower(),
                LargeStarPower = 1f,
                MutationChance = new[] { 2.5f, 3.5f, 5f, 6f, 7.5f, 10f }
            };
            // Only Devouring and Gilded get their own per-tier chance arrays here. Each array has
            // six entries, the same length as MutationChance.
            rules.MutationChances[Mutation.Devouring] = new[] { .6f, .9f, 1.2f, 1.5f, 1.8f, 2.4f };
            rules.MutationChances[Mutation.Gilded] = new[] { .2f, .25f, .35f, .45f, .55f, .7f };
            // Every mutation in MutationCatalog.InOrder gets its own copy of its table entry. A
            // mutation with no entry in Table gets an empty dictionary, so any field read later
            // through Power(mutation, field) returns 1.
            foreach (Mutation mutation in MutationCatalog.InOrder)
                rules.MutationPower[mutation] = new Dictionary<string, float>(Power(mutation));
            return rules;
        }

        public static RuleSet BuildDefault()
        {
            // Each call builds new rule objects, so callers can change the returned set without
            // affecting later defaults.
            return new RuleSet { Defaults = Baseline(), Boss = BaselineBoss(), Respawn = new RespawnRules() };
        }

        public static BossRules BaselineBoss()
        {
            // The four boss star weights add up to 100 (90+6+3+1). Growth, Hp and Attack have six
            // entries each, SwingSpeed and Speed hold a single 1, and Drops is left unset.
            return new BossRules
            {
                Enabled = true,
                StarChances = new[] { 90f, 6f, 3f, 1f },
                Star = new StarPower
                {
                    Growth = new[] { 0f, .05f, .1f, .15f, .2f, .2f },
                    Hp = new[] { 1f, 1.5f, 2.25f, 3.4f, 5.1f, 7.6f },
                    Attack = new[] { 1f, 1.25f, 1.55f, 1.9f, 2.3f, 2.75f },
                    SwingSpeed = new[] { 1f },
                    Speed = new[] { 1f }
                },
                Aspects = AspectRules.Default()
            };
        }

        /// <summary>
        /// Returns 1 when either the mutation or the field is missing. For example,
        /// Power(Mutation.Mad, "move") gives 1.6 and Power(Mutation.Mad, "radius") gives 1. A
        /// stored 0, such as Splintering's "max generations", comes back as 0, not 1.
        /// </summary>
        public static float Power(Mutation mutation, string field)
        {
            return Power(mutation).TryGetValue(field, out float value) ? value : 1f;
        }

        /// <summary>
        /// Both lookups must succeed. Prefab(Mutation.Howling, "howl sound") returns the stored
        /// name, while Prefab(Mutation.Howling, "tell sound") returns an empty string.
        /// </summary>
        public static string Prefab(Mutation mutation, string field)
        {
            return PrefabTable.TryGetValue(mutation, out Dictionary<string, string> table) &&
                   table.TryGetValue(field, out string value)
                ? value
                : "";
        }

        /// <summary>
        /// The arrays here have nine entries, more than the six StarChances tiers in Baseline. Each
        /// call makes new arrays, so one caller's changes never reach another.
        /// </summary>
        internal static StarPower BaselineStarPower()
        {
            return new StarPower
            {
                Growth = new[] { .06f, .1f, .15f, .2f, .25f, .3f, .35f, .4f, .45f },
                Hp = new[] { 1f, 1.4f, 1.95f, 2.6f, 3.3f, 4f, 4.7f, 5.4f, 6.1f },
                Attack = new[] { 1f, 1.15f, 1.3f, 1.5f, 1.75f, 2f, 2.25f, 2.5f, 2.75f },
                SwingSpeed = new[] { 1f, 1.02f, 1.05f, 1.08f, 1.12f, 1.16f, 1.19f, 1.22f, 1.25f },
                Speed = new[] { 1f, 1f, 1.03f, 1.06f, 1.1f, 1.15f, 1.18f, 1.21f, 1.24f },
                Drops = new[] { 1f, 1f, 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 4.5f }
            };
        }

        /// <summary>
        /// When the mutation is found, this returns the shared inner dictionary itself, not a copy.
        /// Callers outside this class must therefore receive a copy. A missing mutation gets a new
        /// empty dictionary each time.
        /// </summary>
        private static Dictionary<string, float> Power(Mutation mutation)
        {
            return Table.TryGetValue(mutation, out Dictionary<string, float> power)
                ? power
                : new Dictionary<string, float>();
        }

        /// <summary>
        /// The first six mutations go in through the initializer, then AddLaterMutations and
        /// AddWinterMutations add the rest by indexer assignment. Because of that, a helper that
        /// repeats a key overwrites the earlier entry instead of throwing.
        /// </summary>
        private static Dictionary<Mutation, Dictionary<string, float>> BuildTable()
        {
            var table = new Dictionary<Mutation, Dictionary<string, float>>
            {
                [Mutation.Mad] = new Dictionary<string, float> { ["move"] = 1.6f, ["attack speed"] = 1.5f, ["health"] = .5f },
                [Mutation.Bloated] = new Dictionary<string, float> { ["health"] = 2f, ["delay"] = 1.5f, ["damage"] = 40f, ["radius"] = 4f },
                [Mutation.Cloaked] = new Dictionary<string, float> { ["reveal distance"] = 10f, ["fade time"] = .5f, ["fade margin"] = 1f },
                [Mutation.Splintering] = new Dictionary<string, float> { ["damage"] = .6f, ["max generations"] = 0, ["max descendants"] = 0 },
                [Mutation.Leeching] = new Dictionary<string, float> { ["regen"] = .5f, ["lifesteal"] = 10f, ["regen cap"] = 20f, ["combat cooldown"] = 5f },
                [Mutation.Warding] = new Dictionary<string, float> { ["reflect"] = 30f, ["knockback"] = 4f, ["max reflect"] = 7.5f }
            };
            // Must run before the table is returned, because Table is assigned only once and
            // nothing else adds entries later.
            AddLaterMutations(table);
            return table;
        }

        private static void AddLaterMutations(Dictionary<Mutation, Dictionary<string, float>> table)
        {
            table[Mutation.Plated] = new Dictionary<string, float> { ["armour"] = 40f, ["damage"] = 60f, ["max reduction"] = 55f };
            table[Mutation.Miasmic] = new Dictionary<string, float>
                { ["cloud life"] = 6f, ["cloud damage"] = 5f, ["clouds per second"] = 1f, ["cloud radius"] = 4f };
            // Devouring carries the most fields, eight in total. "player threshold" is stored as
            // .333, not as a percentage like several other fields.
            table[Mutation.Devouring] = new Dictionary<string, float>
            {
                ["move"] = 1f, ["absorb health"] = 50f, ["absorb damage"] = 25f, ["slow per 100 health"] = 2f,
                ["player threshold"] = .333f, ["devour cooldown"] = 60f, ["max prey health"] = 100f, ["min meals"] = 1f
            };
            table[Mutation.Thieving] = new Dictionary<string, float> { ["max items"] = 1f };
            table[Mutation.Gilded] = new Dictionary<string, float> { ["loot"] = 3f, ["bonus amount"] = 20f, ["flee distance"] = 30f };
            table[Mutation.Blinking] = new Dictionary<string, float>
                { ["health"] = .75f, ["every"] = 30f, ["distance"] = 4f, ["tell time"] = .5f };
            table[Mutation.Relentless] = new Dictionary<string, float> { ["chase distance"] = 150f };
            table[Mutation.Screecher] = new Dictionary<string, float>
                { ["threshold"] = 15f, ["radius"] = 20f, ["mute time"] = 4f, ["cooldown"] = 15f };
            // This step is last in the chain, so winter mutations are added after the later group.
            AddWinterMutations(table);
        }

        private static void AddWinterMutations(Dictionary<Mutation, Dictionary<string, float>> table)
        {
            table[Mutation.Frostbound] = new Dictionary<string, float>
            {
                ["aura radius"] = 6f, ["stamina regen"] = 50f, ["frost heal"] = 100f, ["trail life"] = 10f,
                ["patch radius"] = 1.5f, ["patch spacing"] = 1.5f, ["grip"] = 5f, ["slow"] = 15f
            };
            table[Mutation.Mudbound] = new Dictionary<string, float>
                { ["trail life"] = 10f, ["patch radius"] = 1.5f, ["patch spacing"] = 1.5f, ["slow"] = 40f };
            table[Mutation.Corrodent] = new Dictionary<string, float> { ["durability"] = 3f };
            table[Mutation.Cloning] = new Dictionary<string, float>
                { ["times"] = 1f, ["range"] = 12f, ["decoy life"] = 20f, ["cooldown"] = 30f };
            // "slow" is set to 0 on purpose, so Power(Mutation.Flamebound, "slow") returns 0
            // rather than the fallback 1.
            table[Mutation.Flamebound] = new Dictionary<string, float>
                { ["trail life"] = 7f, ["patch radius"] = 1f, ["patch spacing"] = 1.5f, ["slow"] = 0f, ["damage"] = 6f };
            table[Mutation.Piercing] = new Dictionary<string, float> { ["ignore armour"] = 15f };
            table[Mutation.Howling] = new Dictionary<string, float> { ["count"] = 4f, ["radius"] = 30f };
            table[Mutation.Binding] = new Dictionary<string, float> { ["root time"] = 1f, ["cooldown"] = 5f };
        }
    }
}
