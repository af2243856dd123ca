/*
 * Turns INSERT and DELETE statements on a quest's award collection tables into edits of the
 * in-memory quest graph, and passes UPDATEs to a TaskGraphMutator built from the same tables.
 * Prepare and ApplyRecord follow one path: the quest is serialized and parsed into a detached
 * draft, Execute runs the edit there, and ExecuteVerified proves it by byte round trips and a
 * row-by-row image comparison. Only after that is the plan staged or the live quest touched. A
 * TaskAwardChangeSet keeps, for each list, the mapping from positions in the loaded document to
 * current positions, and Execute updates it on every insert or removal. Insert capacity is
 * measured once per table and scope by writing lists of growing length, and one mutator per
 * structure version is cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Inserts and removes rows of a quest's award collections.
    ///
    /// <para>Every edit is proved before it is reported as safe: the edited record is written, read back, written
    /// again to the same bytes, compared row by row with what the edit should give, and undone on the re-read record
    /// to its original bytes. Positions in one plan always name rows as the loaded document has them.</para>
    /// </summary>
    public sealed class TaskCollectionMutator
    {
        /// <summary>
        /// One mutator per structure version, shared by every caller. Under a race, GetOrAdd in For
        /// may build a second instance, but only one is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskCollectionMutator> Cache =
            new ConcurrentDictionary<int, TaskCollectionMutator>();

        /// <summary>
        /// The schemas of this version's award tables. Every child-table lookup, the award-block
        /// fields and the list of child tables come from here.
        /// </summary>
        private readonly TaskAwardTables _tables;
        /// <summary>
        /// Built from the same tables in the constructor. It handles every UPDATE, value conversion
        /// through ToStored, and the unknown-column refusal that Resolve uses.
        /// </summary>
        private readonly TaskGraphMutator _scalars;
        /// <summary>
        /// Measured capacities keyed by table name and scope index. CapacityOf fills it lazily, so
        /// each list is measured once per mutator unless two first calls for the same key race.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCollectionCapacity> _capacities =
            new ConcurrentDictionary<string, TaskCollectionCapacity>(StringComparer.Ordinal);

        /// <summary>The scalar fields of each scalar section, keyed by its published table name, once.</summary>
        private readonly ConcurrentDictionary<string, IReadOnlyList<TaskAwardField>> _sections =
            new ConcurrentDictionary<string, IReadOnlyList<TaskAwardField>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private, so For is the only way to get an instance and the per-version cache owns every
        /// mutator.
        /// </summary>
        private TaskCollectionMutator(TaskAwardTables tables)
        {
            _tables = tables;
            _scalars = new TaskGraphMutator(tables);
        }

        public static TaskCollectionMutator For(int version)
        {
            // The factory runs only for a version not yet cached. TaskAwardTables.ForStructure
            // supplies the schemas that both this mutator and its scalar mutator use.
            return Cache.GetOrAdd(version, v => new TaskCollectionMutator(TaskAwardTables.ForStructure(v)));
        }

        public int Version { get { return _tables.Version; } }

        public TaskAwardTables Tables { get { return _tables; } }

        /// <summary>The UPDATE mutator every scalar of these records goes through.</summary>
        public TaskGraphMutator Scalars { get { return _scalars; } }

        public bool Handles(string table)
        {
            // Table coverage is whatever the scalar mutator accepts; RequireStructuralTable
            // narrows structural edits further.
            return _scalars.Handles(table);
        }

        public string InsertExample(string table)
        {
            // RequireChild throws UnknownTable for any name that is not an award collection of
            // this version, so no example is produced for it.
            return TaskCollectionInsertHelp.Example(RequireChild(table));
        }

        /// <summary>
        /// How many rows this collection can hold at this version, measured by writing and reading back lists of
        /// growing length, together with the editor's limit where it has one.
        /// </summary>
        public TaskCollectionCapacity Capacity(string table, string scope = null)
        {
            // The checks run in order. The table must be a collection, and its structural edits
            // must be supported at this version. The scope name must resolve; null is accepted for
            // tables without a scope column, which always use scope 0. Finally, the scope's list
            // must be stored in this layout.
            TaskAwardChildSchema child = RequireChild(table);
            RequireStructure(child);
            int index = ScopeIndex(child, scope);
            RequireList(child, index);
            return CapacityOf(child, index);
        }

        private TaskCollectionCapacity CapacityOf(TaskAwardChildSchema child, int scope)
        {
            // For a table named T and scope index 1 the key is "T|1"; the invariant culture keeps
            // the number's text stable.
            string key = child.Table.Name + "|" + scope.ToString(CultureInfo.InvariantCulture);
            // Measure can run more than once if two threads ask for the same key at once; GetOrAdd
            // keeps one result.
            return _capacities.GetOrAdd(key, _ => Measure(child, scope));
        }

        private TaskCollectionCapacity Measure(TaskAwardChildSchema child, int scope)
        {
            // The structure supplies the editor limit, its source and the scopes exempt from that
            // limit.
            TaskCollectionStructure structure = TaskCollectionStructure.Find(child.Table.Name);
            var scopeName = child.Collection.ScopeColumn == null ? null : child.Collection.Scopes[scope].Name;
            // Measuring works on a bare AWARD_DATA graph through ParserAccess, so no quest record
            // has to be loaded.
            ParserAccess access = new ParserAccess(typeof(tasks.AWARD_DATA));

            // Returns null when a list of the given length writes, reads back strictly with the
            // same row count, and writes again to identical bytes. Otherwise it returns the first
            // failure as text.
            Func<int, string> works = length =>
            {
                try
                {
                    tasks.AWARD_DATA award = (tasks.AWARD_DATA)access.NewGraph();
                    TaskCollectionList list = Bare(award, child, scope);
                    Fill(list, child, scope, length);
                    byte[] bytes = access.Write(Version, award);
                    tasks.AWARD_DATA back = (tasks.AWARD_DATA)access.ReadExactly(Version, bytes);
                    // The read-back graph already holds the enclosing entry that was written, so
                    // create is false and no second entry is added before the length is read.
                    int length2 = Bare(back, child, scope, false).Length;
                    if (length2 != length)
                    {
                        return "the reader returns " + length2.ToString(CultureInfo.InvariantCulture) + " rows";
                    }
                    // The second write is compared with the first, so a reader that changes data
                    // without changing the row count still counts as a failure.
                    if (!Same(access.Write(Version, back), bytes))
                    {
                        return "a second write differs";
                    }
                    return null;
                }
                catch (Exception ex) when (!(ex is PrisarenOperationException))
                {
                    // An exception thrown while the game's constructors run is wrapped by them.
                    Exception inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                        ? ex.InnerException
                        : ex;
                    // Plan-level refusals (PrisarenOperationException) are not caught and leave
                    // Measure. Any other exception becomes the failure text for this length,
                    // taking the inner exception of a TargetInvocationException when it has one.
                    return inner.GetType().Name + ": " + inner.Message;
                }
            };

            // The editor limit is reported alongside the measured capacity. A scope named in
            // ScopesWithoutEditor drops it, matched by exact ordinal name.
            int? bound = structure.EditorLimit != null ? structure.EditorLimit(Version) : (int?)null;
            foreach (string unbounded in structure.ScopesWithoutEditor)
            {
                if (string.Equals(unbounded, scopeName, StringComparison.Ordinal))
                {
                    bound = null;
                }
            }

            // If even an empty list fails, the capacity is 0, the failure is reported, and no
            // longer lengths are tried.
            string failure = works(0);
            if (failure != null)
            {
                return new TaskCollectionCapacity(child.Table.Name, scopeName, Version, bound,
                    structure.EditorLimitSource, 0, false, failure);
            }

            // Binary search with a fixed invariant: low always round-trips, high always fails, and
            // highFailure holds the reason high failed. The check above proves that 0 passes.
            int low = 0;
            int high = 2048;
            // Lengths above 2048 are never tried. When 2048 passes, the measurement stops there,
            // and this is the only return that passes true in that argument.
            string highFailure = works(high);
            if (highFailure == null)
            {
                return new TaskCollectionCapacity(child.Table.Name, scopeName, Version, bound,
                    structure.EditorLimitSource, high, true, string.Empty);
            }
            // Assumes that once a length fails, every longer one fails too. Example where 300
            // passes and 301 fails: 1024 and 512 fail, 256 passes, 384 and 320 fail, 288 passes,
            // 304 fails, 296 and 300 pass, then 302 and 301 fail. That leaves low at 300 and high
            // at 301.
            while (high - low > 1)
            {
                // Low plus half the gap keeps the probe between the bounds; with low 256 and high
                // 384 the probe is 320.
                int probe = low + (high - low) / 2;
                string probeFailure = works(probe);
                if (probeFailure == null)
                {
                    low = probe;
                }
                else
                {
                    high = probe;
                    highFailure = probeFailure;
                }
            }
            // low is the longest length that passed; highFailure is the reason the shortest
            // failing length found failed.
            return new TaskCollectionCapacity(child.Table.Name, scopeName, Version, bound,
                structure.EditorLimitSource, low, false, highFailure);
        }

        /// <summary>
        /// The collection in a bare award graph, without a row. A nested collection first gets one enclosing entry
        /// at index zero when <paramref name="create"/> is set.
        /// </summary>
        private TaskCollectionList Bare(tasks.AWARD_DATA award, TaskAwardChildSchema child, int scope, bool create = true)
        {
            // -1 addresses a list directly under the award block. A nested list always addresses
            // enclosing entry 0, the only entry Bare creates.
            int parent = -1;
            TaskAwardCollection wrapper = TaskAwardCollections.ParentOf(child.Collection);
            if (wrapper != null)
            {
                parent = 0;
                if (create)
                {
                    // The enclosing entry is a default element of the parent table, built with its
                    // editor defaults and inserted as the only row of the parent list at scope 0.
                    TaskAwardChildSchema parentChild = RequireChild(wrapper.Table);
                    TaskCollectionList parentList = new TaskCollectionList(award, parentChild,
                        TaskCollectionStructure.Find(parentChild.Table.Name), 0, -1, new TaskAwardField[0]);
                    parentList.InsertAt(0, NewElement(parentList.ElementType,
                        TaskCollectionStructure.Find(parentChild.Table.Name)));
                }
            }
            // No section scalars are passed, so lists built here never touch the award block's
            // scalar fields.
            return new TaskCollectionList(award, child, TaskCollectionStructure.Find(child.Table.Name), scope,
                parent, new TaskAwardField[0]);
        }

        /// <summary>Fills the list with <paramref name="length"/> rows built from the editor's defaults.</summary>
        private void Fill(TaskCollectionList list, TaskAwardChildSchema child, int scope, int length)
        {
            // Record-shaped lists take rows by member name. The empty dictionary supplies no
            // member values, and the Stored predicate tells InsertRecordAt which members this
            // scope stores.
            if (list.IsRecords)
            {
                Dictionary<string, object> none = new Dictionary<string, object>(StringComparer.Ordinal);
                Func<string, bool> stored = Stored(child, scope);
                for (int i = 0; i < length; i++)
                {
                    list.InsertRecordAt(i, none, stored);
                }
                return;
            }

            TaskCollectionStructure structure = TaskCollectionStructure.Find(child.Table.Name);
            Type type = list.ElementType;
            // Element lists get one fresh default element per row, each appended at the end, since
            // i always equals the current length.
            for (int i = 0; i < length; i++)
            {
                list.InsertAt(i, NewElement(type, structure));
            }
        }

        /// <summary>
        /// Prepares one statement of a plan: an UPDATE through the scalar mutator, an INSERT or DELETE as a verified
        /// edit of a draft of the quest record, which is then staged in the plan.
        /// </summary>
        public PrisarenPreparation Prepare(TaskAwardChangeSet plan, tasks.ATaskTempl quest,
            PrisarenPrepareRequest request, long generation)
        {
            // Arguments are checked first; generation is only copied into the locators of the
            // result.
            if (plan == null) throw new ArgumentNullException("plan");
            if (quest == null) throw new ArgumentNullException("quest");
            if (request == null) throw new ArgumentNullException("request");

            // UPDATEs never change a list's shape, so they go straight to the scalar mutator and
            // the plan is not staged for them.
            if (request.Kind == PrisarenOperationKind.Update)
            {
                // A row inserted earlier in the same plan has no position in the loaded document yet.
                PrisarenRecordLocator locator = request.Locator
                                           ?? throw Stale("An UPDATE of " + request.Table + " needs the row's locator.");
                // Either signal means the row was inserted earlier by this plan, so its locator
                // has no loaded position to address.
                if (request.TargetIsPlanLocal || TaskAwardChangeSet.IsNewRow(locator))
                {
                    throw PlanLocal(request.Table, "changed");
                }
                // The scalar plan resolves the row from the locator's key columns and values, and
                // receives the request's current values along with the new ones.
                TaskAwardWritePlan scalars = _scalars.Plan(quest, request.Table, locator.KeyColumns,
                    locator.KeyValues, request.Values, request.CurrentValues);
                return new PrisarenPreparation(locator, scalars.Writes);
            }

            // Any kind other than INSERT, DELETE or UPDATE is refused, with the reason
            // TaskStructureRules gives for this table.
            if (request.Kind != PrisarenOperationKind.Insert && request.Kind != PrisarenOperationKind.Delete)
            {
                throw new PrisarenOperationException(PrisarenErrorCode.UnsafeStructuralWrite,
                    TaskStructureRules.DuplicateReason(request.Table), PlanDetails(request.Table));
            }

            // Before anything is serialized, task_awards and collections whose structural edits
            // are unsupported at this version are refused here, and Gate refuses opaque quest
            // records.
            TaskAwardChildSchema child = RequireStructuralTable(request.Table);
            Gate(quest, child.Table.Name);
            // InsertOp takes placement and values from the request's values. DeleteOp takes
            // placement from the locator and refuses rows this plan inserted.
            TaskStructureOp op = request.Kind == PrisarenOperationKind.Insert
                ? InsertOp(quest, child, request.Values)
                : DeleteOp(quest, child, request);

            // The editor and the serializer check independent properties. Both must accept this edit, and the
            // written file is then read back and inverted before anything is reported as safe.
            byte[] bytes = SerializeLive(quest, op);
            tasks.ATaskTempl draft = Draft(bytes, op);

            // The plan's earlier statements on this quest are replayed on the draft first.
            TaskAwardChangeSet verification = new TaskAwardChangeSet();
            // Earlier staged statements on this quest run on the draft with a fresh change set, so
            // the draft and its positions look as they will when this statement runs. Staged
            // inserts already carry a guard and plan index, so Execute reuses their anchors rather
            // than recomputing them.
            foreach (TaskStructureOp inserted in plan.OfQuest(quest.m_ID))
            {
                Execute(draft, verification, inserted);
            }
            // Throws when any proof step fails, leaving the plan as it was.
            TaskCollectionMutator.Verified checked_ = ExecuteVerified(draft, verification, op, out Outcome outcome);
            // Gone is set only for a DELETE whose enclosing entry an earlier statement removed;
            // the empty preparation is not staged.
            if (outcome.Gone)
            {
                // The row went with its enclosing entry, whose removal already carries it.
                return new PrisarenPreparation(Locator(child, op.KeyValues(), op.Guard, generation),
                    new List<PrisarenPreparedWrite>(), new List<PrisarenPreparedRecord>());
            }
            // Staged only after verification, so a refused statement leaves no trace in the plan.
            // For an insert, Execute has already written the plan index and guard into op.
            plan.Stage(op);
            // The preparation's locator uses op's plan index and guard, not the draft position.
            return Preparation(op, outcome, checked_, generation);
        }

        /// <summary>
        /// Applies one prepared record to the live quest: an UPDATE through the scalar mutator, an INSERT or DELETE
        /// through the same verified collection edit as preparation. The receipt carries the records that undo it.
        /// </summary>
        public TaskAwardApplyReceipt ApplyRecord(TaskAwardChangeSet changeSet, tasks.ATaskTempl quest,
            PrisarenPreparedRecord record, long generation)
        {
            if (changeSet == null) throw new ArgumentNullException("changeSet");
            if (quest == null) throw new ArgumentNullException("quest");
            if (record == null) throw new ArgumentNullException("record");

            PrisarenRecordLocator locator = record.Locator;
            if (record.Kind == PrisarenOperationKind.Update)
            {
                // UPDATEs skip the draft and verification; only their key positions are translated
                // through the change set.
                return ApplyUpdate(changeSet, quest, record, generation);
            }

            if (record.Kind != PrisarenOperationKind.Insert && record.Kind != PrisarenOperationKind.Delete)
            {
                // Only kinds other than INSERT, DELETE and UPDATE reach here; the message points
                // to the receipt's inverse records instead.
                throw new PrisarenOperationException(PrisarenErrorCode.RuleRejected,
                    "A " + record.Kind + " record of " + locator.Table + " is not applied here: put a deleted row back "
                    + "with the inverse records of its receipt.");
            }

            TaskAwardChildSchema child = RequireStructuralTable(locator.Table);
            Gate(quest, child.Table.Name);
            // RecordOp rebuilds the operation from the record's locator and writes. An INSERT
            // record must still carry the guard its preparation gave it.
            TaskStructureOp op = RecordOp(quest, child, record);
            byte[] bytes = SerializeLive(quest, op);
            tasks.ATaskTempl draft = Draft(bytes, op);

            // The edit is verified on a detached draft first; only then is it applied to the live record.
            Verified scratchVerification = ExecuteVerified(draft, changeSet.CopyPositions(), op, out Outcome scratch);
            if (scratch.Gone)
            {
                // The enclosing entry of the row is already gone, and the row with it.
                return new TaskAwardApplyReceipt(locator, record.Kind, false,
                    new PrisarenPreparedRecord[0]);
            }

            // A second copy carries the live edit's position updates. It replaces the caller's
            // positions only after the live record is shown to match the draft.
            TaskAwardChangeSet frozen = changeSet.CopyPositions();
            // The same Execute that ran on the draft now runs on the live quest; from here on, any
            // failure must undo it.
            Outcome authoritative = Execute(quest, frozen, op);
            try
            {
                byte[] recoveredBytes;
                try
                {
                    // A serialize, parse and serialize cycle gives the bytes the live record reads
                    // back to. It is seeded from the live quest, in the same form as the draft's
                    // verified After bytes.
                    recoveredBytes = Serialize(Parse(Serialize(quest, child.Table.Name), child.Table.Name,
                        quest), child.Table.Name);
                }
                catch (Exception ex) when (!(ex is PrisarenOperationException))
                {
                    // A live record that no longer reads back compares as empty and fails below.
                    recoveredBytes = new byte[0];
                }
                // The live record must end byte for byte where its verified draft ended; any
                // difference means the live edit is not the one that was proved.
                if (!Same(recoveredBytes, scratchVerification.After))
                {
                    throw TaskStructureRules.Unsafe(Version, Describe(op),
                        "the live quest record did not change the way its verified draft did")
                        .ToException(child.Table.Name);
                }
            }
            catch (Exception)
            {
                // The live record is put back before the failure is reported.
                authoritative.List.Restore(authoritative.Change);
                // The restore uses the Change returned by the live Execute, and the change set is
                // not adopted, so the caller sees neither the edit nor its positions.
                throw;
            }
            // Adopting the frozen copy makes later records in this change set translate their
            // positions through this edit.
            changeSet.Adopt(frozen);
            // The receipt's locator names the row by its current position, with a guard derived
            // from its keys. Inverse lists the records that undo the edit.
            return new TaskAwardApplyReceipt(Locator(child, CurrentKey(op, authoritative), null, generation),
                record.Kind, true, Inverse(op, authoritative, scratchVerification, generation));
        }

        /// <summary>Replays a receipt's inverse records on the quest.</summary>
        public void Revert(tasks.ATaskTempl quest, TaskAwardApplyReceipt receipt, long generation)
        {
            if (receipt == null) throw new ArgumentNullException("receipt");
            // The inverse records are applied in the order Inverse built them; for a removal, that
            // puts the row back before its nested rows and the block scalars. Each gets a fresh
            // change set, so its keys are read as current positions rather than loaded ones.
            foreach (PrisarenPreparedRecord inverse in receipt.Inverse)
            {
                // Inverse rows contain only their captured prior values; no new change is recorded.
                ApplyRecord(new TaskAwardChangeSet(), quest, inverse, generation);
            }
        }

        /// <summary>
        /// Translates the key of a structural child table from loaded positions to current ones
        /// through the change set, then applies the scalar writes. Rows inserted by the plan are
        /// refused first.
        /// </summary>
        private TaskAwardApplyReceipt ApplyUpdate(TaskAwardChangeSet changeSet, tasks.ATaskTempl quest,
            PrisarenPreparedRecord record, long generation)
        {
            PrisarenRecordLocator locator = record.Locator;
            if (TaskAwardChangeSet.IsNewRow(locator))
            {
                throw PlanLocal(locator.Table, "changed");
            }

            IReadOnlyList<PrisarenValue> keys = locator.KeyValues;
            TaskAwardChildSchema child = _tables.FindChild(locator.Table);
            // Tables without a collection structure keep their keys as given.
            if (child != null && TaskCollectionStructure.Find(child.Table.Name) != null)
            {
                TaskAwardCollection wrapper = child.Collection;
                var physical = new List<PrisarenValue>(keys);
                // Keys follow the layout CurrentKey builds: quest id, award path, the scope name
                // when the collection has a scope column, the enclosing entry for a nested list,
                // then the row index. For a nested list without scopes that is [quest, path,
                // entry, row].
                string block = keys[1].AsString;
                int cursor = 2;
                int row = 0;
                int index = -1;
                if (wrapper.ScopeColumn != null)
                {
                    row = ScopeIndex(child, keys[cursor++].AsString);
                }
                if (wrapper.IndexColumns.Count > 1)
                {
                    // The enclosing entry's index is read as a plan index. Without a recorded
                    // state for the parent list, it is already a loaded position and stays as
                    // given.
                    index = checked((int)keys[cursor].AsInt64);
                    TaskAwardChildSchema parentChild = RequireChild(TaskAwardCollections.ParentOf(wrapper).Table);
                    TaskAwardChangeSet.ListState parentList = changeSet.Peek(TaskAwardChangeSet.Key(
                        quest.m_ID, block, parentChild.Table.Name, 0, -1));
                    if (parentList != null)
                    {
                        // A negative result means the entry no longer exists, so the update is
                        // refused as stale.
                        int translated = parentList.PositionOfPlanIndex(index);
                        if (translated < 0)
                        {
                            throw Stale(Moved(locator,
                                "its enclosing entry was removed earlier in the same change set"));
                        }
                        physical[cursor] = PrisarenValue.FromInt64(translated);
                    }
                    cursor++;
                }
                // The list is looked up by the untranslated entry index, the same key Execute uses
                // when it touches the list.
                TaskAwardChangeSet.ListState list = changeSet.Peek(TaskAwardChangeSet.Key(
                    quest.m_ID, block, child.Table.Name, row, index));
                if (list != null)
                {
                    // A row index from the loaded document maps to its current position; a
                    // negative result means an earlier statement removed the row.
                    int translated = list.PositionOfOriginal(checked((int)keys[cursor].AsInt64));
                    if (translated < 0)
                    {
                        throw Stale(Moved(locator, "the row was removed earlier in the same change set"));
                    }
                    physical[cursor] = PrisarenValue.FromInt64(translated);
                }
                // Only the copy of the key changes; the locator keeps its loaded positions.
                keys = physical;
            }

            // The scalar mutator applies the writes at the translated key and returns the inverse
            // writes it captured.
            TaskAwardWriteReceipt receipt = _scalars.Apply(quest, locator.Table, locator.KeyColumns, keys,
                record.Writes);
            // The inverse locator names the row by its current key, so replaying it with a fresh
            // change set lands on the same row.
            PrisarenRecordLocator inverse = new PrisarenRecordLocator("tasks", locator.Table, locator.KeyColumns,
                keys, generation,
                child != null ? StableGuard(child.Table.Name, keys) : locator.Guard);
            // When the update captured no inverse writes, the receipt carries no inverse record.
            return new TaskAwardApplyReceipt(inverse, PrisarenOperationKind.Update, true,
                receipt.Inverse.Count == 0
                    ? new PrisarenPreparedRecord[0]
                    : new[] { new PrisarenPreparedRecord(inverse, PrisarenOperationKind.Update, receipt.Inverse) });
        }

        /// <summary>An INSERT statement: its key columns place the row, the other columns are its values.</summary>
        private TaskStructureOp InsertOp(tasks.ATaskTempl quest, TaskAwardChildSchema child,
            IReadOnlyList<PrisarenFieldValue> values)
        {
            // Sorts the supplied values into the row's placement (award path, scope, enclosing
            // entry and requested index) and its stored values. quest_id is only checked.
            TaskAwardCollection collection = child.Collection;
            string table = child.Table.Name;
            string awardPath = null;
            string scopeName = null;
            long? parent = null;
            long? requested = null;
            var rest = new List<PrisarenFieldValue>();
            // The last index column is the row's own position; when there are two index columns,
            // the first names the enclosing entry.
            string indexColumn = collection.IndexColumns[collection.IndexColumns.Count - 1];
            foreach (PrisarenFieldValue value in values)
            {
                // Columns match case-insensitively through Is, using the table's spelling when the
                // column is known and the caller's spelling otherwise.
                PrisarenColumn column = child.Table.FindColumn(value.Column);
                string name = column == null ? value.Column : column.Name;
                if (Is(name, "quest_id"))
                {
                    // A null quest_id is accepted; a non-null value must equal the resolved
                    // quest's id.
                    if (!value.Value.IsNull && RequireInt(table, name, value.Value) != quest.m_ID)
                    {
                        throw Stale("The row is for quest " + value.Value + ", but the record resolved for it is quest "
                                    + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
                    }
                }
                else if (Is(name, "award_path"))
                {
                    awardPath = RequireText(table, name, value.Value);
                }
                else if (collection.ScopeColumn != null && Is(name, collection.ScopeColumn))
                {
                    scopeName = RequireText(table, name, value.Value);
                }
                else if (collection.IndexColumns.Count > 1 && Is(name, collection.IndexColumns[0]))
                {
                    parent = RequireInt(table, name, value.Value);
                }
                else if (Is(name, indexColumn))
                {
                    // A null index means append, the same as leaving the column out.
                    if (!value.Value.IsNull)
                    {
                        requested = RequireInt(table, name, value.Value);
                    }
                }
                else
                {
                    // Anything not part of the key, unknown columns included, goes to Resolve,
                    // which refuses or skips it.
                    rest.Add(value);
                }
            }
            // The award path is required, as are the scope when the collection has one and the
            // enclosing entry for a nested list. Only the row index may be left out.
            if (awardPath == null)
            {
                throw Invalid(table, "award_path", "A new row of " + table
                    + " names its award block: award_path is missing. " + TaskCollectionInsertHelp.Example(child));
            }
            if (collection.ScopeColumn != null && scopeName == null)
            {
                throw Invalid(table, collection.ScopeColumn, "A new row of " + table + " names its stored list: "
                    + collection.ScopeColumn + " is missing. " + TaskCollectionInsertHelp.Example(child));
            }
            if (collection.IndexColumns.Count > 1 && !parent.HasValue)
            {
                throw Invalid(table, collection.IndexColumns[0], "A new row of " + table
                    + " names the entry it goes into: " + collection.IndexColumns[0] + " is missing. "
                    + TaskCollectionInsertHelp.Example(child));
            }
            // ScopeIndex gives 0 for a collection without a scope column and throws for an unknown
            // scope; a top-level list uses -1 as its parent.
            TaskStructureOp op = new TaskStructureOp(quest.m_ID, PrisarenOperationKind.Insert, child, awardPath,
                ScopeIndex(child, scopeName), parent.HasValue ? CheckedIndex(table, parent.Value) : -1);
            // The requested index is only range-checked here; Execute decides whether it anchors
            // the row or appends it.
            op.RequestedIndex = requested.HasValue ? CheckedIndex(table, requested.Value) : (int?)null;
            op.Values = rest;
            return op;
        }

        private TaskStructureOp DeleteOp(tasks.ATaskTempl quest, TaskAwardChildSchema child,
            PrisarenPrepareRequest request)
        {
            // A DELETE without a locator cannot name a row, and the locator of a row this plan
            // inserted is refused.
            PrisarenRecordLocator locator = request.Locator
                                       ?? throw Stale("A DELETE of " + child.Table.Name + " needs the row's locator.");
            if (request.TargetIsPlanLocal || TaskAwardChangeSet.IsNewRow(locator))
            {
                throw PlanLocal(child.Table.Name, "removed");
            }
            return KeyOp(quest, child, PrisarenOperationKind.Delete, locator);
        }

        /// <summary>A prepared INSERT or DELETE record as the operation it was prepared from.</summary>
        private TaskStructureOp RecordOp(tasks.ATaskTempl quest, TaskAwardChildSchema child, PrisarenPreparedRecord record)
        {
            PrisarenRecordLocator locator = record.Locator;
            // A prepared DELETE is rebuilt from its key alone; it carries no writes to check.
            if (record.Kind == PrisarenOperationKind.Delete)
            {
                if (TaskAwardChangeSet.IsNewRow(locator))
                {
                    throw PlanLocal(child.Table.Name, "removed");
                }
                return KeyOp(quest, child, PrisarenOperationKind.Delete, locator);
            }

            int anchor;
            // The guard of an INSERT record encodes the anchor its preparation chose; a record
            // without a readable guard is refused as stale.
            if (!TaskAwardChangeSet.TryReadGuard(locator.Guard, out anchor))
            {
                throw Stale("An INSERT record of " + child.Table.Name
                            + " carries the guard its preparation gave it; this one has '"
                            + (locator.Guard ?? "none") + "'.");
            }
            // KeyOp also reads the row index from the key. Because Guard is then set, Execute
            // passes that index to the change set as the row's plan index.
            TaskStructureOp op = KeyOp(quest, child, PrisarenOperationKind.Insert, locator);
            op.Anchor = anchor;
            op.Guard = locator.Guard;
            // Prepared makes Resolve skip columns it cannot write and makes Require skip its
            // checks.
            op.Prepared = true;
            // Each write's physical new value becomes a supplied value, in the order the record
            // holds them.
            var values = new List<PrisarenFieldValue>(record.Writes.Count);
            foreach (PrisarenPreparedWrite write in record.Writes)
            {
                values.Add(new PrisarenFieldValue(write.Column, write.PhysicalNewValue));
            }
            op.Values = values;
            return op;
        }

        /// <summary>The operation a locator's key names.</summary>
        private TaskStructureOp KeyOp(tasks.ATaskTempl quest, TaskAwardChildSchema child, PrisarenOperationKind kind,
            PrisarenRecordLocator locator)
        {
            TaskAwardCollection collection = child.Collection;
            string table = child.Table.Name;
            // Every key column is read by name through KeyValue, which throws a stale refusal when
            // the locator lacks that column.
            long questId = RequireInt(table, "quest_id", KeyValue(table, locator, "quest_id"));
            if (questId != quest.m_ID)
            {
                throw Stale("The row belongs to quest " + questId.ToString(CultureInfo.InvariantCulture)
                            + ", but the record resolved for it is quest "
                            + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
            }
            string awardPath = RequireText(table, "award_path", KeyValue(table, locator, "award_path"));
            // Scope, enclosing entry and index follow the same rules as in InsertOp: 0 without a
            // scope column, -1 without an enclosing entry, and positions checked to fit in an int.
            int scope = collection.ScopeColumn == null
                ? 0
                : ScopeIndex(child, RequireText(table, collection.ScopeColumn,
                    KeyValue(table, locator, collection.ScopeColumn)));
            int parent = collection.IndexColumns.Count > 1
                ? CheckedIndex(table, RequireInt(table, collection.IndexColumns[0],
                    KeyValue(table, locator, collection.IndexColumns[0])))
                : -1;
            string indexColumn = collection.IndexColumns[collection.IndexColumns.Count - 1];
            return new TaskStructureOp(quest.m_ID, kind, child, awardPath, scope, parent)
            {
                Index = CheckedIndex(table, RequireInt(table, indexColumn, KeyValue(table, locator, indexColumn))),
            };
        }

        /// <summary>
        /// Runs one insert or removal on a quest record and keeps the plan's positions of that list in step.
        /// </summary>
        private Outcome Execute(tasks.ATaskTempl quest, TaskAwardChangeSet positions, TaskStructureOp op)
        {
            // Runs one statement on the given quest graph, either a draft or the live quest, and
            // returns where it landed. positions is the change set whose list states are read and
            // updated.
            TaskAwardChildSchema child = op.Child;
            TaskAwardCollection collection = child.Collection;
            string table = child.Table.Name;
            TaskCollectionStructure structure = TaskCollectionStructure.Find(table);
            // FindBlock throws a stale refusal when the quest has no block at this path;
            // RequireList throws when the scope's list is not stored.
            var outcome = new Outcome { Block = FindBlock(quest, op.AwardPath) };
            RequireList(child, op.Scope);

            if (collection.IndexColumns.Count > 1)
            {
                TaskAwardChildSchema parentChild = RequireChild(TaskAwardCollections.ParentOf(collection).Table);
                TaskAwardChangeSet.ListState parents = positions.Peek(TaskAwardChangeSet.Key(op.QuestId,
                    op.AwardPath, parentChild.Table.Name, 0, -1));
                // Without a recorded state for the parent list, op.Parent is already a current
                // position; otherwise its plan index is translated.
                outcome.Parent = parents == null ? op.Parent : parents.PositionOfPlanIndex(op.Parent);
                // When parents is null, outcome.Parent equals op.Parent, which is never negative,
                // so parents.Original is only read when the state exists. A DELETE under an entry
                // that existed in the loaded document but was removed earlier is reported as Gone
                // instead of failing.
                if (outcome.Parent < 0 && op.Kind == PrisarenOperationKind.Delete && op.Parent < parents.Original)
                {
                    outcome.Gone = true;
                    return outcome;
                }
            }

            // Only the lists built here and in ExecuteVerified receive the section's scalars.
            TaskCollectionList list = new TaskCollectionList(outcome.Block.Award, child, structure, op.Scope,
                outcome.Parent, SectionScalars(collection));
            // A top-level list must already have its section. A nested list must have its
            // enclosing entry, and that message explains how to insert one.
            if (collection.IndexColumns.Count == 1 && !list.Exists)
            {
                throw Stale("Block " + op.AwardPath + " of quest " + op.QuestId.ToString(CultureInfo.InvariantCulture)
                            + " has no " + table + " section.");
            }
            if (collection.IndexColumns.Count > 1 && (outcome.Parent < 0 || !list.Exists))
            {
                string parentTable = TaskAwardCollections.ParentOf(collection).Table;
                throw Stale("Block " + op.AwardPath + " of quest " + op.QuestId.ToString(CultureInfo.InvariantCulture)
                            + " has no " + parentTable + " entry at " + collection.IndexColumns[0] + " "
                            + op.Parent.ToString(CultureInfo.InvariantCulture) + " for a row of " + table
                            + ". Insert that entry first (INSERT INTO " + parentTable
                            + " (quest_id, award_path, ...) VALUES ("
                            + op.QuestId.ToString(CultureInfo.InvariantCulture) + ", '" + op.AwardPath
                            + "', ...)); an entry appended by this plan is named by the position after the existing ones.");
            }

            // A record whose list already disagrees with itself is refused as unproven before any
            // edit runs.
            string broken = list.Inconsistency();
            if (broken != null)
            {
                throw TaskStructureRules.Unproven(Describe(op), "the record already holds " + broken
                    + ", which no structural edit produces and no reader follows").ToException(table);
            }
            outcome.List = list;
            // LengthBefore lets Inverse tell whether a removed row was the last one.
            outcome.LengthBefore = list.Length;
            // The state is keyed by quest, path, table, scope and the op's plan parent index.
            // list.Length is passed for a first touch and becomes that state's Original.
            TaskAwardChangeSet.ListState state = positions.Touch(TaskAwardChangeSet.Key(op.QuestId, op.AwardPath,
                table, op.Scope, op.Parent), list.Length);

            if (op.Kind == PrisarenOperationKind.Delete)
            {
                // The loaded index maps to a current position. A negative result means the row was
                // removed or never existed, and the message tells which by comparing the index
                // with Original.
                outcome.Position = state.PositionOfOriginal(op.Index);
                if (outcome.Position < 0)
                {
                    throw Stale(table + " has no row at " + RowText(op) + " in quest "
                                + op.QuestId.ToString(CultureInfo.InvariantCulture)
                                + (op.Index < state.Original
                                    ? ": an earlier statement of the same plan removed it"
                                    : ": the list holds " + state.Original.ToString(CultureInfo.InvariantCulture)
                                      + " row(s)")
                                + ". Positions in one plan always name rows as the loaded document has them; they do"
                                + " not shift when an earlier statement inserts or removes a row.");
                }

                // Removing an entry removes the rows nested in it with it.
                foreach (TaskAwardChildSchema nested in _tables.Children)
                {
                    // Only tables whose collection nests directly under this one are visited.
                    if (!ReferenceEquals(TaskAwardCollections.ParentOf(nested.Collection), collection))
                    {
                        continue;
                    }
                    // The nested list is read at scope 0 under the removed entry's current
                    // position.
                    TaskCollectionList rows = new TaskCollectionList(outcome.Block.Award, nested,
                        TaskCollectionStructure.Find(nested.Table.Name), 0, outcome.Position, new TaskAwardField[0]);
                    // If the plan already changed the nested list, its entries carry their plan
                    // indices and guards, so those entries are recorded instead of the physical
                    // rows.
                    TaskAwardChangeSet.ListState planned = positions.Peek(TaskAwardChangeSet.Key(op.QuestId,
                        op.AwardPath, nested.Table.Name, 0, op.Index));
                    if (planned != null)
                    {
                        foreach (TaskAwardChangeSet.Entry planEntry in planned.Order)
                        {
                            outcome.Nested.Add(new KeyValuePair<TaskAwardChildSchema, TaskAwardChangeSet.Entry>(nested,
                                planEntry));
                        }
                        continue;
                    }
                    // Otherwise every physical row of the nested list is recorded by its position.
                    for (int row = 0; row < rows.Length; row++)
                    {
                        outcome.Nested.Add(new KeyValuePair<TaskAwardChildSchema, TaskAwardChangeSet.Entry>(nested,
                            new TaskAwardChangeSet.Entry(row, -2, null)));
                    }
                }
                // RemoveAt returns the Change that ExecuteVerified later inverts and that
                // ApplyRecord restores on failure. The change set is updated only after the list
                // has changed.
                outcome.Change = list.RemoveAt(outcome.Position);
                state.RemoveAt(outcome.Position);
                return outcome;
            }

            // Only a new statement chooses an anchor; a prepared or replayed insert already
            // carries one with its guard. Example with 3 loaded rows and 1 appended by the plan:
            // append is 4, so no index or 4 appends with anchor -1, 0 to 2 insert before that
            // loaded row, and 3 or 5 are refused.
            if (op.Guard == null)
            {
                int append = state.Original + state.Appended;
                if (!op.RequestedIndex.HasValue || op.RequestedIndex.Value == append)
                {
                    op.Anchor = -1;
                }
                else if (op.RequestedIndex.Value >= 0 && op.RequestedIndex.Value < state.Original)
                {
                    op.Anchor = op.RequestedIndex.Value;
                }
                else
                {
                    throw Invalid(table, collection.IndexColumns[collection.IndexColumns.Count - 1],
                        "A row of " + table + " is inserted before an existing row (0.."
                        + Math.Max(0, state.Original - 1).ToString(CultureInfo.InvariantCulture) + ") or appended ("
                        + append.ToString(CultureInfo.InvariantCulture) + ", or no index); "
                        + op.RequestedIndex.Value.ToString(CultureInfo.InvariantCulture)
                        + " is neither. The list never has a hole, and a position always names a row as the loaded"
                        + " document has it"
                        + (state.Appended > 0 ? ": a row cannot be placed before one appended by the same plan." : "."));
                }
            }

            // Applies to inserts only; the capacity is the measured limit for this table and
            // scope. With a limit of 10, a list that already holds 10 rows refuses another.
            TaskCollectionCapacity capacity = CapacityOf(child, op.Scope);
            if (list.Length + 1 > capacity.Limit)
            {
                throw TaskStructureRules.Capacity(capacity, op.QuestId, op.AwardPath, ListText(child, op),
                    list.Length).ToException(table);
            }
            // InsertPosition turns the anchor into a current position, before the anchored loaded
            // row or at the end for -1.
            outcome.Position = state.InsertPosition(op.Anchor);
            // Record-shaped lists take a member dictionary; element lists take one built element
            // with the values set on it.
            if (list.IsRecords)
            {
                Dictionary<string, object> values = RecordValues(op, outcome, list);
                outcome.Change = list.InsertRecordAt(outcome.Position, values, Stored(child, op.Scope));
            }
            else
            {
                object element = NewElement(list.ElementType, structure);
                SetElementValues(op, outcome, element);
                outcome.Change = list.InsertAt(outcome.Position, element);
            }
            // For a new statement the plan index is null and the state assigns one; a prepared
            // insert passes its own. The entry's index and guard are written back to op so that
            // staging and later replays reuse them.
            TaskAwardChangeSet.Entry entry = state.Insert(op.Anchor, outcome.Position,
                op.Guard != null ? op.Index : (int?)null, op.Guard);
            op.Index = entry.PlanIndex;
            op.Guard = entry.Guard;
            return outcome;
        }

        private void SetElementValues(TaskStructureOp op, Outcome outcome, object element)
        {
            // Each resolved value is set on the element, and its physical value is recorded for
            // ExpectedRow and Require.
            foreach (Supplied supplied in Resolve(op, outcome, element.GetType()))
            {
                supplied.Member.Set(element, supplied.Stored);
                outcome.Supplied[supplied.Field.Column] = supplied.Physical;
            }
            // Required members are checked after all supplied values are set and before the raw
            // twins are synced.
            Require(op, outcome);

            // A flag with a raw twin member carries its numeric form there too.
            foreach (TaskPublishedField field in op.Child.Fields)
            {
                // Only published fields whose evidence names a raw twin are synced.
                string twin = field.Evidence.RawTwin;
                if (twin == null)
                {
                    continue;
                }
                ParserMember member = MemberOf(element.GetType(), field.Member);
                // The twin may be a dotted path; only the text after the last dot is the member
                // name, and with no dot the whole text is used.
                ParserMember raw = MemberOf(element.GetType(), twin.Substring(twin.LastIndexOf('.') + 1));
                if (member != null && raw != null)
                {
                    object value = member.Get(element);
                    // Only a bool is copied: true becomes 1 and false becomes 0, converted to the
                    // twin's type.
                    if (value is bool)
                    {
                        raw.Set(element, Convert.ChangeType((bool)value ? 1 : 0, raw.Type,
                            CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        /// <summary>
        /// Record-shaped rows take their values keyed by member name, not by column.
        /// </summary>
        private Dictionary<string, object> RecordValues(TaskStructureOp op, Outcome outcome, TaskCollectionList list)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (Supplied supplied in Resolve(op, outcome, null))
            {
                values[supplied.Field.Member] = supplied.Stored;
                outcome.Supplied[supplied.Field.Column] = supplied.Physical;
            }
            Require(op, outcome);
            return values;
        }

        /// <summary>
        /// The published columns a new row is given, each checked and converted to its stored form. A prepared
        /// record skips what it cannot write instead of refusing it.
        /// </summary>
        private List<Supplied> Resolve(TaskStructureOp op, Outcome outcome, Type element)
        {
            // Returns one entry per accepted column. A prepared record skips what a new statement
            // would refuse, except duplicates, which are always refused.
            TaskAwardChildSchema child = op.Child;
            TaskAwardCollection collection = child.Collection;
            string table = child.Table.Name;
            var supplied = new List<Supplied>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PrisarenFieldValue value in op.Values)
            {
                PrisarenColumn column = child.Table.FindColumn(value.Column);
                // A column the table does not know is refused for a new statement.
                if (column == null)
                {
                    if (!op.Prepared)
                    {
                        throw _scalars.Unknown(table, value.Column);
                    }
                    continue;
                }
                // A null or absent value supplies nothing, so the row keeps its default for that
                // column.
                if (value.Value.IsNull || value.Value.IsAbsent)
                {
                    continue;
                }
                string name = column.Name;
                TaskCollectionColumn metadata;
                // A column outside the catalog columns is refused with TaskWriteRules.Identity for
                // a new statement.
                if (!child.CatalogColumns.TryGetValue(name, out metadata))
                {
                    if (!op.Prepared)
                    {
                        throw TaskWriteRules.Identity(table, name).ToException(table, name);
                    }
                    continue;
                }

                TaskPublishedField field = null;
                // The first published field for this column applies; fields without a scope count
                // as present in every scope.
                foreach (TaskPublishedField candidate in child.Fields)
                {
                    if (string.Equals(candidate.Column, name, StringComparison.OrdinalIgnoreCase)
                        && (candidate.Scope == null
                            || string.Equals(candidate.Scope, op.ScopeName, StringComparison.Ordinal)))
                    {
                        field = candidate;
                        break;
                    }
                }

                TaskWriteRefusal refusal;
                // Copy columns are always refused, and a column without a field for this scope is
                // absent from this layout. Otherwise the field's measured state decides.
                if (metadata.Copy)
                {
                    refusal = TaskAwardChildSchema.ColumnRefusal(Version, collection, metadata, name,
                        new TaskFieldMeasurement(name, name, TaskFieldState.Blocked, "a copy", null, null, false), false);
                }
                else if (field == null)
                {
                    refusal = new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.FieldAbsent,
                        table + "." + name + " has no stored list for " + collection.ScopeColumn + " '" + op.ScopeName
                        + "' in the " + TaskCatalogText.At(Version) + " layout, so a new row cannot carry it.");
                }
                else
                {
                    refusal = TaskWriteRules.ByState(Version, table, name, field.Evidence);
                }
                if (refusal != null)
                {
                    if (!op.Prepared)
                    {
                        throw refusal.ToException(table, name);
                    }
                    continue;
                }

                // Duplicates are counted only among accepted columns, compared case-insensitively.
                if (!seen.Add(name))
                {
                    throw Invalid(table, name, "Column '" + name + "' of " + table + " is given more than once for one row.");
                }
                ParserMember member = null;
                Type type;
                // For an element list the target type is the member's type. For a record-shaped
                // list it is the element type of the array at field.Member in the award graph.
                if (element != null)
                {
                    member = MemberOf(element, field.Member)
                             ?? throw new InvalidOperationException(element.Name + " has no member " + field.Member + ".");
                    type = member.Type;
                }
                else
                {
                    type = TaskGraphPath.Get(outcome.Block.Award, field.Member).GetType().GetElementType();
                }
                // For a nested list the address gives the enclosing entry and the row position;
                // for a top-level list it gives the row position alone.
                TaskFieldAddress address = new TaskFieldAddress(op.QuestId, table, name, op.AwardPath, op.ScopeName,
                    collection.IndexColumns.Count > 1 ? op.Parent : outcome.Position,
                    collection.IndexColumns.Count > 1 ? outcome.Position : (int?)null,
                    field, field.Member, type, false, false);
                PrisarenValue physical;
                // ToStored converts the statement's value to the member's stored form and returns
                // the physical value the record will report.
                object stored = _scalars.ToStored(address, value.Value, out physical);
                supplied.Add(new Supplied(field, member, stored, physical));
            }
            return supplied;
        }

        /// <summary>A new row must name what it is, and a reference of zero is an empty slot rather than a row.</summary>
        private void Require(TaskStructureOp op, Outcome outcome)
        {
            // A prepared record carries what its preparation already checked, so these checks are
            // skipped.
            if (op.Prepared)
            {
                return;
            }
            TaskAwardChildSchema child = op.Child;
            string table = child.Table.Name;
            TaskCollectionStructure structure = TaskCollectionStructure.Find(table);
            // Each required member published in this scope must have been supplied; members this
            // scope does not publish are skipped.
            foreach (string member in structure.Required)
            {
                string column = ColumnOf(child, member, op.ScopeName);
                if (column != null && !outcome.Supplied.ContainsKey(column))
                {
                    throw Invalid(table, column, "A new row of " + table + " needs a value for '" + column + "' ("
                        + member + "): it is what the entry is, and a row is never created without it. Give it in"
                        + " value => {" + column + ": ...}.");
                }
            }
            // A supplied reference of 0 is refused; a reference left out is not checked here.
            if (structure.Reference != null)
            {
                string column = ColumnOf(child, structure.Reference, op.ScopeName);
                PrisarenValue value;
                if (column != null && outcome.Supplied.TryGetValue(column, out value)
                    && value.Kind == PrisarenValueKind.Int64 && value.AsInt64 == 0)
                {
                    throw Invalid(table, column, "A row of " + table + " with " + column
                        + " = 0 is an empty slot, not an entry: the list is dense and never holds a hole. Give the id"
                        + " of what the entry refers to, or do not insert the row.");
                }
            }
        }

        /// <summary>
        /// Runs the edit on the draft and proves it: the edited record reads back to the same bytes, holds exactly
        /// the rows the edit should give, and undoing the edit on the re-read record restores its original bytes.
        /// </summary>
        private TaskCollectionMutator.Verified ExecuteVerified(tasks.ATaskTempl draft, TaskAwardChangeSet positions,
            TaskStructureOp op, out Outcome outcome)
        {
            // Each step turns a failure into a refusal that names the edit, and no step touches
            // the live quest.
            string table = op.Child.Table.Name;
            string text = Describe(op);

            // The frozen image a verified edit is compared against.
            tasks.ATaskTempl frozen;
            byte[] before;
            try
            {
                // The draft is written, read back seeded with itself, and written again. before
                // holds the bytes of that re-read record, the baseline the undo must restore.
                frozen = Parse(Serialize(draft, table), table, draft);
                before = Serialize(frozen, table);
            }
            catch (Exception ex) when (!(ex is PrisarenOperationException))
            {
                throw TaskStructureRules.Unproven(text,
                    "the quest record does not read back from its own serialization on " + TaskCatalogText.At(Version)
                    + " (" + ex.GetType().Name + ": " + ex.Message + ")")
                    .ToException(table);
            }

            // Execute changes the draft; frozen is a separate parsed record and stays in the
            // pre-edit state.
            outcome = Execute(draft, positions, op);
            // The before image comes from frozen, so it shows the record before the edit even
            // though it is captured after Execute.
            Verified verified = new Verified { Before = TaskAwardImage.Capture(_tables, frozen) };
            // A Gone removal changed nothing, so it is not proved and After stays empty.
            if (outcome.Gone)
            {
                return verified;
            }

            // The edited record must write, read back and write again to the same bytes.
            try
            {
                verified.After = Serialize(draft, table);
            }
            catch (Exception ex)
            {
                throw TaskStructureRules.Unsafe(Version, text,
                    "the writer rejects the edited record: " + ex.Message).ToException(table);
            }

            tasks.ATaskTempl parsed;
            try
            {
                // Parsed with the draft as seed, the same way frozen was.
                parsed = Parse(verified.After, table, draft);
            }
            catch (Exception ex) when (!(ex is PrisarenOperationException))
            {
                throw TaskStructureRules.Unsafe(Version, text,
                    "the edited record does not read back (" + ex.GetType().Name + ": " + ex.Message + ")")
                    .ToException(table);
            }
            if (!Same(Serialize(parsed, table), verified.After))
            {
                throw TaskStructureRules.Unsafe(Version, text,
                    "the edited record does not serialize to the same bytes after a read").ToException(table);
            }

            // The re-read record must hold exactly the rows the edit should give.
            TaskAwardImage.ListAddress address = new TaskAwardImage.ListAddress(op.Child, op.QuestId,
                op.AwardPath, op.ScopeName, outcome.Parent);
            // The expected image is the before image with this one row added or removed at the
            // current position and parent.
            TaskAwardImage expected = verified.Before.Copy();
            if (op.Kind == PrisarenOperationKind.Insert)
            {
                expected.Insert(address, outcome.Position, ExpectedRow(op, outcome));
            }
            else
            {
                expected.Delete(address, outcome.Position);
            }

            // Scalars the edit cleared are expected at their defaults.
            if (outcome.Change.Scalars.Count > 0)
            {
                // Each cleared scalar is expected to read back as the default of its member type.
                var cells = new List<KeyValuePair<string, PrisarenValue>>();
                foreach (KeyValuePair<TaskAwardField, object> scalar in outcome.Change.Scalars)
                {
                    cells.Add(new KeyValuePair<string, PrisarenValue>(scalar.Key.Column,
                        TaskGraphMutator.ToValue(Activator.CreateInstance(scalar.Key.Member.Type))));
                }
                expected.SetAwardCells(op.QuestId, op.AwardPath, cells);
            }

            // The image of the re-read record is kept for Preparation, which takes the inserted
            // row's values from it.
            verified.Image = TaskAwardImage.Capture(_tables, parsed);
            // Compare returns null when the images agree and a description of the difference
            // otherwise.
            string difference = TaskAwardImage.Compare(expected, verified.Image);
            if (difference != null)
            {
                throw TaskStructureRules.Unsafe(Version, text, difference).ToException(table);
            }

            // The list is rebuilt on the re-read record so its counts can be checked against its
            // arrays.
            var collection = new TaskCollectionList(FindBlock(parsed, op.AwardPath).Award, op.Child,
                TaskCollectionStructure.Find(table), op.Scope, outcome.Parent, SectionScalars(op.Child.Collection));
            string broken = collection.Inconsistency();
            if (broken != null)
            {
                throw TaskStructureRules.Unsafe(Version, text,
                        "the re-read record holds " + broken + ": a count and its array disagree")
                    .ToException(table);
            }

            // The Change recorded on the draft is inverted on the re-read record. Getting the
            // before bytes back ties every byte the edit changed to that Change.
            collection.Invert(outcome.Change, Stored(op.Child, op.Scope));
            if (!Same(Serialize(parsed, table), before))
            {
                throw TaskStructureRules.Unsafe(Version, text,
                    "undoing the edit on the re-read record does not give back its original bytes, so something outside "
                    + "the collection changed with it").ToException(table);
            }
            // Before, Image and After are later used by Preparation, Inverse and ApplyRecord's
            // comparison with the live record.
            return verified;
        }

        private PrisarenValue[] ExpectedRow(TaskStructureOp op, Outcome outcome)
        {
            // Builds the row the re-read image should hold at the new position, one value per
            // table column in column order.
            TaskAwardChildSchema child = op.Child;
            TaskAwardCollection collection = child.Collection;
            PrisarenTable table = child.Table;
            TaskAwardBlock block = outcome.Block;
            var row = new PrisarenValue[table.Columns.Count];
            // Record-shaped lists have no element type, so their defaults come from the member
            // arrays further down.
            object element = collection.Shape == TaskCollectionShape.Records
                ? null
                : NewElement(outcome.List.ElementType, TaskCollectionStructure.Find(table.Name));

            for (int index = 0; index < row.Length; index++)
            {
                string name = table.Columns[index].Name;
                // Columns that no case below sets, such as copies, stay null.
                row[index] = PrisarenValue.Null;
                if (Is(name, "quest_id"))
                {
                    row[index] = PrisarenValue.FromInt64(op.QuestId);
                }
                else if (Is(name, "quest_name"))
                {
                    row[index] = PrisarenValue.FromString(block.Quest.Name ?? string.Empty);
                }
                else if (Is(name, "award_path"))
                {
                    row[index] = PrisarenValue.FromString(op.AwardPath);
                }
                else if (Is(name, "active"))
                {
                    // active is derived from the block's award type and scale kind.
                    row[index] = PrisarenValue.FromString(TaskAwardActivity.Of(block.AwardType, block.ScaleKind));
                }
                else if (collection.ScopeColumn != null && Is(name, collection.ScopeColumn))
                {
                    row[index] = PrisarenValue.FromString(op.ScopeName);
                }
                else if (collection.IndexColumns.Count > 1 && Is(name, collection.IndexColumns[0]))
                {
                    // Parent and position are current positions in the edited record, not plan
                    // indices.
                    row[index] = PrisarenValue.FromInt64(outcome.Parent);
                }
                else if (Is(name, collection.IndexColumns[collection.IndexColumns.Count - 1]))
                {
                    row[index] = PrisarenValue.FromInt64(outcome.Position);
                }
                else
                {
                    TaskCollectionColumn metadata;
                    if (child.CatalogColumns.TryGetValue(name, out metadata) && !metadata.Copy)
                    {
                        // A supplied value is what the row holds; otherwise the default element's reader, or the
                        // default of the record member, gives it.
                        PrisarenValue expected;
                        // A supplied value wins; it is the physical value ToStored reported.
                        if (outcome.Supplied.TryGetValue(name, out expected))
                        {
                            row[index] = expected;
                        }
                        else if (element != null)
                        {
                            // Readers is indexed like the table's columns, so the reader at this
                            // index reads this column from a default element.
                            row[index] = child.Readers[index](new TaskAwardChildRow(block, element, null, 0, 0,
                                op.Scope));
                        }
                        else
                        {
                            // The default of a record member is the default of its array's element
                            // type; a column that no member publishes in this scope stays null.
                            string member = MemberOfColumn(child, name, op.ScopeName);
                            row[index] = member == null
                                ? PrisarenValue.Null
                                : TaskGraphMutator.ToValue(Activator.CreateInstance(
                                    TaskGraphPath.Get(block.Award, member).GetType().GetElementType()));
                        }
                    }
                }
            }
            return row;
        }

        /// <summary>
        /// The prepared form of a verified edit. An insert carries one write per column of the row it added; a
        /// removal carries the removals of the rows nested in it and the block scalars it cleared.
        /// </summary>
        private PrisarenPreparation Preparation(TaskStructureOp op, Outcome outcome, Verified verified, long generation)
        {
            // Builds the prepared form that a later ApplyRecord turns back into an operation
            // through RecordOp.
            TaskAwardChildSchema child = op.Child;
            var writes = new List<PrisarenPreparedWrite>();
            var records = new List<PrisarenPreparedRecord>();
            // The target locator uses the op's plan index and guard, so it names the row as the
            // plan knows it.
            PrisarenRecordLocator target = Locator(child, op.KeyValues(), op.Guard, generation);

            if (op.Kind == PrisarenOperationKind.Insert)
            {
                TaskAwardImage.ListAddress address = new TaskAwardImage.ListAddress(child, op.QuestId,
                    op.AwardPath, op.ScopeName, outcome.Parent);
                // The inserted row's values come from the re-read image, so they are what the
                // record reports, defaults included.
                PrisarenValue[] added = verified.Image.Find(address, outcome.Position)
                                   ?? throw new InvalidOperationException(
                                       "The verified row is not in its own image.");
                // RowWrites swaps in op.KeyValues() for the key columns, so the record's key and
                // its writes agree.
                writes.AddRange(RowWrites(child, added, op.KeyValues()));
                return new PrisarenPreparation(target, writes, records);
            }

            // Removing an entry removes the rows nested in it too.
            foreach (KeyValuePair<TaskAwardChildSchema, TaskAwardChangeSet.Entry> nested in outcome.Nested)
            {
                // Nested rows are keyed by quest, path, the removed entry's plan index and their
                // own plan index, with no scope column.
                var keys = new List<PrisarenValue>
                {
                    PrisarenValue.FromInt64(op.QuestId), PrisarenValue.FromString(op.AwardPath),
                    PrisarenValue.FromInt64(op.Index), PrisarenValue.FromInt64(nested.Value.PlanIndex),
                };
                records.Add(new PrisarenPreparedRecord(Locator(nested.Key, keys, nested.Value.Guard, generation),
                    PrisarenOperationKind.Delete, new PrisarenPreparedWrite[0], true));
            }
            // Block scalars cleared by the removal go into one UPDATE of the task_awards row.
            PrisarenPreparedRecord scalar = ScalarRecord(op, outcome, generation, false);
            if (scalar != null)
            {
                records.Add(scalar);
            }
            return new PrisarenPreparation(target, writes, records);
        }

        /// <summary>
        /// Writes one column for each cleared scalar whose previous value was not its default. The
        /// forward form sets the default, and the inverse form puts the previous value back.
        /// Returns null when no scalar changed.
        /// </summary>
        private PrisarenPreparedRecord ScalarRecord(TaskStructureOp op, Outcome outcome, long generation, bool inverse)
        {
            var writes = new List<PrisarenPreparedWrite>();
            foreach (KeyValuePair<TaskAwardField, object> scalar in outcome.Change.Scalars)
            {
                PrisarenValue previous = TaskGraphMutator.ToValue(scalar.Value);
                PrisarenValue def = TaskGraphMutator.ToValue(Activator.CreateInstance(scalar.Key.Member.Type));
                if (!previous.Equals(def))
                {
                    writes.Add(inverse
                        ? new PrisarenPreparedWrite(scalar.Key.Column, def, previous, previous)
                        : new PrisarenPreparedWrite(scalar.Key.Column, previous, def, def));
                }
            }
            if (writes.Count == 0)
            {
                return null;
            }
            // The record targets the award block's row in task_awards.
            return new PrisarenPreparedRecord(BlockLocator(op.QuestId, op.AwardPath, generation), PrisarenOperationKind.Update,
                writes, !inverse);
        }

        /// <summary>
        /// The records that undo an applied edit: an insert is undone by removing the row at its current position; a
        /// removal by inserting the row back with its former values, then the rows nested in it, then the block
        /// scalars it cleared.
        /// </summary>
        private IReadOnlyList<PrisarenPreparedRecord> Inverse(TaskStructureOp op, Outcome outcome, Verified verified,
            long generation)
        {
            TaskAwardChildSchema child = op.Child;
            var inverse = new List<PrisarenPreparedRecord>();
            // The inverse keys are the row's current position, so the inverse records address the
            // record as it is after the edit.
            IReadOnlyList<PrisarenValue> keys = CurrentKey(op, outcome);
            // An inserted row is undone by removing the row at its current position.
            if (op.Kind == PrisarenOperationKind.Insert)
            {
                inverse.Add(new PrisarenPreparedRecord(Locator(child, keys, null, generation),
                    PrisarenOperationKind.Delete, new PrisarenPreparedWrite[0]));
                return inverse;
            }

            TaskAwardImage.ListAddress address = new TaskAwardImage.ListAddress(child, op.QuestId, op.AwardPath,
                op.ScopeName, outcome.Parent);
            // The removed row's values come from the image taken before the edit.
            PrisarenValue[] removed = verified.Before.Find(address, outcome.Position)
                                 ?? throw new InvalidOperationException(
                                     "The removed row is not in the image taken before it went.");
            // A row that was not last is put back before the row now at its position, and the last
            // row is appended. With 5 rows, removing position 2 gives anchor 2, and removing
            // position 4 gives -1.
            int anchor = outcome.Position < outcome.LengthBefore - 1 ? outcome.Position : -1;
            inverse.Add(new PrisarenPreparedRecord(
                Locator(child, keys, TaskAwardChangeSet.Guard(anchor, 0), generation),
                PrisarenOperationKind.Insert, RowWrites(child, removed, keys)));
            foreach (TaskAwardChildSchema nested in _tables.Children)
            {
                if (!ReferenceEquals(TaskAwardCollections.ParentOf(nested.Collection), child.Collection))
                {
                    continue;
                }
                // Nested rows come from the before image under the removed entry's position, at
                // scope 0.
                TaskAwardImage.ListAddress nestedAddress = new TaskAwardImage.ListAddress(nested, op.QuestId,
                    op.AwardPath, null, outcome.Position);
                int index = 0;
                foreach (PrisarenValue[] row in verified.Before.RowsOf(nestedAddress))
                {
                    var nestedKeys = new List<PrisarenValue>
                    {
                        PrisarenValue.FromInt64(op.QuestId), PrisarenValue.FromString(op.AwardPath),
                        PrisarenValue.FromInt64(outcome.Position), PrisarenValue.FromInt64(index),
                    };
                    // Each nested row is appended (anchor -1) under the restored entry, in the
                    // order the before image lists them, with keys 0, 1, 2 and so on.
                    inverse.Add(new PrisarenPreparedRecord(Locator(nested, nestedKeys,
                        TaskAwardChangeSet.Guard(-1, index), generation), PrisarenOperationKind.Insert,
                        RowWrites(nested, row, nestedKeys)));
                    index++;
                }
            }
            // The cleared block scalars come last.
            PrisarenPreparedRecord scalar = ScalarRecord(op, outcome, generation, true);
            if (scalar != null)
            {
                inverse.Add(scalar);
            }
            return inverse;
        }

        /// <summary>The locator of one award block's row in task_awards.</summary>
        private PrisarenRecordLocator BlockLocator(int questId, string awardPath, long generation)
        {
            // The guard is "award:" followed by the quest id and the award path, with no separator
            // between them.
            return new PrisarenRecordLocator("tasks", "task_awards", _tables.Awards.Table.KeyColumns,
                new[] { PrisarenValue.FromInt64(questId), PrisarenValue.FromString(awardPath) }, generation,
                "award:" + questId.ToString(CultureInfo.InvariantCulture) + awardPath);
        }

        /// <summary>
        /// Turns one image row into writes that set each non-null column, starting from null. Key
        /// columns take the given key values instead of the image's.
        /// </summary>
        private static List<PrisarenPreparedWrite> RowWrites(TaskAwardChildSchema child, PrisarenValue[] row,
            IReadOnlyList<PrisarenValue> keys)
        {
            PrisarenTable table = child.Table;
            var writes = new List<PrisarenPreparedWrite>();
            for (int index = 0; index < row.Length; index++)
            {
                PrisarenValue value = row[index];
                // Key columns match case-insensitively, and keys must line up with KeyColumns by
                // position.
                for (int key = 0; key < table.KeyColumns.Count; key++)
                {
                    if (Is(table.KeyColumns[key], table.Columns[index].Name))
                    {
                        value = keys[key];
                    }
                }
                if (!value.IsNull)
                {
                    writes.Add(new PrisarenPreparedWrite(table.Columns[index].Name, PrisarenValue.Null, value,
                        new PrisarenValue?(value)));
                }
            }
            return writes;
        }

        /// <summary>
        /// Builds the key layout ApplyUpdate reads: quest id, award path, scope name when the
        /// collection has one, enclosing entry when nested, then the row's position.
        /// </summary>
        private static IReadOnlyList<PrisarenValue> CurrentKey(TaskStructureOp op, Outcome outcome)
        {
            var key = new List<PrisarenValue>
            {
                PrisarenValue.FromInt64(op.QuestId), PrisarenValue.FromString(op.AwardPath),
            };
            if (op.Child.Collection.ScopeColumn != null)
            {
                key.Add(PrisarenValue.FromString(op.ScopeName));
            }
            if (op.Child.Collection.IndexColumns.Count > 1)
            {
                key.Add(PrisarenValue.FromInt64(outcome.Parent));
            }
            key.Add(PrisarenValue.FromInt64(outcome.Position));
            return key;
        }

        private static PrisarenRecordLocator Locator(TaskAwardChildSchema child, IReadOnlyList<PrisarenValue> keys,
            string guard, long generation)
        {
            // Without a guard, the identity text built from the table and keys is used.
            return new PrisarenRecordLocator("tasks", child.Table.Name, child.Table.KeyColumns, keys, generation,
                guard ?? StableGuard(child.Table.Name, keys));
        }

        /// <summary>A locator's identity: its table and its key values.</summary>
        internal static string StableGuard(string table, IReadOnlyList<PrisarenValue> keys)
        {
            // The result is the table name, then ':' before the first key and '/' before each
            // later one, each key in its text form.
            var text = new System.Text.StringBuilder(table);
            for (int index = 0; index < keys.Count; index++)
            {
                text.Append(index == 0 ? ':' : '/').Append(keys[index]);
            }
            return text.ToString();
        }

        private TaskAwardChildSchema RequireChild(string table)
        {
            // Unknown tables are refused with UnknownTable, naming this version's catalog.
            return _tables.FindChild(table)
                   ?? throw new PrisarenOperationException(PrisarenErrorCode.UnknownTable,
                       "'" + table + "' is not an award collection table of " + TaskCatalogText.At(Version) + ".");
        }

        /// <summary>
        /// task_awards is the award block container, not a collection this editor may add rows to or remove rows from.
        /// </summary>
        private TaskAwardChildSchema RequireStructuralTable(string table)
        {
            // task_awards is refused by name, ignoring case, before the collection lookup.
            if (string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase))
            {
                throw new PrisarenOperationException(PrisarenErrorCode.UnsafeStructuralWrite,
                    TaskAwardTables.StructureReason("task_awards"), PlanDetails("task_awards"));
            }

            TaskAwardChildSchema child = RequireChild(table);
            RequireStructure(child);
            return child;
        }

        private void RequireStructure(TaskAwardChildSchema child)
        {
            // TaskStructureRules decides whether a collection supports structural edits at this
            // version.
            TaskWriteRefusal refusal = TaskStructureRules.Unsupported(Version, child);
            if (refusal != null)
            {
                throw refusal.ToException(child.Table.Name);
            }
        }

        /// <summary>A scope whose list this layout does not store has no rows to add or remove.</summary>
        private void RequireList(TaskAwardChildSchema child, int scope)
        {
            TaskAwardCollection collection = child.Collection;
            // A collection without a scope column always has its list; otherwise the scope's first
            // member must be one this scope publishes.
            if (collection.ScopeColumn == null || Stored(child, scope).Invoke(collection.Scopes[scope].Members[0]))
            {
                return;
            }
            throw new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.FieldAbsent,
                child.Table.Name + " has no stored list for " + collection.ScopeColumn + " '"
                + collection.Scopes[scope].Name + "' in the " + TaskCatalogText.At(Version)
                + " layout, so it has no rows to add or remove.")
                .ToException(child.Table.Name, collection.ScopeColumn);
        }

        private void Gate(tasks.ATaskTempl quest, string table)
        {
            // Opaque quest records are refused for structural edits.
            if (quest.IsOpaqueRecord)
            {
                throw TaskWriteRules.Opaque(quest.m_ID, table).ToException(table);
            }
        }

        private IReadOnlyList<TaskAwardField> SectionScalars(TaskAwardCollection collection)
        {
            // Cached by collection table name, ignoring case: the conditional award-block fields
            // whose member is stored under this collection. Only the lists built in Execute and
            // ExecuteVerified receive them.
            return _sections.GetOrAdd(collection.Table, _ =>
            {
                var scalars = new List<TaskAwardField>();
                foreach (TaskAwardField field in _tables.Awards.Fields)
                {
                    if (field.Evidence.Conditional
                        && ReferenceEquals(TaskAwardCollections.StoredUnder(field.Evidence.Member), collection))
                    {
                        scalars.Add(field);
                    }
                }
                return scalars;
            });
        }

        private static Func<string, bool> Stored(TaskAwardChildSchema child, int scope)
        {
            // With a single scope the name is null, so only fields without a scope count as
            // stored.
            string name = child.Collection.Scopes.Count > 1 ? child.Collection.Scopes[scope].Name : null;
            // The predicate compares a member name ordinally against the published fields of this
            // scope.
            return member =>
            {
                foreach (TaskPublishedField field in child.Fields)
                {
                    if (string.Equals(field.Member, member, StringComparison.Ordinal)
                        && (field.Scope == null || string.Equals(field.Scope, name, StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
                return false;
            };
        }

        /// <summary>The column under which this table publishes <paramref name="member"/> in this scope.</summary>
        private static string ColumnOf(TaskAwardChildSchema child, string member, string scope)
        {
            // A published field for this member in this scope names the column directly.
            foreach (TaskPublishedField field in child.Fields)
            {
                if (string.Equals(field.Member, member, StringComparison.Ordinal)
                    && (field.Scope == null || string.Equals(field.Scope, scope, StringComparison.Ordinal)))
                {
                    return field.Column;
                }
            }
            // Example of the fallback: if the member sits at slot 2 of the first scope's members
            // and the requested scope holds member M at slot 2, the column is the one M is
            // published under in that scope. A null slot in that scope gives no column.
            if (child.Collection.Shape == TaskCollectionShape.Records)
            {
                // Each scope carries its own members, so a scope that does not publish the member names the column
                // another scope does: match by position, not by output slot.
                IReadOnlyList<string> first = child.Collection.Scopes[0].Members;
                for (int slot = 0; slot < first.Count; slot++)
                {
                    if (!string.Equals(first[slot], member, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    foreach (TaskCollectionScope family in child.Collection.Scopes)
                    {
                        if (string.Equals(family.Name, scope, StringComparison.Ordinal)
                            && family.Members[slot] != null)
                        {
                            return ColumnOfMember(child, family.Members[slot], scope);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The same lookup as ColumnOf's first loop, without the positional fallback.
        /// </summary>
        private static string ColumnOfMember(TaskAwardChildSchema child, string member, string scope)
        {
            foreach (TaskPublishedField field in child.Fields)
            {
                if (string.Equals(field.Member, member, StringComparison.Ordinal)
                    && (field.Scope == null || string.Equals(field.Scope, scope, StringComparison.Ordinal)))
                {
                    return field.Column;
                }
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup from column to member. Columns compare case-insensitively and scopes
        /// ordinally; the result is null when no field matches.
        /// </summary>
        private static string MemberOfColumn(TaskAwardChildSchema child, string column, string scope)
        {
            foreach (TaskPublishedField field in child.Fields)
            {
                if (string.Equals(field.Column, column, StringComparison.OrdinalIgnoreCase)
                    && (field.Scope == null || string.Equals(field.Scope, scope, StringComparison.Ordinal)))
                {
                    return field.Member;
                }
            }
            return null;
        }

        /// <summary>
        /// Member names compare ordinally; the result is null when the type has no such member.
        /// </summary>
        private static ParserMember MemberOf(Type type, string name)
        {
            foreach (ParserMember member in ParserMembers.Of(type))
            {
                if (string.Equals(member.Name, name, StringComparison.Ordinal))
                {
                    return member;
                }
            }
            return null;
        }

        /// <summary>
        /// An element the game would build: the family editor's defaults applied over the type's parameterless
        /// constructor.
        /// </summary>
        private static object NewElement(Type type, TaskCollectionStructure structure)
        {
            // A null result from Activator.CreateInstance is turned into an
            // InvalidOperationException naming the type.
            object element = Activator.CreateInstance(type)
                             ?? throw new InvalidOperationException(type.Name
                                 + " has no parameterless constructor.");
            foreach (KeyValuePair<string, object> def in structure.EditorDefaults)
            {
                ParserMember member = MemberOf(type, def.Key)
                                      ?? throw new InvalidOperationException(type.Name + " has no member "
                                          + def.Key + ".");
                // Each default is converted to the member's type with the invariant culture; a
                // default naming a member the type lacks throws.
                member.Set(element, Convert.ChangeType(def.Value, member.Type, CultureInfo.InvariantCulture));
            }
            return element;
        }

        private int ScopeIndex(TaskAwardChildSchema child, string scope)
        {
            TaskAwardCollection collection = child.Collection;
            // Without a scope column, every scope name, null included, gives 0.
            if (collection.ScopeColumn == null)
            {
                return 0;
            }
            for (int index = 0; index < collection.Scopes.Count; index++)
            {
                // Scope names compare ignoring case; an unknown name is refused as stale, with the
                // list of known scopes.
                if (string.Equals(collection.Scopes[index].Name, scope, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            var names = new List<string>();
            foreach (TaskCollectionScope family in collection.Scopes)
            {
                names.Add(family.Name);
            }
            throw Stale(child.Table.Name + " has no " + collection.ScopeColumn + " '" + (scope ?? "(none)")
                        + "'. Its lists: " + string.Join(", ", names.ToArray()) + ".");
        }

        /// <summary>One award block, by the key every block table shares.</summary>
        private static TaskAwardBlock FindBlock(tasks.ATaskTempl quest, string awardPath)
        {
            var blocks = new List<TaskAwardBlock>();
            TaskGraphInventory.CollectAwardBlocks(quest, blocks);
            var known = new List<string>();
            foreach (TaskAwardBlock block in blocks)
            {
                if (string.Equals(block.Path, awardPath, StringComparison.Ordinal))
                {
                    return block;
                }
                known.Add(block.Path);
            }
            throw Stale("Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " stores no award block '"
                        + awardPath + "'. Its blocks: " + (known.Count == 0 ? "none" : string.Join(", ", known.ToArray()))
                        + ".");
        }

        /// <summary>
        /// With path P, scope S, entry 1 and index 3 the text is "P S [1, 3]"; without a scope or
        /// an entry, those parts are dropped.
        /// </summary>
        private static string RowText(TaskStructureOp op)
        {
            TaskAwardCollection collection = op.Child.Collection;
            return op.AwardPath
                   + (op.ScopeName == null ? string.Empty : " " + op.ScopeName) + " ["
                   + (collection.IndexColumns.Count > 1
                       ? op.Parent.ToString(CultureInfo.InvariantCulture) + ", "
                       : string.Empty) + op.Index.ToString(CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// Names the list a capacity refusal refers to: an enclosing entry for a nested list,
        /// otherwise a scope's list or the block.
        /// </summary>
        private static string ListText(TaskAwardChildSchema child, TaskStructureOp op)
        {
            TaskAwardCollection collection = child.Collection;
            if (collection.IndexColumns.Count > 1)
            {
                return "one " + TaskAwardCollections.ParentOf(collection).Table + " entry";
            }
            return op.ScopeName != null ? "the '" + op.ScopeName + "' list of one award block" : "one award block";
        }

        /// <summary>
        /// The text used as the subject of every refusal about an edit.
        /// </summary>
        private static string Describe(TaskStructureOp op)
        {
            return (op.Kind == PrisarenOperationKind.Insert ? "The insert into " : "The removal from ")
                   + op.Child.Table.Name + " at " + op.AwardPath
                   + (op.ScopeName == null ? string.Empty : " " + op.ScopeName) + " of quest "
                   + op.QuestId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The message for an update whose row or enclosing entry an earlier statement removed.
        /// </summary>
        private static string Moved(PrisarenRecordLocator locator, string why)
        {
            return "The row " + locator.IdentityKey + " cannot be written: " + why + ".";
        }

        /// <summary>
        /// Column and key names compare ignoring case throughout this class.
        /// </summary>
        private static bool Is(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static PrisarenValue KeyValue(string table, PrisarenRecordLocator locator, string column)
        {
            // Walks only as far as both lists go, so a locator with fewer values than columns
            // treats the rest as missing.
            for (int index = 0; index < locator.KeyColumns.Count && index < locator.KeyValues.Count; index++)
            {
                if (Is(locator.KeyColumns[index], column))
                {
                    return locator.KeyValues[index];
                }
            }
            throw Stale("A row of " + table + " is identified by '" + column + "', which the locator does not carry.");
        }

        /// <summary>
        /// Only Int64 values pass; any other kind is refused with a message naming the kind.
        /// </summary>
        private static long RequireInt(string table, string column, PrisarenValue value)
        {
            if (value.Kind == PrisarenValueKind.Int64) return value.AsInt64;
            throw Invalid(table, column,
                "'" + column + "' of " + table + " is an integer; the value given is " + value.Kind + ".");
        }

        private static string RequireText(string table, string column, PrisarenValue value)
        {
            if (value.Kind == PrisarenValueKind.String) return value.AsString;
            throw Invalid(table, column,
                "'" + column + "' of " + table + " is text; the value given is " + value.Kind + ".");
        }

        /// <summary>
        /// Rejects negative positions and values above int.MaxValue before the cast: 5 becomes 5,
        /// while -1 or 3000000000 is refused.
        /// </summary>
        private static int CheckedIndex(string table, long value)
        {
            if (value < 0 || value > int.MaxValue)
            {
                throw Invalid(table, null,
                    "A position in " + table + " is a non-negative integer; "
                    + value.ToString(CultureInfo.InvariantCulture) + " is not.");
            }
            return (int)value;
        }

        /// <summary>
        /// Details shared by plan-phase refusals.
        /// </summary>
        private static Dictionary<string, string> PlanDetails(string table)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["phase"] = "plan",
                ["table"] = table,
            };
        }

        /// <summary>
        /// A row this plan inserted earlier has no position in the loaded document, so no later statement of the
        /// plan can name it: such a statement is refused rather than landing on a different row.
        /// </summary>
        private static PrisarenOperationException PlanLocal(string table, string verb)
        {
            // The refusal for a statement that addresses a row this plan inserted.
            return new PrisarenOperationException(PrisarenErrorCode.RuleRejected,
                "A row of " + table + " inserted earlier in the same plan cannot be " + verb
                + " by a later statement of that plan: it has no position in the loaded document yet. Give the"
                + " row its final values in the insert, or commit the plan and address the row by the position"
                + " it took.", PlanDetails(table));
        }

        /// <summary>
        /// Stale refusals carry only the phase.
        /// </summary>
        private static PrisarenOperationException Stale(string message)
        {
            var details = new Dictionary<string, string>(StringComparer.Ordinal);
            details["phase"] = "plan";
            return new PrisarenOperationException(PrisarenErrorCode.StaleRecord, message, details);
        }

        /// <summary>
        /// Adds the column as "field" when one is given.
        /// </summary>
        private static PrisarenOperationException Invalid(string table, string column, string message)
        {
            Dictionary<string, string> details = PlanDetails(table);
            if (column != null)
            {
                details["field"] = column;
            }
            return new PrisarenOperationException(PrisarenErrorCode.InvalidValue, message, details);
        }

        /// <summary>
        /// Writes the whole quest record for this version. Exceptions other than
        /// PrisarenOperationException become a TaskStructureRules.Unsafe refusal naming the table.
        /// </summary>
        private byte[] Serialize(tasks.ATaskTempl quest, string table)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // The writer leaves the stream open, so ToArray can run after the writer is
                    // disposed and flushed.
                    using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                    {
                        quest.Write(Version, writer, true);
                    }
                    return stream.ToArray();
                }
            }
            catch (Exception ex) when (!(ex is PrisarenOperationException))
            {
                throw TaskStructureRules.Unsafe(Version, "The structural edit of " + table,
                        "the quest record cannot be serialized (" + ex.GetType().Name + ": " + ex.Message + ")")
                    .ToException(table);
            }
        }

        /// <summary>
        /// Used on the live quest before any edit, so a failure here is reported as unproven rather
        /// than blamed on the edit.
        /// </summary>
        private byte[] SerializeLive(tasks.ATaskTempl quest, TaskStructureOp op)
        {
            try
            {
                return Serialize(quest, op.Child.Table.Name);
            }
            catch (Exception ex) when (!(ex is PrisarenOperationException))
            {
                throw TaskStructureRules.Unproven(Describe(op),
                        "the quest record cannot be serialized on " + TaskCatalogText.At(Version) + " ("
                        + ex.GetType().Name + ": " + ex.Message + ")")
                    .ToException(op.Child.Table.Name);
            }
        }

        /// <summary>
        /// Parses without a seed, which gives the detached draft.
        /// </summary>
        private tasks.ATaskTempl Draft(byte[] bytes, TaskStructureOp op)
        {
            try
            {
                return Parse(bytes, op.Child.Table.Name);
            }
            catch (Exception ex) when (!(ex is PrisarenOperationException))
            {
                throw TaskStructureRules.Unproven(Describe(op),
                        "the quest record does not read back from its own serialization on " + TaskCatalogText.At(Version)
                        + " (" + ex.GetType().Name + ": " + ex.Message + ")")
                    .ToException(op.Child.Table.Name);
            }
        }

        /// <summary>
        /// With a seed, a realignment sequence for that seed is begun and always ended, even when
        /// parsing throws. Without a seed, the sequence is null.
        /// </summary>
        private tasks.ATaskTempl Parse(byte[] bytes, string table, tasks.ATaskTempl seed = null)
        {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                object sequence = seed == null ? null
                    : tasks.ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
                try
                {
                    return new tasks.ATaskTempl(Version, reader, 0, null, 0, sequence);
                }
                finally
                {
                    tasks.ATaskTempl.EndPwstrRealignmentSequence(sequence);
                }
            }
        }

        /// <summary>
        /// Compares lengths first, then byte by byte.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int index = 0; index < a.Length; index++)
            {
                if (a[index] != b[index]) return false;
            }
            return true;
        }

        /// <summary>What a structural edit left of the list it ran on.</summary>
        private sealed class Outcome
        {
            /// <summary>
            /// The award block the edit ran in.
            /// </summary>
            public TaskAwardBlock Block;
            /// <summary>
            /// Null when Gone.
            /// </summary>
            public TaskCollectionList List;
            /// <summary>
            /// What the list recorded about the edit; Invert, Restore and ScalarRecord read it.
            /// </summary>
            public TaskCollectionList.Change Change;

            /// <summary>The edited row's position in its list.</summary>
            public int Position;
            /// <summary>
            /// The length before the edit, which Inverse uses to choose the anchor.
            /// </summary>
            public int LengthBefore;

            /// <summary>The enclosing entry of the row to remove was already removed.</summary>
            public bool Gone;

            /// <summary>The position of the enclosing entry, or -1 for a list directly under the block.</summary>
            public int Parent = -1;

            /// <summary>The physical values the new row was given, by column.</summary>
            public Dictionary<string, PrisarenValue> Supplied =
                new Dictionary<string, PrisarenValue>(StringComparer.OrdinalIgnoreCase);

            /// <summary>The rows nested in a removed entry.</summary>
            public List<KeyValuePair<TaskAwardChildSchema, TaskAwardChangeSet.Entry>> Nested =
                new List<KeyValuePair<TaskAwardChildSchema, TaskAwardChangeSet.Entry>>();
        }

        /// <summary>One published column the plan supplied, its member and its stored and physical values.</summary>
        private sealed class Supplied
        {
            /// <summary>
            /// Member is null for a record-shaped list, which is written by member name instead.
            /// </summary>
            public Supplied(TaskPublishedField field, ParserMember member, object stored,
                PrisarenValue physical)
            {
                Field = field;
                Member = member;
                Stored = stored;
                Physical = physical;
            }

            public TaskPublishedField Field { get; }

            public ParserMember Member { get; }

            public object Stored { get; }

            public PrisarenValue Physical { get; }
        }

        /// <summary>
        /// The proof of one edit, filled step by step by ExecuteVerified.
        /// </summary>
        private sealed class Verified
        {
            /// <summary>
            /// Image of the record before the edit, taken from the frozen re-read.
            /// </summary>
            public TaskAwardImage Before;
            /// <summary>
            /// Image of the edited record after it was read back.
            /// </summary>
            public TaskAwardImage Image;
            /// <summary>
            /// Bytes of the edited record; empty when the edit was Gone.
            /// </summary>
            public byte[] After = new byte[0];
        }
    }
}
