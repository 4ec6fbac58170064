namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// Per-star multipliers; index N is the value at N stars.
/// </summary>
public sealed class StarPower
{
    public float[] Growth { get; set; }
    public float[] Hp { get; set; }
    public float[] Attack { get; set; }
    public float[] SwingSpeed { get; set; }
    public float[] Speed { get; set; }
    public float[] Drops { get; set; }

    public float HpAt(int stars) => At(Hp, stars);
    public float DropsAt(int stars) => At(Drops, stars);

    /// <summary>
    /// A missing or empty line is 1; star counts past the end reuse the last entry, negative ones
    /// read entry 0.
    /// </summary>
    private static float At(float[] line, int stars)
    {
        if (line == null || line.Length == 0) return 1f;
        return line[System.Math.Min(System.Math.Max(stars, 0), line.Length - 1)];
    }
}
