namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>One drop row of a creature's loot rule.</summary>
public sealed class DropRule
{
    /// <summary>The item's prefab name.</summary>
    public string Item { get; set; } = "";

    public int AmountMin { get; set; } = 1;
    public int AmountMax { get; set; } = 1;

    /// <summary>Percent chance the row drops.</summary>
    public float Chance { get; set; } = 100f;

    /// <summary>An override that takes the item out of the table.</summary>
    public bool Remove { get; set; }

    /// <summary>An extra row rolled once per star instead of once.</summary>
    public bool PerStar { get; set; }
}
