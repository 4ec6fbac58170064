using System.Globalization;
using System.Text;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// One mutation as the rules make it on one creature, for the compendium and the inspect command.
/// </summary>
public static class MutationReport
{
    /// <summary>
    /// For example "2.5% at 1★ · health 2 · delay 1.5": the chance at the creature's stars, then
    /// each of the mutation's numbers as that creature carries them.
    /// </summary>
    public static string Line(BiomeRules biome, CreatureTraits traits, Mutation mutation)
    {
        var line = new StringBuilder(biome.ChanceOf(mutation, traits.Stars).ToString("0.##", CultureInfo.CurrentCulture))
            .Append("% at ").Append(traits.Stars).Append('★');
        if (biome.MutationPower.TryGetValue(mutation, out var power))
            foreach (string field in power.Keys)
                line.Append(" · ").Append(field).Append(' ')
                    .Append(Enhance.Magnitude(biome, traits, mutation, field).ToString("0.##", CultureInfo.CurrentCulture));
        return line.ToString();
    }
}
