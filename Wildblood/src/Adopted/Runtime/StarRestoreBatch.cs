using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Adopted.Util;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>Aggregates consequent restored-star diagnostics from their native creature listeners.</summary>
internal static class StarRestoreBatch
{
    static int seenFrame = -1;
    static int pending;
    static bool added;
    static int promoteThroughFrame = -1;
    static bool wasOn;
    static bool haveWas;
    static bool settingOn;
    static long generation = long.MinValue;

    /// <summary>Whether the current configuration reader publication enables restoration.</summary>
    public static bool SettingOn => settingOn;

    /// <summary>Captures this frame's effective setting once and reports same-frame disable->enable promotion.</summary>
    public static bool Due(int frame)
    {
        // A new session generation discards all state, so each session's first frame takes a fresh
        // baseline.
        var sessionGeneration = CruciblePlugin.Session.Generation;
        if (sessionGeneration != generation)
        {
            generation = sessionGeneration;
            haveWas = false;
            seenFrame = -1;
            pending = 0;
            added = false;
            promoteThroughFrame = -1;
        }

        // The setting is read at most once per frame. Further calls in the same frame reuse the
        // result.
        if (frame != seenFrame)
        {
            seenFrame = frame;
            var on = ReadOn();
            settingOn = on;
            if (!haveWas)
            {
                haveWas = true;
                wasOn = on;                    // baseline
                // The window covers this frame and the next. Enabled at frame 10 means Due is true
                // for frames 10 and 11.
                if (on) promoteThroughFrame = frame + 1;  // the enable-now-at-startup case
            }
            else if (on && !wasOn)
            {
                wasOn = true;
                promoteThroughFrame = frame + 1;   // disable->enable at the same Unity frame
            }
            else
            {
                // Recording a disable here lets a later enable count as a new disable-to-enable
                // promotion.
                wasOn = on;
            }
        }
        // An older promotion window expires on its own, because frames only move past it.
        return frame <= promoteThroughFrame;
    }

    /// <summary>Counts one creature whose saved stars were restored this frame.</summary>
    public static void Count()
    {
        pending++;
        added = true;
    }

    /// <summary>Defers the summary exactly one frame when restorations are still arriving this frame.</summary>
    public static void EndFrame()
    {
        // A frame that added counts postpones the summary. It is written on the first frame with
        // no additions.
        if (added) { added = false; return; }   // wait one frame
        Write();
    }

    /// <summary>Writes the summary immediately.</summary>
    public static void FlushNow()
    {
        added = false;
        Write();
    }

    static void Write()
    {
        // Nothing counted means nothing logged. The counter resets only after writing.
        if (pending == 0) return;
        Log.Info($"Wildblood restored stored stars on {pending} tamed {(pending == 1 ? "creature." : "creatures.")}");
        pending = 0;
    }

    static bool ReadOn()
    {
        // Off until native rules are ready, tamed-star adoption is allowed for this role, settings
        // exist, and both Enabled and TamedStars are set.
        if (!WildbloodPlugin.NativeRulesReady) return false;

        var session = CruciblePlugin.Session;
        var host = session.Role == SessionRole.Host;
        if (!TamedStars.MayAdoptRules(host, session.AuthorityReady)) return false;
        var settings = WildbloodPlugin.Settings;
        return settings is not null && settings.Get(WildbloodSettings.General.Enabled) && settings.Get(WildbloodSettings.Traits.TamedStars);
    }
}
