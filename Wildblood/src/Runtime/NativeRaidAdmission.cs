using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Raids;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Raids;
using ZalraRia.Wildblood.Transfers;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.Runtime;

/// <summary>
/// Host-started paid raids: the `wildblood_raid start` command, the world's authority decisions on
/// raid stakes and their stage proofs, each raid chest's escrow and the raids running here.
/// </summary>
internal static class NativeRaidAdmission
{
    internal const string Command = "wildblood_raid";
    private const float Reach = 5f, Presence = 64f;
    private static Terminal.ConsoleCommand? command;
    private static long world;
    private static InventoryDecisionJournal? authority, proofs;
    private static RaidStakeCheckpoints? checkpoints;
    private static readonly Dictionary<string, (Container Chest, NativeRaidChest Owner)> chests = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, RaidRunner> raids = new(StringComparer.Ordinal);
    private static double nextScan, nextWarning;

    /// <summary>
    /// The mod the raid chest comes from is installed: a chest prefab of that name that Wildblood
    /// did not register. Wildblood's chest and raids then stand aside.
    /// </summary>
    internal static bool SourcePresent => PrefabManager.Instance.GetPrefab(NativeRaidChestPrefab.PrefabName) && !NativeRaidChestPrefab.Registered;

    private static bool Authority =>
        CruciblePlugin.IsReady && CruciblePlugin.Session.IsAuthority && CruciblePlugin.Session.AuthorityReady && CruciblePlugin.Session.WorldId != 0 &&
        ZNet.instance != null && ZNet.instance.IsServer() && ZNet.m_world != null && ZNet.instance.GetWorldUID() == CruciblePlugin.Session.WorldId;

    private static string T(string key) => WildbloodText.Text(key);
    private static long NowMs => (long)(ZNet.instance.GetTimeSeconds() * 1000d);

    internal static void Tick()
    {
        EnsureCommand();
        if (!Open()) return;
        long now = NowMs;
        foreach (RaidRunner runner in raids.Values.ToArray())
        {
            bool arrived = runner.Arrived;
            runner.Tick(now);
            // The raiders' arrival is the event's commit; a raid that ended in the same tick has
            // recorded it already.
            if (!arrived && runner.Arrived && runner.State.Running)
            {
                checkpoints!.Record(runner.Plan.EventRoot, RaidStakeStage.EventCommitted);
                WildbloodText.TopLeft(WildbloodText.Format("raid_request_started", Short(runner.Plan.EventRoot)));
            }
        }
        if (Time.realtimeSinceStartupAsDouble < nextScan) return;
        nextScan = Time.realtimeSinceStartupAsDouble + 1;
        Recover();
    }

    /// <summary>Removes the command and lets go of the world; false while a chest stays held.</summary>
    internal static bool Shutdown()
    {
        if (command is not null && Terminal.commands.TryGetValue(Command, out var current) && ReferenceEquals(current, command)) Terminal.commands.Remove(Command);
        command = null;
        return Close();
    }

    /// <summary>Settles a raid that RaidFinish ended.</summary>
    internal static void Ended(RaidRunner runner)
    {
        raids.Remove(runner.Plan.EventRoot);
        if (checkpoints != null && runner.State.Ended is RaidEnd how)
            Guard.Run("Wildblood raid end", () => Finish(runner.Plan, how, runner.Position));
    }

    private static void EnsureCommand()
    {
        if (!Plugin.AllowsUi || command is not null || Terminal.commands.ContainsKey(Command)) return;
        command = new(Command, T("raid_usage"), args => Guard.Run(Command, () => Start(args)),
            isNetwork: false, isSecret: false, optionsFetcher: null, isCheat: false);
    }

    private static bool Open()
    {
        if (!Plugin.Running || SourcePresent || !Authority || !WildbloodModules.ProductActive(out _) ||
            !(Plugin.Settings?.Get<bool>(WildbloodSettings.General.Enabled) ?? false)) return false;
        if (authority != null && world == CruciblePlugin.Session.WorldId) return true;
        Close();
        world = CruciblePlugin.Session.WorldId;
        string directory = Path.Combine(Paths.BepInExRootPath, "Wildblood.raid-owner", world.ToString(CultureInfo.InvariantCulture));
        try
        {
            authority = new InventoryDecisionJournal(Path.Combine(directory, "authority.wal"), 4096);
            proofs = new InventoryDecisionJournal(Path.Combine(directory, "checkpoints.wal"), 4096);
            InventoryDecisionJournal decisions = authority;
            checkpoints = new RaidStakeCheckpoints(proofs, root => decisions.Find(root));
            return true;
        }
        catch (Exception exception) { Warn("Wildblood raid journal unavailable: " + exception.GetType().Name); Close(); return false; }
    }

    /// <summary>
    /// Running raids are dropped here; their decided stakes stay in the journal and end stopped
    /// when the world opens again.
    /// </summary>
    private static bool Close()
    {
        bool released = true;
        raids.Clear();
        foreach ((Container chest, NativeRaidChest owner) in chests.Values)
        {
            try { owner.Dispose(); }
            catch (Exception exception) { Warn("Wildblood raid chest release: " + exception.GetType().Name); }
            if (NativeRaidChest.Held(chest ? chest.GetInventory() : null)) released = false;
        }
        chests.Clear();
        proofs?.Dispose(); authority?.Dispose();
        proofs = authority = null; checkpoints = null; world = 0;
        return released;
    }

    private static void Start(Terminal.ConsoleEventArgs args)
    {
        Terminal? context = args.Context;
        switch (RaidStartArgs.Parse(args.Args, out RaidStartArgs parsed, out string badTier))
        {
            case RaidStartParse.Usage: context?.AddString(T("raid_usage")); return;
            case RaidStartParse.BadTier: context?.AddString(WildbloodText.Format("raid_tier_invalid", badTier)); return;
        }
        if (!Open()) { context?.AddString(T(Authority ? "raid_request_unavailable" : "raid_request_command")); return; }
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { context?.AddString(T("raid_request_player")); return; }
        Container chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => Utils.GetPrefabName(c.gameObject) == NativeRaidChestPrefab.PrefabName && Vector3.Distance(c.transform.position, player.transform.position) <= Reach)
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
        if (chest == null) { context?.AddString(T("raid_request_chest")); return; }
        NativeRaidChest owner;
        string token;
        try { owner = Owner(chest, out token); }
        catch (Exception exception) { context?.AddString(WildbloodText.Format("raid_request_refused", exception.GetType().Name)); return; }
        string request = RequestId(parsed.RequestId);
        // A repeated request id answers with the raid it already asked for.
        InventoryDecisionRecord? earlier = authority!.Snapshot().FirstOrDefault(r =>
            RaidStakePlan.Decode(r.Metadata) is { } known && known.ChestToken == token && known.RequestId == request);
        if (earlier != null) { context?.AddString(WildbloodText.Format("raid_request_sent", Short(earlier.Id))); return; }
        int tier = parsed.Tier >= 0 ? parsed.Tier : RaidTiers.Clamp(WorldTierReader.Current());
        RaidStakePlan plan;
        try { plan = Plan(player, chest, token, tier, parsed.Coins, request); }
        catch (InvalidDataException) { context?.AddString(T("raid_usage")); return; }
        InventoryDecision prepared = owner.Prepare(plan);
        if (prepared != InventoryDecision.Prepared) { context?.AddString(WildbloodText.Format("raid_request_refused", prepared)); return; }
        InventoryDecisionRecord decision;
        try
        {
            // The authority takes the very debit the chest prepared and decides it; from here the
            // stake can only be committed.
            InventoryDecisionRecord held = owner.Record(plan.EventRoot);
            decision = authority.Prepare(held.Id, held.Source, held.Fingerprint, held.Deadline, held.Before, held.After, held.Metadata);
            authority.Transition(decision, InventoryDecision.Decided);
        }
        catch (Exception exception)
        {
            // Undecided, the stake is released back to the chest.
            owner.Abort(plan.EventRoot);
            context?.AddString(WildbloodText.Format("raid_request_refused", exception.GetType().Name));
            return;
        }
        context?.AddString(WildbloodText.Format("raid_request_sent", Short(plan.EventRoot)));
        InventoryDecision committed = owner.AcceptDecision(decision);
        // A stake that is decided but not yet in the chest's save is finished by Recover, which
        // then ends its raid stopped.
        if (committed != InventoryDecision.Committed) { Warn("Wildblood raid stake " + committed + "; recovery continues."); return; }
        checkpoints!.Record(plan.EventRoot, RaidStakeStage.Debited);
        raids[plan.EventRoot] = new RaidRunner(plan, chest.transform.position);
    }

    /// <summary>The chest's escrow, opened once per chest; a chest without a token is given one.</summary>
    private static NativeRaidChest Owner(Container chest, out string token)
    {
        string current = chest.GetComponent<ZNetView>().GetZDO().GetString(NativeRaidChest.TokenKey, "");
        if (!InstanceToken.IsValid(current))
        {
            current = InstanceToken.New().Value;
            NativeRaidChest.WriteKeys(chest, zdo => zdo.Set(NativeRaidChest.TokenKey, current));
        }
        token = current;
        if (chests.TryGetValue(token, out var open) && open.Chest) return open.Owner;
        // A chest that left the scene and came back releases its old escrow before a new one
        // opens the same journal.
        if (open.Owner != null) { chests.Remove(token); open.Owner.Dispose(); }
        chests[token] = open = (chest, new NativeRaidChest(chest, world, token, authority));
        return open.Owner;
    }

    /// <summary>A given request id in its canonical form is kept; any other text is hashed to one.</summary>
    private static string RequestId(string? given)
    {
        if (given == null) return Guid.NewGuid().ToString("N");
        return given.Length == 32 && given.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            ? given : TheftMetadata.Hash(Encoding.UTF8.GetBytes(given)).Substring(0, 32);
    }

    /// <summary>
    /// The stake's heat is its share of the tier's fair stake; its band, up to 4, adds raiders. The
    /// whole stake is the raid's coin budget.
    /// </summary>
    private static RaidStakePlan Plan(Player player, Container chest, string token, int tier, int coins, string request)
    {
        long now = NowMs;
        Vector3 at = chest.transform.position;
        List<Player> near = Player.GetAllPlayers().Where(p => p && Vector3.Distance(p.transform.position, at) <= Presence).ToList();
        float heat = coins / (float)RaidTiers.FairStake(tier);
        return new RaidStakePlan(world, token, Guid.NewGuid().ToString("N"), request, player.GetPlayerID(), Command, "Raid",
            coins, heat, (byte)Math.Min(4, (int)heat), (byte)tier, coins, 1f, now, now + 900000L, now + 20000L, now, now,
            (ushort)Math.Min(1024, near.Count), (byte)tier, near.Contains(player), ZDOMan.GetSessionID(), CruciblePlugin.Session.Generation);
    }

    /// <summary>
    /// Stakes of loaded chests whose raid no longer runs here: an undecided one is released, a
    /// decided one is committed into its chest and its raid ends stopped.
    /// </summary>
    private static void Recover()
    {
        List<InventoryDecisionRecord> open = authority!.Snapshot().Where(r =>
            (r.State == InventoryDecision.Prepared || r.State == InventoryDecision.Decided) && !raids.ContainsKey(r.Id)).ToList();
        if (open.Count == 0) return;
        foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            ZNetView view = chest.GetComponent<ZNetView>();
            if (Utils.GetPrefabName(chest.gameObject) != NativeRaidChestPrefab.PrefabName || !view || !view.IsValid() || !view.IsOwner()) continue;
            string token = view.GetZDO().GetString(NativeRaidChest.TokenKey, "");
            foreach (InventoryDecisionRecord record in open.Where(r => RaidStakePlan.Decode(r.Metadata).ChestToken == token))
                Guard.Run("Wildblood raid recovery", () =>
                {
                    NativeRaidChest owner = Owner(chest, out _);
                    if (record.State == InventoryDecision.Prepared)
                    {
                        owner.Abort(record.Id);
                        if (record.State == InventoryDecision.Prepared) authority!.Transition(record, InventoryDecision.Aborted);
                    }
                    else if (owner.AcceptDecision(record) == InventoryDecision.Committed)
                        Finish(RaidStakePlan.Decode(record.Metadata), RaidEnd.Stopped, chest.transform.position);
                });
        }
    }

    /// <summary>
    /// Records the raid's end after any stage it missed, closes its decision, then pays the stake
    /// out at the chest for a won raid or releases it there for a stopped one; an expired raid keeps
    /// it. An end already recorded only closes the decision.
    /// </summary>
    private static void Finish(RaidStakePlan plan, RaidEnd how, Vector3 at)
    {
        RaidStakeReceipt? latest = checkpoints!.Latest(plan.EventRoot) ?? checkpoints.Record(plan.EventRoot, RaidStakeStage.Debited);
        bool ended = latest.Stage == RaidStakeStage.Terminal;
        if (latest.Stage == RaidStakeStage.Debited) checkpoints.Record(plan.EventRoot, RaidStakeStage.EventCommitted);
        if (!ended) checkpoints.Record(plan.EventRoot, RaidStakeStage.Terminal, (byte)how, Math.Max(NowMs, plan.StartedAtMs));
        InventoryDecisionRecord decision = authority!.Find(plan.EventRoot);
        if (decision.State == InventoryDecision.Decided) authority.Transition(decision, InventoryDecision.Committed);
        if (ended) return;
        if (how != RaidEnd.Expired) Pay(at, plan.Stake);
        WildbloodText.TopLeft(WildbloodText.Format("raid_request_stopped", how));
    }

    private static void Pay(Vector3 at, int coins)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Coins") : null;
        ItemDrop coin = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!coin) { Warn("Wildblood raid stake of " + coins + " coins not paid: no coin item."); return; }
        int stack = Math.Max(1, coin.m_itemData.m_shared.m_maxStackSize);
        for (int left = coins; left > 0; left -= stack)
            ItemDrop.DropItem(coin.m_itemData, Math.Min(stack, left), at + Vector3.up, Quaternion.identity);
    }

    private static string Short(string root) => root.Substring(0, 8);

    private static void Warn(string message)
    {
        if (Time.realtimeSinceStartupAsDouble < nextWarning) return;
        nextWarning = Time.realtimeSinceStartupAsDouble + 10;
        Plugin.NativeLogger?.LogWarning(message);
    }

    /// <summary>True when the chest's raid is running here.</summary>
    private static bool Running(Container chest)
    {
        if (!chest || raids.Count == 0) return false;
        ZNetView view = chest.GetComponent<ZNetView>();
        string token = view && view.IsValid() ? view.GetZDO().GetString(NativeRaidChest.TokenKey, "") : "";
        return token.Length != 0 && raids.Values.Any(r => r.Plan.ChestToken == token);
    }

    /// <summary>A running raid keeps its chest with the server that runs it.</summary>
    [HarmonyPatch(typeof(ZNetView), "ClaimOwnership")]
    internal static class RunningOwnership
    {
        private static bool Prefix(ZNetView __instance) => !Running(__instance.GetComponent<Container>());
    }

    /// <summary>A running raid's chest stays in the scene until the raid ends.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), new[] { typeof(GameObject) })]
    internal static class RaidSceneOwnership
    {
        private static bool Prefix(GameObject go) => !go || !Running(go.GetComponent<Container>());
    }
}
