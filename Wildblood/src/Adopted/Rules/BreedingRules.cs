namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>What a newborn takes from its parents.</summary>
public sealed class BreedingRules
{
    public bool Enabled { get; set; } = true;

    /// <summary>Percent chance a newborn takes one of its parents' mutations when either has one.</summary>
    public float MutationChance { get; set; } = 100f;
}
