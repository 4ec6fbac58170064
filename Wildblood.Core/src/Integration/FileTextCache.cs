using System;

namespace ZalraRia.Wildblood.Integration;

/// The read-with-cache half of the JSON list stores (loot.json, rules.json), pulled out
/// so its invariant is provable against a file instead of asserted in prose: a
/// torn/unreadable file must NEVER freeze the last good list (only a successful parse
/// may commit the timestamp), and a successful reload must hand out a NEW string
/// reference - the gate's spoofed-blob refusal keys on exactly that identity to do its
/// one-time log. A change in length OR timestamp reloads. Callers serialize access (the
/// plugin's lock).
public sealed class FileTextCache
{
    private string? text;
    /// <summary>
    /// -1 never equals a real file length, so the first Get always reads.
    /// </summary>
    private long length = -1;
    private DateTime written;

    public string Get(long fileLength, DateTime lastWriteUtc, Func<string> read)
    {
        if (read == null) throw new ArgumentNullException(nameof(read));
        // Any difference triggers a reload, including a timestamp older than the cached one. A
        // null text forces a read whatever the keys say.
        if (text == null || fileLength != length || lastWriteUtc != written)
        {
            // With text null and length and written untouched, a read that throws leaves the next
            // Get to retry instead of serving old text.
            text = null;                  // self-heal: a throwing read must not
            string fresh = read();        // keep serving a half-state
            text = fresh;                 // commit only after a SUCCESSFUL read+parse
            // The keys are committed only after read returned, so a failed read never marks the
            // file as seen.
            length = fileLength;
            written = lastWriteUtc;
        }
        // The same reference is returned until the next reload.
        return text;
    }

    /// Drop the cached text so the next Get re-reads unconditionally (the client's
    /// fallback gate: replication gaps must not serve stale inert lists).
    public void Clear()
    {
        // This restores the initial state exactly, so the next Get behaves like the first one.
        text = null;
        length = -1;
        written = default;
    }
}
