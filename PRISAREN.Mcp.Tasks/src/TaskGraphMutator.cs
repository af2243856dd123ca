/*
 * Turns column writes against award tables into assignments on a decoded quest object graph, and
 * proves each batch on a copy before the live quest changes. Each call first reads the locator
 * into a RowKey (quest id, award path, optional scope and list indexes). Each column then resolves
 * to a TaskFieldAddress that names a member path and its storage type, and each value is converted
 * to that type with kind and range checks. Plan and Apply both run the edits through Verify, which
 * decodes two copies of the quest's serialization, edits one, and compares cells and bytes against
 * the other. Apply then assigns the live quest through Slot objects that return undo actions, and
 * runs those actions in reverse if the live bytes drift from the verified draft or anything
 * throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Splices field edits into a quest's <em>graph</em>: <c>task_awards</c> scalar columns, the scale entry
    /// thresholds and trigger items of its award blocks, and the list cells of the award child tables.
    /// Structural edits (award entries, scale entries, idxs lists, extra descs) are not made here.
    /// <para>
    /// Each batch is applied first to a decoded copy of the quest and verified cell-for-cell and
    /// byte-for-byte before the live quest is touched; the writer is
    /// <c>ATaskTempl.Write(version, BinaryWriter, true)</c>.
    /// </para>
    /// </summary>
    public sealed class TaskGraphMutator
    {
        // One mutator per FmtVersion, built on first use.
        private static readonly ConcurrentDictionary<int, TaskGraphMutator> Cache =
            new ConcurrentDictionary<int, TaskGraphMutator>();

        /// <summary>
        /// Award table shapes for one format version. Every column lookup, child-table lookup and
        /// version-specific refusal resolves against it, and Version is read from it.
        /// </summary>
        private readonly TaskAwardTables _tables;

        /// <summary>
        /// Outside the assembly the only way to get an instance is For, which caches one instance
        /// per version.
        /// </summary>
        internal TaskGraphMutator(TaskAwardTables tables)
        {
            _tables = tables;
        }

        /// <summary>The mutator for <paramref name="version"/>'s award tables, built once per process.</summary>
        public static TaskGraphMutator For(int version)
        {
            // Under concurrent first calls for one version, GetOrAdd may run the factory more than
            // once, but only one instance is stored and every caller gets that one.
            return Cache.GetOrAdd(version, v => new TaskGraphMutator(TaskAwardTables.ForWrites(v)));
        }

        /// <summary>The <c>FmtVersion</c> field layout this mutator writes.</summary>
        public int Version
        {
            get { return _tables.Version; }
        }

        /// <summary>The table shapes it resolves columns against.</summary>
        public TaskAwardTables Tables
        {
            get { return _tables; }
        }

        /// <summary><c>true</c> when <paramref name="table"/> is this catalog's <c>task_awards</c> or one of
        /// its child tables, so its column writes belong to this mutator up-front — whether each column
        /// is writable is decided per column by <see cref="Resolve"/> and <see cref="Plan"/>.</summary>
        public bool Handles(string table)
        {
            // A null table returns false rather than throwing. task_awards is matched ignoring
            // case, and any other name goes through FindChild. A true result only claims the
            // table; each column can still be refused when it is resolved.
            return table != null && (string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase)
                                     || _tables.FindChild(table) != null);
        }

        /// <summary>
        /// Resolves one row of a child table — or one <c>task_awards</c> row, its <c>scale_threshold</c> and
        /// <c>trigger_item_id</c> the only identity-named columns settable — and one column to the quest's
        /// own storage. A column that is absent, an identity column, not verified, empty at that row, or not
        /// stored at that locator is refused with a stable code. Structural edits (award entries,
        /// scale entries, idxs lists, extra descs) are not made here.
        /// </summary>
        public TaskFieldAddress Resolve(tasks.ATaskTempl quest, string table, IReadOnlyList<string> keyColumns,
                                        IReadOnlyList<PrisarenValue> keyValues, string column)
        {
            // ReadKey checks the arguments, the opaque flag and the quest id before any column is
            // looked at. A wrong quest or a missing key column therefore fails as a stale locator
            // whatever column is asked for.
            RowKey key = ReadKey(quest, table, keyColumns, keyValues);
            return ResolveColumn(quest, key, column);
        }

        /// <summary>
        /// Validates a whole batch — the locator, every column, and every value — and reports what it would
        /// change, without touching the quest.
        /// </summary>
        public TaskAwardWritePlan Plan(tasks.ATaskTempl quest, string table, IReadOnlyList<string> keyColumns,
                                       IReadOnlyList<PrisarenValue> keyValues, IReadOnlyList<PrisarenFieldValue> values,
                                       IReadOnlyList<PrisarenFieldValue> currentValues = null)
        {
            // values is checked here; quest, table and the key lists are null-checked inside
            // ReadKey.
            if (values == null) { throw new ArgumentNullException("values"); }

            RowKey key = ReadKey(quest, table, keyColumns, keyValues);
            List<Edit> edits = new List<Edit>();
            List<PrisarenPreparedWrite> changes = new List<PrisarenPreparedWrite>();
            List<TaskFieldAddress> touched = new List<TaskFieldAddress>();
            // The set is keyed on the resolved, canonical column name and ignores case, so two
            // spellings of one column in a batch count as a duplicate.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < values.Count; i++)
            {
                PrisarenFieldValue field = values[i];
                // Each column resolves against the quest's current graph. A refused column throws
                // and aborts the whole plan, so no partial plan is returned.
                TaskFieldAddress address = ResolveColumn(quest, key, field.Column);
                if (!seen.Add(address.Column))
                {
                    throw Invalid(address.Table, address.Column, "Column '" + address.Column + "' of "
                                  + address.Table + " is assigned more than once in one write.");
                }
                PrisarenValue physical;
                // ToStored gives both the typed value to assign and the column value it reads back
                // as. For example, 2.0 supplied for an Int32 member is stored as the int 2 and
                // reads back as integer 2.
                object stored = ToStored(address, field.Value, out physical);
                // The old value prefers what an earlier staged write in the same batch gave this
                // column. Otherwise the member is read from the quest and projected the same way
                // as the new value, so the two compare like for like.
                PrisarenValue old = Staged(currentValues, address.Column) ?? Projected(address, Bind(quest, address).Get());
                // Every edit is kept, even one that changes nothing, so verification sees the
                // whole batch as it would be applied.
                edits.Add(new Edit(address, stored, physical));
                // A value equal to the current one is left out of changes and touched. Writing 5
                // over a stored 5, for example, produces no change entry.
                if (!physical.Equals(old))
                {
                    changes.Add(new PrisarenPreparedWrite(address.Column, old, physical, physical));
                    touched.Add(address);
                }
            }

            // Verification runs only when something changes. A batch made only of no-ops returns
            // an empty plan without serializing the quest at all.
            if (changes.Count > 0)
            {
                // The live quest's current serialization is the baseline that the edited copy is
                // checked against. edits[0].Address only labels any refusal.
                Verify(quest, edits, Serialize(quest, edits[0].Address));
            }
            // key.Table is the canonical table name (task_awards or the child schema's own name),
            // not the caller's spelling.
            return new TaskAwardWritePlan(quest.m_ID, key.Table, changes, touched);
        }

        /// <summary>
        /// Applies a prepared batch to a bound quest copy and verifies its encoding; when the final
        /// serialization disagrees with the verified one, every assignment is reverted.
        /// </summary>
        public TaskAwardWriteReceipt Apply(tasks.ATaskTempl quest, string table,
                                           IReadOnlyList<string> keyColumns, IReadOnlyList<PrisarenValue> keyValues,
                                           IReadOnlyList<PrisarenPreparedWrite> writes)
        {
            if (writes == null) { throw new ArgumentNullException("writes"); }

            // The locator and every column are resolved again against the quest as it stands now.
            // A plan made against an older state of the quest fails here as stale instead of
            // writing to an entry that has moved.
            RowKey key = ReadKey(quest, table, keyColumns, keyValues);
            List<Edit> edits = new List<Edit>(writes.Count);
            for (int i = 0; i < writes.Count; i++)
            {
                TaskFieldAddress address = ResolveColumn(quest, key, writes[i].Column);
                PrisarenValue physical;
                // The prepared new value goes through the same conversion as in Plan, so kind and
                // range checks run again before anything is assigned.
                object stored = ToStored(address, writes[i].PhysicalNewValue, out physical);
                edits.Add(new Edit(address, stored, physical));
            }

            List<PrisarenPreparedWrite> done = new List<PrisarenPreparedWrite>(edits.Count);
            List<PrisarenPreparedWrite> inverse = new List<PrisarenPreparedWrite>(edits.Count);
            // An empty batch returns an empty receipt without serializing or verifying.
            if (edits.Count == 0)
            {
                return new TaskAwardWriteReceipt(quest.m_ID, key.Table, done, inverse);
            }

            // before is taken from the live quest before any assignment. It is Verify's baseline
            // and also the reference for the final live byte comparison. A Verify failure throws
            // here, while nothing has been assigned yet.
            byte[] before = Serialize(quest, edits[0].Address);
            Verify(quest, edits, before);

            // The assignments and their inverse are recorded together, so the live quest is restored if
            // the final serialization disagrees with the verified one.
            List<Action> revert = new List<Action>(edits.Count);
            try
            {
                foreach (Edit edit in edits)
                {
                    // Each edit is bound afresh, which finds the award block by path again, so
                    // every assignment goes through a slot located on the live graph at that
                    // moment.
                    Slot slot = Bind(quest, edit.Address);
                    // old is projected the same way physical was, so the inverse write in the
                    // receipt carries a value that ToStored can convert back.
                    PrisarenValue old = Projected(edit.Address, slot.Get());
                    // The undo action is recorded right after its assignment, so a failure on a
                    // later edit can still take this one back.
                    revert.Add(slot.Assign(edit.Stored, edit.Address));
                    done.Add(new PrisarenPreparedWrite(edit.Address.Column, old, edit.Physical, edit.Physical));
                    // The inverse swaps old and new, giving a prepared write that Apply can replay
                    // to take the batch back.
                    inverse.Add(new PrisarenPreparedWrite(edit.Address.Column, edit.Physical, old, old));
                }

                byte[] after = Serialize(quest, edits[0].Address);
                // The live bytes must differ from before exactly as the verified draft's did,
                // judged by CompareBytes over the same edits.
                string drift = TaskWriteVerification.CompareBytes(before, after, edits);
                if (drift != null)
                {
                    throw Unsafe(edits[0].Address, "the live quest record did not change the way its verified draft "
                                                  + "did: " + drift);
                }
            }
            catch (Exception)
            {
                // Undo runs in reverse order of assignment. When two edits touch the same member,
                // the last undo restores the value from before the batch. The original exception
                // is then rethrown.
                for (int i = revert.Count - 1; i >= 0; i--) { revert[i](); }
                throw;
            }
            return new TaskAwardWriteReceipt(quest.m_ID, key.Table, done, inverse);
        }

        // ---- addressing ------------------------------------------------------------------------

        private RowKey ReadKey(tasks.ATaskTempl quest, string table, IReadOnlyList<string> keyColumns,
                               IReadOnlyList<PrisarenValue> keyValues)
        {
            if (quest == null) { throw new ArgumentNullException("quest"); }
            if (table == null) { throw new ArgumentNullException("table"); }
            if (keyColumns == null) { throw new ArgumentNullException("keyColumns"); }
            if (keyValues == null) { throw new ArgumentNullException("keyValues"); }

            TaskAwardChildSchema child = null;
            // task_awards has no child schema; any other name must be one of this version's award
            // child tables, or the call fails with TableNotFound.
            bool award = string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase);
            if (!award)
            {
                child = _tables.FindChild(table);
                if (child == null)
                {
                    throw new PrisarenOperationException(PrisarenErrorCode.TableNotFound, "'" + table
                        + "' is not an award table of " + TaskCatalogText.At(Version) + ".");
                }
            }

            // name is the canonical spelling used in the RowKey and in every later message.
            string name = award ? "task_awards" : child.Table.Name;
            // Opaque records are refused before any key column is read.
            if (quest.IsOpaqueRecord)
            {
                throw TaskWriteRules.Opaque(quest.m_ID, name).ToException(name, null);
            }
            // The locator's quest_id must match the record resolved for it. A mismatch is reported
            // as stale, not as an invalid parameter.
            long owner = RequireInt(name, keyColumns, keyValues, "quest_id");
            if (owner != quest.m_ID)
            {
                throw Stale("The row belongs to quest " + owner.ToString(CultureInfo.InvariantCulture)
                            + ", but the record resolved for it is quest "
                            + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
            }
            // award_path selects the award block. Every table needs it, and task_awards rows need
            // no other key.
            string path = RequireText(name, keyColumns, keyValues, "award_path");
            RowKey key = new RowKey(name, child, path);
            if (child == null)
            {
                return key;
            }

            TaskAwardCollection collection = child.Collection;
            // Scoped collections carry one more text key that names one of the collection's
            // scopes. Its position is kept as ScopeIndex, and the scope's own spelling replaces
            // the caller's, because later field matching compares scopes ordinally.
            if (collection.ScopeColumn != null)
            {
                string scope = RequireText(name, keyColumns, keyValues, collection.ScopeColumn);
                // -1 marks no scope found yet; it stays negative only when no scope name matches,
                // ignoring case.
                key.ScopeIndex = -1;
                for (int i = 0; i < collection.Scopes.Count; i++)
                {
                    if (string.Equals(collection.Scopes[i].Name, scope, StringComparison.OrdinalIgnoreCase))
                    {
                        key.ScopeIndex = i;
                    }
                }
                if (key.ScopeIndex < 0)
                {
                    throw Stale(name + " has no " + collection.ScopeColumn + " '" + scope + "'.");
                }
                key.Scope = collection.Scopes[key.ScopeIndex].Name;
            }
            // The conversion is checked, so an index outside the int range throws
            // OverflowException instead of wrapping round to a different row.
            key.Index0 = checked((int)RequireInt(name, keyColumns, keyValues, collection.IndexColumns[0]));
            // A second index column, when the collection has one, addresses a nested list.
            // Otherwise Index1 stays 0 and neither paths nor messages use it.
            if (collection.IndexColumns.Count > 1)
            {
                key.Index1 = checked((int)RequireInt(name, keyColumns, keyValues, collection.IndexColumns[1]));
            }
            return key;
        }

        private TaskFieldAddress ResolveColumn(tasks.ATaskTempl quest, RowKey key, string column)
        {
            if (column == null) { throw new ArgumentNullException("column"); }

            // The award block is found on every resolve, so a block path that no longer exists
            // fails as stale before the column itself is checked.
            TaskAwardBlock block = FindBlock(quest, key);
            return key.Child != null ? ResolveChildColumn(block, key, column) : ResolveAwardColumn(block, key, column);
        }

        private TaskFieldAddress ResolveAwardColumn(TaskAwardBlock block, RowKey key, string column)
        {
            TaskAwardsSchema awards = _tables.Awards;
            // FindColumn maps the caller's spelling onto the table's column. Unknown names get a
            // tailored refusal from Unknown.
            PrisarenColumn resolved = awards.Table.FindColumn(column);
            if (resolved == null) { throw Unknown(key.Table, column); }
            // A column listed among the award fields is settable only if its measured evidence
            // passes ByState. PublishedFields is read at the same index i, so it must run parallel
            // to Fields.
            for (int i = 0; i < awards.Fields.Count; i++)
            {
                TaskAwardField field = awards.Fields[i];
                if (string.Equals(field.Column, resolved.Name, StringComparison.OrdinalIgnoreCase))
                {
                    TaskWriteRefusal refused = TaskWriteRules.ByState(Version, key.Table, field.Column, field.Evidence);
                    if (refused != null) { throw refused.ToException(key.Table, field.Column); }
                    // Award scalars carry no scope, indexes or scale flag. Their path is the award
                    // member's own name, bound from the block's award object.
                    return new TaskFieldAddress(block.QuestId, key.Table, field.Column, key.AwardPath, null, null,
                                                null, awards.PublishedFields[i], field.Member.Name, field.Member.Type,
                                                false, false);
                }
            }
            // A scale entry's threshold and its trigger item are the scale's own storage, not the award's,
            // and a row only has one when its block is the scale that stores it.
            if (string.Equals(resolved.Name, "scale_threshold", StringComparison.OrdinalIgnoreCase)
                || string.Equals(resolved.Name, "trigger_item_id", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveScaleEntry(block, key, resolved.Name);
            }
            // Any other column of task_awards that is neither a field nor a scale column is
            // refused as an identity column.
            throw TaskAwardsSchema.IdentityRefusal(Version, key.Table, resolved.Name).ToException(key.Table, resolved.Name);
        }

        private TaskFieldAddress ResolveScaleEntry(TaskAwardBlock block, RowKey key, string column)
        {
            // When threshold is false, the column is trigger_item_id.
            bool threshold = string.Equals(column, "scale_threshold", StringComparison.OrdinalIgnoreCase);
            string path = null;
            // The member each scale kind stores the column in, and that member's physical type.
            Type physicalType = typeof(int);
            bool unsigned = false;
            // Ratio and TaskEvent blocks store only a threshold, a float in m_Ratios. Items blocks
            // store both, the threshold in m_Counts and the trigger item in m_ulItemId. CarrierHp
            // stores only a threshold. Any other kind stores neither and leaves path null.
            switch (block.ScaleKind)
            {
                case TaskAwardScaleKind.Ratio:
                    if (threshold) { path = "m_Ratios[" + block.ScaleIndex.ToString(CultureInfo.InvariantCulture) + "]"; physicalType = typeof(float); }
                    break;
                case TaskAwardScaleKind.TaskEvent:
                    if (threshold) { path = "m_Ratios[" + block.ScaleIndex.ToString(CultureInfo.InvariantCulture) + "]"; physicalType = typeof(float); }
                    break;
                case TaskAwardScaleKind.Items:
                    path = threshold ? "m_Counts[" + block.ScaleIndex.ToString(CultureInfo.InvariantCulture) + "]" : "m_ulItemId";
                    unsigned = !threshold;
                    break;
                case TaskAwardScaleKind.CarrierHp:
                    if (threshold) { path = "AwardCarrierHp[" + block.ScaleIndex.ToString(CultureInfo.InvariantCulture) + "]"; }
                    break;
                default:
                    break;
            }
            // A kind that stores nothing for this column, or a block without a scale object, is
            // refused as derived. For example, trigger_item_id on a ratio block leaves path null.
            // The message names what each scale kind does store.
            if (path == null || block.Scale == null)
            {
                string what = threshold ? "threshold (m_Ratios[*], m_Counts[*] or AwardCarrierHp[*] exist on the "
                                          + "entries of ratio, items, task_event and carrier_hp scales)"
                                        : "trigger item (AWARD_ITEMS_SCALE.m_ulItemId exists on an items scale)";
                throw new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.IntegrityRisk, key.Table + "." + column
                    + ": the row at " + key.AwardPath + " is the quest's " + TaskAwardNames.ScaleKind(block.ScaleKind)
                    + " block; its scale stores no " + what + ", the column reads NULL there and there is nothing to write.")
                    .ToException(key.Table, column);
            }
            // The true flag makes Bind root this path at block.Scale, and ScaleIndex picks the
            // entry. No published field is passed, so raw-twin sync, conditional read-back and the
            // narrow check in Verify skip scale entries.
            return new TaskFieldAddress(block.QuestId, key.Table, column, key.AwardPath, null, null, null, null,
                                        path, physicalType, true, unsigned);
        }

        private TaskFieldAddress ResolveChildColumn(TaskAwardBlock block, RowKey key, string column)
        {
            TaskAwardChildSchema child = key.Child;
            TaskAwardCollection collection = child.Collection;
            // Unknown names get the same tailored refusal as award columns.
            PrisarenColumn resolved = child.Table.FindColumn(column);
            if (resolved == null) { throw Unknown(key.Table, column); }
            string name = resolved.Name;

            TaskCollectionColumn definition;
            // Columns missing from CatalogColumns are the row's identity or key columns and are
            // refused as such.
            if (!child.CatalogColumns.TryGetValue(name, out definition))
            {
                throw TaskWriteRules.Identity(key.Table, name).ToException(key.Table, name);
            }

            // RowPath puts the key's indexes into the collection path. For Records-shaped
            // collections it is empty, because there the index goes on the field's own member.
            string rowPath = RowPath(collection, key);
            // Records collections skip this walk; their row is proven when the full field path is
            // located below.
            if (collection.Shape != TaskCollectionShape.Records)
            {
                // The row exists exactly when its index chain is in bounds, so the existence check is a
                // walk of the same member/array chain the column path uses; it reports the row as stale at
                // the index where the entry is absent.
                Locate(block.Award, rowPath, () => MissingRow(key));
            }

            // The field written is the first published field with this column name whose scope
            // equals the key's scope exactly, or the first by name alone when the collection has
            // no scope.
            TaskPublishedField field = null;
            foreach (TaskPublishedField published in child.Fields)
            {
                if (string.Equals(published.Column, name, StringComparison.OrdinalIgnoreCase)
                    && (collection.ScopeColumn == null
                        || string.Equals(published.Scope, key.Scope, StringComparison.Ordinal)))
                {
                    field = published;
                    break;
                }
            }
            // The measurement comes from the scope-matched field, falling back to the first field
            // with this name in any scope. narrow becomes true if any field with this name, in any
            // scope, is Stored or Narrow.
            TaskFieldMeasurement measurement = field?.Evidence;
            bool narrow = false;
            foreach (TaskPublishedField published in child.Fields)
            {
                if (string.Equals(published.Column, name, StringComparison.OrdinalIgnoreCase))
                {
                    measurement = measurement ?? published.Evidence;
                    narrow |= published.Evidence.State == TaskFieldState.Stored
                              || published.Evidence.State == TaskFieldState.Narrow;
                }
            }

            // Copy columns, text-shaped collections and columns with no field for this scope
            // always throw here. The schema's ColumnRefusal is used when there is a measurement or
            // the column is a copy and that call returns a refusal; otherwise FIELD_ABSENT is
            // thrown.
            if (definition.Copy || collection.Shape == TaskCollectionShape.Text || field == null)
            {
                // Copy columns are the catalog's; their verdict is the schema's.
                TaskWriteRefusal copyRefusal = measurement == null && !definition.Copy ? null
                    : TaskAwardChildSchema.ColumnRefusal(Version, collection, definition, name,
                                                         measurement ?? Unmeasured(name), narrow);
                if (copyRefusal != null) { throw copyRefusal.ToException(key.Table, name); }
                throw new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.FieldUnsupported, key.Table + "." + name
                    + " has no stored list for " + collection.ScopeColumn + " '" + key.Scope + "' in the "
                    + TaskCatalogText.At(Version) + " layout, so there is nothing to write.")
                    .ToException(key.Table, name);
            }
            // From here field is non-null, and its own evidence must pass ByState.
            TaskWriteRefusal refused = TaskWriteRules.ByState(Version, key.Table, name, field.Evidence);
            if (refused != null) { throw refused.ToException(key.Table, name); }

            // Records collections index the field's own array by Index0, so a member Foo with
            // Index0 3 gives Foo[3]. Other shapes append the member to the row path, giving for
            // example Rows[1].Foo.
            string path = collection.Shape == TaskCollectionShape.Records
                ? field.Member + "[" + key.Index0.ToString(CultureInfo.InvariantCulture) + "]"
                : rowPath + "." + field.Member;
            // Locating the full path proves the slot exists at this row. It also gives the slot's
            // runtime member or element type, which becomes the address's storage type.
            Slot slot = Locate(block.Award, path, () => MissingRow(key));
            // Index1 is recorded only when the collection has a second index column; otherwise the
            // address carries null.
            return new TaskFieldAddress(block.QuestId, key.Table, name, key.AwardPath, key.Scope,
                                        key.Index0, collection.IndexColumns.Count > 1 ? key.Index1 : (int?)null,
                                        field, path, slot.Type, false, false);
        }

        /// <summary>
        /// Blocked evidence used when no measurement exists, so ColumnRefusal still has something
        /// to judge.
        /// </summary>
        private static TaskFieldMeasurement Unmeasured(string column)
        {
            return new TaskFieldMeasurement(column, column, TaskFieldState.Blocked, "no evidence was recorded",
                                            null, null, false);
        }

        /// <summary>
        /// Replaces the first [*] with Index0 and a second one, if present, with Index1, so
        /// A[*].B[*] with indexes 2 and 5 gives A[2].B[5]. A non-Records collection path must
        /// contain at least one [*], or Substring is given a negative length and throws.
        /// </summary>
        private static string RowPath(TaskAwardCollection collection, RowKey key)
        {
            if (collection.Shape == TaskCollectionShape.Records)
            {
                return string.Empty;
            }
            string path = collection.Path;
            // Ordinal search, because the placeholder is literal text.
            int first = path.IndexOf("[*]", StringComparison.Ordinal);
            path = path.Substring(0, first) + "[" + key.Index0.ToString(CultureInfo.InvariantCulture)
                   + "]" + path.Substring(first + 3);
            int second = path.IndexOf("[*]", StringComparison.Ordinal);
            return second < 0 ? path
                              : path.Substring(0, second) + "[" + key.Index1.ToString(CultureInfo.InvariantCulture)
                                + "]" + path.Substring(second + 3);
        }

        internal PrisarenOperationException Unknown(string table, string column)
        {
            // A column a later version introduces names the version rule; an excluded member names its
            // exclusion; anything else stays an ordinary unknown-column refusal.
            TaskFieldFirstVersion firstVersion = TaskFieldFirstVersions.Resolve(table, column);
            if (firstVersion != null)
            {
                return TaskWriteRules.Absent(Version, table, firstVersion.Column, firstVersion.FirstVersion)
                    .ToException(table, firstVersion.Column);
            }
            // An exclusion matches either the raw member name or the column name derived from it,
            // ignoring case.
            foreach (TaskFieldExclusion exclusion in TaskFieldExclusions.All)
            {
                if (string.Equals(exclusion.Member, column, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(TaskFieldNaming.Derive(exclusion.Member), column, StringComparison.OrdinalIgnoreCase))
                {
                    return TaskWriteRules.Excluded(table, column, exclusion).ToException(table, column);
                }
            }
            // A caller who wrote a member name instead of its published column name is told the
            // column it is published as.
            foreach (TaskPublishedField field in _tables.Fields)
            {
                if (string.Equals(field.Table, table, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(field.Member, column, StringComparison.OrdinalIgnoreCase))
                {
                    return new PrisarenOperationException(PrisarenErrorCode.FieldUnsupported, "Table '" + table
                        + "' has no column '" + column + "'. " + field.Owner + "." + field.Member + " is "
                        + "published as column '" + field.Column + "'.");
                }
            }
            // The fallback names the version and points to the schema listing of this table.
            return new PrisarenOperationException(PrisarenErrorCode.FieldUnsupported, "Table '" + table + "' has no column '"
                + column + "' on " + TaskCatalogText.At(Version) + ". List its columns with "
                + "prisaren_describe_schema(table='" + table + "').");
        }

        /// <summary>
        /// Collects every award block of the quest and picks the one whose path equals the key's
        /// exactly, using ordinal, case-sensitive matching. With no match, the stale error lists
        /// the paths that do exist, or "none".
        /// </summary>
        private static TaskAwardBlock FindBlock(tasks.ATaskTempl quest, RowKey key)
        {
            List<TaskAwardBlock> blocks = new List<TaskAwardBlock>();
            TaskGraphInventory.CollectAwardBlocks(quest, blocks);
            foreach (TaskAwardBlock found in blocks)
            {
                if (string.Equals(found.Path, key.AwardPath, StringComparison.Ordinal))
                {
                    return found;
                }
            }
            List<string> paths = new List<string>();
            foreach (TaskAwardBlock found in blocks) { paths.Add(found.Path); }
            throw Stale("Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " stores no award block '"
                        + key.AwardPath + "'. Its blocks: " + (paths.Count == 0 ? "none" : string.Join(", ", paths.ToArray()))
                        + ". Scale entries are added by structural quest edits (package A4).");
        }

        /// <summary>
        /// Shows the row's coordinates as the key carries them, adding the second index only when
        /// the child collection has one, for example "[2, 5]".
        /// </summary>
        private static PrisarenOperationException MissingRow(RowKey key)
        {
            return Stale(key.Table + " has no row at " + key.AwardPath + (key.Scope == null ? string.Empty : " " + key.Scope)
                         + " [" + key.Index0.ToString(CultureInfo.InvariantCulture)
                         + (key.Child != null && key.Child.Collection.IndexColumns.Count > 1
                            ? ", " + key.Index1.ToString(CultureInfo.InvariantCulture) : string.Empty)
                         + "], or the row stores no value in this column. Scalar writes change existing entries "
                         + "only; entries are added and removed by structural quest edits (package A4).");
        }

        /// <summary>
        /// Stale-locator errors are tagged phase=plan and declare no effects.
        /// </summary>
        private static PrisarenOperationException Stale(string message)
        {
            return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.StaleLocator, message,
                new Dictionary<string, string>(StringComparer.Ordinal) { { "phase", "plan" } }, null,
                PrisarenEffects.None, null, null, null, null, null, null, null, null));
        }

        private static long RequireInt(string table, IReadOnlyList<string> columns, IReadOnlyList<PrisarenValue> values,
                                       string column)
        {
            PrisarenValue value = Key(table, columns, values, column);
            // A wrong value kind in a key column is reported as stale, the same as a missing key
            // column.
            if (value.Kind != PrisarenValueKind.Integer) { throw Stale("Key column '" + column + "' of " + table + " is an "
                                                                  + "integer; the locator carries " + value.Kind + "."); }
            return value.AsInt64;
        }

        private static string RequireText(string table, IReadOnlyList<string> columns, IReadOnlyList<PrisarenValue> values,
                                          string column)
        {
            PrisarenValue value = Key(table, columns, values, column);
            if (value.Kind != PrisarenValueKind.Text) { throw Stale("Key column '" + column + "' of " + table + " is text; "
                                                               + "the locator carries " + value.Kind + "."); }
            return value.AsString;
        }

        private static PrisarenValue Key(string table, IReadOnlyList<string> columns, IReadOnlyList<PrisarenValue> values,
                                    string column)
        {
            // The loop stops at the shorter of the two lists, so a column name with no matching
            // value counts as missing. With duplicate names, ignoring case, the first one wins.
            for (int i = 0; i < columns.Count && i < values.Count; i++)
            {
                if (string.Equals(columns[i], column, StringComparison.OrdinalIgnoreCase))
                {
                    return values[i];
                }
            }
            throw Stale("A row of " + table + " is identified by '" + column + "', which the locator does not carry.");
        }

        /// <summary>The value a column already holds within one staged write, or <c>null</c> when no
        /// earlier write touches it — the "before" is then measured from the quest's own storage.</summary>
        private static PrisarenValue? Staged(IReadOnlyList<PrisarenFieldValue> current, string column)
        {
            // Staged values are matched ignoring case, and the first occurrence wins.
            if (current == null) { return null; }
            for (int i = 0; i < current.Count; i++)
            {
                if (string.Equals(current[i].Column, column, StringComparison.OrdinalIgnoreCase))
                {
                    return current[i].Value;
                }
            }
            return null;
        }

        // ---- binding ---------------------------------------------------------------------------

        private static Slot Bind(tasks.ATaskTempl quest, TaskFieldAddress address)
        {
            // A key holding only the table and award path is enough here, because Bind needs only
            // the block and not the child schema.
            RowKey key = new RowKey(address.Table, null, address.AwardPath);
            TaskAwardBlock block = FindBlock(quest, key);
            // Scale-entry addresses are rooted at the block's scale object and all others at its
            // award object. The concrete path was built by the resolvers for that same root.
            object root = address.ScaleEntry ? (object)block.Scale : block.Award;
            if (root == null)
            {
                throw Stale(address?.ToString() + " no longer exists in quest "
                            + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
            }
            // A missing root and a missing step along the path both report as stale, with the
            // address and the quest id.
            return Locate(root, address.ConcretePath, () => Stale(address?.ToString()
                                                                  + " no longer exists in quest "
                                                                  + quest.m_ID.ToString(CultureInfo.InvariantCulture) + "."));
        }

        /// <summary>Resolves a mutator path — dotted member names with <c>[i]</c> indexing — onto a slot.</summary>
        internal static Slot Locate(object root, string path, Func<Exception> missing)
        {
            // Walks one dotted segment per step. Each segment names a member and may add any
            // number of [i] indexes, so A[1][2].B resolves member A, then element 1, then element
            // 2, then member B.
            object current = root;
            string[] parts = path.Split('.');
            for (int p = 0; p < parts.Length; p++)
            {
                string token = parts[p];
                bool last = p == parts.Length - 1;
                int bracket = token.IndexOf('[');
                string name = bracket < 0 ? token : token.Substring(0, bracket);

                ParserMember member = null;
                // Member names are matched ordinally, case-sensitive, among the ParserMembers of
                // the current object's runtime type.
                foreach (ParserMember candidate in ParserMembers.Of(current.GetType()))
                {
                    if (string.Equals(candidate.Name, name, StringComparison.Ordinal))
                    {
                        member = candidate;
                        break;
                    }
                }
                if (member == null)
                {
                    throw new InvalidOperationException(current.GetType().Name + " has no member " + name + " (path "
                                                        + path + ").");
                }
                // Setting a member of a boxed struct would change only the box and not the graph,
                // so value-type owners are refused.
                if (current.GetType().IsValueType)
                {
                    throw new InvalidOperationException(current.GetType().Name + " is a value type; path " + path
                                                        + " cannot be written in place.");
                }

                // A final segment without indexes becomes a member slot. A segment in the middle
                // steps into the member's value, and a null there counts as a missing row.
                if (bracket < 0)
                {
                    if (last)
                    {
                        return new Slot(current, member);
                    }
                    current = member.Get(current) ?? throw missing();
                    continue;
                }

                // The member holding the array is read once, then each index steps one level
                // deeper.
                object container = member.Get(current);
                while (bracket >= 0)
                {
                    int close = token.IndexOf(']', bracket);
                    // The index text is parsed with the invariant culture, matching how the
                    // resolvers format indexes.
                    int index = int.Parse(token.Substring(bracket + 1, close - bracket - 1), CultureInfo.InvariantCulture);
                    bracket = token.IndexOf('[', close);
                    Array holder = container as Array;
                    // A container that is not an array and an out-of-range index both report
                    // through the caller's missing factory.
                    if (holder == null || index < 0 || index >= holder.Length)
                    {
                        throw missing();
                    }
                    // Only the last index of the last segment becomes an array slot; earlier
                    // indexes step into nested elements.
                    if (last && bracket < 0)
                    {
                        return new Slot(holder, index);
                    }
                    container = holder.GetValue(index);
                }
                current = container ?? throw missing();
            }
            return new Slot(new object[] { current }, 0);
        }

        /// <summary>The column form of a value the decoder stored.</summary>
        internal static PrisarenValue ToValue(object stored)
        {
            // Null becomes the column NULL.
            if (stored == null)
            {
                return PrisarenValue.Null;
            }
            Type type = stored.GetType();
            // Enums become their numeric value.
            if (type.IsEnum)
            {
                return PrisarenValue.FromInt64(Convert.ToInt64(stored, CultureInfo.InvariantCulture));
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return PrisarenValue.FromBool((bool)stored);
                case TypeCode.UInt64: return PrisarenValue.FromUInt64((ulong)stored);
                // Floats widen to double, so 0.1f reads back as about 0.100000001490116 and not
                // 0.1. Char gives its code, unsigned 64-bit keeps its own kind, and every other
                // integer goes through Int64.
                case TypeCode.Single: return PrisarenValue.FromDouble((float)stored);
                case TypeCode.Double: return PrisarenValue.FromDouble((double)stored);
                case TypeCode.Char: return PrisarenValue.FromInt64((char)stored);
                default: return PrisarenValue.FromInt64(Convert.ToInt64(stored, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>The column value <paramref name="value"/> becomes in storage, and the column value
        /// that storage reads back as.</summary>
        internal object ToStored(TaskFieldAddress address, PrisarenValue value, out PrisarenValue physical)
        {
            return ToStored(Version, address, value, out physical);
        }

        internal static object ToStored(int version, TaskFieldAddress address, PrisarenValue value, out PrisarenValue physical)
        {
            // Enums are converted as their underlying integer type and boxed back into the enum at
            // the end.
            Type storage = address.Type;
            Type numeric = storage.IsEnum ? Enum.GetUnderlyingType(storage) : storage;
            string what = "Column '" + address.Column + "' of " + address.Table;
            // Stored members cannot hold NULL, so null and absent values are refused.
            if (value.IsNull || value.IsAbsent)
            {
                throw Invalid(address.Table, address.Column, what + " is a stored " + Describe(numeric)
                              + " and is never NULL in the file. Write the value that means 'nothing' for this "
                              + "field (usually 0), or leave the column out.");
            }

            object stored;
            switch (Type.GetTypeCode(numeric))
            {
                // Flags take booleans, or the integers 0 and 1 only; 2, for example, is refused.
                case TypeCode.Boolean:
                    if (value.Kind == PrisarenValueKind.Boolean) { stored = value.AsBool; break; }
                    if (value.Kind == PrisarenValueKind.Integer && (value.AsInt64 == 0 || value.AsInt64 == 1))
                    { stored = value.AsInt64 == 1; break; }
                    throw Invalid(address.Table, address.Column, what + " is a flag: it accepts true or false "
                                  + "(or 1 or 0); the value supplied is " + Show(value) + ".");
                case TypeCode.Single:
                case TypeCode.Double:
                    stored = ToFloating(address, numeric, value, what);
                    break;
                case TypeCode.SByte:
                    stored = (sbyte)Integral(address, value, sbyte.MinValue, sbyte.MaxValue, numeric, what);
                    break;
                case TypeCode.Byte:
                    stored = (byte)Integral(address, value, byte.MinValue, byte.MaxValue, numeric, what);
                    break;
                case TypeCode.Int16:
                    stored = (short)Integral(address, value, short.MinValue, short.MaxValue, numeric, what);
                    break;
                case TypeCode.UInt16:
                    stored = (ushort)Integral(address, value, ushort.MinValue, ushort.MaxValue, numeric, what);
                    break;
                case TypeCode.Int32:
                    stored = (int)Integral(address, value, int.MinValue, int.MaxValue, numeric, what);
                    break;
                case TypeCode.UInt32:
                    stored = (uint)Integral(address, value, uint.MinValue, uint.MaxValue, numeric, what);
                    break;
                case TypeCode.Int64:
                    stored = Integral(address, value, long.MinValue, long.MaxValue, numeric, what);
                    break;
                case TypeCode.UInt64:
                    // A UInt64 value is taken as is. Other kinds must be whole numbers from 0 to
                    // long.MaxValue, so -1 is refused by Integral's range check.
                    if (value.Kind == PrisarenValueKind.UInt64) { stored = value.AsUInt64; break; }
                    stored = checked((ulong)Integral(address, value, 0, long.MaxValue, numeric, what));
                    break;
                // Any other storage type, such as a string, is refused as a text column.
                default:
                    throw TaskWriteRules.Text(version, address.Table, address.Column).ToException(address.Table, address.Column);
            }

            // Enum.ToObject wraps the converted number in the member's enum type so the assignment
            // matches the member's declared type.
            if (storage.IsEnum)
            {
                stored = Enum.ToObject(storage, stored);
            }
            // physical is computed from the converted value, so it reflects rounding to storage:
            // 0.1 written to a float member reads back as about 0.100000001490116.
            physical = Projected(address, stored);
            return stored;
        }

        /// <summary>The column value a field reads back as once stored: an enum's ordinal, with a scale
        /// entry's <c>scale_threshold</c> floating rather than its integer storage.</summary>
        internal static PrisarenValue Projected(TaskFieldAddress address, object stored)
        {
            // A threshold stored as an integer, such as m_Counts or AwardCarrierHp, is reported as
            // a double, so every scale_threshold reads as one kind. An int 10 becomes 10.0.
            PrisarenValue value = ToValue(stored);
            return address.ScaleEntry && value.Kind != PrisarenValueKind.Double
                   && string.Equals(address.Column, "scale_threshold", StringComparison.OrdinalIgnoreCase)
                ? PrisarenValue.FromDouble(Convert.ToDouble(stored, CultureInfo.InvariantCulture)) : value;
        }

        /// <summary>
        /// Normalises any numeric kind to long, then checks the target's range. Doubles and
        /// decimals must be whole, so 3.0 is accepted as 3 and 3.5 is refused. Text, booleans and
        /// other kinds are refused outright.
        /// </summary>
        private static long Integral(TaskFieldAddress address, PrisarenValue value, long minimum, long maximum,
                                     Type storage, string what)
        {
            long number;
            switch (value.Kind)
            {
                case PrisarenValueKind.Integer: number = value.AsInt64; break;
                case PrisarenValueKind.UInt64:
                    // A UInt64 above long.MaxValue fits none of the ranges checked here, so it is
                    // reported as out of range.
                    if (value.AsUInt64 > long.MaxValue) { throw Range(address, value, minimum, maximum, storage, what); }
                    number = (long)value.AsUInt64;
                    break;
                case PrisarenValueKind.Double:
                    double floating = value.AsDouble;
                    if (double.IsNaN(floating) || double.IsInfinity(floating) || Math.Truncate(floating) != floating
                        || floating < (double)long.MinValue || floating > (double)long.MaxValue)
                    {
                        throw Invalid(address.Table, address.Column, what + " stores a whole number (" + Describe(storage)
                                      + "); the value supplied is " + Show(value) + ". Round it explicitly.");
                    }
                    number = (long)floating;
                    break;
                case PrisarenValueKind.Decimal:
                    decimal exact = value.AsDecimal;
                    if (decimal.Truncate(exact) != exact || exact < long.MinValue || exact > long.MaxValue)
                    {
                        throw Invalid(address.Table, address.Column, what + " stores a whole number (" + Describe(storage)
                                      + "); the value supplied is " + Show(value) + ". Round it explicitly.");
                    }
                    number = (long)exact;
                    break;
                default:
                    throw Invalid(address.Table, address.Column, what + " stores a whole number (" + Describe(storage)
                                  + "); the value supplied is " + Show(value) + ".");
            }
            // Checks the target's range, so 300 written to a byte member is refused with its
            // limits of 0 to 255.
            return number < minimum || number > maximum ? throw Range(address, value, minimum, maximum, storage, what) : number;
        }

        /// <summary>
        /// Every numeric kind widens to double, and integers above 2^53 round in that step. NaN and
        /// infinities are refused. Double members keep the value. For float members, a magnitude
        /// above float.MaxValue is refused (1e39, for example), while a tiny value such as 1e-50
        /// narrows to 0.
        /// </summary>
        private static object ToFloating(TaskFieldAddress address, Type storage, PrisarenValue value, string what)
        {
            double number;
            switch (value.Kind)
            {
                case PrisarenValueKind.Double: number = value.AsDouble; break;
                case PrisarenValueKind.Integer: number = value.AsInt64; break;
                case PrisarenValueKind.UInt64: number = value.AsUInt64; break;
                case PrisarenValueKind.Decimal: number = (double)value.AsDecimal; break;
                default: throw Invalid(address.Table, address.Column, what + " stores a number ("
                                       + Describe(storage) + "); the value supplied is " + Show(value) + ".");
            }
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                throw Invalid(address.Table, address.Column, what + " stores a finite number; the value supplied is "
                              + Show(value) + ".");
            }
            if (storage == typeof(double))
            {
                return number;
            }
            if (Math.Abs(number) > float.MaxValue)
            {
                throw Invalid(address.Table, address.Column, what + " is a 32-bit float; " + Show(value)
                              + " is outside its range.");
            }
            return (float)number;
        }

        private static PrisarenOperationException Range(TaskFieldAddress address, PrisarenValue value, long minimum, long maximum,
                                                   Type storage, string what)
        {
            return Invalid(address.Table, address.Column, what + " is stored as " + Describe(storage) + " and accepts "
                           + minimum.ToString(CultureInfo.InvariantCulture) + " to " + maximum.ToString(CultureInfo.InvariantCulture)
                           + "; the value supplied is " + Show(value) + ".");
        }

        /// <summary>
        /// Parameter errors carry phase=plan plus table and field details, and declare no effects.
        /// </summary>
        private static PrisarenOperationException Invalid(string table, string column, string message)
        {
            return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.InvalidParameter, message,
                new Dictionary<string, string>(StringComparer.Ordinal) { { "phase", "plan" }, { "table", table },
                    { "field", column } }, null, PrisarenEffects.None, null, null, null, null, null, null, null, null));
        }

        /// <summary>
        /// Readable names of storage widths; non-primitive types fall back to the type name.
        /// </summary>
        private static string Describe(Type storage)
        {
            switch (Type.GetTypeCode(storage))
            {
                case TypeCode.Boolean: return "flag";
                case TypeCode.SByte: return "signed 8-bit integer";
                case TypeCode.Byte: return "unsigned 8-bit integer";
                case TypeCode.Int16: return "signed 16-bit integer";
                case TypeCode.UInt16: return "unsigned 16-bit integer";
                case TypeCode.Int32: return "signed 32-bit integer";
                case TypeCode.UInt32: return "unsigned 32-bit integer";
                case TypeCode.Int64: return "signed 64-bit integer";
                case TypeCode.UInt64: return "unsigned 64-bit integer";
                case TypeCode.Single: return "32-bit float";
                case TypeCode.Double: return "64-bit float";
                default: return storage.Name;
            }
        }

        /// <summary>
        /// Text is shown quoted; other values are shown with their kind.
        /// </summary>
        private static string Show(PrisarenValue value)
        {
            return value.Kind == PrisarenValueKind.Text ? "the text '" + value.AsString + "'"
                                                     : value.Kind + " " + value.ToString();
        }

        // ---- the safety proof --------------------------------------------------------------------

        /// <summary>
        /// Refuses the batch unless it round-trips on this version: the batch applied to a decoded copy must
        /// serialize, read back, and compare cell-for-cell and byte-for-byte with an unedited decoded copy.
        /// </summary>
        private void Verify(tasks.ATaskTempl quest, List<Edit> edits, byte[] live)
        {
            // edits[0]'s address labels every refusal raised here.
            TaskFieldAddress target = edits[0].Address;
            tasks.ATaskTempl baseline;
            tasks.ATaskTempl staged;
            try
            {
                // Two independent decodes of the same bytes. baseline stays unedited, and staged
                // receives the edits, so assignments in this method never reach the quest passed
                // in.
                baseline = Parse(live, quest);
                staged = Parse(live, quest);
            }
            catch (Exception unloadable) when (!(unloadable is PrisarenOperationException))
            {
                // A record that does not read back from its own bytes cannot be verified, so any
                // edit of it is refused as unproven. Operation exceptions are left to pass through
                // unchanged.
                throw Unproven(target, "the quest record does not read back from its own serialization on "
                               + TaskCatalogText.At(Version) + " (" + unloadable.GetType().Name + ": "
                               + unloadable.Message + "), so no edit of it can be verified");
            }

            foreach (Edit edit in edits)
            {
                // The undo actions returned by these assignments are discarded, since staged is
                // thrown away.
                Bind(staged, edit.Address).Assign(edit.Stored, edit.Address);
            }

            byte[] after;
            try
            {
                after = Serialize(staged, target);
            }
            catch (Exception refused)
            {
                // A narrow edit the writer rejects states its own finding; anything else is unsafe to
                // write at all.
                if (refused is PrisarenOperationException)
                {
                    // When the writer rejects the record with an operation exception and some edit
                    // targets a field measured as Narrow, the last such edit is blamed as wider
                    // than this version stores.
                    Edit narrow = null;
                    foreach (Edit edit in edits)
                    {
                        if (edit.Address.Field?.Evidence.State == TaskFieldState.Narrow) { narrow = edit; }
                    }
                    if (narrow != null)
                    {
                        throw Invalid(narrow.Address.Table, narrow.Address.Column, "Column '" + narrow.Address.Column
                            + "' of " + narrow.Address.Table + " is stored narrower than its "
                            + Describe(narrow.Address.Type) + " on " + TaskCatalogText.At(Version) + " ("
                            + narrow.Address.Field.Evidence.Detail + "). The writer rejects " + narrow.Physical
                            + ": the value is outside the width this version stores.");
                    }
                }
                // Any other rejection by the writer makes the whole batch unsafe.
                throw Unsafe(target, "the writer rejects the edited record: " + refused.Message);
            }

            // before is written from the unedited decode rather than reusing the live bytes, so
            // both arrays come from decoded objects written the same way.
            byte[] before = Serialize(baseline, target);

            tasks.ATaskTempl decoded;
            try
            {
                // The edited bytes are decoded with staged as the realignment seed.
                decoded = Parse(after, staged);
            }
            catch (Exception torn) when (!(torn is PrisarenOperationException))
            {
                throw Unsafe(target, "the edited record does not read back (" + torn.GetType().Name + ": "
                             + torn.Message + ")");
            }

            // A conditionally stored column must read back as the value written; where it does not, the
            // value is not stored at this row.
            foreach (Edit edit in edits)
            {
                // Only fields whose evidence is marked conditional are read back. A binding that
                // fails with an operation exception is skipped.
                if (edit.Address.Field?.Evidence.Conditional != true) { continue; }
                object read;
                try
                {
                    read = Bind(decoded, edit.Address).Get();
                }
                catch (PrisarenOperationException)
                {
                    continue;
                }
                // A conditional field that reads back something other than the value written is
                // refused as not stored at this row. The refusal names the child table storing it,
                // when this version has that table.
                if (!ToValue(read).Equals(edit.Physical))
                {
                    TaskAwardCollection stored = TaskAwardCollections.StoredUnder(edit.Address.Field.Evidence.Member);
                    throw TaskWriteRules.NotStoredHere(Version, edit.Address.Table, edit.Address.Column,
                            edit.Address.QuestId, edit.Address.AwardPath,
                            stored != null && _tables.FindChild(stored.Table) != null ? stored.Table : null)
                        .ToException(edit.Address.Table, edit.Address.Column);
                }
            }
            // Compares every cell of the unedited and the re-decoded edited copy; a non-null
            // result is the finding that refuses the batch.
            string finding = TaskWriteVerification.CompareCells(_tables, baseline, decoded, edits);
            if (finding != null)
            {
                throw Unsafe(target, finding);
            }

            // Byte-for-byte against the unedited copy's serialization.
            string proven = TaskWriteVerification.CompareBytes(before, after, edits);
            if (proven != null)
            {
                throw Unsafe(target, proven);
            }
        }

        private byte[] Serialize(tasks.ATaskTempl quest, TaskFieldAddress address)
        {
            try
            {
                // The writer is created with leaveOpen true, so disposing it flushes into the
                // stream while ToArray can still run after.
                using (MemoryStream save = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(save, System.Text.Encoding.UTF8, true))
                    {
                        // Writes with this mutator's version layout. Any failure other than an
                        // operation exception becomes an unsafe refusal for address.
                        quest.Write(Version, writer, true);
                    }
                    return save.ToArray();
                }
            }
            catch (Exception failure) when (!(failure is PrisarenOperationException))
            {
                throw Unsafe(address, "the quest record cannot be serialized for " + TaskCatalogText.At(Version)
                             + " (" + failure.GetType().Name + ": " + failure.Message + ")");
            }
        }

        // The seed's PwStr realignment sequence is active around the decode.
        private tasks.ATaskTempl Parse(byte[] bytes, tasks.ATaskTempl seed = null)
        {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Without a seed no realignment sequence is begun, and null is passed to both the
                // decoder and the end call.
                object realigned = seed == null
                    ? null : (object)tasks.ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
                try
                {
                    return new tasks.ATaskTempl(Version, reader, 0, (ILogger)null, 0, realigned);
                }
                finally
                {
                    // The sequence is ended even when decoding throws.
                    tasks.ATaskTempl.EndPwstrRealignmentSequence(realigned);
                }
            }
        }

        /// <summary>
        /// Used for failures after the edit was tried on a copy. The message states that nothing
        /// changed and tells the caller not to retry.
        /// </summary>
        private PrisarenOperationException Unsafe(TaskFieldAddress address, string finding)
        {
            return new TaskWriteRefusal("WRITER_UNSAFE", PrisarenErrorCode.IntegrityRisk, "The write of "
                + (address == null ? null : address.ToString()) + " was applied to a detached copy of the quest "
                + "and did not verify on " + TaskCatalogText.At(Version) + ": " + finding
                + ". Nothing was changed: this record could not be written safely; report it rather than retrying.")
                .ToException(address.Table, address.Column);
        }

        /// <summary>
        /// Used when the record cannot be verified at all, before any edit is tried.
        /// </summary>
        private PrisarenOperationException Unproven(TaskFieldAddress address, string finding)
        {
            return new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.IntegrityRisk, "The write of "
                + (address == null ? null : address.ToString()) + " fails verification: " + finding
                + ". Nothing was changed.").ToException(address.Table, address.Column);
        }

        /// <summary>One addressed storage member the mutator knows how to write: member access plus the
        /// indexing along the way. Arrays need this explicit form because an array element cannot be
        /// returned by reference through reflection, yet its assignment is ordinary.</summary>
        internal sealed class Slot
        {
            /// <summary>
            /// _owner is the object holding the member, or the array itself. A null _member marks
            /// the array form, and _index is used only there.
            /// </summary>
            private readonly object _owner;
            private readonly ParserMember _member;
            private readonly int _index;

            public Slot(object owner, ParserMember member)
            {
                _owner = owner;
                _member = member;
                Type = member.Type;
            }

            /// <summary>
            /// Array slots take the array's element type, so values assigned must match that type.
            /// </summary>
            public Slot(Array array, int index)
            {
                _owner = array;
                _index = index;
                Type = array.GetType().GetElementType();
            }

            public Type Type { get; private set; }

            public object Get()
            {
                return _member != null ? _member.Get(_owner) : ((Array)_owner).GetValue(_index);
            }

            /// <summary>Stores <paramref name="value"/> and returns how to take the edit back out.</summary>
            public Action Assign(object value, TaskFieldAddress address)
            {
                // The old value is read before the set, so the returned undo restores exactly what
                // was there.
                object old = Get();
                Action revert;
                if (_member != null)
                {
                    object owner = _owner;
                    ParserMember member = _member;
                    member.Set(owner, value);
                    revert = () => member.Set(owner, old);
                    // A flag with a raw twin keeps the twin in step with it; reverting restores both.
                    ParserMember twin = Twin(owner, address);
                    // Twin sync applies only to bool values. Clearing the flag zeroes a non-zero
                    // twin, and setting it writes 1 to a zero twin. A twin that already agrees is
                    // left alone, so setting true while the twin holds 4 keeps 4.
                    if (twin != null && value is bool)
                    {
                        bool set = (bool)value;
                        object oldTwin = twin.Get(owner);
                        // A null twin counts as clear.
                        bool twinClear = Convert.ToInt64(oldTwin ?? (object)0, CultureInfo.InvariantCulture) == 0;
                        if (!set && !twinClear)
                        {
                            // ChangeType builds the 0 or 1 in the twin's own type.
                            twin.Set(owner, Convert.ChangeType(0, twin.Type, CultureInfo.InvariantCulture));
                        }
                        else if (set && twinClear)
                        {
                            twin.Set(owner, Convert.ChangeType(1, twin.Type, CultureInfo.InvariantCulture));
                        }
                        Action inner = revert;
                        // The combined undo restores the twin first, then the flag.
                        revert = () => { twin.Set(owner, oldTwin); inner(); };
                    }
                }
                else
                {
                    Array array = (Array)_owner;
                    int index = _index;
                    array.SetValue(value, index);
                    // The array element is restored by index; the array reference itself is not
                    // replaced.
                    revert = () => array.SetValue(old, index);
                }
                return revert;
            }

            private static ParserMember Twin(object owner, TaskFieldAddress address)
            {
                // RawTwin may be a dotted path; only its last segment is looked up, ordinally,
                // among the members of the same owner. Missing evidence, a missing RawTwin or a
                // missing member all mean no twin.
                string raw = address.Field?.Evidence.RawTwin;
                if (raw == null) { return null; }
                int dot = raw.LastIndexOf('.');
                string leaf = dot < 0 ? raw : raw.Substring(dot + 1);
                foreach (ParserMember candidate in ParserMembers.Of(owner.GetType()))
                {
                    if (string.Equals(candidate.Name, leaf, StringComparison.Ordinal)) { return candidate; }
                }
                return null;
            }
        }

        /// <summary>One column the batch assigns, carried through binding, storage, and verification.</summary>
        internal sealed class Edit
        {
            /// <summary>
            /// Stored is the typed value assigned to storage. Physical is how it reads back as a
            /// column value, and it is used for change detection, receipts and the conditional
            /// read-back.
            /// </summary>
            public Edit(TaskFieldAddress address, object stored, PrisarenValue physical)
            {
                Address = address;
                Stored = stored;
                Physical = physical;
            }

            public TaskFieldAddress Address { get; private set; }

            public object Stored { get; private set; }

            public PrisarenValue Physical { get; private set; }
        }

        /// <summary>The identity a write addresses: the table, the award block, and the list
        /// coordinates, every value held as the locator carries it.</summary>
        private sealed class RowKey
        {
            /// <summary>
            /// Table, Child and AwardPath are fixed at construction. ReadKey fills in scope and
            /// indexes afterwards, and for task_awards rows they keep their defaults of null and 0.
            /// </summary>
            public RowKey(string table, TaskAwardChildSchema child, string awardPath)
            {
                Table = table;
                Child = child;
                AwardPath = awardPath;
            }

            public string Table { get; private set; }

            public TaskAwardChildSchema Child { get; private set; }

            public string AwardPath { get; private set; }

            public string Scope { get; set; }

            /// <summary>
            /// The scope's position in the collection's Scopes; it is negative only while a lookup
            /// finds no match.
            /// </summary>
            public int ScopeIndex { get; set; }

            public int Index0 { get; set; }

            public int Index1 { get; set; }
        }
    }
}
