using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Conversion
{
    /// <summary>The three kinds of work the import puts on the
    /// screen, each with its own footing: a mapped key applies by
    /// itself, everything that does not translate is named by what
    /// happened to it, and the outcome must agree with the same
    /// three lists everywhere the mod now shows them.</summary>
    public static class SourceImport
    {
        /// <summary>
        /// Names the file each source is read from, so the caller can find it beside the other
        /// mods' configs. Any value outside the four cases throws rather than guessing a file.
        /// </summary>
        public static string FileName(ImportSource source)
        {
            switch (source)
            {
                case ImportSource.EliteCreaturesRebornConfig:
                    return "gglasgow.elitecreaturesreborn.cfg";
                case ImportSource.EliteCreaturesRebornRules:
                    return "creature_rules.yml";
                case ImportSource.CreatureManagerConfig:
                    return "sighsorry.CreatureManager.cfg";
                case ImportSource.SaveYourLuckBruhConfig:
                    return "vapok.mods.SaveYourLuckBruh.cfg";
            }
            throw new ArgumentException("Unknown source.", nameof(source));
        }

        /// <summary>Maps &lt;text&gt; — the whole of one source file
        /// — onto Wildblood settings. Never throws on its own input:
        /// every way of failing is a note.</summary>
        public static ImportPlan Plan(ImportSource source, string text)
        {
            var values = new List<ImportValue>();
            var notes = new List<ImportNote>();

            // The rules file is YAML with nested blocks, while the other three sources are
            // section-and-key config files, so they take separate readers.
            if (source == ImportSource.EliteCreaturesRebornRules)
                PlanRules(text, values, notes);
            else
                PlanConfig(source, text, values, notes);

            return new ImportPlan(source, values, notes);
        }

        /// <summary>
        /// Picks the key map and skip list for the source. The SaveYourLuckBruh source has no
        /// skips, so every unmapped key it holds is reported as unknown.
        /// </summary>
        private static void PlanConfig(ImportSource source, string text,
            List<ImportValue> values, List<ImportNote> notes)
        {
            Dictionary<string, Map> map;
            Dictionary<string, string> skips;
            switch (source)
            {
                case ImportSource.EliteCreaturesRebornConfig:
                    map = Ecr;
                    skips = EcrSkips;
                    break;
                case ImportSource.CreatureManagerConfig:
                    map = Cm;
                    skips = CmSkips;
                    break;
                default:
                    map = Sylb;
                    skips = new Dictionary<string, string>();
                    break;
            }

            // A section and a key together name the setting, and
            // only the pair: two sections may use the same key.
            var stars = new List<string>();
            foreach (var entry in SourceConfig.Parse(text))
            {
                // The map and skip keys use this same "section.key" form, for example "13 -
                // Horde.Spawn Multiplier".
                string qualified = entry.Section + "." + entry.Key;

                // Palette entries have no setting each. They are gathered as "name=value" pairs
                // and written to the single Palette setting after the loop.
                if (source == ImportSource.EliteCreaturesRebornConfig
                    && entry.Section == EcrPalette
                    && entry.Key.EndsWith(" star colour", StringComparison.Ordinal))
                {
                    // For example, "Boss star colour" with value "#ff0000" becomes "Boss=#ff0000".
                    stars.Add(entry.Key.Substring(
                        0, entry.Key.Length - " star colour".Length) + "=" + entry.Value);
                    continue;
                }

                // Skips are checked before the map, so a key listed in both is reported and never
                // imported.
                if (skips.TryGetValue(qualified, out string reason))
                {
                    notes.Add(new ImportNote(ImportNoteKind.Skipped, qualified, reason));
                    continue;
                }
                if (!map.TryGetValue(qualified, out Map found))
                {
                    notes.Add(new ImportNote(ImportNoteKind.Unknown, qualified,
                        "not a Wildblood setting"));
                    continue;
                }
                Add(found, entry.Value, qualified, values, notes);
            }

            // The palette is added once, after every entry is seen, so pairs from anywhere in the
            // section end up in one list. Notes for it are filed under the section name.
            if (stars.Count > 0)
                Add(new Map(WildbloodSettings.Display.Palette),
                    string.Join(", ", stars), EcrPalette, values, notes);
        }

        /// <summary>
        /// Dotted keys from the flat YAML read, such as "loot.mode", are looked up directly. Keys
        /// that are neither mapped nor inside a known block are reported as unknown.
        /// </summary>
        private static void PlanRules(string text, List<ImportValue> values,
            List<ImportNote> notes)
        {
            Dictionary<string, string> entries = SimpleYaml.Read(text);
            foreach (KeyValuePair<string, string> entry in entries)
            {
                if (EcrRules.TryGetValue(entry.Key, out Map map))
                {
                    Add(map, entry.Value, entry.Key, values, notes);
                    // The value is still imported. The note only says that it has no effect unless
                    // the cheat is on, and it is left out when the value is exactly 1.
                    if ((entry.Key == "loot.global multiplier"
                        || entry.Key == "loot.boss multiplier")
                        && !IsOne(entry.Value))
                        notes.Add(new ImportNote(ImportNoteKind.Skipped, entry.Key,
                            "the multiplier acts only while the 12 - Cheats.Drop Multipliers "
                            + "cheat is on; the import never switches a cheat on"));
                    continue;
                }
                // Children of a known block are left silent here, because the block as a whole
                // gets a single Skipped note below.
                string top = entry.Key.Split('.')[0];
                if (!EcrRuleBlocks.ContainsKey(top))
                    notes.Add(new ImportNote(ImportNoteKind.Unknown, entry.Key,
                        "not a Wildblood setting"));
            }

            // A block with no entries survives the flat read, so
            // look at the top names too: a reported block must have a
            // line behind it, and a line must not be reported twice.
            var tops = new HashSet<string>(
                entries.Keys.Select(k => k.Split('.')[0]), StringComparer.Ordinal);
            // Catches top-level "name:" lines with nothing under them. Indented lines and comment
            // lines are ignored, and the HashSet keeps each block from being reported twice.
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string trimmed = line.TrimEnd();
                if (trimmed.Length > 0 && trimmed[0] != ' ' && trimmed[0] != '#'
                    && trimmed.EndsWith(":", StringComparison.Ordinal))
                    tops.Add(trimmed.Substring(0, trimmed.Length - 1).Trim());
            }
            foreach (KeyValuePair<string, string> block in EcrRuleBlocks.Where(b => tops.Contains(b.Key)))
                notes.Add(new ImportNote(ImportNoteKind.Skipped, block.Key, block.Value));
        }

        // -------------------------------------------------- converting

        private static void Add(Map map, string text, string from, List<ImportValue> values,
            List<ImportNote> notes)
        {
            // Several source keys can share one target, for example both icon sizes mapping to
            // Display.IconSize. The first value read wins and each later one becomes a note.
            if (values.Any(v => v.SettingId == map.Target.Id))
            {
                notes.Add(new ImportNote(ImportNoteKind.Skipped, from,
                    "merged into " + map.Target.Id + " (first value kept)"));
                return;
            }
            values.Add(new ImportValue(map.Target.Id, Convert(map, text, from, notes), from));
        }

        private static object Convert(Map map, string text, string from, List<ImportNote> notes)
        {
            // The outcome the plan may hold is the setting's own type
            // in storage form, so the round trip through Verify and
            // the file means the same as what was read.
            WildbloodSetting target = map.Target;
            // Any value that cannot be read falls back to the setting's default and records the
            // reason, so Plan never throws on bad text.
            object Fallback(string why)
            {
                notes.Add(new ImportNote(ImportNoteKind.Fallback, from,
                    why + "; Wildblood default " + ImportPlan.Format(target.DefaultValue)));
                return target.DefaultValue;
            }
            // NormalizeBoxed may clamp or reshape a value. A Clamped note is added only when the
            // stored form differs from what was read.
            object Normal(object value)
            {
                object fitted = target.NormalizeBoxed(value);
                if (!Equals(fitted, value))
                    notes.Add(new ImportNote(ImportNoteKind.Clamped, from,
                        ImportPlan.Format(value) + " changed to " + ImportPlan.Format(fitted)));
                return fitted;
            }

            // A custom converter takes the place of the type-based parsing below, and a null
            // result from it means the text was not recognised.
            if (map.Convert != null)
            {
                object read = map.Convert(text);
                return read == null ? Fallback("unknown value \"" + text + "\"") : Normal(read);
            }

            switch (target)
            {
                case WildbloodSetting<bool> _:
                    // Also accepts On and Off, which are case-blind and trimmed through Eq.
                    if (Eq(text, "true") || Eq(text, "On")) return true;
                    if (Eq(text, "false") || Eq(text, "Off")) return false;
                    return Fallback("unreadable \"" + text + "\"");

                case WildbloodSetting<float> _:
                    // NaN and infinities parse successfully but are refused here, so they can
                    // never reach a setting.
                    return float.TryParse(text, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float number)
                        && !float.IsNaN(number) && !float.IsInfinity(number)
                        ? Normal(number) : Fallback("unreadable \"" + text + "\"");

                case WildbloodSetting<int> _:
                    return int.TryParse(text, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int count)
                        ? Normal(count) : Fallback("unreadable \"" + text + "\"");

                case WildbloodSetting<string> _:
                    return Normal(text);
            }

            // An enum with no convert of its own takes its English
            // name spaces-free, case-blind, against its choices.
            if (target.ValueType.IsEnum
                && target.Choices.Any(c => Eq(c, text.Replace(" ", ""))))
                return Enum.Parse(target.ValueType, text.Replace(" ", ""), true);

            return Fallback("unknown value \"" + text + "\"");
        }

        private static object LevelSystem(string text)
        {
            if (Eq(text, "Full")) return StarMode.Wildblood;
            if (Eq(text, "ExceptLevel")) return StarMode.KeepExisting;
            if (Eq(text, "Off")) return StarMode.Off;
            return null;
        }

        /// <summary>
        /// Only a parsed value of exactly 1 counts, so text that does not parse is treated as not
        /// one.
        /// </summary>
        private static bool IsOne(string text)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                out float number) && number == 1f;
        }

        /// <summary>
        /// Only a is trimmed, so b must be the literal without surrounding spaces.
        /// </summary>
        private static bool Eq(string a, string b)
            => string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Pairs a target setting with an optional text converter. Without a converter, the
        /// setting's value type decides how the text is read.
        /// </summary>
        private sealed class Map
        {
            public Map(WildbloodSetting target, Func<string, object> convert = null)
            {
                Target = target;
                Convert = convert;
            }
            public WildbloodSetting Target { get; }
            public Func<string, object> Convert { get; }
        }

        // --------------------------------------------------- the maps

        private static readonly Dictionary<string, Map> Ecr = new Dictionary<string, Map>
        {
            ["13 - Horde.Horde"] = new Map(WildbloodSettings.Horde.Enabled),
            ["13 - Horde.Spawn Multiplier"] = new Map(WildbloodSettings.Horde.SpawnMultiplier),
            ["13 - Horde.Creature Health Multiplier"] = new Map(WildbloodSettings.Horde.HealthMultiplier),
            ["13 - Horde.Creature Attack Multiplier"] = new Map(WildbloodSettings.Horde.AttackMultiplier),
            ["8 - Display (per player).Show trait names"] = new Map(WildbloodSettings.Display.ShowTraitNames),
            ["8 - Display (per player).Coloured stars"] = new Map(WildbloodSettings.Display.ColouredStars),
            ["8 - Display (per player).Nameplate distance"] = new Map(WildbloodSettings.Display.NameplateDistance),
            ["8 - Display (per player).Effect density"] = new Map(WildbloodSettings.Display.EffectDensity),
            ["8 - Display (per player).Small star size"] = new Map(WildbloodSettings.Display.SmallStarSize),
            ["8 - Display (per player).Large star size"] = new Map(WildbloodSettings.Display.LargeStarSize),
            ["8 - Display (per player).Show stolen items"] = new Map(WildbloodSettings.Display.ShowStolenItems),
            ["8 - Display (per player).Stolen item icon size"] = new Map(WildbloodSettings.Display.IconSize),
            ["8 - Display (per player).Show devoured creatures"] = new Map(WildbloodSettings.Display.ShowDevouredCreatures),
            ["8 - Display (per player).Devoured creature icon size"] = new Map(WildbloodSettings.Display.IconSize),
            ["8 - Display (per player).Boss damage board seconds"] = new Map(WildbloodSettings.Display.DamageBoardSeconds),
            ["8 - Display (per player).Show world tier under minimap"] = new Map(WildbloodSettings.Display.ShowKarmaUnderMinimap),
            ["8 - Display (per player).Boss hints"] = new Map(WildbloodSettings.Display.BossHints),
            ["10 - Death Recap (per player).Record deaths"] = new Map(WildbloodSettings.Recap.RecordDeaths),
            ["10 - Death Recap (per player).Recap key"] = new Map(WildbloodSettings.Recap.RecapKey),
            ["10 - Death Recap (per player).Death notice"] = new Map(WildbloodSettings.Recap.DeathNotice),
            ["10 - Death Recap (per player).Deaths kept"] = new Map(WildbloodSettings.Recap.DeathsKept),
            ["10 - Death Recap (per player).Seconds before death"] = new Map(WildbloodSettings.Recap.SecondsBeforeDeath),
            ["10 - Death Recap (per player).Video frames per second"] = new Map(WildbloodSettings.Recap.VideoFramesPerSecond),
            ["10 - Death Recap (per player).Video height"] = new Map(WildbloodSettings.Recap.VideoHeight),
        };

        private static readonly Dictionary<string, string> EcrSkips = new Dictionary<string, string>
        {
            ["1 - General.Lock to server"] = "dropped: Crucible always binds clients to the server's values",
            ["8 - Display (per player).Boss damage board"] = "per-player value not imported; the server setting is 5 - Bosses.Damage Board",
            ["9 - Diagnostics.Log diagnostics"] = "true becomes the C06 log override wildblood=Verbose; not a Wildblood setting",
        };

        private const string EcrRecap = "10 - Death Recap (per player)";
        private const string EcrDisplay = "8 - Display (per player)";
        private const string EcrPalette = "9 - Palette (per player)";

        private static readonly Dictionary<string, Map> Cm = new Dictionary<string, Map>
        {
            ["7 - AI.Player Target Switching"] = new Map(WildbloodSettings.AI.Enabled, t =>
                Eq(t, "On") ? (object)true : Eq(t, "Off") ? (object)false : null),
            ["7 - AI.Player Target Switch Interval (s)"] = new Map(WildbloodSettings.AI.Interval),
            ["7 - AI.Player Target Switch Chance (%)"] = new Map(WildbloodSettings.AI.Chance),
            ["7 - AI.Player Target Hold Duration (s)"] = new Map(WildbloodSettings.AI.Hold),
            ["1 - General.Normal Creature Nameplate Range"] = new Map(WildbloodSettings.Display.NameplateDistance),
            ["1 - General.Show Sneak Hover Resistances"] = new Map(WildbloodSettings.Display.SneakInspect),
            ["1 - General.Modifier HUD Icon Layout"] = new Map(WildbloodSettings.Display.ModifierIconLayout),
            ["1 - General.Block Nearby Spawns While Boss Is Active"] = new Map(WildbloodSettings.Bosses.BlockSpawnsNearBoss),
            ["1 - General.Block Nearby Spawns While Enforcer Is Active"] = new Map(WildbloodSettings.Pressure.BlockSpawnsNearEnforcer),
            ["2 - Levels.Enable Level System"] = new Map(WildbloodSettings.Stars.StarMode, LevelSystem),
            ["2 - Levels.Biome Level Preset"] = new Map(WildbloodSettings.Stars.Difficulty, t =>
                DifficultyNames.TryParse(t, out Difficulty preset) && preset != Difficulty.Custom
                    ? (object)preset : null),
            ["2 - Levels.Apply Level Scale To Saddle-able Creatures"] = new Map(WildbloodSettings.Stars.ScaleSaddleable),
            ["2 - Levels.Global Modifiers"] = new Map(WildbloodSettings.Traits.CreatureModifiers),
            ["2 - Levels.Boss Modifiers"] = new Map(WildbloodSettings.Bosses.BossModifiers),
            ["3 - Karma.Karma System Mode"] = new Map(WildbloodSettings.Pressure.KarmaMode),
            ["3 - Karma.Maximum Enforcers Per Sector"] = new Map(WildbloodSettings.Pressure.MaxEnforcersPerSector),
            ["3 - Karma.Dungeon Enforcer Spawn Delay (s)"] = new Map(WildbloodSettings.Pressure.DungeonEnforcerDelay),
            ["3 - Karma.Enforcer Abandonment Despawn Time (s)"] = new Map(WildbloodSettings.Pressure.EnforcerAbandonDespawn),
            ["3 - Karma.Block Enforcer While Boss Is Active"] = new Map(WildbloodSettings.Pressure.BlockEnforcerWhileBossActive),
            ["3 - Karma.Block Karma Gain While Boss Is Active"] = new Map(WildbloodSettings.Pressure.BlockKarmaWhileBossActive),
            ["3 - Karma.Block Karma Gain While Enforcer Is Active"] = new Map(WildbloodSettings.Pressure.BlockKarmaWhileEnforcerActive),
            ["3 - Karma.Block Omen Enforcer During Cooldown"] = new Map(WildbloodSettings.Pressure.BlockOmenDuringCooldown),
            ["4 - Multiplayer Difficulty.HP Increase Per Player In Multiplayer (%)"] = new Map(WildbloodSettings.Pressure.HealthPerExtraPlayer),
            ["4 - Multiplayer Difficulty.DMG Increase Per Player In Multiplayer (%)"] = new Map(WildbloodSettings.Pressure.DamagePerExtraPlayer),
            ["4 - Multiplayer Difficulty.Maximum Player Count For Multiplayer Scaling"] = new Map(WildbloodSettings.Pressure.MaxPlayersForScaling),
            ["5 - Modifiers.Blink Alert Grace Period (s)"] = new Map(WildbloodSettings.Traits.BlinkAlertGrace),
            ["5 - Modifiers.Reflection Damage Cap"] = new Map(WildbloodSettings.Traits.ReflectionDamageCap),
            ["6 - Loot.Character Loot System"] = new Map(WildbloodSettings.Loot.Mode, t =>
                Eq(t, "Vanilla") ? (object)Loot.LootMode.Vanilla
                    : Eq(t, "CalculateChance") ? (object)Loot.LootMode.Amount : null),
            ["6 - Loot.Chance For Additional Loot Per Star For Creatures"] = new Map(WildbloodSettings.Loot.AmountPerStar),
            ["6 - Loot.Chance For Additional Loot Per Star For Bosses"] = new Map(WildbloodSettings.Loot.AmountPerStarBosses),
        };

        private static readonly Dictionary<string, string> CmSkips = new Dictionary<string, string>
        {
            ["1 - General.Lock Configuration"] = "dropped: Crucible always binds clients to the server's values",
            ["2 - Levels.Bosses Follow Biome Level Preset"] = "bosses roll their own star table (design D3)",
            ["2 - Levels.Enforcer Modifiers"] = "Enforcer modifier tuples move to the rule file (B12)",
            ["3 - Karma.Show Karma Value On Minimap"] = "shown with 10 - Display.Show Karma Under Minimap",
        };

        private static readonly Dictionary<string, Map> Sylb = new Dictionary<string, Map>
        {
            ["Local Settings.Enable SaveYourLuckBruh"] = new Map(WildbloodSettings.Luck.PersistCounters),
        };

        private static readonly Dictionary<string, Map> EcrRules = new Dictionary<string, Map>
        {
            ["difficulty"] = new Map(WildbloodSettings.Stars.Difficulty, t =>
                DifficultyNames.TryParse(t, out Difficulty dif) ? (object)dif : null),
            ["creature stars"] = new Map(WildbloodSettings.Stars.StarMode, t =>
                Eq(t, "true") ? (object)StarMode.Wildblood
                    : Eq(t, "false") ? (object)StarMode.KeepExisting : null),
            ["max mutations"] = new Map(WildbloodSettings.Traits.MaxMutations),
            ["world tiers.enabled"] = new Map(WildbloodSettings.WorldTier.Enabled),
            ["world tiers.bosses"] = new Map(WildbloodSettings.WorldTier.BossKeys, t =>
                string.Join(", ", SimpleYaml.List(t))),
            ["bosses.stars"] = new Map(WildbloodSettings.Bosses.BossStars),
            ["bosses.aspects.enabled"] = new Map(WildbloodSettings.Bosses.Aspects),
            ["loot.mode"] = new Map(WildbloodSettings.Loot.Mode),
            ["loot.extra roll chance"] = new Map(WildbloodSettings.Loot.ExtraRollChance, t =>
                string.Join(", ", SimpleYaml.List(t))),
            ["loot.max extra rolls"] = new Map(WildbloodSettings.Loot.MaxExtraRolls),
            ["loot.multiply trophies"] = new Map(WildbloodSettings.Loot.MultiplyTrophies),
            ["loot.global multiplier"] = new Map(WildbloodSettings.Cheats.CreatureDropMultiplier),
            ["loot.boss multiplier"] = new Map(WildbloodSettings.Cheats.BossDropMultiplier),
        };

        /// <summary>
        /// Each key is a top-level block name from the rules file, paired with the reason that is
        /// reported once when the block is present.
        /// </summary>
        private static readonly Dictionary<string, string> EcrRuleBlocks = new Dictionary<string, string>
        {
            ["lock to server"] = "dropped: Crucible always binds clients to the server's values",
            ["respawning"] = "handed to Delve's converter",
            ["breeding"] = "handed to Shepherd's converter",
            ["mutations enabled"] = "imported with rules.yml (B02b)",
            ["defaults"] = "imported with rules.yml (B02b)",
            ["biomes"] = "imported with rules.yml (B02b)",
            ["creatures"] = "imported with rules.yml (B02b)",
            ["world tiers"] = "star and mutation boost lines imported with rules.yml (B02b)",
            ["bosses"] = "star chances, star power and aspect tables imported with rules.yml (B02b)",
        };
    }
}
