using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Conversion;

namespace ZalraRia.Wildblood.Integration
{
    // What the other mods' own settings resolve to right now. Nullable because every
    // one of them may be NotInstalled, and an absent switch says nothing either way.
    public sealed class SourceSwitches
    {
        // A switch the readers could not answer either way.
        public static SourceSwitches Unknown { get { return new SourceSwitches(); } }

        public bool? EcrCreatureStars { get; set; }
        public bool? EcrLootVanilla { get; set; }
        public bool? EcrHorde { get; set; }

        public bool? CmLevelSystemOff { get; set; }   // Enable Level System = Off
        public bool? CmAllModifiersOff { get; set; }  // all three modifier paths Off
        public bool? CmKarmaOff { get; set; }         // Karma System Mode = Off
        public bool? CmLootVanilla { get; set; }

        // Player Target Switching = Off.
        public bool? CmTargetSwitchOff { get; set; }

        public bool? SylbEnabled { get; set; }

        // ecrConfig is read for one switch only: whether ECR's Horde is on.
        public static SourceSwitches Read(string ecrRules, string cmConfig, string sylbConfig, string ecrConfig = null)
        {
            SourceSwitches s = new SourceSwitches();
            if (ecrConfig != null)
            {
                // FirstOrDefault on a struct yields a default entry with a null Key when nothing
                // matches, so a missing Horde entry reads as off here.
                SourceEntry horde = SourceConfig.Parse(ecrConfig).FirstOrDefault(
                    e => e.Section == "13 - Horde" && e.Key == "Horde");
                // Any value other than "false" counts as on, so a typo or an empty value keeps
                // Horde on.
                s.EcrHorde = horde.Key != null && !string.Equals(horde.Value, "false", StringComparison.OrdinalIgnoreCase);
            }
            if (ecrRules != null)
            {
                // Keys come back dot-joined by nesting depth, so "creature stars" matches only a
                // top-level scalar, not a nested "creature stars.enabled".
                Dictionary<string, string> rules = SimpleYaml.Read(ecrRules);
                string v;
                // Expected true whenever ECR is installed; a rules file that pins it false
                // means the player already declined the merge.
                s.EcrCreatureStars = !rules.TryGetValue("creature stars", out v) ||
                                     !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase);
                // Unlike stars, loot is Vanilla only when stated; a missing loot.mode leaves the
                // overlap in place.
                s.EcrLootVanilla = rules.TryGetValue("loot.mode", out v) &&
                                   string.Equals(v, "Vanilla", StringComparison.OrdinalIgnoreCase);
            }

            if (cmConfig != null)
            {
                // The game's config writer separates a multi-line description with a BLANK
                // line INSIDE the section, so the whole file is read. Duplicate keys keep
                // their first value.
                Dictionary<string, string> cfg = SourceConfig.Parse(cmConfig)
                    .GroupBy(e => e.Section + "." + e.Key).ToDictionary(g => g.Key, g => g.First().Value);
                // Keys are "Section.Key", with the section text as written including its numeric
                // prefix.
                bool Is(string key, string value)
                {
                    string v;
                    return cfg.TryGetValue(key, out v) && string.Equals(v, value, StringComparison.OrdinalIgnoreCase);
                }
                // A missing key is NOT evidence of any value: an unreadable file stays unknown;
                // a readable one with a key missing uses the given fallback.
                bool Default(string key, string value, bool fallback) { return cfg.ContainsKey(key) ? Is(key, value) : fallback; }
                // A missing key falls back to false, so an absent setting still counts as the
                // system being on.
                s.CmLevelSystemOff = Default("2 - Levels.Enable Level System", "Off", false);
                // All three paths must read Off; one missing or non-Off path keeps the overlap.
                s.CmAllModifiersOff = Default("2 - Levels.Global Modifiers", "Off", false) &&
                                      Default("2 - Levels.Boss Modifiers", "Off", false) &&
                                      Default("2 - Levels.Enforcer Modifiers", "Off", false);
                s.CmKarmaOff = Default("3 - Karma.Karma System Mode", "Off", false);
                // The only fallback of true: a readable config lacking this key counts as
                // switching off, so TargetPolicy does not step aside.
                s.CmTargetSwitchOff = Default("7 - AI.Player Target Switching", "Off", true);
                s.CmLootVanilla = Default("6 - Loot.Character Loot System", "Vanilla", false);
            }

            if (sylbConfig != null)
            {
                // Takes the first matching entry, unlike the CreatureManager read, which also
                // keeps the first but via grouping.
                SourceEntry e = SourceConfig.Parse(sylbConfig).FirstOrDefault(
                    x => x.Section == "Local Settings" && x.Key == "Enable SaveYourLuckBruh");
                // A missing entry reads as left on.
                s.SylbEnabled = e.Key == null || !string.Equals(e.Value, "false", StringComparison.OrdinalIgnoreCase);
            }
            return s;
        }
    }
}
