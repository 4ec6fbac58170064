/*
 * Starts theft holds and handles the two steal-reply routes on the routed RPC bus. Hold returns 0
 * unless thieving RPCs are active, the item is not null and both reply handlers are registered on
 * the current bus. Each incoming reply runs inside Guard.Run and is passed to TheftTransfers.
 */
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>The creature's stolen-holder requests; the account and the identifier live in Wildblood.Runtime.</summary>
public static class StealEscrow
{
    public const string Reply = "ecr_steal_reply";
    public const string ReplyV2 = "wb_steal_answer";

    static ZRoutedRpc? _registeredOn;

    /// <summary>One theft's future, armed only by the native thief that raised it.</summary>
    public static int Hold(Inventory inventory, ItemDrop.ItemData item, ZNetView source, long owner)
    {
        if (!ThievingRpc.Active || item is null || !EnsureRegistered()) return 0;
        return TheftTransfers.Hold(inventory, item, source, owner);
    }

    public static void Answer(long asker, int id, bool banked)
    {
        if (ZRoutedRpc.instance is { } bus) bus.InvokeRoutedRPC(asker, Reply, id, banked);
    }

    public static void AnswerV2(long asker, string root, string fingerprint, TheftStatusAnswer answer)
    {
        // Nothing is sent without a bus or when asker is 0.
        if (ZRoutedRpc.instance is { } bus && asker != 0)
            bus.InvokeRoutedRPC(asker, ReplyV2, new ZPackage(TheftWire.EncodeAnswer(root, fingerprint, answer)));
    }

    /// <summary>Registers both reply routes once per routed RPC bus.</summary>
    internal static bool EnsureRegistered()
    {
        if (ZRoutedRpc.instance is not { } bus) return false;
        // Routed runs the first callback to register the handlers for this bus and owner. Its
        // second callback forgets the bus only while it is still the recorded one.
        if (!NativeRpcOwnership.Routed(bus, NativeRpcOwner.StealReply, () =>
        {
            bus.Register<int, bool>(Reply, (sender, id, banked) => Guard.Run<(long Sender, int Id, bool Banked)>(
                $"{nameof(StealEscrow)}.{nameof(Reply)}", answer =>
                    TheftTransfers.Reply(bus, answer.Sender, answer.Id, answer.Banked),
                new(sender, id, banked)));
            bus.Register<ZPackage>(ReplyV2, (sender, pkg) => Guard.Run<(long Sender, ZPackage Package)>(
                $"{nameof(StealEscrow)}.{nameof(ReplyV2)}", answer =>
                {
                    // Missing packages, empty ones and any larger than 512 bytes are dropped
                    // without a reply.
                    if (answer.Package is { } body && body.Size() > 0 && body.Size() <= 512)
                        TheftTransfers.Answer(bus, answer.Sender, body.GetArray());
                }, new(sender, pkg)));
        }, () =>
        {
            if (ReferenceEquals(_registeredOn, bus)) _registeredOn = null;
        }, Reply, ReplyV2)) return false;
        _registeredOn = bus;
        return true;
    }
}
