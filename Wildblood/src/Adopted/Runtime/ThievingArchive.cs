/*
 * Publishes a thief's stored theft outcomes as world global keys, then answers or clears later
 * status queries from them. Retire decodes the outcome bytes and writes each row not yet present,
 * within the archive's admission rule. Proof checks the world archive first, then the thief's own
 * outcomes, then its pouch. Release removes a matched archived answer.
 */
using System;
using System.Linq;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>The thief's retained theft outcomes and their publication to the world archive.</summary>
internal static class ThievingArchive
{
    static readonly int OutcomesHash = TraitKeys.TheftOutcomes.GetStableHashCode();

    internal static byte[]? Outcomes(ZDO zdo) => zdo?.GetByteArray(OutcomesHash);

    /// <summary>Whether the thief's own data carries a retained outcome prefix longer than its header.</summary>
    internal static bool Retained(ZDO? zdo) => (Outcomes(zdo)?.Length ?? 0) > 8;

    /// <summary>Publishes every retained, unpublished row once, then fails closed until all return. Publication is concurrent with destruction, so true means forget.</summary>
    internal static bool Retire(byte[]? outcomes, bool lastChance)
    {
        // Eight bytes or fewer leave no rows past the header, so there is nothing to publish and
        // the thief may be forgotten.
        if (outcomes is null || outcomes.Length <= 8) return true;
        TheftOutcomeArchive parsed;
        try { parsed = TheftOutcomeArchive.Decode(outcomes); }
        catch (System.IO.InvalidDataException) { Warn(lastChance ? "Wildblood theft archive unreadable; nothing published." : "Wildblood theft archive unreadable; thief kept."); return lastChance; }
        var zones = ZoneSystem.instance;
        if (zones == null) { Warn(lastChance ? "Wildblood theft world archive unavailable; outcomes stay UNKNOWN." : "Wildblood theft world archive unavailable; thief kept."); return lastChance; }
        // Rows already stored with the same value are skipped, so a repeated call adds only what
        // is missing.
        var missing = TheftWorldArchive.Rows(parsed).Where(r => !Published(zones, r)).ToList();
        // Every key with the archive prefix is counted, so all thieves' rows share the capacity.
        var existing = zones.GetGlobalKeys().Count(k => k.StartsWith(TheftWorldArchive.Prefix, System.StringComparison.Ordinal));
        if (!TheftWorldArchive.Admit(existing, missing.Count, lastChance)) { Warn("Wildblood theft world archive full; thief kept until requesters settle."); return false; }
        // Going over Capacity is only logged here; the rows are still written.
        if (existing + missing.Count > TheftWorldArchive.Capacity) Warn("Wildblood theft world archive above its bound; a dying thief's outcomes were still published.");
        foreach (var row in missing) zones.SetGlobalKey(row);
        return true;
    }

    /// <summary>Published conjunctively: a reused root can contain a same-looking row with other pouch metadata.</summary>
    static bool Published(ZoneSystem zones, string row)
    {
        // A row is a key, a space, then a value; it counts as published only when that key holds
        // exactly that value.
        var split = row.IndexOf(' ');
        return zones.GetGlobalKey(row.Substring(0, split), out var value) && value == row.Substring(split + 1);
    }

    internal static TheftStatusAnswer Proof(TheftRequest request)
    {
        try
        {
            var zones = ZoneSystem.instance;
            var archived = zones != null && zones.GetGlobalKey(TheftWorldArchive.Key(request.Root), out var value)
                ? TheftWorldArchive.Read(value, request.Fingerprint) : TheftStatusAnswer.Unknown;
            if (archived != TheftStatusAnswer.Unknown) return archived;
            // Falls back to the thief's own object, addressed by the request's source user and id.
            var zdo = ZDOMan.instance?.GetZDO(new(request.SourceUser, request.SourceId));
            if (zdo is null) return TheftStatusAnswer.Unknown;
            var parsed = TheftOutcomeArchive.Decode(Outcomes(zdo));
            // A root listed in the outcomes is answered from them; otherwise an exact pouch match
            // counts as Approved.
            return parsed.Contains(request.Root) ? parsed.Find(request.Root, request.Fingerprint)
                : PouchStore.HoldsExact(PouchStore.Load(zdo), request.Root, request.Fingerprint) ? TheftStatusAnswer.Approved : TheftStatusAnswer.Unknown;
        }
        catch (Exception) { return TheftStatusAnswer.Unknown; }
    }

    /// <summary>Removes exactly the matching permanent answer after every live pending has closed.</summary>
    internal static bool Release(TheftRequest request)
    {
        var zones = ZoneSystem.instance;
        var key = TheftWorldArchive.Key(request.Root);
        if (zones == null
            || !zones.GetGlobalKey(key, out var value)
            || TheftWorldArchive.Read(value, request.Fingerprint) == TheftStatusAnswer.Unknown) return false;
        // The key is removed in its full key-space-value form, the same shape as a published row.
        zones.RemoveGlobalKey(key + " " + value);
        return true;
    }

    static void Warn(string message)
    {
        Plugin.NativeLogger?.LogWarning(message);
    }
}
