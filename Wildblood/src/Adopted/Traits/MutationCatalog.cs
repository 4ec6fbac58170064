using System.Linq;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// Mutation names and the order mutations are considered in, read from the core's catalogue.
/// </summary>
public static class MutationCatalog
{
    /// <summary>Every mutation, in catalog order.</summary>
    public static readonly Mutation[] InOrder = Wildblood.Traits.Mutations.InOrder.ToArray();

    /// <summary>
    /// The word a mutation takes in a creature's name, used where no translation is at hand.
    /// </summary>
    public static string Word(Mutation mutation) => mutation.ToString();

    /// <summary>
    /// Reads a mutation name back, ignoring case; null or an unknown name gives null.
    /// </summary>
    public static Mutation? FromName(string? name) =>
        Wildblood.Traits.Mutations.TryParseId(name, out var mutation) ? mutation : null;
}
