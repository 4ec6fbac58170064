namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// The creature rules in force. Until a rule file is adopted, the shipped defaults are.
/// </summary>
public static class RuleState
{
    public static RuleSet Active { get; private set; } = RuleDefaults.BuildDefault();

    /// <summary>Replaces the rules in force; readers see the new set from their next read.</summary>
    public static void Adopt(RuleSet rules) => Active = rules ?? throw new System.ArgumentNullException(nameof(rules));
}
