/*
 * Lets a peer ask the owner of a source container's ZDO about a theft and later acknowledge its
 * outcome, over two routed RPCs registered on the current ZRoutedRpc instance. Ask and Acknowledge
 * both go through Send, which addresses whichever peer owns that ZDO. Receive runs on the owner
 * and either marks the outcome acknowledged or decides an answer from the stored outcomes and the
 * pouch. The answer goes back through StealEscrow. Acknowledge is also installed as the
 * TheftTransfers settled callback.
 */
using System.IO;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>Routes theft status queries and acknowledgements to the source container's owner.</summary>
internal static class ThievingStatus
{
    public const string Status = "wb_steal_status";
    public const string Ack = "wb_steal_ack";
    /// <summary>
    /// Receive ignores calls arriving on any other bus, so handlers left on a replaced instance do
    /// nothing; the ownership release callback clears this only while it still points at that bus.
    /// </summary>
    private static ZRoutedRpc? _registeredOn;

    internal static bool TryEnsureRegistered()
    {
        var bus = ZRoutedRpc.instance;
        if (bus is null || !ThievingRpc.Active) return false;
        if (!NativeRpcOwnership.Routed(bus, NativeRpcOwner.TheftStatus, () =>
        {
            bus.Register<ZPackage>(Status, (sender, pkg) => Guard.Run("ThievingStatus.Status", () =>
                Receive(bus, sender, pkg, false)));
            bus.Register<ZPackage>(Ack, (sender, pkg) => Guard.Run("ThievingStatus.Ack", () =>
                Receive(bus, sender, pkg, true)));
        }, () => { if (ReferenceEquals(_registeredOn, bus)) _registeredOn = null; }, Status, Ack))
            return false;
        // Reached only when routing succeeded; on failure the settled callback is left as it was.
        _registeredOn = bus;
        global::ZalraRia.Wildblood.Runtime.TheftTransfers.Settled = Acknowledge;
        return true;
    }
    internal static long Ask(TheftRequest request)
    {
        // A result of 0 means nothing was sent; otherwise it is the owner peer the query was
        // routed to.
        if (!TryEnsureRegistered() || !StealEscrow.EnsureRegistered()) return 0;
        return Send(Status, request);
    }
    internal static void Acknowledge(TheftRequest request)
    {
        // Release the local index first, then let the owner stop re-proposing it.
        ThievingArchive.Release(request);
        if (TryEnsureRegistered()) Send(Ack, request);
    }

    private static long Send(string method, TheftRequest request)
    {
        ZDO? zdo = ZDOMan.instance?.GetZDO(new ZDOID(request.SourceUser, request.SourceId));
        // The owner comes from the local ZDO copy; a missing ZDO or owner 0 sends nothing.
        long owner = zdo?.GetOwner() ?? 0;
        var bus = ZRoutedRpc.instance;
        if (owner == 0 || bus is null) return 0;
        var pkg = new ZPackage();
        // The wire order is user, id, then the status bytes, and Receive reads them back in that
        // same order.
        pkg.Write(request.SourceUser);
        pkg.Write(request.SourceId);
        pkg.Write(TheftWire.EncodeStatus(request.Root, request.Fingerprint));
        // Deliver to exactly the owner observed above.
        bus.InvokeRoutedRPC(owner, method, pkg);
        return owner;
    }
    private static void Receive(ZRoutedRpc bus, long sender, ZPackage? pkg, bool ack)
    {
        if (!ReferenceEquals(bus, _registeredOn) ||
            !ReferenceEquals(bus, ZRoutedRpc.instance) || !ThievingRpc.Active ||
            !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.TheftStatus) ||
            sender == 0 || pkg is null || pkg.Size() > 512) return;
        // Only the local owner of the addressed ZDO answers; unknown or migrated ZDOs mean unknown.
        var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
        TheftStatusQuery query = TheftWire.DecodeStatus(pkg.ReadByteArray());
        // Trailing bytes reject the whole message.
        if (pkg.GetPos() != pkg.Size()) return;
        ZDO? zdo = ZDOMan.instance?.GetZDO(id);
        if (zdo is null || !zdo.IsOwner()) return;
        TheftOutcomeArchive current;
        try { current = TheftOutcomeArchive.Decode(zdo.GetByteArray(TraitKeys.TheftOutcomes.GetStableHashCode(), null)); }
        catch (InvalidDataException) { return; }
        if (ack)
        {
            if (current.Acknowledge(query.Root, query.Fingerprint)) zdo.Set(TraitKeys.TheftOutcomes, current.Encode());
            return;
        }
        var pouch = PouchStore.Load(zdo);
        TheftStatusAnswer answer = TheftOwnerStatus.Decide(current,
            (r, f) => PouchStore.HoldsExact(pouch, r, f), query.Root, query.Fingerprint,
            out bool changed);
        // Decide may modify current, so it is persisted before the answer is sent, and only when
        // changed is set.
        if (changed) zdo.Set(TraitKeys.TheftOutcomes, current.Encode());
        StealEscrow.AnswerV2(sender, query.Root, query.Fingerprint, answer);
    }
}
