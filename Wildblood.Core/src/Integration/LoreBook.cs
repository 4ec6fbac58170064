using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Integration;

/// The Lore book's pure knowledge: which page a command line selects, how that page is
/// cut, and the fail-closed edges on both sides - the client answers the command only
/// after authority says Expected (never from a raw host-only call), and the host allows
/// a page for a caller only at star start when it is an admin or the config opens the
/// book to players. One implementation for the host answer and its tests; the client
/// mirrors the same shape because the client assembly cannot reference the host.
public static class LoreBook
{
    /// <summary>
    /// Route never examines args[0], the command word itself; the routing verb is args[1].
    /// </summary>
    public const string Command = "wildblood";
    public const int MaxBody = 1024;
    public const int MaxTitle = 96;

    /// <summary>
    /// For example, LoreTab.Mutations gives "lore_tab_mutations".
    /// </summary>
    public static string TabKey(LoreTab tab) => "lore_tab_" + tab.ToString().ToLowerInvariant();

    /// Rendered as Heading, Menu, then the requested page: no page is zero, no page
    /// size is zero, a page past the end is clamped, and a remainder rounds the page up.
    public static int Pages(int count, int pageSize) =>
        Math.Max(1, (Math.Max(0, count) + pageSize - 1) / pageSize);

    /// <summary>
    /// A negative page becomes 0 and a page past the end becomes the last page. Example: count 25
    /// with pageSize 10 gives 3 pages, so page 7 clamps to 2.
    /// </summary>
    public static int ClampPage(int page, int count, int pageSize) =>
        Math.Min(Math.Max(0, page), Pages(count, pageSize) - 1);

    public static IEnumerable<int> PageIndices(int page, int count, int pageSize)
    {
        // Example: page 2 with count 25 and pageSize 10 starts at 20 and yields 20 through 24. A
        // count of 0 yields no indices.
        int start = ClampPage(page, count, pageSize) * pageSize;
        return Enumerable.Range(start, Math.Max(0, Math.Min(pageSize, count - start)));
    }

    /// One free-text field (a discovered name) as literal text: every
    /// '<'/'>' (rich-text) and '$' (the publisher's parameter/variable escape) is replaced with a look-alike, so a
    /// name can neither recolor the row nor substitute a variable; other control
    /// characters than a line feed become one space; and the text ends at max characters
    /// with an ellipsis - the client enforces as well, because the table crosses a
    /// network boundary.
    public static string Literal(string text, int max)
    {
        // A null or empty text, or a max of zero or less, returns an empty string.
        if (string.IsNullOrEmpty(text) || max <= 0) return "";
        var output = new StringBuilder(Math.Min(text.Length, max));
        foreach (char c in text)
        {
            // The line-feed test must stay ahead of char.IsControl, because '\n' is itself a
            // control character and would otherwise become a space.
            output.Append(c is '\n' ? '\n' : c is '<' ? '‹' : c is '>' ? '›' : c is '$' ? '＄' : char.IsControl(c) ? ' ' : c);
            // The loop stops once the output is one character past max. That is enough to know
            // truncation is needed without copying the rest.
            if (output.Length > max) break;
        }
        // The result is exactly max characters ending in the ellipsis. For example, "abcdefg" with
        // max 5 gives "abcd…", and max 1 gives "…".
        if (output.Length > max) { output.Length = max - 1; output.Append('…'); }
        return output.ToString();
    }

    /// May this caller see the Lore book at all? The readable-navigation doctrine in
    /// reverse: everyone looks at the lore, but players need the operator who wrote the
    /// config to allow it while admins are welcome on an ordinary server.
    public static bool InspectAllowed(bool authorityReady, bool isAdmin, bool playersMayInspect) =>
        authorityReady && (isAdmin || playersMayInspect);

    /// What the command does privately before it may consult the host.
    public static bool IsCheat(LoreRoute route) =>
        route is LoreRoute.Spawn or LoreRoute.Purge or LoreRoute.Karma;

    /// Navigation-only commands are always allowed; absence changes words, never
    /// permission. Cheats and the effects listing require authority and Admin, cheats
    /// also the belt's CreatureCommandsEnabled.
    public static CommandGate Gate(LoreRoute route, bool authorityReady, bool isAdmin, bool creatureCommandsOn) =>
        !(IsCheat(route) || route == LoreRoute.Effects) ? CommandGate.Allowed
        : !authorityReady ? CommandGate.AuthorityNotReady
        : !isAdmin ? CommandGate.NotAdmin
        : IsCheat(route) && !creatureCommandsOn ? CommandGate.CheatOff : CommandGate.Allowed;

    /// Route by command shape, not by trailing player state.
    public static LoreRoute Route(IReadOnlyList<string> args)
    {
        // The local function is declared before the null check but is only called after it, so a
        // null args never reaches the indexer.
        bool Is(int index, string verb) => string.Equals(args[index], verb, StringComparison.OrdinalIgnoreCase);
        if (args == null || args.Count < 2) return LoreRoute.Help;
        if (Is(1, "spawn")) return LoreRoute.Spawn;
        if (Is(1, "effects")) return LoreRoute.Effects;
        // Purge and karma accept at most one extra word; more words fall back to Help. Spawn and
        // effects accept any number of words.
        if (Is(1, "purge")) return args.Count > 3 ? LoreRoute.Help : LoreRoute.Purge;
        if (Is(1, "karma")) return args.Count > 3 ? LoreRoute.Help : LoreRoute.Karma;
        // Every other verb allows at most three words.
        if (args.Count > 3) return LoreRoute.Help;
        // A three-word command is meaningful only as "theft status" or "theft recover".
        if (args.Count == 3)
            return !Is(1, "theft") ? LoreRoute.Help
                : Is(2, "status") ? LoreRoute.TheftStatus
                : Is(2, "recover") ? LoreRoute.TheftRecover
                : LoreRoute.Help;
        if (Is(1, "lore")) return LoreRoute.Lore;
        if (Is(1, "reference")) return LoreRoute.Reference;
        if (Is(1, "tier")) return LoreRoute.Tier;
        if (Is(1, "inspect")) return LoreRoute.Inspect;
        // A bare "theft" means status, so status is the default that does not change anything.
        if (Is(1, "theft")) return LoreRoute.TheftStatus;
        return LoreRoute.Help;
    }

    /// The tab keys the client builds the example commands from, so the help text
    /// cannot drift from the words the client accepts.
    public static IReadOnlyList<LoreTab> Tabs { get; } =
        [LoreTab.Mutations, LoreTab.Modifiers, LoreTab.Aspects, LoreTab.Difficulty];
}
