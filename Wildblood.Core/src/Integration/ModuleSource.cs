namespace ZalraRia.Wildblood.Integration;

/// The vendored provenance capsule the CreatureManager semantic core stamps onto
/// every paused candidate (the byte rule from DECISION.md: live candidates are
/// either natural or owned by a subscribed configured source - the pin accepts
/// this value). Construct at most once per registered module; Wildblood.Core
/// vends candidate sources (WildbloodCandidateSource, BeltBody.TameCandidate) keyed
/// by their mod GUIDs - a second instance of the same GUID would stamp a capsule
/// no accepted source reference matches, so a bootstrap registry seam is the
/// single conceptual owner per assembly.
public sealed class ModuleSource
{
    /// <summary>
    /// The internal constructor keeps construction inside this assembly, which supports the
    /// one-instance-per-module rule.
    /// </summary>
    internal ModuleSource(string guid, string name)
    {
        Guid = guid;
        Name = name;
    }

    /// The owning assembly's plugin GUID (the belt body's is) - the one
    /// weak-source handle planted references may carry (the owner-only
    /// predicate from CreatureCm).
    public string Guid { get; }

    /// BepInEx plugin Name, for the diagnostics payload; matches the vendored
    /// core's own module-name convention (assembly name).
    public string Name { get; }
}
