using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Holds the committed level definitions and resolves the effective row for one creature:
    /// non-boss prefab over group over biome over Global; boss prefab over group over Boss. A
    /// nested biome block overrides its parent target in that biome.
    /// </summary>
    internal static class CreatureLevelManager
    {
        private static List<LevelDefinition> definitions = new List<LevelDefinition>();

        internal static void Load(List<LevelDefinition> loaded)
        {
            definitions = loaded ?? new List<LevelDefinition>();
        }

        internal static LevelDefinition Resolve(string prefab, Heightmap.Biome biome, bool boss)
        {
            var result = new LevelDefinition(prefab, null, 0);
            Layer(result, definition => definition.Prefabs == null && Is(definition.Target, boss ? "Boss" : "Global"), biome);
            if (!boss)
            {
                Layer(result, definition => definition.Prefabs == null &&
                    CreatureKarmaManager.TryResolveBiomeName(definition.Target, out Heightmap.Biome target) && target == biome, biome);
            }
            Layer(result, definition => definition.Prefabs != null &&
                definition.Prefabs.Any(member => Is(member, prefab)), biome);
            Layer(result, definition => definition.Prefabs == null && Is(definition.Target, prefab), biome);
            return result;
        }

        /// <summary>
        /// The Global row's modifiers outside any biome, as a copy the caller may keep.
        /// </summary>
        internal static Dictionary<string, ModifierDefinition> GetGlobalModifierDefinitions()
        {
            var result = new LevelDefinition("Global", null, 0);
            foreach (LevelDefinition definition in definitions.Where(row => row.Biome == null && row.Prefabs == null && Is(row.Target, "Global")))
                result.OverlayFrom(definition);
            return result.Modifiers ?? new Dictionary<string, ModifierDefinition>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A creature that keeps its native level takes that level back from its ZDO, so the health
        /// recomputed after this sees the level it was saved with.
        /// </summary>
        internal static void SynchronizePreservedNativeState(Character character, ZDO zdo)
        {
            if (character == null || zdo == null) return;
            character.m_level = Mathf.Max(1, zdo.GetInt(ZDOVars.s_level, character.m_level));
        }

        private static void Layer(LevelDefinition result, Func<LevelDefinition, bool> match, Heightmap.Biome biome)
        {
            // The target's own rows first, then its blocks for this biome, each in file order.
            foreach (LevelDefinition definition in definitions.Where(row => row.Biome == null && match(row)))
                result.OverlayFrom(definition);
            foreach (LevelDefinition definition in definitions.Where(row => row.Biome == biome && match(row)))
                result.OverlayFrom(definition);
        }

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
