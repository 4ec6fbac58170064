/*
 * Coordinates a two-phase inventory exchange for one source, using a durable journal and an image
 * store. Prepare admits a record only when the store's live image equals the expected before
 * image. Commit moves the record from Prepared to Decided, applies the after image, saves, and
 * then marks it Committed. Rollback, Expire and a failed before-check in Commit abort records that
 * are still Prepared. Each outcome is reported only after its journal write, so after a restart
 * the journal shows which exchanges were decided. Decided records, and committed ones whose
 * checkpoint receipt is unconfirmed, hold their source and report RecoveryRequired.
 */
using System;
using System.Linq;

namespace ZalraRia.Wildblood.Transfers
{
    public sealed class DurableInventoryParticipant
    {
        private readonly InventoryDecisionJournal journal;
        private readonly IInventoryImageStore store;
        private readonly Func<double> clock;

        /// <summary>
        /// Records left Prepared by an earlier run were never decided, so they are aborted at
        /// startup. Decided and Committed records are kept and can still hold their source.
        /// </summary>
        public DurableInventoryParticipant(InventoryDecisionJournal journal, IInventoryImageStore store, Func<double> monotonicClock)
        {
            this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.clock = monotonicClock ?? throw new ArgumentNullException(nameof(monotonicClock));
            foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Prepared))
            {
                journal.Transition(record, InventoryDecision.Aborted);
            }
        }

        /// <summary>
        /// A store without checkpoint support never holds a source on a Committed record; only
        /// Prepared and Decided records do.
        /// </summary>
        public bool IsHeld(string source)
        {
            return journal.Snapshot().Any(r => r.Source == source && (
                r.State == InventoryDecision.Prepared ||
                r.State == InventoryDecision.Decided ||
                (r.State == InventoryDecision.Committed && store is IInventoryCheckpointStore checkpoints &&
                 !checkpoints.ReceiptConfirmed(source))));
        }

        public InventoryDecision Prepare(string id, string source, string fingerprint, byte[] before, byte[] after, byte[] metadata = null)
        {
            Expire();
            var existing = journal.Find(id);
            // Repeating Prepare with the same id is idempotent. Identical arguments return the
            // record's current result, and any difference in source, fingerprint, images or
            // metadata returns Rejected without touching the record.
            if (existing != null)
            {
                if (existing.Source != source || existing.Fingerprint != fingerprint ||
                    !existing.Before.AsSpan().SequenceEqual(before) || !existing.After.AsSpan().SequenceEqual(after) ||
                    !existing.Metadata.AsSpan().SequenceEqual(metadata ?? Array.Empty<byte>()))
                {
                    return InventoryDecision.Rejected;
                }
                return Result(existing);
            }

            // The live image must already equal before, so a prepare built on a stale view of the
            // inventory is refused.
            if (!journal.CanAdmit || IsHeld(source) ||
                !store.IsBound(source) ||
                !store.Capture(source).AsSpan().SequenceEqual(before))
            {
                return InventoryDecision.Rejected;
            }

            // The journal is the authority, so Prepared is reported only after its write becomes
            // durable. A malformed metadata record must not survive or occupy capacity.
            try
            {
                // The deadline is ten units of the injected clock ahead; Expire aborts the record
                // once clock() reaches it.
                journal.Prepare(id, source, fingerprint, clock() + 10d, before, after, metadata);
                return InventoryDecision.Prepared;
            }
            catch
            {
                return InventoryDecision.Rejected;
            }
        }

        public InventoryDecision Status(string id)
        {
            Expire();
            var record = journal.Find(id);
            return record == null ? InventoryDecision.Rejected : Result(record);
        }

        /// <summary>
        /// Decided means the commit was decided but not finished, so callers see RecoveryRequired
        /// rather than a state they might treat as final.
        /// </summary>
        private InventoryDecision Result(InventoryDecisionRecord record) =>
            record.State == InventoryDecision.Decided ||
            (record.State == InventoryDecision.Committed && store is IInventoryCheckpointStore checkpoints &&
             !checkpoints.ReceiptConfirmed(record.Source)) ? InventoryDecision.RecoveryRequired : record.State;

        public InventoryDecision Commit(string id)
        {
            // Expire runs first, so a commit arriving after the deadline finds the record Aborted
            // and returns Aborted.
            Expire();
            var record = journal.Find(id);
            if (record == null)
            {
                return InventoryDecision.Rejected;
            }
            // An unconfirmed Committed record falls through, has its image rechecked and is saved
            // again.
            if (record.State == InventoryDecision.Aborted ||
                (record.State == InventoryDecision.Committed && Result(record) == InventoryDecision.Committed))
            {
                return record.State;
            }

            try
            {
                if (record.State == InventoryDecision.Prepared)
                {
                    if (!store.IsBound(record.Source))
                    {
                        // The decision is journaled even when the store is unbound, so the
                        // exchange stays held and resumes on a later Commit.
                        journal.Transition(record, InventoryDecision.Decided);
                        return Recovery("BindingUnavailable");
                    }
                    if (!store.Capture(record.Source).AsSpan().SequenceEqual(record.Before))
                    {
                        journal.Transition(record, InventoryDecision.Aborted);
                        return InventoryDecision.Aborted;
                    }
                    journal.Transition(record, InventoryDecision.Decided);
                }
                if (!store.IsBound(record.Source))
                {
                    return Recovery("BindingUnavailable");
                }
                (store as IInventoryDecisionObserver)?.DecisionFlushed(record);

                // An image equal to before is not applied yet. One equal to after was applied by
                // an earlier attempt, so only the save and the final transition remain. Anything
                // else is a conflict.
                var image = store.Capture(record.Source);
                if (image.AsSpan().SequenceEqual(record.Before))
                {
                    store.Apply(record.Source, record.After);
                }
                else if (!image.AsSpan().SequenceEqual(record.After))
                {
                    return Recovery("InventoryImageConflict");
                }
                if (!store.IsBound(record.Source) || !store.Capture(record.Source).AsSpan().SequenceEqual(record.After))
                {
                    return Recovery("ImageNotApplied");
                }
                store.Save(record.Source);
                // Committed is journaled only after Save. A crash between the two leaves the
                // record Decided, and the next Commit finds the after image and saves again.
                journal.Transition(record, InventoryDecision.Committed);
                return InventoryDecision.Committed;
            }
            catch (Exception e)
            {
                // The code names the exception type, for example PersistenceIOException, and the
                // record keeps the last state the journal recorded.
                return Recovery("Persistence" + e.GetType().Name);
            }
        }

        private InventoryDecision Recovery(string code)
        {
            (store as IInventoryRecoveryDiagnostics)?.RecoveryRequired(code);
            return InventoryDecision.RecoveryRequired;
        }

        /// <summary>
        /// Rollback does not expire and aborts only Prepared records; Decided and Committed records
        /// are reported through Result, so a decision cannot be rolled back.
        /// </summary>
        public InventoryDecision Rollback(string id)
        {
            var record = journal.Find(id);
            if (record == null) return InventoryDecision.Rejected;
            if (record.State == InventoryDecision.Prepared)
            {
                // A declined or failed exchange is known not to have occurred.
                try { journal.Transition(record, InventoryDecision.Aborted); }
                catch { return InventoryDecision.RecoveryRequired; }
            }
            return Result(record);
        }

        public void Expire()
        {
            foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Prepared && clock() >= r.Deadline))
            {
                journal.Transition(record, InventoryDecision.Aborted);
            }
        }
    }
}
