/*
 * Turns quest records into row sets, one per root collection table, and checks award-table edits
 * by comparing two captured images. TaskRootTablesProjection counts live and opaque quests once
 * when built. It then builds each table's rows on first request from the non-opaque quests and
 * caches them, and every row source it opens shares that cached array and one coverage gap.
 * TaskAwardImage holds every award-table row of one quest as mutable cell arrays: a copy takes
 * list inserts, deletes and cell sets, and Compare returns the first mismatch with another image,
 * or null. TaskStructureRules words refusals, and TaskTalkPlan and TaskTalkReceipt carry one talk
 * edit and its outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The table layer over the quest records: one row set per root collection table, built on
    /// first use and kept. Opaque quest records contribute no rows and are reported as a coverage gap.
    /// </summary>
    public sealed class TaskRootTablesProjection
    {
        /// <summary>
        /// The list is kept by reference and walked again by Rows on every cache miss, while
        /// Quests, OpaqueQuests and the gap are fixed once in the constructor.
        /// </summary>
        private readonly IReadOnlyList<tasks.ATaskTempl> _quests;
        /// <summary>
        /// Null when no quest is opaque; otherwise the same instance goes to every row source this
        /// projection opens.
        /// </summary>
        private readonly PrisarenCoverageGap _gap;
        /// <summary>
        /// Cache of built rows keyed by table name, ignoring case; it is filled by Rows and never
        /// cleared, so each table is built at most once per instance.
        /// </summary>
        private readonly Dictionary<string, TaskRootRow[]> _rows =
            new Dictionary<string, TaskRootRow[]>(StringComparer.OrdinalIgnoreCase);

        internal TaskRootTablesProjection(TaskRootTables schema,
                                          IReadOnlyList<tasks.ATaskTempl> quests,
                                          long generation)
        {
            Schema = schema;
            _quests = quests;
            Generation = generation;
            // Only the first 32 opaque ids are kept as identities, but opaqueCount keeps counting:
            // 40 opaque quests give OpaqueQuests 40 and 32 omitted identities.
            var opaque = new List<long>();
            var live = 0;
            var opaqueCount = 0;
            for (var i = 0; i < quests.Count; i++)
            {
                var quest = quests[i];
                // Null slots are neither live nor opaque, so they count toward neither figure in
                // the gap message.
                if (quest == null) continue;
                live++;
                if (!quest.IsOpaqueRecord) continue;
                opaqueCount++;
                // An opaque record has to be an ATaskTemplFixedData to give its m_ID; any other
                // type makes this cast throw InvalidCastException.
                if (opaque.Count < 32) opaque.Add(((tasks.ATaskTemplFixedData)quest).m_ID);
            }
            Quests = live;
            OpaqueQuests = opaqueCount;
            // With 3 opaque records among 120 live ones, the message begins "3 of 120 quest
            // record(s) are opaque", and CandidateTotal is 3 with SearchableTotal 120.
            _gap = opaqueCount == 0
                ? null
                : new PrisarenCoverageGap(
                    opaqueCount.ToString(CultureInfo.InvariantCulture) + " of " +
                    live.ToString(CultureInfo.InvariantCulture) + " quest record(s) are opaque: their " +
                    "collections were not decoded and have no rows in any quest collection table. A " +
                    "zero-result search over those quests is not a measured absence.",
                    CandidateTotal: opaqueCount,
                    SearchableTotal: live,
                    OmittedIdentities: opaque);
        }

        public TaskRootTables Schema { get; }

        public IReadOnlyList<PrisarenTable> Tables => Schema.Tables;

        public long Generation { get; }
        public int Quests { get; }
        public int OpaqueQuests { get; }

        public bool Handles(string table) => Schema.Handles(table);

        /// <summary>
        /// Asking for the count builds and caches the table's rows if they are not cached yet, just
        /// as opening rows does.
        /// </summary>
        public int RowCount(string table) => Rows(Child(table)).Length;

        /// <summary>
        /// Sources opened here carry the generation passed to the constructor.
        /// </summary>
        public IPrisarenRowSource OpenRows(string table) => OpenRows(table, Generation);

        /// <summary>
        /// The generation given here only stamps the source and the locators it makes; the rows are
        /// the same cached array whatever the generation is.
        /// </summary>
        public IPrisarenRowSource OpenRows(string table, long generation)
        {
            var child = Child(table);
            return new TaskRootRowSource(child, Rows(child), generation, _gap);
        }

        /// <summary>
        /// Resolves a table name through the schema. A null name throws ArgumentNullException, and
        /// a name the schema does not know throws ArgumentException that quotes the schema version.
        /// </summary>
        private TaskRootChildSchema Child(string table)
        {
            if (table == null) throw new ArgumentNullException(nameof(table));
            var c = Schema.FindChild(table);
            if (c == null)
                throw new ArgumentException("No root collection table named '" + table + "' on tasks v" +
                                            Schema.Version.ToString(CultureInfo.InvariantCulture) + ".",
                    nameof(table));
            return c;
        }

        private TaskRootRow[] Rows(TaskRootChildSchema child)
        {
            // The cache is keyed by the schema's own table name, so requests that spell one table
            // differently still share one built array.
            if (_rows.TryGetValue(child.Table.Name, out var memo)) return memo;
            var list = new List<TaskRootRow>();
            for (var q = 0; q < _quests.Count; q++)
            {
                var quest = _quests[q];
                // Null and opaque quests add no rows; that absence is what the coverage gap
                // reports.
                if (quest == null || quest.IsOpaqueRecord) continue;
                // Collect appends to the shared list, so rows appear grouped in quest order.
                child.Collect(quest, list);
            }
            memo = list.ToArray();
            _rows[child.Table.Name] = memo;
            return memo;
        }
    }

    /// <summary>
    /// Read view over a cached row array. Dispose only sets a flag; afterwards RowCount, ReadRow
    /// and GetLocator throw SnapshotExpired, while Table, DocumentGeneration and CoverageGap still
    /// answer.
    /// </summary>
    internal sealed class TaskRootRowSource : IPrisarenRowSource, IPrisarenCoverageGapSource
    {
        private readonly TaskRootChildSchema _schema;
        private readonly TaskRootRow[] _rows;
        private readonly long _generation;
        private bool _disposed;

        public TaskRootRowSource(TaskRootChildSchema schema, TaskRootRow[] rows,
                                 long generation, PrisarenCoverageGap gap)
        {
            _schema = schema;
            _rows = rows;
            _generation = generation;
            CoverageGap = gap;
        }

        public PrisarenCoverageGap CoverageGap { get; }
        public string Table => _schema.Table.Name;
        public int RowCount { get { Check(); return _rows.Length; } }

        public long DocumentGeneration => _generation;

        public void ReadRow(int rowIndex, IReadOnlyList<int> columns, PrisarenValue[] destination)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _rows.Length) throw new ArgumentOutOfRangeException(nameof(rowIndex));
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            // The destination may be longer than the column list; slots past columns.Count are
            // left as they were.
            if (destination.Length < columns.Count) throw new ArgumentException("Destination is shorter than the column list.", nameof(destination));

            var row = _rows[rowIndex];
            var readers = _schema.Readers;
            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                // The unsigned cast turns a negative ordinal into a huge one, so both -1 and an
                // ordinal past the last reader read as Null instead of throwing.
                destination[i] = (uint)c < (uint)readers.Length ? readers[c](row) : PrisarenValue.Null;
            }
        }

        public PrisarenRecordLocator GetLocator(int rowIndex)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _rows.Length) throw new ArgumentOutOfRangeException(nameof(rowIndex));
            var row = _rows[rowIndex];
            // The key is built from the schema's key columns in their declared order; each name is
            // resolved to an ordinal and read through the same readers ReadRow uses.
            var keyColumns = _schema.KeyColumns;
            var key = new PrisarenValue[keyColumns.Length];
            var readers = _schema.Readers;
            for (var i = 0; i < keyColumns.Length; i++)
                key[i] = readers[_schema.Table.IndexOfColumn(keyColumns[i])](row);
            return TaskRootTables.ChildLocator(_schema, key, _generation);
        }

        /// <summary>
        /// Disposing neither frees nor clears the shared rows; it only blocks this source's reads.
        /// </summary>
        public void Dispose() => _disposed = true;

        private void Check()
        {
            if (_disposed)
                throw new PrisarenOperationException(PrisarenErrorCode.SnapshotExpired, "Row access outside the operation slice that opened it.");
        }
    }

    /// <summary>
    /// Every row of every award table of one quest record, captured so that an edit can be applied
    /// to a copy and compared with what the record reads back.
    /// </summary>
    internal sealed class TaskAwardImage
    {
        /// <summary>
        /// Kept so that a copy and Compare use the same table and child descriptions as the
        /// capture.
        /// </summary>
        private readonly TaskAwardTables _tables;
        /// <summary>
        /// One list of rows per award table, keyed by name without regard to case; every row is a
        /// cell array in table column order, and the edit methods change these arrays in place.
        /// </summary>
        private readonly Dictionary<string, List<PrisarenValue[]>> _rows =
            new Dictionary<string, List<PrisarenValue[]>>(StringComparer.OrdinalIgnoreCase);

        private TaskAwardImage(TaskAwardTables tables)
        {
            _tables = tables;
        }

        public static TaskAwardImage Capture(TaskAwardTables tables, tasks.ATaskTempl record)
        {
            var image = new TaskAwardImage(tables);
            // One quest, the whole record: the inventory is flattened from that single quest and
            // projected into every award table.
            var projection = TaskGraphProjector.ProjectAwardTables(TaskGraphInventory.Flatten(new[] { record }), tables, 0L);
            foreach (var table in tables.Tables)
            {
                var columns = new int[table.Columns.Count];
                // An identity column list, 0 to n-1, so every column is read in table order.
                for (var i = 0; i < columns.Length; i++) columns[i] = i;
                var rows = new List<PrisarenValue[]>();
                // Each source is disposed as soon as its table is read, and the cell arrays it
                // filled remain in the image.
                using (var source = projection.OpenRows(table.Name))
                    for (var r = 0; r < source.RowCount; r++)
                    {
                        var cells = new PrisarenValue[columns.Length];
                        source.ReadRow(r, columns, cells);
                        rows.Add(cells);
                    }
                image._rows[table.Name] = rows;
            }
            return image;
        }

        /// <summary>
        /// A table missing from the image throws KeyNotFoundException; Capture stores every table
        /// in the set, even when it has no rows.
        /// </summary>
        public IReadOnlyList<PrisarenValue[]> Rows(string table) => _rows[table];

        /// <summary>
        /// Each cell array is cloned, so edits that replace cells or add and remove rows on the
        /// copy leave the original image as it was.
        /// </summary>
        public TaskAwardImage Copy()
        {
            var copy = new TaskAwardImage(_tables);
            foreach (var pair in _rows)
            {
                var rows = new List<PrisarenValue[]>(pair.Value.Count);
                foreach (var row in pair.Value) rows.Add((PrisarenValue[])row.Clone());
                copy._rows[pair.Key] = rows;
            }
            return copy;
        }

        /// <summary>
        /// Names one list inside a quest's award: the child table, quest, award path, a scope value
        /// used only when the collection has a scope column, and the parent element's position used
        /// only for nested lists.
        /// </summary>
        internal sealed class ListAddress
        {
            public ListAddress(TaskAwardChildSchema child, int questId, string awardPath, string scope, int parent)
            {
                Child = child;
                QuestId = questId;
                AwardPath = awardPath;
                Scope = scope;
                Parent = parent;
            }

            public TaskAwardChildSchema Child { get; }
            public int QuestId { get; }
            public string AwardPath { get; }
            public string Scope { get; }
            public int Parent { get; }
        }

        /// <summary>
        /// Joins the key column values, each preceded by '/', into one string; Compare matches rows
        /// between images by this string.
        /// </summary>
        private static string Key(PrisarenTable table, PrisarenValue[] row)
        {
            var sb = new System.Text.StringBuilder();
            var key = table.KeyColumns;
            foreach (var c in key) sb.Append('/').Append(row[table.IndexOfColumn(c)].ToString());
            return sb.ToString();
        }

        /// <summary>
        /// The last index column holds an element's own position in its list; for nested lists the
        /// first one holds the parent element's position, as InList and ShiftNested read it.
        /// </summary>
        private static int IndexColumn(TaskAwardChildSchema child)
        {
            var indexes = child.Collection.IndexColumns;
            return child.Table.IndexOfColumn(indexes[indexes.Count - 1]);
        }

        /// <summary>
        /// A row belongs to the list when quest and award path match, the scope matches if the
        /// collection has a scope column, and the parent matches if the collection has two or more
        /// index columns.
        /// </summary>
        private static bool InList(ListAddress list, PrisarenValue[] row)
        {
            var t = list.Child.Table;
            var c = list.Child.Collection;
            if (row[t.IndexOfColumn("quest_id")].AsInt64 != list.QuestId) return false;
            if (!string.Equals(row[t.IndexOfColumn("award_path")].AsString, list.AwardPath, StringComparison.Ordinal)) return false;
            if (c.ScopeColumn != null && !string.Equals(row[t.IndexOfColumn(c.ScopeColumn)].AsString, list.Scope, StringComparison.Ordinal)) return false;
            return c.IndexColumns.Count < 2 || row[t.IndexOfColumn(c.IndexColumns[0])].AsInt64 == list.Parent;
        }

        // The records nested under a list belong to an element of it; removing or adding one renumbers
        // every element after it, so the records under the elements that move follow them.
        private void ShiftNested(ListAddress list, int position, int delta, bool removeAt)
        {
            // Only child tables whose parent collection is this list's collection object, compared
            // by reference, are renumbered.
            foreach (var child in _tables.Children)
            {
                var parent = TaskAwardCollections.ParentOf(child.Collection);
                if (!ReferenceEquals(parent, list.Child.Collection)) continue;
                var table = child.Table;
                var quest = table.IndexOfColumn("quest_id");
                var path = table.IndexOfColumn("award_path");
                var parentColumn = table.IndexOfColumn(child.Collection.IndexColumns[0]);
                var rows = _rows[table.Name];
                // This block test matches quest and award path only.
                Predicate<PrisarenValue[]> inBlock = r => r[quest].AsInt64 == list.QuestId &&
                    string.Equals(r[path].AsString, list.AwardPath, StringComparison.Ordinal);
                // On removal, the nested rows under the removed element are dropped first, so the
                // renumbering below never sees them.
                if (removeAt) rows.RemoveAll(r => inBlock(r) && r[parentColumn].AsInt64 == position);
                foreach (var row in rows)
                {
                    if (!inBlock(row)) continue;
                    var at = row[parentColumn].AsInt64;
                    // Removing position 2 moves rows under elements 3 and 4 to 2 and 3. Inserting
                    // at 2 moves rows under 2 and 3 to 3 and 4, which leaves position 2 free for
                    // the new element.
                    if (removeAt ? at > position : at >= position)
                        row[parentColumn] = PrisarenValue.FromInt64(at + delta);
                }
            }
        }

        /// <summary>
        /// Returns the stored array itself, so changes to it change the image; null when no element
        /// of the list sits at that position.
        /// </summary>
        public PrisarenValue[] Find(ListAddress list, int position)
        {
            var table =  list.Child.Table;
            var index = IndexColumn(list.Child);
            foreach (var row in _rows[table.Name])
                if (InList(list, row) && row[index].AsInt64 == position) return row;
            return null;
        }

        /// <summary>
        /// The matching rows are sorted by their own position, whatever order they are stored in.
        /// </summary>
        public List<PrisarenValue[]> RowsOf(ListAddress list)
        {
            var found = new List<PrisarenValue[]>();
            foreach (var row in _rows[list.Child.Table.Name]) if (InList(list, row)) found.Add(row);
            var index = IndexColumn(list.Child);
            found.Sort((a, b) => a[index].AsInt64.CompareTo(b[index].AsInt64));
            return found;
        }

        /// <summary>
        /// The new row is added at the end of the table's list; RowsOf sorts and Compare matches by
        /// key, so storage order does not matter. The caller must already have written the position
        /// into the index column of the cells, because nothing here sets it.
        /// </summary>
        public void Insert(ListAddress list, int position, PrisarenValue[] cells)
        {
            var index = IndexColumn(list.Child);
            var rows = _rows[list.Child.Table.Name];
            foreach (var row in rows)
                if (InList(list, row) && row[index].AsInt64 >= position)
                    row[index] = PrisarenValue.FromInt64(row[index].AsInt64 + 1);
            rows.Add(cells);
            ShiftNested(list, position, +1, removeAt: false);
        }

        public void Delete(ListAddress list, int position)
        {
            var index = IndexColumn(list.Child);
            var rows = _rows[list.Child.Table.Name];
            // Deleting position 1 from 0, 1, 2, 3 removes that row, and the loop below turns 2 and
            // 3 into 1 and 2.
            rows.RemoveAll(row => InList(list, row) && row[index].AsInt64 == position);
            foreach (var row in rows)
                if (InList(list, row) && row[index].AsInt64 > position)
                    row[index] = PrisarenValue.FromInt64(row[index].AsInt64 - 1);
            // Nested rows are shifted after the list itself so that they follow their elements'
            // new positions.
            ShiftNested(list, position, -1, removeAt: true);
        }

        // Every column of the block the edit did not ask for still holds what it held, so the
        // comparison only has to pin the columns that may change.
        public void SetAwardCells(int questId, string awardPath, IEnumerable<KeyValuePair<string, PrisarenValue>> cells)
        {
            // Every award row with this quest and award path takes all the given cells, so the
            // cells sequence is enumerated once per matching row.
            var table = _tables.Awards.Table;
            var quest = table.IndexOfColumn("quest_id");
            var path = table.IndexOfColumn("award_path");
            foreach (var row in _rows[table.Name])
                if (row[quest].AsInt64 == questId && string.Equals(row[path].AsString, awardPath, StringComparison.Ordinal))
                    foreach (var cell in cells) row[table.IndexOfColumn(cell.Key)] = cell.Value;
        }

        /// <summary>
        /// Returns null when the images agree, or otherwise the first message found. The tables
        /// come from the expected image, which assumes the actual image was captured from the same
        /// table set.
        /// </summary>
        public static string Compare(TaskAwardImage expected, TaskAwardImage actual)
        {
            foreach (var table in expected._tables.Tables)
            {
                var child = expected._tables.FindChild(table.Name);
                // Catalog columns marked as copies are not compared; every other column must read
                // back exactly.
                var copyOnly = new List<int>();
                for (var i = 0; i < table.Columns.Count; i++)
                    if (child == null ||
                        !child.CatalogColumns.TryGetValue(table.Columns[i].Name, out var measured) || !measured.Copy)
                        copyOnly.Add(i);
                var want = new Dictionary<string, PrisarenValue[]>(StringComparer.Ordinal);
                foreach (var row in expected._rows[table.Name])
                {
                    var key = Key(table, row);
                    // Two expected rows with the same key mean the edit itself would produce a
                    // duplicate, and this is reported before any read-back row is checked.
                    if (want.ContainsKey(key)) return table.Name + " would hold two rows at " + key;
                    want[key] = row;
                }
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var row in actual._rows[table.Name])
                {
                    var key = Key(table, row);
                    if (!seen.Add(key)) return table.Name + " reads back two rows at " + key;
                    // A read-back row whose key the edit does not produce is reported here, before
                    // any of its cells are checked.
                    if (!want.TryGetValue(key, out var expectedRow))
                        return table.Name + " reads back a row at " + key + " that the edit does not produce";
                    for (var i = 0; i < copyOnly.Count; i++)
                    {
                        var column = copyOnly[i];
                        if (!expectedRow[column].Equals(row[column]))
                            return table.Name + "." + table.Columns[column].Name + " of row " + key +
                                   " reads back as " + row[column] + " instead of " + expectedRow[column];
                    }
                }
                // Expected rows that never showed up in the read-back are checked only after every
                // read-back row has passed.
                foreach (var key in want.Keys)
                    if (!seen.Contains(key)) return table.Name + " does not read back the row at " + key;
            }
            return null;
        }
    }

    /// <summary>
    /// The refusals of the structural edits of the award tables that cannot be written safely.
    /// </summary>
    internal static class TaskStructureRules
    {
        public static string DuplicateReason(string table)
        {
            return table + " rows are not duplicated: add a new row with INSERT INTO " + table + " (quest_id, award_path, ...) and give it the values to copy.";
        }

        public static TaskWriteRefusal Unsupported(int version, TaskAwardChildSchema child)
        {
            // Hands the child's collection, catalog columns and published fields to the general
            // overload below.
            return Unsupported(version, child.Collection, child.CatalogColumns, child.Fields);
        }

        public static TaskWriteRefusal Unsupported(int version, TaskAwardCollection collection,
                                                   Dictionary<string, TaskCollectionColumn> catalogColumns,
                                                   IReadOnlyList<TaskPublishedField> fields)
        {
            var table = collection.Table;
            // A collection that is not text is refused only when it has no declared structure; a
            // null return lets the structural edit go ahead.
            if (collection.Shape != TaskCollectionShape.Text)
            {
                if (TaskCollectionStructure.Find(table) == null)
                    return new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.DocumentFormatUnsupported,
                        table + " has no declared structure: the catalog does not describe where its rows sit in the record, so a row add or remove has nothing to check it against on " + TaskCatalogText.At(version) + ".");
                return null;
            }
            TaskWriteRefusal refusal = null;
            foreach (var pair in catalogColumns)
            {
                TaskFieldMeasurement measurement = null;
                var narrow = false;
                foreach (var field in fields)
                    if (string.Equals(field.Column, pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching field's evidence is the one measured, while narrow
                        // becomes true if any matching field is in the Narrow or Width state.
                        measurement = measurement ?? field.Evidence;
                        narrow |= field.Evidence.State == TaskFieldState.Narrow || field.Evidence.State == TaskFieldState.Width;
                    }
                if (measurement != null)
                    refusal = TaskAwardChildSchema.ColumnRefusal(version, collection, pair.Value, pair.Key, measurement, narrow);
                // The search stops at the first column with a refusal; columns with no published
                // field are never measured.
                if (refusal != null) break;
            }
            // A text collection is always refused: it takes the first column's refusal code, or
            // FIELD_WRITE_UNPROVEN when no column gave one.
            var code = refusal == null ? "FIELD_WRITE_UNPROVEN" : refusal.Code;
            // Only a WRITER_UNSAFE code gets the wording about altered text; every other code gets
            // the unproven wording.
            var why = string.Equals(code, "WRITER_UNSAFE", StringComparison.Ordinal)
                ? "the writer was measured to alter the text it is given, so a row added here could store something other than what was asked"
                : "no write of its text is proven on " + TaskCatalogText.At(version);
            return new TaskWriteRefusal(code, PrisarenErrorCode.DocumentFormatUnsupported,
                "Rows of " + table + " are text in fixed-width buffers and cannot be added or removed: " + why + ". A row is never created without its text, and removing one is refused with it so that every removal can be undone. The rows can be read and reported.");
        }

        /// <summary>
        /// The refusal of a row added to a list that already holds as many rows as it can.
        /// Nothing has been written when this is returned.
        /// </summary>
        public static TaskWriteRefusal Capacity(TaskCollectionCapacity capacity, int questId, string awardPath, string list, int length)
        {
            // The message gives the capacity, the list name, the block and quest, and the current
            // length, with numbers written in the invariant culture.
            return new TaskWriteRefusal("CAPACITY_EXCEEDED", PrisarenErrorCode.WrongLifecycleState,
                capacity.Table + " holds " + capacity.Describe() + " in " + list + ". Block " + awardPath +
                " of quest " + questId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " already holds " + length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", so one more row is refused. Nothing was changed.");
        }

        public static TaskWriteRefusal Unsafe(int version, string what, string finding)
        {
            // Built for a check on a detached copy that did not verify; the message tells the
            // caller to report it and not retry.
            return new TaskWriteRefusal("WRITER_UNSAFE", PrisarenErrorCode.DocumentFormatUnsupported,
                what + " was applied to a detached copy of the quest and did not verify on " + TaskCatalogText.At(version) + ": " + finding + ". Nothing was changed: this record could not be written safely; report it rather than retrying.");
        }

        public static TaskWriteRefusal Unproven(string what, string finding)
        {
            // Unlike the other refusals, this message names no catalog version.
            return new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.DocumentFormatUnsupported, what + " cannot be verified: " + finding + ". Nothing was changed.");
        }
    }
    /// <summary>
    /// One edit of a talk tree: a window inserted into or removed from a talk, or an option
    /// appended to or removed from a window.
    /// </summary>
    public sealed class TaskTalkPlan
    {
        /// <summary>
        /// Holds the plan as given; Stored keeps the same array reference and is visible only
        /// inside this assembly.
        /// </summary>
        internal TaskTalkPlan(TaskTalkOperation operation, int questId, int talk, int window, int option,
                              int id, int idParent, int param, string text, short[] stored)
        {
            Operation = operation;
            QuestId = questId;
            Talk = talk;
            Window = window;
            Option = option;
            Id = id;
            IdParent = idParent;
            Param = param;
            Text = text;
            Stored = stored;
        }

        public TaskTalkOperation Operation { get; }
        public int QuestId { get; }
        public int Talk { get; }
        public int Window { get; }
        public int Option { get; }
        public int Id { get; }
        public int IdParent { get; }
        public int Param { get; }
        public string Text { get; }
        internal short[] Stored { get; }

        public string Describe()
        {
            // Talk indexes TaskTalkKinds.Names directly, so a value outside that table throws
            // before any text is built.
            var list = TaskTalkKinds.Names[Talk];
            var inv = CultureInfo.InvariantCulture;
            switch (Operation)
            {
                case TaskTalkOperation.InsertWindow:
                    return "insert window at " + Window.ToString(inv) + " (id " + Id.ToString(inv) + ", id_parent " + IdParent.ToString(inv) + ") of talk '" + list + "' of quest " + QuestId.ToString(inv);
                case TaskTalkOperation.AppendOption:
                    return "append option " + Option.ToString(inv) + " (param " + Param.ToString(inv) + ", id " + Id.ToString(inv) + ") to window " + Window.ToString(inv) + " of talk '" + list + "' of quest " + QuestId.ToString(inv);
                case TaskTalkOperation.RemoveWindow:
                    return "remove window " + Window.ToString(inv) + " (id " + Id.ToString(inv) + ") of talk '" + list + "' of quest " + QuestId.ToString(inv);
                // The default branch covers every operation not named above and uses the wording
                // for removing an option.
                default:
                    return "remove option " + Option.ToString(inv) + " (param " + Param.ToString(inv) + ") of window " + Window.ToString(inv) + " of talk '" + list + "' of quest " + QuestId.ToString(inv);
            }
        }
    }

    /// <summary>
    /// What a talk edit changed, captured for the write path: the windows and options with their
    /// counts, and the digests before and after the edit.
    /// </summary>
    public sealed class TaskTalkReceipt
    {
        /// <summary>
        /// The arrays and digests are stored as passed; the counts sit beside the arrays and do not
        /// have to equal the array lengths.
        /// </summary>
        internal TaskTalkReceipt(TaskTalkPlan plan, tasks.window[] windows, int numWindow, tasks.option[] options,
                                 int numOption, byte[] beforeDigest, byte[] afterDigest)
        {
            Plan = plan;
            Windows = windows;
            NumWindow = numWindow;
            Options = options;
            NumOption = numOption;
            BeforeDigest = beforeDigest;
            AfterDigest = afterDigest;
        }

        public TaskTalkPlan Plan { get; }
        internal tasks.window[] Windows { get; }
        internal int NumWindow { get; }
        internal tasks.option[] Options { get; }
        internal int NumOption { get; }
        internal byte[] BeforeDigest { get; }
        internal byte[] AfterDigest { get; }
    }
}
