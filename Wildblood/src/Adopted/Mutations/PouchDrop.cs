/*
 * Turns the entries of a creature's pouch into dropped world items while guarding against creating
 * the same entry twice. DropAll builds one key per entry from the source id, stealer, steal
 * counter, root and item bytes, and reads the keys already marked on the live ZDO. It then asks
 * the ledger for a decision on each key and writes the marker before any item is spawned. Finally
 * it creates, skips or defers each entry. A false result means something still has to be dropped
 * later, so the creature and its pouch should be kept.
 */
namespace ZalraRia.Wildblood.Adopted.Mutations {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using ZalraRia.Wildblood.Adopted.Traits;
  using ZalraRia.Wildblood.Adopted.Util;
  using ZalraRia.Wildblood.Transfers;
  using Jotunn.Extensions;
  using UnityEngine;

  public static class PouchDrop {
    private const float Spread = 0.5f;

    public static bool DropAll(
      List<PouchStore.Entry> entries,
      Vector3 pos,
      ZDOID source,
      ZDO live,
      bool lastChance
    ) {
      // An empty pouch counts as fully dropped.
      if (entries.Count == 0) {
        return true;
      }
      PouchDropLedger ledger = Wildblood.Runtime.PouchDropOwner.Ledger();
      List<string> keys = entries.Select(e => PouchDropKeys.Entry(
        source.UserID, source.ID, e.StealerId, e.StealCounter, e.Root ?? "",
        PouchStore.ItemBytes(e))).ToList();
      Func<string, bool> marked = ReadMarker(live);
      // With no ledger, nothing can be receipted, so the fallback decides everything.
      if (ledger == null) {
        return Unreceipted(entries, keys, marked, pos, lastChance);
      }
      bool complete = true;
      var decisions = new List<PouchDropDecision>(entries.Count);
      for (int i = 0; i < entries.Count; i++) {
        decisions.Add(ledger.Begin(keys[i], marked(keys[i]), PouchStore.ItemBytes(entries[i])));
      }
      // Marks every key that is about to be created or that the ledger already tracks, before
      // anything is spawned, so a later call sees them as decided.
      WriteMarker(live, keys.Where((k, i) =>
        decisions[i] == PouchDropDecision.Create || marked(k) || ledger.State(k) != PouchDropState.None));
      for (int i = 0; i < entries.Count; i++) {
        switch (decisions[i]) {
          case PouchDropDecision.Create:
            Create(ledger, keys[i], entries[i], pos);
            break;
          case PouchDropDecision.Unknown:
            Wildblood.Runtime.PouchDropOwner.Warn("Wildblood pouch drop UNKNOWN retained; no second copy is created.");
            break;
          case PouchDropDecision.Unavailable:
            // Only a final call drops an unmarked entry without a receipt; otherwise the result
            // becomes false so a later death can retry.
            if (lastChance && !marked(keys[i])) {
              Drop(entries[i], pos);
            } else {
              complete = false;
            }
            Wildblood.Runtime.PouchDropOwner.Warn("Wildblood pouch drop ledger full; " + (lastChance
              ? "dropped unreceipted at death." : "creature kept until it can be recorded."));
            break;
        }
      }
      return complete;
    }

    private static void Create(PouchDropLedger ledger, string key, PouchStore.Entry entry, Vector3 pos) {
      try {
        ItemDrop drop = Drop(entry, pos);
        ZDO created = drop != null && drop.m_nview != null && drop.m_nview.IsValid() ? drop.m_nview.GetZDO() : null;
        // The ledger receipt is the spawned item's ZDO id; no valid ZDO or a refused Complete
        // leaves the key unconfirmed.
        if (created == null || !ledger.Complete(key, created.m_uid.ToString())) {
          Wildblood.Runtime.PouchDropOwner.Warn("Wildblood pouch drop identity not confirmed; entry retained as UNKNOWN.");
        }
      } catch (Exception ex) {
        Wildblood.Runtime.PouchDropOwner.Warn(
          "Wildblood pouch drop UNKNOWN after " + ex.GetType().Name + "; retained, not recreated.");
      }
    }

    /* Ledger unavailable. A non-final forced drop must not invent receipt capacity:
       keep the creature and pouch alive so a later death can drop them. */
    private static bool Unreceipted(
      List<PouchStore.Entry> entries, List<string> keys, Func<string, bool> marked, Vector3 pos, bool lastChance) {
      if (!lastChance) {
        Wildblood.Runtime.PouchDropOwner.Warn("Wildblood pouch drop ledger unavailable; creature and pouch kept.");
        return false;
      }
      for (int i = 0; i < entries.Count; i++) {
        if (!marked(keys[i])) Drop(entries[i], pos);
      }
      Wildblood.Runtime.PouchDropOwner.Warn("Wildblood pouch drop ledger unavailable; death drops created unreceipted.");
      return true;
    }

    private static ItemDrop Drop(PouchStore.Entry entry, Vector3 pos) {
      // Random offset up to 0.5 units, with y reset afterwards so the scatter is horizontal only.
      Vector3 spot = pos + UnityEngine.Random.insideUnitSphere * Spread;
      spot.y = pos.y;
      return ItemDrop.DropItem(entry.Item, entry.Item.m_stack, spot, Quaternion.identity);
    }

    private static Func<string, bool> ReadMarker(ZDO live) {
      if (live == null) {
        // No live ZDO means no key counts as marked.
        return _ => false;
      }
      try {
        return new HashSet<string>(PouchDropMarker.Decode(live.GetByteArray(TraitKeys.PouchDrops.GetStableHashCode())), StringComparer.Ordinal).Contains;
      } catch (System.IO.InvalidDataException) {
        // Treating every key as marked stops anything from dropping unreceipted when the marker
        // cannot be read.
        Log.Warn("Thieving drop marker unreadable; every entry treated as already decided.");
        return _ => true;
      }
    }

    private static void WriteMarker(ZDO live, IEnumerable<string> keys) {
      // Only the owner of the ZDO writes the marker.
      if (live == null || !live.IsOwner()) {
        return;
      }
      // Duplicates are removed and the list is capped at MaxKeys; keys past the cap are not
      // recorded.
      List<string> bounded = keys.Distinct().Take(PouchDropMarker.MaxKeys).ToList();
      live.Set(TraitKeys.PouchDrops, PouchDropMarker.Encode(bounded));
    }
  }
}
