using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Conversion;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime;

/// <summary>
/// The module registry. Every module's lifecycle call goes through Active(), so a stepped-aside module
/// reads as simply off. Only the UI modules check AllowsUi.
/// </summary>
public static class WildbloodModules
{
    /// <summary>
    /// -1 marks "not yet noticed". It is compared against the session generation.
    /// </summary>
    private static long noticedSession = -1;
    private static long offNoticedSession = -1;
    /// <summary>What the last import did and what did not translate, shown once the world is loaded.</summary>
    private static string? importNotice;

    private static StepAsideDecision stepAside;
    private static SourceSwitches decidedSwitches;
    private static bool decidedDefer;

    /// <summary>The decision, recomputed when the defer toggle changes. The re-decide resets the notice
    /// latch, so the notices are shown again.</summary>
    public static StepAsideDecision StepAside
    {
        get
        {
            // Before the first Decide nothing is decided: answer with a fallback that defers, without caching it.
            if (stepAside == null || decidedSwitches == null)
            {
                // Every call before Decide, or after Reset, computes this fallback afresh with no
                // plugins and unknown switches. Nothing is stored, so the first real Decide is not
                // pre-empted.
                return stepAside ?? ModuleStepAside.Decide(Enumerable.Empty<string>(), SourceSwitches.Unknown, true);
            }

            bool defer = Plugin.Settings?.Get(WildbloodSettings.Loot.DeferToDropNSpawn) ?? true;
            if (defer != decidedDefer)
            {
                decidedDefer = defer;
                // Only the defer flag is re-read here. The source switches stay those read by the
                // last Decide, while the loaded plugin list is taken again.
                stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys, decidedSwitches, defer);
                // Clearing only the step-aside latch lets Tick show the new notices again in the
                // same session. The off-notice latch stays set.
                noticedSession = -1;
            }

            return stepAside;
        }
    }

    /// <summary>
    /// Declares Wildblood's sources with the Crucible unless they are already declared, reads the source
    /// mods' switches from their config files, and decides which modules step aside.
    /// </summary>
    /// <param name="log">Receives the import's lines; the step-aside lines wait for the world, in Tick.</param>
    public static void Decide(CyribexLog log)
    {
        // A product already declared is not redeclared.
        if (!ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared("com.cyribex.wildblood").Any())
        {
            CyribexStepAside.Declare(
                "com.cyribex.wildblood",
                "Wildblood",
                ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name)));
        }

        Import(log);

        // The four files are passed in SourceSwitches.Read's fixed order: rules, CreatureManager, luck, config.
        SourceSwitches switches = SourceSwitches.Read(
            ReadConfig(SourceImport.FileName(ImportSource.EliteCreaturesRebornRules)),
            ReadConfig(SourceImport.FileName(ImportSource.CreatureManagerConfig)),
            ReadConfig(SourceImport.FileName(ImportSource.SaveYourLuckBruhConfig)),
            ReadConfig(SourceImport.FileName(ImportSource.EliteCreaturesRebornConfig)));

        bool defer = Plugin.Settings?.Get(WildbloodSettings.Loot.DeferToDropNSpawn) ?? true;
        decidedSwitches = switches;
        decidedDefer = defer;
        stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys, switches, defer);
    }

    /// <summary>
    /// Imports each source mod's file found beside Wildblood's config once, into the settings that
    /// still hold their default, so a value the player chose is never overwritten; the imported
    /// files are listed in Cyribex/wildblood/imported and a later start leaves them alone.
    /// </summary>
    private static void Import(CyribexLog log)
    {
        WildbloodConfig? settings = Plugin.Settings;
        if (settings == null) return;
        string marker = Path.Combine("Cyribex", "wildblood", "imported");
        string[] done = (ReadConfig(marker) ?? "").Split('\n');
        var lines = new System.Collections.Generic.List<string>();
        foreach (ImportSource source in Enum.GetValues(typeof(ImportSource)))
        {
            string? text = ReadConfig(SourceImport.FileName(source));
            if (text == null || done.Contains(SourceImport.FileName(source))) continue;
            ImportPlan plan = SourceImport.Plan(source, text);
            int count = 0;
            foreach (ImportValue value in plan.Values)
            {
                BepInEx.Configuration.ConfigEntryBase entry = settings.Entry(WildbloodSettings.Find(value.SettingId));
                if (!Equals(entry.BoxedValue, entry.DefaultValue)) continue;
                // Shortcut settings are bound as KeyboardShortcut; the plan holds their text.
                entry.BoxedValue = entry.SettingType == typeof(BepInEx.Configuration.KeyboardShortcut)
                    ? BepInEx.Configuration.KeyboardShortcut.Deserialize((string)value.Value) : value.Value;
                if (!Equals(entry.BoxedValue, entry.DefaultValue)) count++;
            }
            ModuleSource mod = source == ImportSource.CreatureManagerConfig ? ModuleStepAside.CreatureManager
                : source == ImportSource.SaveYourLuckBruhConfig ? ModuleStepAside.SaveYourLuckBruh : ModuleStepAside.EliteCreaturesReborn;
            Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "Cyribex", "wildblood"));
            File.AppendAllText(Path.Combine(Paths.ConfigPath, marker), SourceImport.FileName(source) + "\n");
            // What did not translate is named by what happened to it.
            if (count == 0 && plan.Notes.Count == 0) continue;
            lines.Add(WildbloodText.Format("import_done", count, mod.Name));
            lines.AddRange(plan.Notes.Select(note => note.ToString()));
        }
        foreach (string line in lines) log.Info(line);
        importNotice = lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    /// <summary>
    /// Whether the Crucible reports the Wildblood product as active; the reason says why not.
    /// </summary>
    public static bool ProductActive(out ConfigBlockReason reason)
    {
        // If Plugin.Ready is false, the authority call is skipped and the reason stays None.
        // Callers then see "inactive" with no stated cause.
        reason = ConfigBlockReason.None;
        return Plugin.Ready
            && ZalraRia.Cyribex.Crucible.CyribexAuthority.ProductActive("com.cyribex.wildblood", out reason);
    }

    /// <summary>
    /// The one gate every module's lifecycle calls read: Wildblood is enabled and active, the module did not
    /// step aside, and its own switch is on; the UI modules need AllowsUi instead. Shared, because a
    /// stepped-aside module must read exactly as off as a disabled one.
    /// </summary>
    public static bool Active(WildbloodModule module)
    {
        WildbloodConfig? settings = Plugin.Settings;
        if (!Plugin.Ready || settings == null)
        {
            return false;
        }

        // Step-aside is checked before the Enabled and Luck checks, so a stepped-aside module is
        // off even when it is Luck.
        if (StepAside.SteppedAside(module))
        {
            return false;
        }

        if (!settings.Get(WildbloodSettings.General.Enabled))
        {
            return false;
        }

        // Luck is the one module outside the product gate: only its own switch counts.
        if (module == WildbloodModule.Luck)
        {
            return settings.Get(WildbloodSettings.General.LuckEnabled);
        }

        if (!ProductActive(out ConfigBlockReason off))
        {
            return false;
        }

        switch (module)
        {
            case WildbloodModule.Stars:
                return settings.Get(WildbloodSettings.General.StarsEnabled);

            case WildbloodModule.StarBadge:
            case WildbloodModule.StarDsp:
            case WildbloodModule.Display:
            case WildbloodModule.Recap:
                return CyribexHeadless.AllowsUi;

            case WildbloodModule.Traits:
                return settings.Get(WildbloodSettings.General.TraitsEnabled);

            case WildbloodModule.Bosses:
                return settings.Get(WildbloodSettings.General.BossesEnabled);

            case WildbloodModule.Loot:
                return settings.Get(WildbloodSettings.General.LootEnabled);

            case WildbloodModule.Pressure:
                return settings.Get(WildbloodSettings.General.PressureEnabled);

            case WildbloodModule.Horde:
                return settings.Get(WildbloodSettings.Horde.Enabled);

            case WildbloodModule.AI:
                return settings.Get(WildbloodSettings.AI.Enabled);
        }

        // Any module not listed in the switch is off.
        return false;
    }

    /// <summary>
    /// Every-frame housekeeping: shows the import's notice once, the step-aside notices once per session, and once per session says
    /// when Wildblood is off for a reason the player can act on.
    /// </summary>
    public static void Tick(CyribexLog log)
    {
        // Notices wait for a local player, so they appear in-game rather than at the menu.
        if (!Plugin.Ready || Player.m_localPlayer == null)
        {
            return;
        }

        SessionSnapshot session = ZalraRia.Cyribex.Crucible.Plugin.Session;

        if (importNotice != null)
        {
            WildbloodText.Centre(importNotice, log);
            importNotice = null;
        }

        // The property re-decides with the defer toggle as the loaded world has it.
        if (stepAside != null && StepAside.Any && noticedSession != session.Generation)
        {
            noticedSession = session.Generation;
            foreach (StepAsideNotice notice in stepAside.Notices)
                log.Info($"Wildblood {notice.Module.ToString().ToLowerInvariant()} module steps aside for {notice.SourceNames}.");
            // All notices are joined into one centred message, one line each.
            WildbloodText.Centre(string.Join("\n", stepAside.Notices.Select(n => WildbloodText.Format(n.Key, n.SourceNames))), log);
        }

        // Only a missing Crucible or a missing brain is announced.
        if (offNoticedSession != session.Generation
            && session.AuthorityReady
            && !ProductActive(out ConfigBlockReason offReason)
            && (offReason == ConfigBlockReason.NoCrucible || offReason == ConfigBlockReason.NoBrain))
        {
            offNoticedSession = session.Generation;
            string text = WildbloodText.Text(offReason == ConfigBlockReason.NoCrucible ? "off_no_crucible" : "off_no_wildblood");
            WildbloodText.Centre(text, log);
            log.Info(text);
        }
    }

    /// <summary>Clears the decision and the notice latches.</summary>
    public static void Reset()
    {
        // decidedSwitches is kept, but with stepAside null the getter still falls back until the
        // next Decide.
        stepAside = null;
        importNotice = null;
        noticedSession = -1;
        offNoticedSession = -1;
    }

    /// <summary>
    /// A missing or unreadable file yields null, so SourceSwitches.Read gets null for that source
    /// instead of an exception.
    /// </summary>
    private static string? ReadConfig(string fileName)
    {
        try
        {
            string path = Path.Combine(Paths.ConfigPath, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
