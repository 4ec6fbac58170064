using System.Collections.Generic;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// One level row of the rules: a target (Global, Boss, a biome, a group or a prefab),
    /// optionally narrowed to one biome by a nested block. Fields left null inherit.
    /// </summary>
    internal sealed class LevelDefinition
    {
        internal LevelDefinition(string target, Heightmap.Biome? biome, long line)
        {
            Target = target;
            Biome = biome;
            Line = line;
        }

        internal string Target { get; }

        /// <summary>Set for a nested biome block; null for the target's own row.</summary>
        internal Heightmap.Biome? Biome { get; }

        internal long Line { get; }

        /// <summary>Filled in for a group target with the group's prefabs; null otherwise.</summary>
        internal List<string> Prefabs { get; set; }

        /// <summary>Weights by level, starting at level 1.</summary>
        internal List<float> Level;
        internal float? Damage;
        internal float? DamagePerLevel;
        internal float? Health;
        internal float? HealthPerLevel;
        internal float? ScalePerLevel;

        /// <summary>[damageStep, healthStep, stepMeters, maxSteps].</summary>
        internal List<float> DistanceScaling;

        /// <summary>[chanceStep, stepMeters, maxSteps].</summary>
        internal List<float> ModifierDistanceScaling;

        /// <summary>Null inherits; an empty map with ModifiersCleared set clears.</summary>
        internal Dictionary<string, ModifierDefinition> Modifiers;
        internal bool ModifiersCleared;

        /// <summary>
        /// Each field the other row sets replaces this one's; modifiers are merged by key, and a
        /// clearing row empties them first.
        /// </summary>
        internal void OverlayFrom(LevelDefinition other)
        {
            if (other.Level != null) Level = new List<float>(other.Level);
            Damage = other.Damage ?? Damage;
            DamagePerLevel = other.DamagePerLevel ?? DamagePerLevel;
            Health = other.Health ?? Health;
            HealthPerLevel = other.HealthPerLevel ?? HealthPerLevel;
            ScalePerLevel = other.ScalePerLevel ?? ScalePerLevel;
            if (other.DistanceScaling != null) DistanceScaling = new List<float>(other.DistanceScaling);
            if (other.ModifierDistanceScaling != null) ModifierDistanceScaling = new List<float>(other.ModifierDistanceScaling);
            if (other.ModifiersCleared) Modifiers = new Dictionary<string, ModifierDefinition>(System.StringComparer.OrdinalIgnoreCase);
            if (other.Modifiers == null) return;
            if (Modifiers == null) Modifiers = new Dictionary<string, ModifierDefinition>(System.StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ModifierDefinition> pair in other.Modifiers)
            {
                if (Modifiers.TryGetValue(pair.Key, out ModifierDefinition current)) current.OverlayFrom(pair.Value);
                else Modifiers[pair.Key] = pair.Value.Clone();
            }
        }
    }
}
