/*
 * Turns a list of quest templates into read-only tables of quest texts, talks, talk windows and
 * window options, and reports which quests could not be decoded. TaskTextProjector.Project first
 * counts the non-null and opaque quests into a TaskTextCoverage, then wraps the quests, schema set
 * and coverage in a TaskTextTablesProjection. The projection builds each table's rows the first
 * time that table is asked for and caches them by table name. OpenRows hands the cached array to a
 * TaskTextRowSource, which reads cells through the schema's per-column readers, builds key
 * locators for rows, matches new-row locators back to row indexes, and refuses row access once
 * disposed.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    public sealed class TaskTextTablesProjection
    {
        private readonly IReadOnlyList<ATaskTempl> _quests;
        /// <summary>
        /// Keyed by the schema's own table name, so one cache entry serves callers that spell the
        /// table name in any letter case.
        /// </summary>
        private readonly Dictionary<string, TaskTextRow[]> _rows =
            new Dictionary<string, TaskTextRow[]>(StringComparer.OrdinalIgnoreCase);

        internal TaskTextTablesProjection(
            TaskTextTables schema,
            IReadOnlyList<ATaskTempl> quests,
            TaskTextCoverage coverage,
            long generation)
        {
            Schema = schema;
            _quests = quests;
            Coverage = coverage;
            Generation = generation;
        }

        public TaskTextTables Schema { get; }

        public IReadOnlyList<PrisarenTable> Tables
        {
            get { return Schema.Tables; }
        }

        public TaskTextCoverage Coverage { get; }
        public long Generation { get; }

        public bool Handles(string table)
        {
            return Schema.Handles(table);
        }

        public int RowCount(string table)
        {
            return Rows(Table(table)).Length;
        }

        public IPrisarenRowSource OpenRows(string table)
        {
            return OpenRows(table, Generation);
        }

        /// <summary>
        /// The generation passed here is stamped on the source's DocumentGeneration and on every
        /// locator it builds; the row array is the cached instance shared with other sources for
        /// the same table.
        /// </summary>
        public IPrisarenRowSource OpenRows(string table, long generation)
        {
            TaskTextSchema schema = Table(table);
            return new TaskTextRowSource(schema, Rows(schema), generation, Coverage);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null name and ArgumentException, naming the schema
        /// version, when the schema set has no such table.
        /// </summary>
        private TaskTextSchema Table(string table)
        {
            if (table == null) throw new ArgumentNullException("table");
            TaskTextSchema schema = Schema.Find(table);
            if (schema == null) throw new ArgumentException(
                "No text table named '" + table + "' on tasks v" + Schema.Version.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + ".", "table");
            return schema;
        }

        /// <summary>
        /// Rows are built in quest order, skipping null and opaque quests, and the table name picks
        /// how deep to go: task_texts gives one row per quest, task_talks one per talk kind,
        /// task_talk_windows one per window, and any other table one per window option. For
        /// example, a quest whose kind 0 has two windows with 3 and 1 options, and whose other
        /// kinds have none, yields 1 text row, TaskTalkKinds.Count talk rows, 2 window rows and 4
        /// option rows.
        /// </summary>
        private TaskTextRow[] Rows(TaskTextSchema schema)
        {
            string name = schema.Table.Name;
            TaskTextRow[] cached;
            // A table's rows are built once per projection; later calls and every opened source
            // get the same array.
            if (_rows.TryGetValue(name, out cached)) return cached;

            List<TaskTextRow> rows = new List<TaskTextRow>();
            for (int index = 0; index < _quests.Count; index++)
            {
                ATaskTempl quest = _quests[index];
                if (quest == null || quest.IsOpaqueRecord) continue;
                // Ordinal comparison is enough here because the name comes from the schema, not
                // from the caller.
                if (string.Equals(name, "task_texts", StringComparison.Ordinal))
                {
                    rows.Add(new TaskTextRow(quest));
                    continue;
                }

                for (int kind = 0; kind < TaskTalkKinds.Count; kind++)
                {
                    talk_proc talk = TaskTalkKinds.Get(quest, kind);
                    if (string.Equals(name, "task_talks", StringComparison.Ordinal))
                    {
                        TaskTextRow row = new TaskTextRow(quest);
                        row.Kind = kind;
                        row.Talk = talk;
                        rows.Add(row);
                        continue;
                    }

                    // A null window array counts as empty, so that talk adds no window or option
                    // rows.
                    window[] windows = talk.windows ?? Array.Empty<window>();
                    for (int wi = 0; wi < windows.Length; wi++)
                    {
                        window w = windows[wi];
                        if (string.Equals(name, "task_talk_windows", StringComparison.Ordinal))
                        {
                            TaskTextRow row = new TaskTextRow(quest);
                            row.Kind = kind;
                            row.Talk = talk;
                            row.Window = wi;
                            row.WindowObject = w;
                            rows.Add(row);
                            continue;
                        }

                        option[] options = w.options ?? Array.Empty<option>();
                        for (int oi = 0; oi < options.Length; oi++)
                        {
                            TaskTextRow row = new TaskTextRow(quest);
                            row.Kind = kind;
                            row.Talk = talk;
                            row.Window = wi;
                            row.WindowObject = w;
                            row.Option = oi;
                            row.OptionObject = options[oi];
                            rows.Add(row);
                        }
                    }
                }
            }
            // The cache entry is only stored after the whole walk finishes, so an exception
            // partway through leaves nothing cached.
            TaskTextRow[] all = rows.ToArray();
            _rows[name] = all;
            return all;
        }
    }

    public static class TaskTextProjector
    {
        /// <summary>
        /// Uses the schema set that TaskTextTables.For selects for this version.
        /// </summary>
        public static TaskTextTablesProjection Project(
            IReadOnlyList<ATaskTempl> quests,
            int version,
            long generation = 0)
        {
            return Project(quests, TaskTextTables.For(version), generation);
        }

        public static TaskTextTablesProjection Project(
            IReadOnlyList<ATaskTempl> quests,
            int version,
            long generation,
            TaskAwardWriteAccess access)
        {
            // Same as the version overload, but the schema set is also built with the given award
            // write access.
            return Project(quests, TaskTextTables.For(version, access), generation);
        }

        /// <summary>
        /// Quests counts non-null entries and OpaqueQuests counts the opaque ones among them. For
        /// example, 100 entries with 3 nulls and 40 opaque records give Quests 97, OpaqueQuests 40
        /// and the IDs of the first 32 opaque records.
        /// </summary>
        internal static TaskTextTablesProjection Project(
            IReadOnlyList<ATaskTempl> quests,
            TaskTextTables tables,
            long generation)
        {
            if (quests == null) throw new ArgumentNullException("quests");
            if (tables == null) throw new ArgumentNullException("tables");
            List<long> opaque = new List<long>();
            int total = 0;
            int opaqueCount = 0;
            for (int index = 0; index < quests.Count; index++)
            {
                ATaskTempl quest = quests[index];
                if (quest == null) continue;
                total++;
                if (!quest.IsOpaqueRecord) continue;
                opaqueCount++;
                // Only the first 32 opaque IDs are kept, while opaqueCount keeps counting past
                // them.
                if (opaque.Count < 32) opaque.Add((long)((ATaskTemplFixedData)quest).m_ID);
            }
            return new TaskTextTablesProjection(tables, quests,
                new TaskTextCoverage(total, opaqueCount, opaque.ToArray()), generation);
        }
    }

    internal sealed class TaskTextRowSource : IPrisarenRowSource, IDisposable, IPrisarenCoverageGapSource, IPrisarenGuardedRowSource
    {
        private readonly TaskTextSchema _schema;
        private readonly TaskTextRow[] _rows;
        private readonly long _generation;
        private readonly PrisarenCoverageGap _gap;
        private bool _disposed;

        public TaskTextRowSource(
            TaskTextSchema schema,
            TaskTextRow[] rows,
            long generation,
            TaskTextCoverage coverage)
        {
            _schema = schema;
            _rows = rows;
            _generation = generation;
            // The gap is worked out once per source and is null when coverage is complete.
            _gap = coverage.ToGap();
        }

        public PrisarenCoverageGap CoverageGap
        {
            get { return _gap; }
        }

        public string Table { get { return _schema.Table.Name; } }
        /// <summary>
        /// RowCount checks disposal, while Table and DocumentGeneration still answer after Dispose.
        /// </summary>
        public int RowCount { get { Check(); return _rows.Length; } }
        public long DocumentGeneration { get { return _generation; } }

        /// <summary>
        /// destination[i] receives the value of column columns[i]. A column index outside the
        /// reader array gives Null instead of an exception: with three readers, columns [0, 5] give
        /// reader 0's value and then Null. Destination slots past columns.Count are left untouched.
        /// </summary>
        public void ReadRow(int rowIndex, IReadOnlyList<int> columns, PrisarenValue[] destination)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _rows.Length) throw new ArgumentOutOfRangeException("rowIndex");
            if (columns == null) throw new ArgumentNullException("columns");
            if (destination == null) throw new ArgumentNullException("destination");
            if (destination.Length < columns.Count) throw new ArgumentException(
                "Destination is shorter than the column list.", "destination");

            TaskTextRow row = _rows[rowIndex];
            Func<TaskTextRow, PrisarenValue>[] readers = _schema.Readers;
            for (int index = 0; index < columns.Count; index++)
            {
                int column = columns[index];
                destination[index] = column >= 0 && column < readers.Length
                    ? readers[column](row)
                    : PrisarenValue.Null;
            }
        }

        /// <summary>
        /// Key columns are looked up by name and read in KeyColumns order, so locator values line
        /// up with the schema's key list and carry this source's generation.
        /// </summary>
        public PrisarenRecordLocator GetLocator(int rowIndex)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _rows.Length) throw new ArgumentOutOfRangeException("rowIndex");
            TaskTextRow row = _rows[rowIndex];
            string[] keys = _schema.KeyColumns;
            PrisarenValue[] values = new PrisarenValue[keys.Length];
            Func<TaskTextRow, PrisarenValue>[] readers = _schema.Readers;
            for (int index = 0; index < keys.Length; index++)
                values[index] = readers[_schema.Table.IndexOfColumn(keys[index])](row);
            return TaskTextTables.MakeLocator(_schema, values, _generation);
        }

        /// <summary>
        /// Only locators that TaskAwardChangeSet.IsNewRow accepts are resolved, and any other or
        /// null locator returns null. The scan builds a locator for every row and matches one only
        /// when it has the same number of key values and each value is Equal in order. It returns
        /// every match, so duplicate keys give several row indexes. With no rows, the result is an
        /// empty list and disposal is never checked.
        /// </summary>
        public PrisarenGuardedRows ResolveRows(PrisarenRecordLocator locator)
        {
            if (locator == null || !TaskAwardChangeSet.IsNewRow(locator)) return null;

            List<int> matches = new List<int>();
            for (int row = 0; row < _rows.Length; row++)
            {
                IReadOnlyList<PrisarenValue> values = GetLocator(row).KeyValues;
                if (values.Count != locator.KeyValues.Count) continue;
                bool equal = true;
                for (int index = 0; index < values.Count; index++)
                    if (!values[index].Equals(locator.KeyValues[index]))
                    {
                        equal = false;
                        break;
                    }
                if (equal) matches.Add(row);
            }
            return new PrisarenGuardedRows(matches, 1);
        }

        /// <summary>
        /// Only raises the flag. The row array stays referenced, and later RowCount, ReadRow and
        /// GetLocator calls throw Unavailable.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        private void Check()
        {
            if (_disposed) throw new PrisarenOperationException(
                PrisarenErrorCode.Unavailable, "Row access outside the operation slice that opened it.");
        }
    }

    /// <summary>
    /// Position of one row within its quest. -1 in Kind, Window or Option means that level does not
    /// apply to the row's table, and the matching object reference is kept beside each index.
    /// </summary>
    internal sealed class TaskTextRow
    {
        public TaskTextRow(ATaskTempl quest)
        {
            Quest = quest;
        }

        public ATaskTempl Quest { get; }
        public int Kind { get; set; } = -1;
        public talk_proc Talk { get; set; }
        public int Window { get; set; } = -1;
        public window WindowObject { get; set; }
        public int Option { get; set; } = -1;
        public option OptionObject { get; set; }
    }

    /// <summary>
    /// Readers is indexed by column position: ReadRow indexes it by the requested column and
    /// GetLocator by Table.IndexOfColumn. It must therefore follow the table's column order.
    /// </summary>
    public sealed class TaskTextSchema
    {
        internal TaskTextSchema(
            int version,
            PrisarenTable table,
            string[] keyColumns,
            Func<TaskTextRow, PrisarenValue>[] readers,
            IReadOnlyList<TaskTextMember> members)
        {
            Version = version;
            Table = table;
            KeyColumns = keyColumns;
            Readers = readers;
            Members = members;
        }

        public int Version { get; }
        public PrisarenTable Table { get; }
        public IReadOnlyList<TaskTextMember> Members { get; }
        internal string[] KeyColumns { get; }
        internal Func<TaskTextRow, PrisarenValue>[] Readers { get; }
    }

    public sealed class TaskTextCoverage
    {
        internal TaskTextCoverage(int quests, int opaqueQuests, long[] opaqueQuestIds)
        {
            Quests = quests;
            OpaqueQuests = opaqueQuests;
            OpaqueQuestIds = opaqueQuestIds;
        }

        public int Quests { get; }
        /// <summary>
        /// Counts the non-null quests that were not opaque, which are the only ones that get rows.
        /// </summary>
        public int StructuredQuests { get { return Quests - OpaqueQuests; } }
        public int OpaqueQuests { get; }
        public IReadOnlyList<long> OpaqueQuestIds { get; }
        /// <summary>
        /// True when no opaque quest was seen, including when there were no quests at all.
        /// </summary>
        public bool Complete { get { return OpaqueQuests == 0; } }
        public string Gap
        {
            get
            {
                // With 40 opaque out of 97, the text begins "40 of 97 quest record(s) are opaque";
                // the numbers are formatted with the invariant culture.
                return Complete ? null :
                    OpaqueQuests.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " +
                    Quests.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " quest record(s) are opaque: their texts and dialogue were not decoded and have " +
                    "no rows in task_texts or in any task_talk* table. A zero-result search over those " +
                    "quests is not a measured absence.";
            }
        }

        public PrisarenCoverageGap ToGap()
        {
            // Hands the same message, counts and ID list on as a coverage gap; the ID list holds
            // at most 32 entries when the coverage comes from the projector.
            return Complete ? null : new PrisarenCoverageGap(
                Gap, OpaqueQuests, Quests, OpaqueQuestIds);
        }
    }
}
