/*
 * Builds and caches the semantic tables for one build's award records: task_awards plus one child
 * table for each per-award collection that has at least one readable, named member column.
 * TaskAwardChildSchema.Build lays out a child table's fixed key and context columns, then one
 * column per catalogued member. Each column is paired with a reader at the same position, so a
 * row's values line up with its columns. TaskAwardTables gathers the awards schema and the
 * non-null child schemas, attaches the declared tables the build does not serve, and memoises the
 * result per version in one of three caches chosen by write access. TaskAwardTablesProjection
 * pairs that schema with decoded award blocks and memoises the child rows of each table, so every
 * table reads the same generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The semantic table of one per-award collection of a build. It has the key columns of
    /// its rows and one column per member that <see cref="TaskVersionEvidence"/> measured readable.
    /// </summary>
    public sealed class TaskAwardChildSchema
    {
        /// <summary>
        /// Only Build calls this; it hands over the column, reader and key lists it assembled,
        /// already converted to arrays.
        /// </summary>
        internal TaskAwardChildSchema(int version, TaskAwardCollection collection, PrisarenTable table, string[] keyColumns, Func<TaskAwardChildRow, PrisarenValue>[] readers, TaskPublishedField[] fields, TaskWithheldField[] withheld, Dictionary<string, TaskCollectionColumn> catalogColumns)
        {
            CatalogColumns = catalogColumns;
            Version = version;
            Collection = collection;
            Table = table;
            KeyColumns = keyColumns;
            Readers = readers;
            Fields = fields;
            Withheld = withheld;
        }

        public int Version { get; }
        public TaskAwardCollection Collection { get; }
        public PrisarenTable Table { get; }
        public IReadOnlyList<TaskPublishedField> Fields { get; }
        public IReadOnlyList<TaskWithheldField> Withheld { get; }
        /// <summary>
        /// Key column names in locator order: quest_id, award_path, then the scope column if the
        /// collection has one, then its index columns.
        /// </summary>
        internal string[] KeyColumns { get; }
        /// <summary>
        /// One reader per column, in the same order as Table's columns, because Build adds each
        /// column together with its reader.
        /// </summary>
        internal Func<TaskAwardChildRow, PrisarenValue>[] Readers { get; }
        /// <summary>
        /// Member columns only, keyed by SQL name without regard to case; key and context columns
        /// are never entries, which is how Build tells them apart later.
        /// </summary>
        internal Dictionary<string, TaskCollectionColumn> CatalogColumns { get; }

        /// <summary>
        /// Builds the table of one per-award collection from the measurement of a build,
        /// served read-only.
        /// </summary>
        internal static TaskAwardChildSchema Build(int version, TaskAwardCollection collection, TaskVersionEvidence evidence)
        {
            // The read-only overload is the same as passing NotServed access.
            return Build(version, collection, evidence, TaskAwardWriteAccess.NotServed);
        }

        /// <summary>
        /// Builds the table with the access the file grants: every column inherits the
        /// table's verdict unless its own refusal applies, and a copy column is never
        /// writable because its value belongs to the parent record.
        /// Returns null when the collection has no readable member column.
        /// </summary>
        internal static TaskAwardChildSchema Build(int version, TaskAwardCollection collection, TaskVersionEvidence evidence, TaskAwardWriteAccess access)
        {
            var catalog = new Dictionary<string, TaskCollectionColumn>(StringComparer.OrdinalIgnoreCase);
            var columns = new List<PrisarenColumn>();
            var readers = new List<Func<TaskAwardChildRow, PrisarenValue>>();
            // Keys start with the first and third columns; quest_name sits between them as context
            // and is not part of the key.
            var keys = new List<string> { "quest_id", "award_path" };

            // Each Add appends a column and its reader together, so the two lists stay aligned by
            // index.
            Add(columns, readers, Int("quest_id", "Owning quest id (ATaskTempl.m_ID).", PrisarenInsertRole.RequiredKey), R => PrisarenValue.FromInt64(R.Block.QuestId));
            Add(columns, readers, Text("quest_name", "Name of the owning quest, copied onto the row."), R => PrisarenValue.FromString(R.Block.Quest.Name ?? string.Empty));
            Add(columns, readers, Text("award_path", "Path of the award block that stores the row; the same value as task_awards.award_path.", PrisarenInsertRole.RequiredKey), R => PrisarenValue.FromString(R.Block.Path));
            if (collection.ScopeColumn != null)
            {
                // A multi-list collection names the stored list each row belongs to.
                var names = new string[collection.Scopes.Count];
                for (int j = 0; j < names.Length; j++)
                    names[j] = collection.Scopes[j].Name;
                // The reader uses the row's Scope as an index into names, in declaration order; a
                // row whose Scope is 1 reads the second list's name.
                Add(columns, readers, Text(collection.ScopeColumn, "Stored list the row belongs to: " + string.Join(", ", names) + ".", PrisarenInsertRole.RequiredKey),
                    R => PrisarenValue.FromString(names[R.Scope]));
                keys.Add(collection.ScopeColumn);
            }

            for (int k = 0; k < collection.IndexColumns.Count; k++)
            {
                // The first index column reads Index0 and every later one reads Index1.
                bool first = k == 0;
                // The last index column is RequiredSource and any earlier one is RequiredKey; with
                // a single index column, that column is RequiredSource.
                PrisarenInsertRole role = k == collection.IndexColumns.Count - 1 ? PrisarenInsertRole.RequiredSource : PrisarenInsertRole.RequiredKey;
                Add(columns, readers, Int(collection.IndexColumns[k], "Zero-based position inside the stored array.", role),
                    first ? (Func<TaskAwardChildRow, PrisarenValue>)(R => PrisarenValue.FromInt64(R.Index0)) : (R => PrisarenValue.FromInt64(R.Index1)));
                keys.Add(collection.IndexColumns[k]);
            }

            // The active column is context derived from the block's award type and scale kind; it
            // is not added to the keys.
            Add(columns, readers, Text("active", "Whether the quest's award type selects the block that stores the row: yes, no or unknown; the same value as task_awards.active."), R => PrisarenValue.FromString(TaskAwardActivity.Of(R.Block.AwardType, R.Block.ScaleKind)));

            var published = new List<TaskPublishedField>();
            var withheld = new List<TaskWithheldField>();
            // Counts only non-copy member columns; if it stays zero, the collection gets no table
            // at all.
            int columnCount = 0;
            foreach (var column in collection.Columns)
            {
                string name = column.Column;
                var readable = new List<TaskCollectionSource>();
                TaskFieldMeasurement shown = null;
                bool blocked = false;
                bool repairable = false;
                // A readable source feeds the column; an unreadable or unmeasured source is
                // withheld with its reason and marks the column blocked, which makes it nullable.
                foreach (var source in column.Sources)
                {
                    var measurement = evidence.Find(source.Path);
                    if (measurement != null && TaskCatalogText.Readable(measurement.State))
                    {
                        readable.Add(source);
                        // The first readable measurement describes the column's state in its
                        // semantic text and in the refusal check.
                        shown = shown ?? measurement;
                        // Becomes true as soon as any readable source measured Absent or Narrow;
                        // ColumnRefusal treats this as the column's chance to be writable.
                        repairable = repairable || measurement.State == TaskFieldState.Absent
                            || measurement.State == TaskFieldState.Narrow;
                        // Only named, non-copy sources are published, so copy columns and unnamed
                        // members never appear in Fields.
                        if (name != null && !column.Copy)
                            published.Add(new TaskPublishedField(collection.Table, name, source.Owner, source.Member, source.Path, source.Scope, measurement));
                    }
                    else
                    {
                        blocked = true;
                        // A source with no measurement is withheld as Blocked with a generic
                        // reason; otherwise it keeps its measured state and the text that
                        // TaskCatalogText gives for it.
                        withheld.Add(new TaskWithheldField(collection.Table, source.Path, name,
                            measurement == null ? TaskFieldState.Blocked : measurement.State,
                            measurement == null ? "The measurement did not classify this member." : TaskCatalogText.Withheld(version, measurement)));
                    }
                }

                // No readable source: the column is dropped, and its sources were already recorded
                // as withheld above.
                if (shown == null)
                    continue;
                if (name == null)
                {
                    // A readable member without an SQL name is withheld once, under the path of
                    // its first readable source.
                    withheld.Add(new TaskWithheldField(collection.Table, readable[0].Path, null, shown.State, "The member has no reviewed SQL name in task-field-names.tsv."));
                    continue;
                }

                // Each readable source's display text is prefixed with its scope name when it has
                // one; the joined list is followed by the state text of the shown measurement.
                var displays = new List<string>();
                foreach (var source in readable)
                    displays.Add(source.Scope == null ? source.Display : source.Scope + ": " + source.Display);
                var members = new List<string>();
                foreach (var source in readable)
                {
                    // Copy columns contribute no member names to the alias attachment.
                    if (!column.Copy)
                        members.Add(source.Member);
                }
                var refusal = ColumnRefusal(version, collection, column, name, shown, repairable);
                // Writable only when the access allows writes and no refusal applies; nullable
                // when any source was blocked or the column declares itself nullable.
                columns.Add(TaskFieldAliases.Attach(TaskFieldLabels.Attach(new PrisarenColumn(name, column.ValueKind, column.PhysicalType,
                    string.Join(", ", displays) + "; " + TaskCatalogText.State(version, shown.State),
                    access.IsAllowed && refusal == null, true, 0, blocked || column.Nullable, null, null, access.Column(refusal)),
                    column.Key), collection.Table, members));
                // The reader is appended right after its column so the index alignment holds.
                readers.Add(column.Read);
                catalog[name] = column;
                if (!column.Copy)
                    columnCount++;
            }

            // Returning null tells TaskAwardTables.Build to skip this collection; this also
            // happens when every column is a copy.
            if (columnCount == 0)
                return null;

            // Under read-only access, key and context columns keep the blocked "read-only table"
            // capability set by Int and Text.
            if (access.IsAllowed)
            {
                // Key and context columns are not member columns, so they carry the
                // identity refusal instead of the table's write grant.
                for (int i = 0; i < columns.Count; i++)
                {
                    var column = columns[i];
                    // Columns missing from the catalog are replaced in place, keeping their kind,
                    // nullability and insert role, so the readers still line up.
                    if (!catalog.ContainsKey(column.Name))
                        columns[i] = new PrisarenColumn(column.Name, column.Kind, column.PhysicalType, column.SemanticType,
                            false, true, 0, column.Nullable, null, null, TaskWriteRules.Identity(collection.Table, column.Name).ToCapability(), insertRole: column.InsertRole);
                }
            }

            // The table-level grant comes from the access, together with the structure rules'
            // unsupported reasons for this collection.
            var table = access.Table(collection.Table, TaskStructureRules.Unsupported(version, collection, catalog, published));
            var semantic = new PrisarenTable(collection.Table, PrisarenDocumentRole.ChildCollection, columns, table,
                collection.Description, keys, PrisarenKeyKind.Composite, "tasks");
            semantic = TaskFieldFirstVersions.Declare(semantic, version);
            return new TaskAwardChildSchema(version, collection, semantic, keys.ToArray(), readers.ToArray(), published.ToArray(), withheld.ToArray(), catalog);
        }

        /// <summary>
        /// The standing verdict of one column: null when it may be written, otherwise
        /// the refusal that applies.
        /// </summary>
        internal static TaskWriteRefusal ColumnRefusal(int version, TaskAwardCollection collection, TaskCollectionColumn column, string name, TaskFieldMeasurement shown, bool anyWritable)
        {
            // Checks in order: copy first, then text-shaped collections, then measured state; a
            // copy column in a text collection therefore gets the copy refusal.
            if (column.Copy)
            {
                var owner = TaskAwardCollections.ParentOf(collection);
                // Names the parent member by the SQL name of the column key, falling back to the
                // column's own name when that has none.
                string member = TaskFieldNaming.SqlName(column.Key) ?? name;
                return TaskWriteRules.Copy(collection.Table, name,
                    owner?.Table ?? "the enclosing table",
                    member);
            }
            if (collection.Shape == TaskCollectionShape.Text)
                return TaskWriteRules.Text(version, collection.Table, name);
            // With no Absent or Narrow readable source, the refusal follows the shown
            // measurement's state.
            if (!anyWritable)
                return TaskWriteRules.ByState(version, collection.Table, name, shown);
            return null;
        }

        private static void Add(List<PrisarenColumn> columns, List<Func<TaskAwardChildRow, PrisarenValue>> readers, PrisarenColumn column, Func<TaskAwardChildRow, PrisarenValue> reader)
        {
            columns.Add(column);
            readers.Add(reader);
        }

        /// <summary>
        /// Key and context columns are never writable or nullable and carry a blocked capability;
        /// the insert role defaults to Never.
        /// </summary>
        private static PrisarenColumn Int(string name, string semantic, PrisarenInsertRole insertRole = PrisarenInsertRole.Never)
        {
            return new PrisarenColumn(name, PrisarenValueKind.Integer, PrisarenPhysicalType.BinarySignedLittleEndian32, semantic, false, true, 0, false, null, null, PrisarenCapability.Block("read-only table"), insertRole: insertRole);
        }

        private static PrisarenColumn Text(string name, string semantic, PrisarenInsertRole insertRole = PrisarenInsertRole.Never)
        {
            return new PrisarenColumn(name, PrisarenValueKind.Text, PrisarenPhysicalType.SvnText, semantic, false, true, 0, false, null, null, PrisarenCapability.Block("read-only table"), insertRole: insertRole);
        }
    }

    /// <summary>
    /// The complete semantic surface of one build's award records: <c>task_awards</c> plus one
    /// table per measured per-award collection.
    /// </summary>
    public sealed class TaskAwardTables
    {
        /// <summary>
        /// Each cache memoises one access kind per version: read-only, writable and structural.
        /// Access that carries only a reason is rebuilt on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskAwardTables> Cache = new ConcurrentDictionary<int, TaskAwardTables>();
        private static readonly ConcurrentDictionary<int, TaskAwardTables> WriteCache = new ConcurrentDictionary<int, TaskAwardTables>();
        private static readonly ConcurrentDictionary<int, TaskAwardTables> StructureCache = new ConcurrentDictionary<int, TaskAwardTables>();

        /// <summary>
        /// The key columns of a <c>task_awards</c> row.
        /// </summary>
        internal static readonly string[] AwardKeyColumns = new string[] { "quest_id", "award_path" };

        public const string TableAbsentCode = "TABLE_ABSENT";

        private readonly Dictionary<string, TaskAwardChildSchema> _children;

        private TaskAwardTables(int version, TaskAwardsSchema awards, TaskAwardChildSchema[] children, TaskAwardWriteAccess access)
        {
            Access = access;
            Version = version;
            Awards = awards;
            Children = children;
            _children = new Dictionary<string, TaskAwardChildSchema>(StringComparer.OrdinalIgnoreCase);
            // The awards table always comes first, followed by the children in collection order.
            var tables = new List<PrisarenTable> { awards.Table };
            var fields = new List<TaskPublishedField>(awards.PublishedFields);
            foreach (var child in children)
            {
                // Dictionary.Add throws if two children share a table name, ignoring case.
                _children.Add(child.Table.Name, child);
                tables.Add(child.Table);
                fields.AddRange(child.Fields);
            }
            // The collections this build does not serve travel with the awards table,
            // each with its reason and code.
            var absent = AbsentTables(version, awards.Table.Name, _children);
            // The awards table is replaced only when at least one declared table is absent.
            if (absent.Count > 0)
                tables[0] = awards.Table.WithAbsentTables(absent);
            Tables = tables;
            Fields = fields;
            // For example, an awards identity of X with 3 children and 40 published fields gives
            // "X+3/40".
            Identity = awards.Identity + "+" + children.Length.ToString(CultureInfo.InvariantCulture) + "/" + fields.Count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The declared award-area tables this build does not serve, in declaration order,
        /// each with the earliest version that introduces it. The awards table and the
        /// served collections are never members.
        /// </summary>
        private static List<PrisarenAbsentTable> AbsentTables(int version, string awardsTable, Dictionary<string, TaskAwardChildSchema> published)
        {
            // Keeps tables in order of first appearance, while first holds the lowest FirstVersion
            // seen. Declarations of one table at 12 and then 9 record 9, and at 9 then 12 they
            // keep 9.
            var ordered = new List<string>();
            var first = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var declaration in TaskFieldFirstVersions.All)
            {
                if (published.ContainsKey(declaration.Table) || string.Equals(declaration.Table, awardsTable, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!first.TryGetValue(declaration.Table, out int existing))
                    ordered.Add(declaration.Table);
                else if (existing <= declaration.FirstVersion)
                    continue;
                first[declaration.Table] = declaration.FirstVersion;
            }
            var absent = new List<PrisarenAbsentTable>(ordered.Count);
            foreach (var table in ordered)
                absent.Add(new PrisarenAbsentTable(table, TaskFieldFirstVersions.AbsentReason(version, first[table]), TableAbsentCode));
            return absent;
        }

        public int Version { get; }
        public TaskAwardWriteAccess Access { get; }
        public string Identity { get; }
        public TaskAwardsSchema Awards { get; }
        public IReadOnlyList<TaskAwardChildSchema> Children { get; }
        public IReadOnlyList<PrisarenTable> Tables { get; }
        public IReadOnlyList<TaskPublishedField> Fields { get; }

        public static TaskAwardTables For(int version)
        {
            // GetOrAdd may run the factory more than once under a race, but only one result is
            // stored and returned.
            return Cache.GetOrAdd(version, v => Build(v, TaskFieldEvidence.Awards.Measure(v)));
        }

        /// <summary>
        /// The tables of a stored build for sessions whose file grants writes.
        /// </summary>
        public static TaskAwardTables ForWrites(int version)
        {
            return WriteCache.GetOrAdd(version, v => Build(v, TaskFieldEvidence.Awards.Measure(v), TaskAwardWriteAccess.Allowed));
        }

        /// <summary>
        /// The tables of a structure-serving file: the award records additionally carry
        /// the structure grant.
        /// </summary>
        public static TaskAwardTables ForStructure(int version)
        {
            return StructureCache.GetOrAdd(version, v => Build(v, TaskFieldEvidence.Awards.Measure(v), TaskAwardWriteAccess.Structural));
        }

        /// <summary>
        /// The award tables of a stored build under the write access the session
        /// grants: structural, writable or read-only.
        /// </summary>
        public static TaskAwardTables For(int version, TaskAwardWriteAccess access)
        {
            // Precedence is structure, then writes, then a refusal reason, then the plain
            // read-only tables.
            if (access == null)
                throw new ArgumentNullException(nameof(access));
            if (access.AllowsStructure)
                return ForStructure(version);
            if (access.IsAllowed)
                return ForWrites(version);
            // A non-writable access with its own reason is built fresh on each call and never
            // cached.
            if (access.Reason != null)
                return Build(version, TaskFieldEvidence.Awards.Measure(version), access);
            return For(version);
        }

        /// <summary>
        /// Measures the award layout on a background thread, so the first table request
        /// does not wait for it. A failure simply means the first request measures as before.
        /// </summary>
        public static void WarmUp(int version)
        {
            // Only the read-only cache is warmed; a swallowed failure stores nothing, so a later
            // For measures again.
            if (Cache.ContainsKey(version))
                return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try { For(version); }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Reports the read-only cache only; the write and structure caches are not consulted.
        /// </summary>
        public static bool IsMeasured(int version)
        {
            return Cache.ContainsKey(version);
        }

        internal static TaskAwardTables Build(int version, TaskVersionEvidence evidence)
        {
            return Build(version, evidence, TaskAwardWriteAccess.NotServed);
        }

        internal static TaskAwardTables Build(int version, TaskVersionEvidence evidence, TaskAwardWriteAccess access)
        {
            var children = new List<TaskAwardChildSchema>();
            // Collections whose child Build returns null get no child table; absent tables are
            // worked out later from the declarations.
            foreach (var collection in TaskAwardCollections.All)
            {
                var child = TaskAwardChildSchema.Build(version, collection, evidence, access);
                if (child != null)
                    children.Add(child);
            }
            return new TaskAwardTables(version, TaskAwardsSchema.Build(version, evidence, access), children.ToArray(), access);
        }

        /// <summary>
        /// Resolves an award table name within this build's document, or null.
        /// </summary>
        public TaskAwardChildSchema FindChild(string table)
        {
            // Child tables only; task_awards itself is not in this dictionary and is matched by
            // name by the callers.
            return table != null && _children.TryGetValue(table, out var found) ? found : null;
        }

        /// <summary>
        /// The row locator of one row of one award table given its key values: award rows
        /// are keyed (quest_id, award_path), child rows by their collection's key columns.
        /// </summary>
        public PrisarenRecordLocator Locator(string table, IReadOnlyList<PrisarenValue> keyValues, long generation)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));
            if (keyValues == null)
                throw new ArgumentNullException(nameof(keyValues));

            if (string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase))
            {
                // A task_awards key must be exactly two values: an integer quest id, then a text
                // path.
                if (keyValues.Count != AwardKeyColumns.Length || keyValues[0].Kind != PrisarenValueKind.Integer || keyValues[1].Kind != PrisarenValueKind.Text)
                    throw new ArgumentException("A row of task_awards is keyed by quest_id and award_path.", nameof(keyValues));
                return AwardsLocator(Awards.Table.Name, keyValues[0].AsInt64, keyValues[1].AsString, generation);
            }

            var child = FindChild(table) ?? throw new ArgumentException("No award table named '" + table + "' on tasks v" + Version.ToString(CultureInfo.InvariantCulture) + ".", nameof(table));
            // For child tables only the number of values is checked, not their kinds.
            if (keyValues.Count != child.KeyColumns.Length)
                throw new ArgumentException("A row of " + child.Table.Name + " is keyed by " + string.Join(", ", child.KeyColumns) + ".", nameof(keyValues));

            // Copied into a new array so the locator does not keep the caller's list.
            var values = new PrisarenValue[keyValues.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = keyValues[i];
            return ChildLocator(child, values, generation);
        }

        internal static PrisarenRecordLocator AwardsLocator(string tableName, long questId, string path, long generation)
        {
            // The label joins the quest id and path with no separator: quest 42 with path "x"
            // gives "award:42x".
            return new PrisarenRecordLocator(
                "tasks",
                tableName,
                AwardKeyColumns,
                new[] { PrisarenValue.FromInt64(questId), PrisarenValue.FromString(path) },
                generation,
                "award:" + questId.ToString(CultureInfo.InvariantCulture) + path);
        }

        internal static PrisarenRecordLocator ChildLocator(TaskAwardChildSchema schema, PrisarenValue[] values, long generation)
        {
            // The label starts with the table name, then the ToString of each key value, joined by
            // ':' before the first value and '/' before the rest.
            var label = new StringBuilder(schema.Table.Name);
            for (int i = 0; i < values.Length; i++)
                label.Append(i == 0 ? ':' : '/').Append(values[i].ToString());
            return new PrisarenRecordLocator("tasks", schema.Table.Name, schema.KeyColumns, values, generation, label.ToString());
        }

        /// <summary>
        /// The reason a table of this build is served read-only.
        /// </summary>
        public static string ReadOnlyReason(string table)
        {
            // Any name other than task_awards gets the collection wording.
            if (!string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase))
                return table + " is read-only on this document: its rows are the record's award list parts, not inserted or deleted.";
            return "task_awards is read-only on this document: its rows are the record's award blocks, created by the stored award count, not inserted or deleted.";
        }

        /// <summary>
        /// The reason row statements that add or remove rows of a table are refused
        /// on a document that does not serve structure.
        /// </summary>
        public static string StructureReason(string table)
        {
            // Any name other than task_awards gets the collection wording; task_awards is
            // explained by its fixed pair of blocks per quest.
            if (!string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase))
                return table + " rows are entries of a collection inside an award block. Adding, removing and reordering them is a structural quest edit: SQL INSERT and DELETE of the collection row on a file that serves structure. This document does not, so row statements that add, remove or copy rows are refused here. UPDATE the scalar columns of existing rows.";
            return table + " has one row per stored award block: the two blocks of a quest always exist, and scale entries are added and removed by structural quest edits (package A4), not by row statements. UPDATE the scalar columns of existing rows.";
        }
    }

    /// <summary>
    /// A view of one published award area: the decoded award blocks joined to their
    /// schema, so every award table reads rows of the same generation.
    /// </summary>
    public sealed class TaskAwardTablesProjection
    {
        // Rows per child table, memoised so repeated reads return the same rows.
        private readonly Dictionary<string, TaskAwardChildRow[]> _rows = new Dictionary<string, TaskAwardChildRow[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The schema and the decoded awards must describe the same build, because child rows are
        /// collected from Awards.Blocks using the schema's collections.
        /// </summary>
        internal TaskAwardTablesProjection(TaskAwardTables schema, TaskAwardsProjection awards)
        {
            Schema = schema;
            Awards = awards;
        }

        public TaskAwardTables Schema { get; }
        public TaskAwardsProjection Awards { get; }
        public IReadOnlyList<PrisarenTable> Tables => Schema.Tables;
        public TaskAwardsCoverage Coverage => Awards.Coverage;

        /// <summary>
        /// The award generation: the generation of the decoded award blocks.
        /// </summary>
        public long Generation => Awards.Generation;

        /// <summary>
        /// Whether a table name belongs to the published award area.
        /// </summary>
        public bool Handles(string table)
        {
            // A null name is not handled; task_awards is matched by name, and any other name must
            // resolve to a child.
            return table != null && (string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase) || Schema.FindChild(table) != null);
        }

        public int RowCount(string table)
        {
            // task_awards counts come from the awards projection; any other name must be a known
            // child, or Child throws.
            return string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase) ? Awards.RowCount : Rows(Child(table)).Length;
        }

        public IPrisarenRowSource OpenRows(string table)
        {
            return OpenRows(table, Generation);
        }

        public IPrisarenRowSource OpenRows(string table, long generation)
        {
            // The generation is only handed to the row source; child rows come from the memo no
            // matter which generation is passed.
            if (string.Equals(table, "task_awards", StringComparison.OrdinalIgnoreCase))
                return Awards.OpenRows(generation);
            var child = Child(table);
            return new TaskAwardChildRowSource(child, Rows(child), generation, Coverage);
        }

        private TaskAwardChildSchema Child(string table)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));
            // An unknown name throws with the build version in the message, the same wording as
            // Locator uses.
            var child = Schema.FindChild(table) ?? throw new ArgumentException("No award table named '" + table + "' on tasks v" + Schema.Version.ToString(CultureInfo.InvariantCulture) + ".", nameof(table));
            return child;
        }

        private TaskAwardChildRow[] Rows(TaskAwardChildSchema child)
        {
            // The memo is keyed by table name, so each child's rows are collected at most once per
            // projection.
            if (_rows.TryGetValue(child.Table.Name, out var cached))
                return cached;

            var rows = new List<TaskAwardChildRow>();
            var blocks = Awards.Blocks;
            // Blocks are visited in order, and Collect appends each block's rows to the shared
            // list, so the rows keep block order.
            for (int i = 0; i < blocks.Count; i++)
                child.Collection.Collect(blocks[i], rows);
            cached = rows.ToArray();
            _rows[child.Table.Name] = cached;
            return cached;
        }
    }
}
