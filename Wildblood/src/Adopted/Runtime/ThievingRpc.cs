using System;
using System.Linq;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Transfers;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Runtime
{
    /// <summary>
    /// The thief's side of a theft. A player struck by a Thieving creature debits one item through
    /// the theft ledger and sends the ask to the creature's owner, who puts the item in the pouch
    /// while there is room, records the outcome and answers the asker.
    /// </summary>
    public static class ThievingRpc
    {
        public const string Ask = "wb_steal_ask";
        /// <summary>An ask is the thief's id and the item, at most a mebibyte, plus a little header.</summary>
        private const int MostBytes = TheftWire.MaxItem + 512;
        private static ZRoutedRpc _registeredOn;

        /// <summary>Thieving may act: the rules are in, the traits module runs and the mutation is on.</summary>
        public static bool Active => Plugin.NativeRulesReady && WildbloodModules.Active(WildbloodModule.Traits)
            && RuleState.Active.IsEnabled(Mutation.Thieving) && ZRoutedRpc.instance != null;

        /// <summary>The thief can take an ask: a ready Thieving creature with an owner and room in its pouch.</summary>
        public static bool CanSend(ZNetView source)
        {
            if (!Active || source == null || !source.IsValid() || source.GetZDO().GetOwner() == 0 || !EnsureRegistered()) return false;
            EliteController thief = ReadyElites.Of(source.GetComponent<Character>());
            return thief != null && thief.Traits.Has(Mutation.Thieving) && PouchStore.Load(source.GetZDO()).Count < Room(thief);
        }

        internal static bool EnsureRegistered()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return false;
            if (ReferenceEquals(bus, _registeredOn)) return true;
            bus.Register<ZPackage>(Ask, (sender, pkg) => Guard.Run("ThievingRpc.Ask", () => Receive(bus, sender, pkg)));
            _registeredOn = bus;
            // The owner that takes asks also answers the status queries about them.
            ThievingStatus.TryEnsureRegistered();
            return true;
        }

        /// <summary>
        /// On the struck player's peer: one item the player carries and does not wear is debited and
        /// asked for.
        /// </summary>
        internal static void Steal(Struck struck)
        {
            if (!(struck.Victim is Player player) || player != Player.m_localPlayer || struck.Attacker == null) return;
            ZNetView source = struck.Attacker.m_nview;
            if (!CanSend(source)) return;
            Inventory inventory = player.GetInventory();
            var items = inventory.GetAllItems().Where(item => !player.IsItemEquiped(item)).ToList();
            if (items.Count == 0) return;
            ItemDrop.ItemData taken = items[UnityEngine.Random.Range(0, items.Count)];
            long owner = source.GetZDO().GetOwner();
            int counter = StealEscrow.Hold(inventory, taken, source, owner);
            byte[] ask = counter > 0 ? ZalraRia.Wildblood.Runtime.TheftTransfers.AskBytes(counter) : null;
            if (ask == null) return;
            var pkg = new ZPackage();
            pkg.Write(source.GetZDO().m_uid);
            pkg.Write(ask);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, Ask, pkg);
            Log.Diag($"{struck.Attacker.name} took {taken.m_shared.m_name} from {player.GetPlayerName()}");
        }

        private static int Room(EliteController thief) =>
            Mathf.Max(0, Mathf.RoundToInt(Enhance.Magnitude(thief.Rules, thief.Traits, Mutation.Thieving, "max items")));

        /// <summary>
        /// On the thief's owner: a fresh ask whose item matches its fingerprint is stored while the
        /// pouch has room, else refused; either way the outcome is recorded before the answer.
        /// </summary>
        private static void Receive(ZRoutedRpc bus, long sender, ZPackage pkg)
        {
            if (!ReferenceEquals(bus, _registeredOn) || !Active || sender == 0 || pkg == null || pkg.Size() > MostBytes) return;
            ZDOID id = pkg.ReadZDOID();
            TheftAsk ask = TheftWire.DecodeAsk(pkg.ReadByteArray());
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null || !zdo.IsOwner() || ZNet.instance == null) return;
            if (!TheftWire.Fresh(ask.SentAt, ZNet.instance.GetTimeSeconds()) || !TheftWire.ItemMatches(ask.Fingerprint, ask.Item)) return;
            GameObject body = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            EliteController thief = body != null ? ReadyElites.Of(body.GetComponent<Character>()) : null;
            TheftOutcomeArchive archive = TheftOutcomeArchive.Decode(ThievingArchive.Outcomes(zdo));
            if (archive.Contains(ask.Root))
            {
                // A repeated ask gets the answer already recorded.
                StealEscrow.AnswerV2(sender, ask.Root, ask.Fingerprint, archive.Find(ask.Root, ask.Fingerprint));
                return;
            }
            bool approved = thief != null && !thief.Creature.IsDead() && thief.Traits.Has(Mutation.Thieving)
                && PouchStore.Load(zdo).Count < Room(thief) && PouchStore.ItemOf(ask.Item) != null;
            if (!archive.Record(ask.Root, ask.Fingerprint, approved)) return;
            if (approved) PouchStore.Add(zdo, sender, ask.Counter, ask.Root, ask.Item);
            zdo.Set(TraitKeys.TheftOutcomes, archive.Encode());
            StealEscrow.AnswerV2(sender, ask.Root, ask.Fingerprint, approved ? TheftStatusAnswer.Approved : TheftStatusAnswer.Denied);
        }
    }
}
