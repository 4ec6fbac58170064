/*
 * Declares every Wildblood setting as a static readonly field inside a nested static class, one
 * class per menu section. Each field is built by a WildbloodSetting factory (Toggle, Integer,
 * Number, Choice or Text) from a section name, a key, a default, a scope and a description, plus
 * range or normalizer arguments where the type needs them. The outer class gathers those fields
 * into one lazily built array, which fixes the order the menu lists them in. It also builds a
 * case-insensitive dictionary keyed by each setting's Id, which Find uses to resolve names
 * arriving over the wire. Both are built on the first use of All or Find, not when the class
 * loads. A field declared in a nested class but left out of the array is neither listed nor found
 * by id, so each new option needs both steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Config
{
    /// <summary>
    /// The single, central catalogue of every Wildblood setting. Think of it as a settings index: every
    /// option the host or a player can change lives in this file, grouped by the feature it serves. Adding
    /// an option is one declaration here plus one member; nothing else has to know about it.
    /// </summary>
    public static class WildbloodSettings
    {
        /// <summary>
        /// Built on the first read of All or Find and shared after that. Lazy&lt;T&gt; with only a
        /// factory is thread-safe, so callers racing on the first read still get one array. Reading
        /// each field here runs its nested class's static initializers first. The order follows the
        /// section numbers, 1 to 8 and then 10 to 14, not the declaration order. That is why Cheats
        /// sits before Horde and AI here although its class is declared after them.
        /// </summary>
        static readonly Lazy<WildbloodSetting[]> all = new Lazy<WildbloodSetting[]>(() => new WildbloodSetting[]
        {
            General.Enabled,
            General.StarsEnabled,
            General.TraitsEnabled,
            General.BossesEnabled,
            General.LootEnabled,
            General.LuckEnabled,
            General.PressureEnabled,
            General.ProtectedPrefabs,
            Stars.Difficulty,
            Stars.StarMode,
            Stars.MaxStars,
            Stars.DistanceScaling,
            Stars.ScaleSaddleable,
            Stars.RespectEnemyLevelUpRate,
            WorldTier.Enabled,
            WorldTier.BossKeys,
            WorldTier.Override,
            WorldTier.Announce,
            Traits.MaxMutations,
            Traits.CreatureModifiers,
            Traits.LargeStarPower,
            Traits.BlinkAlertGrace,
            Traits.ReflectionDamageCap,
            Traits.TamedKeepTraits,
            Traits.TamedStars,
            Traits.PlayersMayInspect,
            Bosses.BossStars,
            Bosses.Aspects,
            Bosses.AltarShiftSeconds,
            Bosses.BossModifiers,
            Bosses.DamageBoard,
            Bosses.BossHints,
            Bosses.BlockSpawnsNearBoss,
            Bosses.TamedPressure,
            Bosses.AbandonedBosses,
            Bosses.AbandonMinutes,
            Bosses.AbandonRange,
            Loot.Mode,
            Loot.ExtraRollChance,
            Loot.MaxExtraRolls,
            Loot.AmountPerStar,
            Loot.AmountPerStarBosses,
            Loot.MultiplyTrophies,
            Loot.DeferToDropNSpawn,
            Loot.SeasonalMeat,
            Loot.SeasonalWood,
            Luck.PersistCounters,
            Luck.AttributeToKiller,
            Luck.TameCreditRange,
            Pressure.KarmaMode,
            Pressure.MaxEnforcersPerSector,
            Pressure.DungeonEnforcerDelay,
            Pressure.EnforcerAbandonDespawn,
            Pressure.BlockEnforcerWhileBossActive,
            Pressure.BlockKarmaWhileBossActive,
            Pressure.BlockKarmaWhileEnforcerActive,
            Pressure.BlockOmenDuringCooldown,
            Pressure.BlockSpawnsNearEnforcer,
            Pressure.HealthPerExtraPlayer,
            Pressure.DamagePerExtraPlayer,
            Pressure.MaxPlayersForScaling,
            Pressure.YieldScalingTo,
            Display.ShowTraitNames,
            Display.TraitNamesAboveName,
            Display.ColouredStars,
            Display.NameplateDistance,
            Display.ModifierIconLayout,
            Display.EffectDensity,
            Display.SmallStarSize,
            Display.LargeStarSize,
            Display.ShowStolenItems,
            Display.ShowDevouredCreatures,
            Display.IconSize,
            Display.SneakInspect,
            Display.DamageBoardSeconds,
            Display.BossHints,
            Display.ShowKarmaUnderMinimap,
            Display.Palette,
            Display.LoreWindowKey,
            Display.LoreWindowPadChord,
            Recap.RecordDeaths,
            Recap.RecapKey,
            Recap.DeathNotice,
            Recap.DeathsKept,
            Recap.SecondsBeforeDeath,
            Recap.VideoFramesPerSecond,
            Recap.VideoHeight,
            Cheats.DropMultipliers,
            Cheats.CreatureDropMultiplier,
            Cheats.BossDropMultiplier,
            Cheats.TrophyDropMultiplier,
            Cheats.LuckyKills,
            Cheats.CreatureCommands,
            Horde.Enabled,
            Horde.SpawnMultiplier,
            Horde.HealthMultiplier,
            Horde.AttackMultiplier,
            AI.Enabled,
            AI.Interval,
            AI.Chance,
            AI.Hold
        });

        /// <summary>
        /// Keyed by each setting's Id with OrdinalIgnoreCase, so two ids that differ only in letter
        /// case count as the same key. ToDictionary throws on a duplicate key, and Lazy&lt;T&gt;
        /// caches an exception thrown by its factory, so one clash would make every later Find
        /// throw instead of returning null. Keys such as "Enabled" and "Boss Hints" occur in two
        /// sections each, so Id has to tell those pairs apart for this map to build. Reading
        /// all.Value here builds the array first if nothing has read it yet.
        /// </summary>
        static readonly Lazy<Dictionary<string, WildbloodSetting>> byId = new Lazy<Dictionary<string, WildbloodSetting>>(
            () => all.Value.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase));

        /// <summary>Every setting, in the order the settings menu lists them.</summary>
        public static IReadOnlyList<WildbloodSetting> All { get { return all.Value; } }

        /// <summary>The setting a wire message names, or null for a setting this build does not know.</summary>
        public static WildbloodSetting Find(string id)
        {
            WildbloodSetting setting;
            // A null id returns null before the map is touched. Any other id has its surrounding
            // whitespace trimmed before the case-insensitive lookup, so an id padded with spaces
            // or cased differently still resolves. An id with no match yields null rather than
            // throwing, which lets a message naming an unknown setting be skipped.
            return id != null && byId.Value.TryGetValue(id.Trim(), out setting) ? setting : null;
        }

        /// <summary>Master switches for each feature, and the prefabs that are always left alone.</summary>
        public static class General
        {
            /// <summary>
            /// The leading number is part of the section string itself. The sections run 1 to 8 and
            /// then 10 to 14, with no section 9 anywhere in this class.
            /// </summary>
            public const string Section = "1 - General";

            /// <summary>
            /// The switch for the whole feature set. The descriptions of the six feature switches
            /// that follow each say what the game does when that part is off.
            /// </summary>
            public static readonly WildbloodSetting<bool> Enabled = WildbloodSetting.Toggle(Section,
                "Enabled", true, SettingScope.ServerAuthoritative,
                "Whole product. Off: creatures, loot and luck behave as the game does.");

            /// <summary>
            /// Star rolling as a whole. Stars.StarMode can also set a mode that rolls no stars, so
            /// stars can be stopped two ways.
            /// </summary>
            public static readonly WildbloodSetting<bool> StarsEnabled = WildbloodSetting.Toggle(Section,
                "Stars Enabled", true, SettingScope.ServerAuthoritative,
                "Creature stars and difficulty. Off: creatures spawn with the game's levels.");

            /// <summary>
            /// Per its description, off only stops new traits from rolling. Traits a creature
            /// already carries are not mentioned.
            /// </summary>
            public static readonly WildbloodSetting<bool> TraitsEnabled = WildbloodSetting.Toggle(Section,
                "Traits Enabled", true, SettingScope.ServerAuthoritative,
                "Mutations and modifiers on creatures. Off: no new traits roll.");

            /// <summary>
            /// Gates the Bosses section. Bosses.BossStars and Bosses.Aspects are finer switches
            /// inside it.
            /// </summary>
            public static readonly WildbloodSetting<bool> BossesEnabled = WildbloodSetting.Toggle(Section,
                "Bosses Enabled", true, SettingScope.ServerAuthoritative,
                "Boss aspects, boss stars, trophies, damage board and hints.");

            /// <summary>
            /// Gates the Loot section's rules for starred creatures. Loot.Mode also has a Vanilla
            /// choice.
            /// </summary>
            public static readonly WildbloodSetting<bool> LootEnabled = WildbloodSetting.Toggle(Section,
                "Loot Enabled", true, SettingScope.ServerAuthoritative,
                "Wildblood loot rules for starred creatures. Off: creatures drop the game's loot.");

            public static readonly WildbloodSetting<bool> LuckEnabled = WildbloodSetting.Toggle(Section,
                "Luck Enabled", true, SettingScope.ServerAuthoritative,
                "Bad-luck protection that survives restarts.");

            /// <summary>
            /// Gates the Pressure section: Karma, Enforcers and the per-player scaling.
            /// </summary>
            public static readonly WildbloodSetting<bool> PressureEnabled = WildbloodSetting.Toggle(Section,
                "Pressure Enabled", true, SettingScope.ServerAuthoritative,
                "Karma, Enforcers and multiplayer scaling.");

            /// <summary>
            /// A Text setting that passes NameList.Normalize as a method group to act as its
            /// normalizer. The default names two prefabs, separated by a comma and a space. Per the
            /// description, editing the list does not undo stars or traits a creature has already
            /// rolled.
            /// </summary>
            public static readonly WildbloodSetting<string> ProtectedPrefabs = WildbloodSetting.Text(Section,
                "Protected Prefabs", "FrozenKing, FrozenKing_p2", SettingScope.ServerAuthoritative,
                "Comma list of prefabs that are never starred, traited or scaled. Creatures already rolled keep what they rolled.",
                NameList.Normalize);
        }

        /// <summary>How many stars a creature may roll and what scales them.</summary>
        public static class Stars
        {
            /// <summary>
            /// Settings in this section use a mix of World and ServerAuthoritative scope.
            /// </summary>
            public const string Section = "2 - Stars";

            /// <summary>
            /// The type and the default are written out in full. Inside this nested Stars class,
            /// the bare name Stars resolves to the class itself and Difficulty to this very field,
            /// so the short form would not name the enum. Custom defers to the rule file's biome
            /// rows.
            /// </summary>
            public static readonly WildbloodSetting<ZalraRia.Wildblood.Stars.Difficulty> Difficulty = WildbloodSetting.Choice(Section,
                "Difficulty", ZalraRia.Wildblood.Stars.Difficulty.Medium, SettingScope.World,
                "Star caps, star odds and mutation rates by biome and world tier: Easy, Medium, Hard, VeryHard, Extreme, or Custom (the rule file's biome rows).");

            /// <summary>
            /// Qualified for the same reason as Difficulty. KeepExisting leaves whatever level a
            /// creature already has.
            /// </summary>
            public static readonly WildbloodSetting<ZalraRia.Wildblood.Stars.StarMode> StarMode = WildbloodSetting.Choice(Section,
                "Star Mode", ZalraRia.Wildblood.Stars.StarMode.Wildblood, SettingScope.World,
                "Wildblood rolls stars; KeepExisting keeps the level the game or another mod gave; Off rolls no stars.");

            /// <summary>
            /// Integer arguments run default, then the range pair. Here the default of 8 is also
            /// the top of the 0 to 8 range, so the default allows as many stars as the range does.
            /// </summary>
            public static readonly WildbloodSetting<int> MaxStars = WildbloodSetting.Integer(Section,
                "Max Stars", 8, 0, 8, SettingScope.ServerAuthoritative,
                "Most stars a creature can roll.");

            /// <summary>
            /// Off by default. By the description's default band, a creature 2000 m from the center
            /// is two steps out, giving +6% damage and +16% health. The five-step cap stops the
            /// rise at +15% damage and +40% health from 5000 m onward.
            /// </summary>
            public static readonly WildbloodSetting<bool> DistanceScaling = WildbloodSetting.Toggle(Section,
                "Distance Scaling", false, SettingScope.ServerAuthoritative,
                "Health and damage (and modifier chances) rise with distance from the world center, by the distanceScaling bands in the rule file. Default band: +3% damage and +8% health per 1000 m, up to 5 steps.");

            /// <summary>
            /// Off only freezes the size of creatures that can take a saddle. Their other star
            /// effects are not mentioned here.
            /// </summary>
            public static readonly WildbloodSetting<bool> ScaleSaddleable = WildbloodSetting.Toggle(Section,
                "Scale Saddle-able Creatures", true, SettingScope.ServerAuthoritative,
                "Off: creatures that take a saddle keep their size at any star count.");

            /// <summary>
            /// Ties star odds to the world modifier for enemy level-up rate.
            /// </summary>
            public static readonly WildbloodSetting<bool> RespectEnemyLevelUpRate = WildbloodSetting.Toggle(Section,
                "Respect Enemy Level Up Rate", true, SettingScope.ServerAuthoritative,
                "The world modifier for enemy level-up rate scales star odds.");
        }

        /// <summary>How the whole world hardens as the major bosses fall, and how the tier is counted.</summary>
        public static class WorldTier
        {
            /// <summary>
            /// The first three settings here use World scope. Announce is ServerAuthoritative.
            /// </summary>
            public const string Section = "3 - World Tier";

            /// <summary>
            /// A named constant used as the BossKeys default. It holds eight comma-separated global
            /// keys, the same count as Override's upper bound of 8.
            /// </summary>
            public const string DefaultBossKeys = "defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader, defeated_frozenking_p3";

            public static readonly WildbloodSetting<bool> Enabled = WildbloodSetting.Toggle(Section,
                "Enabled", true, SettingScope.World,
                "The world hardens one tier each time a listed boss first falls.");

            /// <summary>
            /// Normalized by NameList.Normalize, like Protected Prefabs. Each key listed adds one
            /// tier, so the default list allows tiers 0 to 8.
            /// </summary>
            public static readonly WildbloodSetting<string> BossKeys = WildbloodSetting.Text(Section,
                "Boss Keys", DefaultBossKeys, SettingScope.World,
                "Comma list of global keys that each add one tier.", NameList.Normalize);

            /// <summary>
            /// -1 is both the default and the lower bound, and it means the tier is counted from
            /// fallen bosses. Any value from 0 to 8 fixes the tier: 3 holds the world at tier 3
            /// however many bosses have fallen.
            /// </summary>
            public static readonly WildbloodSetting<int> Override = WildbloodSetting.Integer(Section,
                "Override", -1, -1, 8, SettingScope.World,
                "Fixed world tier; -1 counts bosses.");

            /// <summary>
            /// Only the message is controlled here. The tier rises whether or not it is announced.
            /// </summary>
            public static readonly WildbloodSetting<bool> Announce = WildbloodSetting.Toggle(Section,
                "Announce", true, SettingScope.ServerAuthoritative,
                "Show \"The world hardens\" when the tier rises.");
        }

        /// <summary>What a hostile creature may carry in addition to its star level.</summary>
        public static class Traits
        {
            public const string Section = "4 - Traits";

            /// <summary>
            /// Range 0 to 5 with a default of 1. The description gives 0 the meaning "no limit",
            /// not "none", so 0 is the least restrictive value rather than the most.
            /// </summary>
            public static readonly WildbloodSetting<int> MaxMutations = WildbloodSetting.Integer(Section,
                "Max Mutations", 1, 0, 5, SettingScope.ServerAuthoritative,
                "Most mutations one creature carries; 0 means no limit.");

            /// <summary>
            /// Written out in full because inside this class the bare name Traits resolves to
            /// WildbloodSettings.Traits, which has no ModifierCap. The at-most-one-per-group rule
            /// means a higher cap only helps when enough groups are available.
            /// </summary>
            public static readonly WildbloodSetting<ZalraRia.Wildblood.Traits.ModifierCap> CreatureModifiers = WildbloodSetting.Choice(Section,
                "Creature Modifiers", ZalraRia.Wildblood.Traits.ModifierCap.Max2, SettingScope.ServerAuthoritative,
                "Most modifiers a creature carries, at most one per group. Max1 to Max4: up to that many; Off: none.");

            /// <summary>
            /// Scales only E-marked mutation numbers, and only on five-star-or-higher creatures. At
            /// 2, such a number is doubled; at 0 it is zeroed.
            /// </summary>
            public static readonly WildbloodSetting<float> LargeStarPower = WildbloodSetting.Number(Section,
                "Large Star Power", 1f, 0f, 5f, SettingScope.ServerAuthoritative,
                "Multiplier of E-marked mutation numbers on creatures with five or more stars.");

            /// <summary>
            /// Seconds, 0 to 10. At 0 a Blinking creature may blink as soon as it is alerted.
            /// </summary>
            public static readonly WildbloodSetting<float> BlinkAlertGrace = WildbloodSetting.Number(Section,
                "Blink Alert Grace", 3f, 0f, 10f, SettingScope.ServerAuthoritative,
                "Seconds after a Blinking creature is alerted before it may blink.");

            /// <summary>
            /// 0 means no cap, not no damage. The upper bound of 100000 lets the cap be raised far
            /// above the default of 25.
            /// </summary>
            public static readonly WildbloodSetting<int> ReflectionDamageCap = WildbloodSetting.Integer(Section,
                "Reflection Damage Cap", 25, 0, 100000, SettingScope.ServerAuthoritative,
                "Most health an attacker loses per reflection; 0 means no cap.");

            /// <summary>
            /// Off suspends the effects but keeps the stored data. Turning it back on lets the same
            /// traits act again, except for young born while it was off, which inherit no mutation.
            /// </summary>
            public static readonly WildbloodSetting<bool> TamedKeepTraits = WildbloodSetting.Toggle(Section,
                "Tamed Keep Traits", true, SettingScope.ServerAuthoritative,
                "Taming keeps a creature's traits (tamed variants apply). Off: while a creature is tamed its mutations and modifiers do not act; they stay stored, and its stars stay. Young born while this is off inherit no mutation.");

            /// <summary>
            /// Per the description, the star restore also needs Stars Enabled on and Star Mode set
            /// to Wildblood. The restored creature keeps its health share: a tame at half health
            /// before the restore is at half of the new maximum after it. Turning this off never
            /// takes stars away.
            /// </summary>
            public static readonly WildbloodSetting<bool> TamedStars = WildbloodSetting.Toggle(Section,
                "Tamed Stars", true, SettingScope.ServerAuthoritative,
                "On: a new birth may inherit stars, and Shepherd follows this when it is installed. While Stars Enabled is on and Star Mode is Wildblood, a tamed creature with a stored star roll that was left at the game's level regains those stars at once if it is loaded, or the next time it loads. Its health stays the same share of the health bar (a full bar stays full, and an empty bar stays empty). Its size and color match the stars. The restore does not change its mutations. Off: a newborn keeps its parent's level, as the game does, and no bonus star is added. Turning this off does not remove stars a tame already has, including stars it just regained. Taming never removes stars, health, or mutations. Bosses, fresh births without a saved parked level or restore mark, and creatures with no stored star roll stay as they are. Parked births can regain stored stars too. Without a restore mark, a tame must still be at its saved parked level. The server sets this.");

            /// <summary>
            /// Inspect only reads, so the description treats it as a host rule rather than a cheat.
            /// Off limits the command to admins.
            /// </summary>
            public static readonly WildbloodSetting<bool> PlayersMayInspect = WildbloodSetting.Toggle(Section,
                "Players May Inspect", true, SettingScope.ServerAuthoritative,
                "Host rule: every player may run wildblood inspect, which lists the stars, traits and resulting values of the creature under the crosshair. It only reads, so it is not a cheat. Off: admins only.");
        }

        /// <summary>Boss stars, aspects, the damage board, hints and abandoned summons.</summary>
        public static class Bosses
        {
            /// <summary>
            /// Every setting in this section is ServerAuthoritative.
            /// </summary>
            public const string Section = "5 - Bosses";

            /// <summary>
            /// Bosses roll stars from their own table, separate from ordinary creatures.
            /// </summary>
            public static readonly WildbloodSetting<bool> BossStars = WildbloodSetting.Toggle(Section,
                "Boss Stars", true, SettingScope.ServerAuthoritative,
                "Bosses roll stars on their own table.");

            public static readonly WildbloodSetting<bool> Aspects = WildbloodSetting.Toggle(Section,
                "Aspects", true, SettingScope.ServerAuthoritative,
                "Bosses take an aspect at their altar or on appearance.");

            /// <summary>
            /// Range 0 to 600 seconds. 0 is the "never shift" value, and 15 is the default.
            /// </summary>
            public static readonly WildbloodSetting<int> AltarShiftSeconds = WildbloodSetting.Integer(Section,
                "Altar Shift Seconds", 15, 0, 600, SettingScope.ServerAuthoritative,
                "Seconds between altar aspect shifts; 0 never shifts.");

            /// <summary>
            /// Same enum and the same qualification as Creature Modifiers, since inside this class
            /// Traits also resolves to the sibling settings class. Unlike creatures, the default
            /// here is Off, so bosses carry only aspects.
            /// </summary>
            public static readonly WildbloodSetting<ZalraRia.Wildblood.Traits.ModifierCap> BossModifiers = WildbloodSetting.Choice(Section,
                "Boss Modifiers", ZalraRia.Wildblood.Traits.ModifierCap.Off, SettingScope.ServerAuthoritative,
                "Most modifiers a boss carries. Max1 to Max4: up to that many; Off (default): none, so bosses have only their aspects.");

            public static readonly WildbloodSetting<bool> DamageBoard = WildbloodSetting.Toggle(Section,
                "Damage Board", true, SettingScope.ServerAuthoritative,
                "Show each player's damage when a boss dies.");

            /// <summary>
            /// The server half of a pair with Display.BossHints. A player sees hints only while
            /// both are on.
            /// </summary>
            public static readonly WildbloodSetting<bool> BossHints = WildbloodSetting.Toggle(Section,
                "Boss Hints", true, SettingScope.ServerAuthoritative,
                "Server rule: allows hints that point players near a fallen boss toward the next point of interest. Players can still hide them with Display / Boss Hints.");

            /// <summary>
            /// Blocks only natural spawns, and only near an active boss.
            /// </summary>
            public static readonly WildbloodSetting<bool> BlockSpawnsNearBoss = WildbloodSetting.Toggle(Section,
                "Block Spawns Near Boss", true, SettingScope.ServerAuthoritative,
                "No natural spawns near an active boss.");

            /// <summary>
            /// Off by default. By its description, a tame with 1000 max health is scheduled 10
            /// generic damage each second before scaling, then takes 25% more damage and deals 25%
            /// less. Up to 4 tames per boss within 32 m are chosen every 5 seconds.
            /// </summary>
            public static readonly WildbloodSetting<bool> TamedPressure = WildbloodSetting.Toggle(Section,
                "Tamed Pressure", false, SettingScope.ServerAuthoritative,
                "Host or server: every 5 seconds, select up to 4 nearest living tamed MonsterAI creatures within 32 horizontal meters of each boss. Generic damage equal to 1% of max health is scheduled each second. Tiny amounts accumulate into pulses; normal damage scaling still applies. Each receives 25% more damage and deals 25% less damage. This can kill tames. Effects can last up to 5.5 seconds after leaving range or a boss dying. Off stops effects immediately. Off by default; steps aside while BossRules is installed. Stars, max health and traits are unchanged. Discovery is incremental, so newly spawned or unloaded bosses can take longer to be found in large or changing worlds. Known bosses refresh every 5 seconds; local selection cost depends on nearby creature density.");

            /// <summary>
            /// Off by default. Only a recorded summoned boss is removed, and its offering is
            /// returned at the altar once; a boss killed normally gives no refund.
            /// </summary>
            public static readonly WildbloodSetting<bool> AbandonedBosses = WildbloodSetting.Toggle(Section,
                "Abandoned Bosses", false, SettingScope.ServerAuthoritative,
                "Host or server: remove a recorded summoned boss after Abandon Minutes at full health with no player inside Abandon Range, and return its offering at the altar once. Off by default. A normal kill gives no refund.");

            /// <summary>
            /// Range 1 to 1440 minutes. Either a player coming within Abandon Range or any lost
            /// health resets the count, so a boss that was hit never qualifies until it is back at
            /// full health.
            /// </summary>
            public static readonly WildbloodSetting<int> AbandonMinutes = WildbloodSetting.Integer(Section,
                "Abandon Minutes", 10, 1, 1440, SettingScope.ServerAuthoritative,
                "Host or server: continuous minutes a recorded summoned boss must remain at full health with no player inside Abandon Range before removal and one offering refund. A nearby player or missing health resets the timer. Used while Abandoned Bosses is on.");

            /// <summary>
            /// Meters, 10 to 1000. Read only while Abandoned Bosses is on.
            /// </summary>
            public static readonly WildbloodSetting<float> AbandonRange = WildbloodSetting.Number(Section,
                "Abandon Range", 100f, 10f, 1000f, SettingScope.ServerAuthoritative,
                "Host or server: distance from a recorded summoned boss in meters within which any player resets its abandonment timer. Used while Abandoned Bosses is on.");
        }

        /// <summary>What extra drops a starred creature may carry and how they scale with stars.</summary>
        public static class Loot
        {
            /// <summary>
            /// Mode uses World scope; the rest of this section is ServerAuthoritative.
            /// </summary>
            public const string Section = "6 - Loot";

            /// <summary>
            /// Written out in full because inside this class the bare name Loot resolves to
            /// WildbloodSettings.Loot. Several settings below apply only to one mode, as their
            /// descriptions say.
            /// </summary>
            public static readonly WildbloodSetting<ZalraRia.Wildblood.Loot.LootMode> Mode = WildbloodSetting.Choice(Section,
                "Mode", ZalraRia.Wildblood.Loot.LootMode.Rolled, SettingScope.World,
                "Vanilla; Scaled (amounts times the star loot line); Rolled (table rolled again per star); Amount (base chance kept, amounts scale); Curated (only listed drops).");

            /// <summary>
            /// The lambda wraps PercentList.Normalize so it can pass "0, 100" as a second argument.
            /// That string matches the default, so the two need to change together. By the
            /// description, a three-star kill reads 0%, 100% and 100%, because the last entry
            /// repeats.
            /// </summary>
            public static readonly WildbloodSetting<string> ExtraRollChance = WildbloodSetting.Text(Section,
                "Extra Roll Chance", "0, 100", SettingScope.ServerAuthoritative,
                "Rolled: percent chance of an extra roll for each star, by star; the last entry repeats.",
                t => PercentList.Normalize(t, "0, 100"));

            /// <summary>
            /// Applies only in Rolled mode. 0 means no limit rather than no extra rolls.
            /// </summary>
            public static readonly WildbloodSetting<int> MaxExtraRolls = WildbloodSetting.Integer(Section,
                "Max Extra Rolls", 5, 0, 20, SettingScope.ServerAuthoritative,
                "Rolled: most extra rolls per kill; 0 means no limit.");

            /// <summary>
            /// Applies only in Amount mode, as a percent per star, 0 to 100.
            /// </summary>
            public static readonly WildbloodSetting<int> AmountPerStar = WildbloodSetting.Integer(Section,
                "Amount Per Star", 50, 0, 100, SettingScope.ServerAuthoritative,
                "Amount: percent more of each successful drop per star.");

            /// <summary>
            /// The boss counterpart of Amount Per Star, with the same range and default.
            /// </summary>
            public static readonly WildbloodSetting<int> AmountPerStarBosses = WildbloodSetting.Integer(Section,
                "Amount Per Star Bosses", 50, 0, 100, SettingScope.ServerAuthoritative,
                "Amount mode: percent more of each successful boss drop per star.");

            /// <summary>
            /// Off by default, so star rules leave trophy amounts alone.
            /// </summary>
            public static readonly WildbloodSetting<bool> MultiplyTrophies = WildbloodSetting.Toggle(Section,
                "Multiply Trophies", false, SettingScope.ServerAuthoritative,
                "Star rules also multiply trophies.");

            /// <summary>
            /// On by default, so this section's loot rules give way to the other loot mod the
            /// description names while it is installed.
            /// </summary>
            public static readonly WildbloodSetting<bool> DeferToDropNSpawn = WildbloodSetting.Toggle(Section,
                "Defer To DropNSpawn", true, SettingScope.ServerAuthoritative,
                "Loot steps aside while DropNSpawn is installed.");

            /// <summary>
            /// By its description the rate stays between one quarter and three times the usual
            /// amount. Below one, fractional amounts are rolled, so a single meat may not drop. The
            /// rate is read at each kill.
            /// </summary>
            public static readonly WildbloodSetting<bool> SeasonalMeat = WildbloodSetting.Toggle(Section,
                "Seasonal Meat", true, SettingScope.ServerAuthoritative,
                "Host or server: while Solstice seasons are on, meat and hide from creatures use that season's published rate. Spring and summer drop less, fall and winter drop more, between one quarter and three times the usual amount. Below one, fractional amounts are rolled; a single item may not drop. Trophies, feathers, fangs, scales and coins stay as they are. Off, missing Solstice, or seasons turned off keeps today's drops. The next kill uses the current rate.");

            /// <summary>
            /// Works like Seasonal Meat, but for wood from felled trees.
            /// </summary>
            public static readonly WildbloodSetting<bool> SeasonalWood = WildbloodSetting.Toggle(Section,
                "Seasonal Wood", true, SettingScope.ServerAuthoritative,
                "Host or server: while Solstice seasons are on, wood from felled trees uses that season's published rate. Spring and summer drop less, fall and winter drop more, between one quarter and three times the usual amount. Below one, fractional amounts are rolled; a single item may not drop. Off, missing Solstice, or seasons turned off keeps today's wood. The next tree uses the current rate.");
        }

        /// <summary>Bad-luck protection: whether counters are saved and which kills count.</summary>
        public static class Luck
        {
            public const string Section = "7 - Luck";

            /// <summary>
            /// Counters are saved per world, with the character.
            /// </summary>
            public static readonly WildbloodSetting<bool> PersistCounters = WildbloodSetting.Toggle(Section,
                "Persist Counters", true, SettingScope.ServerAuthoritative,
                "Bad-luck counters are saved with the character, per world.");

            /// <summary>
            /// Credits the killer whichever machine owns the creature.
            /// </summary>
            public static readonly WildbloodSetting<bool> AttributeToKiller = WildbloodSetting.Toggle(Section,
                "Attribute To Killer", true, SettingScope.ServerAuthoritative,
                "Counters advance for the player who made the kill, whichever machine owns the creature.");

            /// <summary>
            /// Meters, 5 to 100. A tame's kill counts for a player within this distance.
            /// </summary>
            public static readonly WildbloodSetting<float> TameCreditRange = WildbloodSetting.Number(Section,
                "Tame Credit Range", 30f, 5f, 100f, SettingScope.ServerAuthoritative,
                "Meters within which a tame's kill credits a player.");
        }

        /// <summary>Karma, the Enforcer guards, and how a fight's size is balanced for the players in it.</summary>
        public static class Pressure
        {
            /// <summary>
            /// Every setting in this section is ServerAuthoritative.
            /// </summary>
            public const string Section = "8 - Pressure";

            /// <summary>
            /// The default is written as ZalraRia.Wildblood.Config.KarmaMode because, inside
            /// Pressure, the bare name KarmaMode is this field. The field type on the same line
            /// still resolves to the enum.
            /// </summary>
            public static readonly WildbloodSetting<KarmaMode> KarmaMode = WildbloodSetting.Choice(Section,
                "Karma Mode", ZalraRia.Wildblood.Config.KarmaMode.KarmaLevelAndEnforcer, SettingScope.ServerAuthoritative,
                "How Karma answers heavy killing in an area. KarmaLevelAndEnforcer: creatures there gain levels and Enforcers come; KarmaLevelOnly: levels only; EnforcerOnly: Enforcers only; Off: no Karma.");

            /// <summary>
            /// The lower bound of 1 means at least one Enforcer is always allowed per 3 x 3
            /// neighborhood, so Enforcers cannot be set to zero here; Karma Mode is the way to stop
            /// them.
            /// </summary>
            public static readonly WildbloodSetting<int> MaxEnforcersPerSector = WildbloodSetting.Integer(Section,
                "Max Enforcers Per Sector", 1, 1, 20, SettingScope.ServerAuthoritative,
                "Most active Enforcers in one 3 x 3 Karma neighborhood.");

            /// <summary>
            /// Seconds, 0 to 30. At 0 the Enforcer follows the dungeon warning at once.
            /// </summary>
            public static readonly WildbloodSetting<int> DungeonEnforcerDelay = WildbloodSetting.Integer(Section,
                "Dungeon Enforcer Delay", 7, 0, 30, SettingScope.ServerAuthoritative,
                "Seconds between the dungeon warning and the Enforcer.");

            /// <summary>
            /// Range 0 to 1500 seconds. 0 means an Enforcer never leaves for lack of players.
            /// </summary>
            public static readonly WildbloodSetting<int> EnforcerAbandonDespawn = WildbloodSetting.Integer(Section,
                "Enforcer Abandon Despawn", 120, 0, 1500, SettingScope.ServerAuthoritative,
                "Seconds without a player near before an Enforcer leaves; 0 never.");

            /// <summary>
            /// This toggle and the four after it each default to on, and each blocks one
            /// interaction between Karma, Enforcers, bosses and spawns.
            /// </summary>
            public static readonly WildbloodSetting<bool> BlockEnforcerWhileBossActive = WildbloodSetting.Toggle(Section,
                "Block Enforcer While Boss Active", true, SettingScope.ServerAuthoritative,
                "No Enforcer while a boss is active nearby.");

            /// <summary>
            /// Stops kills from adding Karma while a boss is alive nearby.
            /// </summary>
            public static readonly WildbloodSetting<bool> BlockKarmaWhileBossActive = WildbloodSetting.Toggle(Section,
                "Block Karma While Boss Active", true, SettingScope.ServerAuthoritative,
                "Kills add no Karma while a boss is alive nearby.");

            /// <summary>
            /// Stops kills from adding Karma while an Enforcer is alive nearby.
            /// </summary>
            public static readonly WildbloodSetting<bool> BlockKarmaWhileEnforcerActive = WildbloodSetting.Toggle(Section,
                "Block Karma While Enforcer Active", true, SettingScope.ServerAuthoritative,
                "Kills add no Karma while an Enforcer is alive nearby.");

            /// <summary>
            /// Keeps Omen from summoning an Enforcer during the region's cooldown.
            /// </summary>
            public static readonly WildbloodSetting<bool> BlockOmenDuringCooldown = WildbloodSetting.Toggle(Section,
                "Block Omen During Cooldown", true, SettingScope.ServerAuthoritative,
                "Omen cannot summon an Enforcer during the region's cooldown.");

            /// <summary>
            /// Blocks natural spawns near a living Enforcer, the same way Block Spawns Near Boss
            /// does for bosses.
            /// </summary>
            public static readonly WildbloodSetting<bool> BlockSpawnsNearEnforcer = WildbloodSetting.Toggle(Section,
                "Block Spawns Near Enforcer", true, SettingScope.ServerAuthoritative,
                "No natural spawns near a living Enforcer.");

            /// <summary>
            /// Counted from the second nearby player. Read linearly, three players at the default
            /// add 2 x 30% = 60% health. Max Players For Scaling caps the extra players at four by
            /// default, which gives +120%.
            /// </summary>
            public static readonly WildbloodSetting<float> HealthPerExtraPlayer = WildbloodSetting.Number(Section,
                "Health Per Extra Player", 30f, 0f, 200f, SettingScope.ServerAuthoritative,
                "Percent more creature health per nearby player after the first.");

            /// <summary>
            /// Counted the same way as health. At the default, three players add 2 x 4% = 8%
            /// damage.
            /// </summary>
            public static readonly WildbloodSetting<float> DamagePerExtraPlayer = WildbloodSetting.Number(Section,
                "Damage Per Extra Player", 4f, 0f, 200f, SettingScope.ServerAuthoritative,
                "Percent more creature damage per nearby player after the first.");

            /// <summary>
            /// Range 1 to 25. At 1 only the first player counts, so the two per-player settings
            /// above add nothing.
            /// </summary>
            public static readonly WildbloodSetting<int> MaxPlayersForScaling = WildbloodSetting.Integer(Section,
                "Max Players For Scaling", 5, 1, 25, SettingScope.ServerAuthoritative,
                "Most nearby players counted for scaling.");

            /// <summary>
            /// Plugin GUIDs, normalized by NameList.Normalize. While a listed mod is installed, all
            /// three per-player settings above step aside together.
            /// </summary>
            public static readonly WildbloodSetting<string> YieldScalingTo = WildbloodSetting.Text(Section,
                "Yield Scaling To", "", SettingScope.ServerAuthoritative,
                "Comma list of plugin GUIDs of other mods that set the game's multiplayer difficulty. While one is installed, the three per-player settings above leave the game's values alone. CreatureManager is always honored.",
                NameList.Normalize);
        }

        /// <summary>Wildblood's own client display: nameplates, stars, icons, hints and the palette.</summary>
        public static class Display
        {
            /// <summary>
            /// Every setting in this section is Local scope: a per-player display choice.
            /// </summary>
            public const string Section = "10 - Display";

            /// <summary>
            /// The trait-name settings below depend on this one being on.
            /// </summary>
            public static readonly WildbloodSetting<bool> ShowTraitNames = WildbloodSetting.Toggle(Section,
                "Show Trait Names", true, SettingScope.Local,
                "Mutation words before creature names.");

            /// <summary>
            /// Needs Show Trait Names. Boss bars are excluded and keep the trait words inside the
            /// name.
            /// </summary>
            public static readonly WildbloodSetting<bool> TraitNamesAboveName = WildbloodSetting.Toggle(Section,
                "Trait Names Above Creature Name", true, SettingScope.Local,
                "Shows a creature's mutations, boss aspects and modifiers once each on their own smaller line above its health bar name, and the name itself without trait words. Applies to ordinary creature health bars; boss bars keep the trait words in the name. Needs Show Trait Names. Your personal client display setting; it never changes what other players see. Default: on.");

            public static readonly WildbloodSetting<bool> ColouredStars = WildbloodSetting.Toggle(Section,
                "Colored Stars", true, SettingScope.Local,
                "Stars take the mutation's color.");

            /// <summary>
            /// 0 is the default and keeps the game's own distance. Any other value, up to 50, sets
            /// the distance in meters.
            /// </summary>
            public static readonly WildbloodSetting<float> NameplateDistance = WildbloodSetting.Number(Section,
                "Nameplate Distance", 0f, 0f, 50f, SettingScope.Local,
                "Meters at which nameplates show; 0 keeps the game's.");

            /// <summary>
            /// IconLayout needs no qualifier because neither WildbloodSettings nor Display has a
            /// member with that name.
            /// </summary>
            public static readonly WildbloodSetting<IconLayout> ModifierIconLayout = WildbloodSetting.Choice(Section,
                "Modifier Icon Layout", IconLayout.FixedCategorySlots, SettingScope.Local,
                "How modifier icons sit above a creature. FixedCategorySlots: each category keeps its own place, leaving gaps; RightPacked: icons line up from the right with no gaps.");

            /// <summary>
            /// A share from 0 to 1, applied only to cosmetic effects. Even at 0, warnings are still
            /// drawn.
            /// </summary>
            public static readonly WildbloodSetting<float> EffectDensity = WildbloodSetting.Number(Section,
                "Effect Density", 1f, 0f, 1f, SettingScope.Local,
                "Share of cosmetic trait effects drawn; warnings always show.");

            /// <summary>
            /// A multiple of the game's star size: 1.3 draws a star 30% larger, and 0.5 draws it at
            /// half size.
            /// </summary>
            public static readonly WildbloodSetting<float> SmallStarSize = WildbloodSetting.Number(Section,
                "Small Star Size", 1.3f, 0.5f, 4f, SettingScope.Local,
                "Size of a small star above creature names, as a multiple of the game's star size (1 = same, 1.3 = 30% larger).");

            /// <summary>
            /// A large star is worth five, so by that rule seven stars could show as one large and
            /// two small stars.
            /// </summary>
            public static readonly WildbloodSetting<float> LargeStarSize = WildbloodSetting.Number(Section,
                "Large Star Size", 2.2f, 0.5f, 6f, SettingScope.Local,
                "Size of a large star (worth five stars), as a multiple of the game's star size.");

            public static readonly WildbloodSetting<bool> ShowStolenItems = WildbloodSetting.Toggle(Section,
                "Show Stolen Items", true, SettingScope.Local,
                "Icon of what a Thieving creature holds.");

            public static readonly WildbloodSetting<bool> ShowDevouredCreatures = WildbloodSetting.Toggle(Section,
                "Show Devoured Creatures", true, SettingScope.Local,
                "Icon of what a Devouring creature ate.");

            /// <summary>
            /// One size for both the stolen-item and devoured-creature icons.
            /// </summary>
            public static readonly WildbloodSetting<float> IconSize = WildbloodSetting.Number(Section,
                "Icon Size", 1.6f, 0.5f, 4f, SettingScope.Local,
                "Size of stolen and devoured icons.");

            /// <summary>
            /// Shows resistances and weaknesses only while the player crouches.
            /// </summary>
            public static readonly WildbloodSetting<bool> SneakInspect = WildbloodSetting.Toggle(Section,
                "Sneak Inspect", true, SettingScope.Local,
                "While crouching, looking at a creature shows its resistances and weaknesses.");

            /// <summary>
            /// Seconds, 5 to 600. The board opens only when Bosses / Damage Board is on.
            /// </summary>
            public static readonly WildbloodSetting<int> DamageBoardSeconds = WildbloodSetting.Integer(Section,
                "Damage Board Seconds", 60, 5, 600, SettingScope.Local,
                "Seconds the boss damage board stays open.");

            /// <summary>
            /// The player half of a pair with Bosses.BossHints. It can hide hints the server
            /// allows, but it cannot show hints the server has turned off.
            /// </summary>
            public static readonly WildbloodSetting<bool> BossHints = WildbloodSetting.Toggle(Section,
                "Boss Hints", true, SettingScope.Local,
                "Your own display choice: show the boss hints to you. Works only while the server's Bosses / Boss Hints is on.");

            /// <summary>
            /// Hides only the Karma line. The world tier beside the minimap always shows.
            /// </summary>
            public static readonly WildbloodSetting<bool> ShowKarmaUnderMinimap = WildbloodSetting.Toggle(Section,
                "Show Karma Under Minimap", true, SettingScope.Local,
                "Karma line inside the minimap's bottom-right corner. The world tier for Mantle's square beside the minimap always shows.");

            /// <summary>
            /// The default and the normalizer both come from MutationPalette. Its namespace is
            /// written in full because inside this class the bare name Traits resolves to
            /// WildbloodSettings.Traits.
            /// </summary>
            public static readonly WildbloodSetting<string> Palette = WildbloodSetting.Text(Section,
                "Palette", ZalraRia.Wildblood.Traits.MutationPalette.Default, SettingScope.Local,
                "Star color per mutation as Name=#RRGGBB, comma separated.", ZalraRia.Wildblood.Traits.MutationPalette.Normalize);

            /// <summary>
            /// The lambda turns null into an empty string and trims the value, so " F9 " is stored
            /// as "F9". An empty value binds no key, and the lore stays reachable from the menu.
            /// </summary>
            public static readonly WildbloodSetting<string> LoreWindowKey = WildbloodSetting.Text(Section,
                "Lore Window Key", "", SettingScope.Local,
                "Key that opens the Wildblood page of the Compendium. Empty (default): no key; the Meadworks menu (F8, Esc > Meadworks) lists the lore.", t => (t ?? "").Trim());

            /// <summary>
            /// Normalized the same way as Lore Window Key.
            /// </summary>
            public static readonly WildbloodSetting<string> LoreWindowPadChord = WildbloodSetting.Text(Section,
                "Lore Window Pad Chord", "", SettingScope.Local,
                "Gamepad chord that opens the Wildblood page of the Compendium. Empty: none.", t => (t ?? "").Trim());
        }

        /// <summary>My own rolling death clips: how many, how long before the death, how sharp and whether there is a notice at all.</summary>
        public static class Recap
        {
            /// <summary>
            /// Every setting in this section is Local scope.
            /// </summary>
            public const string Section = "11 - Recap";

            /// <summary>
            /// When off, none of the Recap settings below come into play.
            /// </summary>
            public static readonly WildbloodSetting<bool> RecordDeaths = WildbloodSetting.Toggle(Section,
                "Record Deaths", true, SettingScope.Local,
                "Keep a recap of my last deaths.");

            /// <summary>
            /// Normalized like the lore keys: null becomes empty, and surrounding spaces are
            /// trimmed.
            /// </summary>
            public static readonly WildbloodSetting<string> RecapKey = WildbloodSetting.Text(Section,
                "Recap Key", "", SettingScope.Local,
                "Key that opens the death recap. Empty (default): no key; the Meadworks menu (F8, Esc > Meadworks) lists the recap.", t => (t ?? "").Trim());

            public static readonly WildbloodSetting<bool> DeathNotice = WildbloodSetting.Toggle(Section,
                "Death Notice", true, SettingScope.Local,
                "After a death, say how to open the recap.");

            /// <summary>
            /// Range 1 to 10. Together with the two settings after it, this sets how much footage
            /// is kept.
            /// </summary>
            public static readonly WildbloodSetting<int> DeathsKept = WildbloodSetting.Integer(Section,
                "Deaths Kept", 5, 1, 10, SettingScope.Local,
                "Deaths kept in the recap.");

            /// <summary>
            /// At the defaults, 15 seconds at 10 frames per second is about 150 frames per death.
            /// Five deaths kept gives about 750 frames.
            /// </summary>
            public static readonly WildbloodSetting<int> SecondsBeforeDeath = WildbloodSetting.Integer(Section,
                "Seconds Before Death", 15, 5, 30, SettingScope.Local,
                "Seconds recorded before each death.");

            public static readonly WildbloodSetting<int> VideoFramesPerSecond = WildbloodSetting.Integer(Section,
                "Video Frames Per Second", 10, 5, 30, SettingScope.Local,
                "Recap video frame rate.");

            /// <summary>
            /// Pixels, 180 to 720. Higher values raise the memory each kept frame uses.
            /// </summary>
            public static readonly WildbloodSetting<int> VideoHeight = WildbloodSetting.Integer(Section,
                "Video Height", 360, 180, 720, SettingScope.Local,
                "Recap video height in pixels.");
        }

        /// <summary>
        /// Section 13. This switch's key is "Horde" rather than "Enabled", so it does not share a
        /// key with General.Enabled.
        /// </summary>
        public static class Horde
        {
            public const string Section = "13 - Horde";

            /// <summary>
            /// Off by default. The exclusions in the description keep bosses, events, dungeon and
            /// camp spawners, and tames out of the horde.
            /// </summary>
            public static readonly WildbloodSetting<bool> Enabled = WildbloodSetting.Toggle(Section,
                "Horde", false, SettingScope.ServerAuthoritative,
                "More naturally spawned creatures, each weaker. Bosses, events, dungeon/camp spawners and tame creatures are excluded.");

            /// <summary>
            /// Range 1 to 3. By the description, loot scales inversely, so at the default of 2 each
            /// creature's own loot is about half while there are about twice as many creatures.
            /// </summary>
            public static readonly WildbloodSetting<float> SpawnMultiplier = WildbloodSetting.Number(Section,
                "Spawn Multiplier", 2f, 1f, 3f, SettingScope.ServerAuthoritative,
                "Natural spawn groups and maximum populations; their own loot scales inversely.");

            /// <summary>
            /// Multiplies on top of star health. At 0.65, a creature whose stars give 1000 health
            /// has 650. The change takes effect when creatures load.
            /// </summary>
            public static readonly WildbloodSetting<float> HealthMultiplier = WildbloodSetting.Number(Section,
                "Creature Health Multiplier", 0.65f, 0.1f, 2f, SettingScope.ServerAuthoritative,
                "Tagged natural creatures' health, composed with existing stars. Applied when they load.");

            /// <summary>
            /// Unlike the health multiplier, changes reach Horde's creatures at once.
            /// </summary>
            public static readonly WildbloodSetting<float> AttackMultiplier = WildbloodSetting.Number(Section,
                "Creature Attack Multiplier", 0.75f, 0.1f, 2f, SettingScope.ServerAuthoritative,
                "Attack damage multiplier for naturally spawned creatures that Horde added. Changes apply to them right away.");
        }

        /// <summary>How often a creature reconsiders its target, and how strongly it switches to another player when it does.</summary>
        public static class AI
        {
            public const string Section = "14 - AI";

            /// <summary>
            /// The field is named Enabled, but its key is "Player Target Switching".
            /// </summary>
            public static readonly WildbloodSetting<bool> Enabled = WildbloodSetting.Toggle(Section,
                "Player Target Switching", false, SettingScope.ServerAuthoritative,
                "When a creature looks for a target, it sometimes switches to another hostile player it can sense. Separate from stars and traits; the machine that controls the creature decides.");

            /// <summary>
            /// Seconds, 1 to 120. Failed or unreachable attempts also wait out the interval, and a
            /// change restarts attempts already pending.
            /// </summary>
            public static readonly WildbloodSetting<float> Interval = WildbloodSetting.Number(Section,
                "Player Target Switch Interval (s)", 10f, 1f, 120f, SettingScope.ServerAuthoritative,
                "Minimum seconds between attempts, including failed or unreachable selections. Changes restart pending attempts.");

            /// <summary>
            /// A percent per attempt. At 25 with the 10-second default, that is about one switch in
            /// four attempts, roughly one every 40 seconds of searching.
            /// </summary>
            public static readonly WildbloodSetting<int> Chance = WildbloodSetting.Integer(Section,
                "Player Target Switch Chance (%)", 25, 0, 100, SettingScope.ServerAuthoritative,
                "Chance per attempt. Zero disables extra selection.");

            /// <summary>
            /// 0 disables holding. Any other value keeps the new target until the next search after
            /// that many seconds.
            /// </summary>
            public static readonly WildbloodSetting<float> Hold = WildbloodSetting.Number(Section,
                "Player Target Hold Duration (s)", 5f, 0f, 30f, SettingScope.ServerAuthoritative,
                "Seconds a creature keeps the player it switched to before its next target search may replace them. 0 disables holding. The game still drops targets it loses, and hunting or provoked creatures keep their own priorities.");
        }

        /// <summary>Cheat switches the server can block: drop multipliers, lucky kills and creature commands.</summary>
        public static class Cheats
        {
            /// <summary>
            /// Section 12. All lists it before Horde and AI even though this class is declared
            /// after them.
            /// </summary>
            public const string Section = "12 - Cheats";

            /// <summary>
            /// Cheat scope, with an extra trailing false after the description, like the other two
            /// Cheat toggles. The three multipliers it gates are themselves ServerAuthoritative.
            /// </summary>
            public static readonly WildbloodSetting<bool> DropMultipliers = WildbloodSetting.Toggle(Section,
                "Drop Multipliers", false, SettingScope.Cheat,
                "Cheat. The three drop multipliers below act. Off whenever the server blocks cheats.", false);

            /// <summary>
            /// Range 0 to 10, and the default of 1 changes nothing. Applied after the loot mode: at
            /// 2, a non-trophy drop of 3 becomes 6.
            /// </summary>
            public static readonly WildbloodSetting<float> CreatureDropMultiplier = WildbloodSetting.Number(Section,
                "Creature Drop Multiplier", 1f, 0f, 10f, SettingScope.ServerAuthoritative,
                "While Drop Multipliers is on: multiplies non-trophy creature drops after the loot mode.");

            /// <summary>
            /// Applies on top of the creature-drop step, and only to boss drops.
            /// </summary>
            public static readonly WildbloodSetting<float> BossDropMultiplier = WildbloodSetting.Number(Section,
                "Boss Drop Multiplier", 1f, 0f, 10f, SettingScope.ServerAuthoritative,
                "While Drop Multipliers is on: multiplies boss drops on top.");

            /// <summary>
            /// Applies only to trophies that actually drop; it does not raise their chance of
            /// dropping.
            /// </summary>
            public static readonly WildbloodSetting<float> TrophyDropMultiplier = WildbloodSetting.Number(Section,
                "Trophy Drop Multiplier", 1f, 0f, 10f, SettingScope.ServerAuthoritative,
                "While Drop Multipliers is on: multiplies trophy amounts when a trophy drops.");

            /// <summary>
            /// Drops every bad-luck-protected row on each kill but leaves the counters unchanged,
            /// so turning it off later finds them where they were.
            /// </summary>
            public static readonly WildbloodSetting<bool> LuckyKills = WildbloodSetting.Toggle(Section,
                "Lucky Kills", false, SettingScope.Cheat,
                "Cheat. Every bad-luck-protected row drops on each kill; counters are untouched.", false);

            /// <summary>
            /// Gates the admin commands wildblood spawn, purge and karma.
            /// </summary>
            public static readonly WildbloodSetting<bool> CreatureCommands = WildbloodSetting.Toggle(Section,
                "Creature Commands", false, SettingScope.Cheat,
                "Cheat. Enables the admin commands wildblood spawn, purge and karma.", false);
        }
    }
}
