using System;
using System.Collections.Generic;
using System.Linq;

using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;

namespace ZalraRia.Wildblood.Stars;

/// <summary>The resolved multipliers, in the fractions the game scales a creature by.</summary>
public readonly struct PlayerScalingValues
{
    /// <summary>
    /// Stores what it is given. Clamping happens only in Resolve.
    /// </summary>
    public PlayerScalingValues(float healthPerPlayer, float damagePerPlayer, int maxPlayers)
    {
        HealthPerPlayer = healthPerPlayer;
        DamagePerPlayer = damagePerPlayer;
        MaxPlayers = maxPlayers;
    }

    public float HealthPerPlayer { get; }

    public float DamagePerPlayer { get; }

    public int MaxPlayers { get; }
}

/// <summary>
/// How the "+X% health and damage for each player" setting is read.
/// </summary>
public static class PlayerScaling
{
    /// <summary>Percentages are clamped, and anything unreadable reads as zero rather than steering an unclamped
    /// difficulty number at the game.</summary>
    public static PlayerScalingValues Resolve(float healthPercent, float damagePercent, int maxPlayers)
    {
        // maxPlayers is held to 1..25. For example, 50% gives 0.5 and 300% clamps to 2.0.
        return new PlayerScalingValues(
            Fraction(healthPercent),
            Fraction(damagePercent),
            System.Math.Min(25, System.Math.Max(1, maxPlayers)));
    }

    private static float Fraction(float percent)
    {
        // NaN and infinity read as 0. Everything else is clamped to 0..200 percent and then
        // divided by 100.
        return float.IsNaN(percent) || float.IsInfinity(percent)
            ? 0f
            : System.Math.Min(200f, System.Math.Max(0f, percent)) / 100f;
    }

    /// <summary>Whether the setting is doing anything at all: it needs its own module on and a game to write to.</summary>
    public static bool Acts(bool pressureModuleOn, bool gameExists)
    {
        return pressureModuleOn && gameExists;
    }

    public static bool Same(PlayerScalingValues a, PlayerScalingValues b)
    {
        // float.Equals treats NaN as equal to NaN, unlike ==, so an entry read back as NaN still
        // compares consistently.
        return a.HealthPerPlayer.Equals(b.HealthPerPlayer)
            && a.DamagePerPlayer.Equals(b.DamagePerPlayer)
            && a.MaxPlayers == b.MaxPlayers;
    }
}

/// <summary>
/// Whether a creature keeps its own saddle-speed scaling.
/// </summary>
public static class SaddleScaling
{
    public static bool Applies(bool scaleSaddleable, bool isSaddleable)
    {
        // Only a saddleable creature with scaleSaddleable off loses its scaling.
        return scaleSaddleable || !isSaddleable;
    }
}

/// <summary>
/// Which installed mods also write the player scaling entry.
/// </summary>
public static class PlayerScalingOwners
{
    /// <summary>The mods known to write the entry.</summary>
    public static IReadOnlyList<ModuleSource> Builtin { get; } = Array.AsReadOnly(new[] { ModuleStepAside.CreatureManager });

    /// <summary>
    /// Installed mods with a reason to decline, in the order the log should name them: the built-in owners
    /// first, then each installed mod the configured list names, in the list's order, once.
    /// </summary>
    public static IReadOnlyList<ModuleSource> Installed(IEnumerable<string> installedGuids, string configured)
    {
        if (installedGuids is null)
        {
            throw new ArgumentNullException(nameof(installedGuids));
        }

        // Null guids are dropped. Matching is ordinal, so it is case-sensitive.
        var installed = new HashSet<string>(installedGuids.Where(g => g is not null), StringComparer.Ordinal);
        var owners = new List<ModuleSource>();

        foreach (ModuleSource owner in Builtin)
        {
            if (installed.Contains(owner.Guid))
            {
                owners.Add(owner);
            }
        }

        foreach (string guid in NameList.Parse(configured))
        {
            // A guid already listed is skipped. A built-in also named in the list therefore stays
            // at its built-in position, and a repeated list entry appears once. A configured mod's
            // display name is its guid.
            if (installed.Contains(guid) && owners.All(o => o.Guid != guid))
            {
                owners.Add(new ModuleSource(guid, guid));
            }
        }

        return owners;
    }
}

/// <summary>Caches the resolved owner list, which otherwise rescans every loaded plugin each round.</summary>
public sealed class PlayerScalingOwnersCache
{
    private IReadOnlyList<ModuleSource> owners;
    /// <summary>
    /// -1 never equals a real count, so the first call always computes.
    /// </summary>
    private int count = -1;
    private string configured;

    /// <summary>Keyed on the count of installed plugins and the configured list.</summary>
    public IReadOnlyList<ModuleSource> Installed(ICollection<string> installedGuids, string configuredList)
    {
        if (installedGuids is null)
        {
            throw new ArgumentNullException(nameof(installedGuids));
        }

        // Keyed on the count, not the contents. Replacing one plugin with another keeps the cached
        // list until Reset or a change in the configured list.
        if (owners is null || count != installedGuids.Count || !string.Equals(configured, configuredList, System.StringComparison.Ordinal))
        {
            owners = PlayerScalingOwners.Installed(installedGuids, configuredList);
            configured = configuredList;
            count = installedGuids.Count;
        }

        return owners;
    }

    public void Reset()
    {
        owners = null;
        configured = null;
        count = -1;
    }
}

/// <summary>One round's directive: whether a coordinator writes this round, what it writes, and the yield this
/// round started, if any.</summary>
public readonly struct PlayerScalingStep
{
    public PlayerScalingStep(bool write, PlayerScalingValues values, PlayerScalingYieldReason startedYield)
    {
        Write = write;
        Values = values;
        StartedYield = startedYield;
    }

    public bool Write { get; }

    public PlayerScalingValues Values { get; }

    public PlayerScalingYieldReason StartedYield { get; }

    /// <summary>
    /// No write and no new yield.
    /// </summary>
    internal static PlayerScalingStep Nothing { get; } = new PlayerScalingStep(false, default, PlayerScalingYieldReason.None);
}

/// <summary>
/// Decides whether this module writes the player scaling values this round: pure, so the yield rules are testable
/// without the game.
/// <para/>
/// While a named owner is installed this component restores once and defers; any other writer is caught by
/// comparing the entry against the last written values.
/// </summary>
public sealed class PlayerScalingCoordinator
{
    /// <summary>
    /// True while this side's last write is believed to be in the entry.
    /// </summary>
    private bool applied;
    /// <summary>
    /// The entry's value before this side's first write of a run, which a restore writes back.
    /// </summary>
    private PlayerScalingValues baseline;
    /// <summary>
    /// What this side last wrote. Each round compares the entry against it to spot another writer.
    /// </summary>
    private PlayerScalingValues last;

    /// <summary>
    /// Whether this module has handed the round off and why, so the log states the blocker once rather than
    /// every frame.
    /// </summary>
    public PlayerScalingYieldReason Yielding { get; private set; }

    /// <summary>Whether the writes are in place.</summary>
    public bool Applied => applied;

    /// <summary>
    /// One round for this module, writing <paramref name="desired"/> when its guard allows: switched off restores
    /// once and gives up the entry; a named owner restores and defers; an external write stands down for the
    /// session the round it is seen, without writing. Otherwise it records the entry's value as its baseline the
    /// first time and writes the desired values.
    /// <para/>
    /// <see cref="PlayerScalingStep.StartedYield"/> carries the reason when this round changed it.
    /// </summary>
    public PlayerScalingStep Step(bool moduleOn, bool namedOwnerInstalled, PlayerScalingValues current, PlayerScalingValues desired)
    {
        if (!moduleOn)
        {
            // Switching the module off clears any yield without reporting it, including the sticky
            // ExternalWrite.
            Yielding = PlayerScalingYieldReason.None;
            return TakeRestore(current);
        }

        if (namedOwnerInstalled)
        {
            // Restores on the first round only, because TakeRestore clears applied. Later rounds
            // return Nothing.
            PlayerScalingStep restored = TakeRestore(current);
            return Yield(PlayerScalingYieldReason.NamedMod, restored);
        }

        // ExternalWrite sticks until Reset, the module is switched off, or a named owner takes
        // over. Nothing is written meanwhile.
        if (Yielding == PlayerScalingYieldReason.ExternalWrite)
        {
            return PlayerScalingStep.Nothing;
        }

        Yielding = PlayerScalingYieldReason.None;

        // The entry no longer holds what this side wrote. Stepping back without restoring avoids
        // overwriting the other writer.
        if (applied && !PlayerScaling.Same(current, last))
        {
            applied = false;
            return Yield(PlayerScalingYieldReason.ExternalWrite, PlayerScalingStep.Nothing);
        }

        // The baseline is recorded only at the start of a run. Later changes to desired keep the
        // original baseline.
        if (!applied)
        {
            baseline = current;
            applied = true;
        }

        // Recorded before the caller writes it. The next round expects the entry to equal this.
        last = desired;
        return new PlayerScalingStep(true, desired, PlayerScalingYieldReason.None);
    }

    /// <summary>
    /// The undo: returns to the baseline once, and only while this side's writes are still in place.
    /// </summary>
    public PlayerScalingStep Restore(PlayerScalingValues current)
    {
        return TakeRestore(current);
    }

    /// <summary>Forget everything, as a fresh session would.</summary>
    public void Reset()
    {
        // baseline and last are left as they are. They are overwritten on the next first write,
        // because applied is now false.
        applied = false;
        Yielding = PlayerScalingYieldReason.None;
    }

    /// <summary>
    /// Returns to the recorded baseline once, and only while this side still holds its own writes: an external
    /// writer that replaced them is not written over. Voids the record, so one restore is the most any sequence
    /// charges.
    /// </summary>
    private PlayerScalingStep TakeRestore(PlayerScalingValues current)
    {
        // A restore happens only if the entry still holds this side's last write.
        bool held = applied && PlayerScaling.Same(current, last);
        // Cleared either way, so a second restore in a row returns Nothing.
        applied = false;

        return held
            ? new PlayerScalingStep(true, baseline, PlayerScalingYieldReason.None)
            : PlayerScalingStep.Nothing;
    }

    /// <summary>Reports a yield only when this round is what changed it: holding the reason the round before is
    /// not a change.</summary>
    private PlayerScalingStep Yield(PlayerScalingYieldReason reason, PlayerScalingStep step)
    {
        // For example, three rounds in a row yielding to NamedMod: only the first carries
        // StartedYield; the next two carry None.
        bool changed = Yielding != reason;
        Yielding = reason;
        return changed ? new PlayerScalingStep(step.Write, step.Values, reason) : step;
    }
}
