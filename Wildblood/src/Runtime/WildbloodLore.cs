/*
 * Handles the shortcut that opens the creature compendium and the "wildblood" console command. On
 * each call, Tick registers the command lazily and parses the gamepad chord again only when its
 * setting text changes. It then toggles the compendium on a key or chord press and expires a
 * pending open. When the compendium cannot show yet, Open opens the inventory GUI and leaves a
 * two-second window in which Tick keeps retrying the show. The command sends its arguments through
 * LoreBook to a subcommand after a permission gate, and Shutdown unregisters it and resets the
 * cached state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;
using SuitePlugin = ZalraRia.Cyribex.Crucible.Plugin;
namespace ZalraRia.Wildblood.Runtime;
/// <summary>Console command, input and opening of the creature compendium.</summary>
internal static class WildbloodLore
{
    /// <summary>
    /// Length of the retry window, in seconds of unscaled time.
    /// </summary>
    private const float OpenWait = 2f;
    /// <summary>
    /// A value of -1 means no open is pending; any other value is the unscaled-time deadline for
    /// retries.
    /// </summary>
    private static float pendingUntil = -1f;
    /// <summary>
    /// The instance registered by this class; Shutdown removes the console entry only if it is this
    /// same object.
    /// </summary>
    private static Terminal.ConsoleCommand? command;
    private static IReadOnlyList<PadButton> padChord = [];
    /// <summary>
    /// The setting text that padChord was parsed from; null forces the next Tick to parse again.
    /// </summary>
    private static string? padText;

    /// <summary>Whether the rules are ready and any creature module is active.</summary>
    internal static bool ContentAvailable =>
        Plugin.NativeRulesReady && Plugin.AllowsUi &&
        (WildbloodModules.Active(WildbloodModule.Stars) || WildbloodModules.Active(WildbloodModule.Traits)
            || WildbloodModules.Active(WildbloodModule.Bosses));

    private static bool Available => ContentAvailable && Player.m_localPlayer != null && SuitePlugin.Session.AuthorityReady;

    internal static bool MenuAvailable => Available;

    /// <summary>Whether the creature compendium is showing.</summary>
    internal static bool IsOpen => CreatureCompendium.Showing;

    private static string T(string key) { return WildbloodText.Text(key); }

    /// <summary>Polls keyboard and gamepad input and expires a pending open.</summary>
    internal static void Tick()
    {
        // Registration runs before the availability check, so the console command exists even
        // while the compendium is unavailable.
        EnsureCommand();
        // Losing availability cancels any pending open.
        if (!Available) { pendingUntil = -1; return; }
        KeyboardShortcut shortcut = Plugin.Settings.Shortcut(WildbloodSettings.Display.LoreWindowKey);
        // While the compendium is open, input is read in menu context, so the same shortcut can
        // close it.
        InputContext context = IsOpen ? InputContext.Menu : InputContext.Normal;
        string pad = Plugin.Settings.Get(WildbloodSettings.Display.LoreWindowPadChord);
        if (pad != padText) { padText = pad; padChord = PadChord.Parse<PadButton>(pad, GamepadMap.TryParse); }
        bool pressed = MeadworksInput.Pressed(shortcut, context);
        bool padPressed = PadChord.Pressed(padChord, MeadworksInput.GamepadActive, MeadworksInput.Allows(context),
            MeadworksInput.PadHeld, MeadworksInput.PadDown, MeadworksInput.PadConsume);
        // The key and the chord act as one toggle: a press closes an open compendium and otherwise
        // opens it.
        if (pressed || padPressed) { if (IsOpen) Release(); else Open(); }
        // A pending open ends when a retry succeeds or the deadline passes; after Open at time 10,
        // retries continue until time 12.
        if (pendingUntil >= 0 && (CreatureCompendium.TryShow() || Time.unscaledTime > pendingUntil)) pendingUntil = -1;
    }

    /// <summary>Opens the creature compendium, or the inventory first when it cannot show yet.</summary>
    internal static bool Open()
    {
        // A false result makes the lore command print its unavailable message.
        if (!Available || InventoryGui.instance == null) return false;
        if (CreatureCompendium.TryShow()) { pendingUntil = -1; return true; }
        // When the compendium cannot show directly, the inventory GUI is opened first and Tick
        // retries the show until the deadline.
        InventoryGui.instance.Show(null, 1);
        pendingUntil = Time.unscaledTime + OpenWait;
        return true;
    }

    /// <summary>Registers the native console command once.</summary>
    private static void EnsureCommand()
    {
        // Skips registration if the key is already present, including when some other entry
        // already holds the name "wildblood".
        if (!Plugin.AllowsUi || command is not null || Terminal.commands.ContainsKey("wildblood")) return;
        command = new("wildblood", T("lore_help"), args =>
        {
            LoreRoute route = LoreBook.Route(args.Args);
            // Permitted prints its own refusal reason, so a blocked route simply returns here.
            if (!Permitted(route, args.Context)) return;
            switch (route)
            {
                // The spawn, purge, effects and karma routes each run inside Guard.Run with a
                // label naming the subcommand.
                case LoreRoute.Spawn: Guard.Run("wildblood spawn", () => Adopted.Commands.SpawnCommand.Run(args)); break;
                case LoreRoute.Purge: Guard.Run("wildblood purge", () => Adopted.Commands.PurgeCommand.Run(args)); break;
                case LoreRoute.Effects: Guard.Run("wildblood effects", () => Adopted.Commands.EffectsCommand.Run(args)); break;
                case LoreRoute.Karma: Guard.Run("wildblood karma", () => Adopted.Commands.KarmaCommand.Run(args)); break;
                case LoreRoute.Lore: if (!Open()) args.Context?.AddString(T("lore_unavailable")); break;
                case LoreRoute.Reference: Reference(args.Context); break;
                case LoreRoute.Tier:
                    if (!ContentAvailable) { args.Context?.AddString(T("lore_unavailable")); break; }
                    Adopted.Commands.TierCommand.Run(args);
                    break;
                case LoreRoute.Inspect:
                    if (!ContentAvailable) { args.Context?.AddString(T("lore_unavailable")); break; }
                    // Inspect also requires LoreBook.InspectAllowed, which takes authority
                    // readiness, admin status and the players-may-inspect setting, with a missing
                    // settings object counting as false.
                    if (!LoreBook.InspectAllowed(SuitePlugin.Session.AuthorityReady, SuitePlugin.Session.IsAdmin,
                            Plugin.Settings?.Get(WildbloodSettings.Traits.PlayersMayInspect) ?? false)) { args.Context?.AddString(T("inspect_locked")); break; }
                    Adopted.Commands.InspectCommand.Run(args);
                    break;
                case LoreRoute.TheftStatus: TheftStatus(args.Context); break;
                case LoreRoute.TheftRecover: TheftRecover(args.Context); break;
                // Any route that is not recognized prints both help lines.
                default: args.Context?.AddString(T("lore_help")); args.Context?.AddString(T("lore_help_more")); break;
            }
        }, isNetwork: false, isSecret: false, optionsFetcher: null, isCheat: false);
    }

    private static bool Permitted(LoreRoute route, Terminal? context)
    {
        // A null settings object counts as cheats being off.
        bool cheats = Plugin.Settings is not null && Plugin.Settings.Get(WildbloodSettings.Cheats.CreatureCommands);
        switch (LoreBook.Gate(route, SuitePlugin.Session.AuthorityReady, SuitePlugin.Session.IsAdmin, cheats))
        {
            case CommandGate.Allowed: return true;
            case CommandGate.AuthorityNotReady: context?.AddString(MeadworksBlockedOptions.Reason(ConfigBlockReason.Standalone)); return false;
            case CommandGate.NotAdmin: context?.AddString(MeadworksBlockedOptions.Reason(ConfigBlockReason.NotAdmin)); return false;
            // Any other gate result passes through TryUseCheat for the creature-commands cheat and
            // prints "commands_off"; the command is refused either way.
            default: Plugin.Settings?.TryUseCheat(WildbloodSettings.Cheats.CreatureCommands, T("cheat_creature_commands")); context?.AddString(T("commands_off")); return false;
        }
    }

    private static void TheftStatus(Terminal? context)
    {
        if (!Adopted.Runtime.ThievingRpc.Active || Player.m_localPlayer == null) { context?.AddString(T("theft_unavailable")); return; }
        IReadOnlyList<TheftTransfers.StatusLine> status = TheftTransfers.Status();
        // With no transfers to report, a single "none" line is printed.
        if (status.Count == 0) { context?.AddString(T("theft_status_none")); return; }
        foreach (TheftTransfers.StatusLine line in status)
            context?.AddString(WildbloodText.Format("theft_status_line", line.Root, line.Counter,
                T("theft_phase_" + line.Phase), line.Legacy ? T("theft_legacy") : ""));
    }

    private static void TheftRecover(Terminal? context)
    {
        if (!Adopted.Runtime.ThievingRpc.Active || Player.m_localPlayer == null) { context?.AddString(T("theft_unavailable")); return; }
        (int asked, int quiet, int unavailable) =
            TheftTransfers.Recover(kind => Adopted.Runtime.ThievingStatus.Ask(kind));
        context?.AddString(WildbloodText.Format("theft_recover_done", asked, quiet, unavailable));
    }

    private static void Reference(Terminal? context)
    {
        if (!ContentAvailable) { context?.AddString(T("lore_unavailable")); return; }
        // The export needs a loaded world scene.
        if (ZNetScene.instance == null) { context?.AddString(T("lore_reference_world")); return; }
        var path = Adopted.Commands.ReferenceCommand.Export(out int count);
        context?.AddString(path is not null
            ? WildbloodText.Format("lore_reference_done", count, LoreBook.Literal(path, 260))
            : T("lore_reference_failed"));
    }

    /// <summary>Cancels a pending open and closes the compendium.</summary>
    internal static void Release()
    {
        pendingUntil = -1;
        // The pending open is cleared first, so Tick does not show the compendium again after it
        // has been closed.
        if (IsOpen) CreatureCompendium.Close();
    }

    /// <summary>Cancels the await, removes the native command and clears its immutable chord cache.</summary>
    internal static void Shutdown()
    {
        pendingUntil = -1;
        // The entry is removed only if it is still the object this class registered, so a command
        // of the same name from elsewhere stays in place.
        if (command is not null && Terminal.commands.TryGetValue("wildblood", out var current) && ReferenceEquals(current, command)) Terminal.commands.Remove("wildblood");
        command = null;
        // Clearing the text forces the chord to be parsed again on the next Tick.
        padText = null;
        padChord = Array.Empty<PadButton>();
    }
}
