using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Integration
{
    public static class ModuleStepAside
    {
        public static readonly ModuleSource EliteCreaturesReborn =
            new ModuleSource("gglasgow.elitecreaturesreborn", "EliteCreaturesReborn");
        public static readonly ModuleSource CreatureManager =
            new ModuleSource("sighsorry.CreatureManager", "CreatureManager");
        public static readonly ModuleSource SaveYourLuckBruh =
            new ModuleSource("vapok.mods.SaveYourLuckBruh", "SaveYourLuckBruh");
        public static readonly ModuleSource DropNSpawn =
            new ModuleSource("sighsorry.DropNSpawn", "DropNSpawn");

        public static IReadOnlyList<ModuleSource> Sources { get; } =
            Array.AsReadOnly(new[] { EliteCreaturesReborn, CreatureManager, SaveYourLuckBruh, DropNSpawn });

        // deferToDropNSpawn is true when DropNSpawn owns creature ability-drops: then
        // Wildblood's loot pass steps aside.
        public static StepAsideDecision Decide(
            IEnumerable<string> installedGuids,
            SourceSwitches switches,
            bool deferToDropNSpawn)
        {
            // A null switches object is allowed and reads as all-unknown; a null GUID list is not.
            if (installedGuids == null) throw new ArgumentNullException("installedGuids");
            SourceSwitches s = switches ?? SourceSwitches.Unknown;
            // Ordinal comparison: GUIDs must match in exact case, and null entries are dropped.
            var installed = new HashSet<string>(
                installedGuids.Where(g => g != null), StringComparer.Ordinal);
            var aside = new Dictionary<WildbloodModule, List<ModuleSource>>();

            // Records the step-aside only when the source is installed and its own setting
            // resolves to the overlap.
            void Provided(ModuleSource source, WildbloodModule module, bool acts)
            {
                // A source appended twice for one module would be listed twice; each pair is
                // offered only once below.
                if (!acts || !installed.Contains(source.Guid)) return;
                List<ModuleSource> existing;
                if (!aside.TryGetValue(module, out existing))
                    aside[module] = existing = new List<ModuleSource>();
                existing.Add(source);
            }

            // 1. EliteCreaturesReborn: stars unless its rules switch creature stars off, loot
            //    unless its loot mode is Vanilla, horde unless its Horde is off.
            Provided(EliteCreaturesReborn, WildbloodModule.Stars, s.EcrCreatureStars != false);
            // Traits, Bosses and Recap have no switch: an installed EliteCreaturesReborn always
            // takes them.
            Provided(EliteCreaturesReborn, WildbloodModule.Traits, true);
            Provided(EliteCreaturesReborn, WildbloodModule.Bosses, true);
            Provided(EliteCreaturesReborn, WildbloodModule.Loot, s.EcrLootVanilla != true);
            Provided(EliteCreaturesReborn, WildbloodModule.Recap, true);
            Provided(EliteCreaturesReborn, WildbloodModule.Horde, s.EcrHorde != false);

            // 2. CreatureManager: each module unless the matching system is Off (loot: Vanilla).
            Provided(CreatureManager, WildbloodModule.Stars, s.CmLevelSystemOff != true);
            Provided(CreatureManager, WildbloodModule.Traits, s.CmAllModifiersOff != true);
            Provided(CreatureManager, WildbloodModule.Pressure, s.CmKarmaOff != true);
            Provided(CreatureManager, WildbloodModule.Loot, s.CmLootVanilla != true);
            Provided(CreatureManager, WildbloodModule.AI, s.CmTargetSwitchOff != true);

            // 3. SaveYourLuckBruh, unless it is disabled.
            Provided(SaveYourLuckBruh, WildbloodModule.Luck, s.SylbEnabled != false);

            // 4. DropNSpawn, when it claims creature ability-drops.
            Provided(DropNSpawn, WildbloodModule.Loot, deferToDropNSpawn);

            return new StepAsideDecision(aside);
        }
    }
}
