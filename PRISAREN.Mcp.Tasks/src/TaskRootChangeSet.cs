/*
 * Holds per-quest edits waiting to be applied, keyed by quest id, plus two read-only result types:
 * a planned write set and an applied-write receipt with its inverse records. Stage fills a quest's
 * bucket and For hands that bucket back to callers inside the assembly. Discard removes the edits
 * whose target column matches any write of a prepared record.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Edits staged per quest; a later edit to the same target replaces the
    /// earlier one.
    /// </summary>
    public sealed class TaskRootChangeSet
    {
        /// <summary>
        /// One bucket per quest id. Buckets emptied by Discard stay in the dictionary.
        /// </summary>
        private readonly Dictionary<int, List<TaskRootMutator.Edit>> _staged =
            new Dictionary<int, List<TaskRootMutator.Edit>>();

        /// <summary>
        /// Sums edits across all buckets, so empty buckets add zero.
        /// </summary>
        public int StagedCount { get { int count = 0; foreach (List<TaskRootMutator.Edit> edits in _staged.Values) count += edits.Count; return count; } }

        public bool Touches(int questId)
        {
            List<TaskRootMutator.Edit> edits;
            // The Count check matters because an emptied bucket can still be present.
            return _staged.TryGetValue(questId, out edits) && edits.Count > 0;
        }

        public void Discard(PrisarenPreparedRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // Records without keys, or whose first key is not Int64, are ignored without error.
            if (record.Locator.KeyValues.Count == 0 || record.Locator.KeyValues[0].Kind != PrisarenValueKind.Int64) return;
            // The checked cast throws OverflowException for ids outside the int range.
            int questId = checked((int)record.Locator.KeyValues[0].AsInt64);
            List<TaskRootMutator.Edit> edits;
            if (!_staged.TryGetValue(questId, out edits)) return;
            foreach (PrisarenPreparedWrite write in record.Writes)
            {
                // Matching is by column name, ignoring case, so an edit is dropped whatever value
                // it would have written.
                edits.RemoveAll(delegate(TaskRootMutator.Edit edit) { return string.Equals(edit.Target.Column, write.Column, StringComparison.OrdinalIgnoreCase); });
            }
        }

        internal IReadOnlyList<TaskRootMutator.Edit> For(int questId)
        {
            List<TaskRootMutator.Edit> edits;
            // Returns the stored list itself, not a copy, or an empty array when nothing is
            // staged.
            return _staged.TryGetValue(questId, out edits) ? edits : new TaskRootMutator.Edit[0];
        }

        internal void Stage(int questId, IReadOnlyList<TaskRootMutator.Edit> edits)
        {
            List<TaskRootMutator.Edit> bucket;
            // Creates the bucket on first use of a quest id.
            if (!_staged.TryGetValue(questId, out bucket)) _staged[questId] = bucket = new List<TaskRootMutator.Edit>();
            foreach (TaskRootMutator.Edit edit in edits)
            {
                // Target identity is by reference, so only an edit holding the same target object
                // is replaced. The replacing edit goes to the end of the bucket.
                bucket.RemoveAll(delegate(TaskRootMutator.Edit old) { return ReferenceEquals(old.Target, edit.Target); });
                bucket.Add(edit);
            }
        }
    }

    public sealed class TaskRootWritePlan
    {
        /// <summary>
        /// Built only inside this assembly; pairs a quest id with its prepared writes.
        /// </summary>
        internal TaskRootWritePlan(int questId, IReadOnlyList<PrisarenPreparedWrite> writes) { QuestId = questId; Writes = writes; }
        public int QuestId { get; private set; }
        public IReadOnlyList<PrisarenPreparedWrite> Writes { get; private set; }
    }

    public sealed class TaskRootApplyReceipt
    {
        /// <summary>
        /// Records the located row, the writes applied to it, and the records that would undo them.
        /// </summary>
        internal TaskRootApplyReceipt(PrisarenRecordLocator locator, IReadOnlyList<PrisarenPreparedWrite> applied, IReadOnlyList<PrisarenPreparedRecord> inverse)
        { Locator = locator; Applied = applied; Inverse = inverse; }
        public PrisarenRecordLocator Locator { get; private set; }
        public IReadOnlyList<PrisarenPreparedWrite> Applied { get; private set; }
        public IReadOnlyList<PrisarenPreparedRecord> Inverse { get; private set; }
    }
}
