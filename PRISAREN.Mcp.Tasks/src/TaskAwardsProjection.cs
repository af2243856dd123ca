/*
 * Turns a list of quest records into flat award-block rows and records which quests could not be
 * read. TaskGraphProjector.ProjectAwards walks the quests once. It appends award blocks for
 * decoded quests and counts opaque ones, then wraps the blocks, the schema, a TaskAwardsCoverage
 * and a generation stamp in a TaskAwardsProjection. Each OpenRows call hands the same block array
 * to a new TaskAwardsRowSource, which reads cells through the schema's per-column reader delegates
 * and refuses access once disposed. The coverage travels with every row source as a gap statement,
 * so a consumer can tell an empty search apart from unread data.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>Which records the award projection cannot describe.</summary>
    public sealed class TaskAwardsCoverage
    {
        /// <summary>How many opaque quest ids the coverage names at most.</summary>
        public const int NamedOpaqueQuests = 32;

        /// <summary>
        /// Quests counts every non-null quest given to the projector, opaque ones included.
        /// opaqueQuestIds holds at most NamedOpaqueQuests of them, so its length can be smaller
        /// than opaqueQuests.
        /// </summary>
        internal TaskAwardsCoverage(int quests, int opaqueQuests, long[] opaqueQuestIds)
        {
            Quests = quests;
            OpaqueQuests = opaqueQuests;
            OpaqueQuestIds = opaqueQuestIds;
        }

        public int Quests { get; }
        /// <summary>
        /// Derived rather than stored: with 4 non-null quests of which 2 are opaque, this reports
        /// 2.
        /// </summary>
        public int StructuredQuests { get { return Quests - OpaqueQuests; } }
        public int OpaqueQuests { get; }
        /// <summary>The opaque quests themselves, up to <see cref="NamedOpaqueQuests"/> of them.</summary>
        public IReadOnlyList<long> OpaqueQuestIds { get; }
        /// <summary>
        /// True exactly when no opaque record was met; an input that is empty or holds only nulls
        /// is complete with zero quests.
        /// </summary>
        public bool Complete { get { return OpaqueQuests == 0; } }

        public string Gap
        {
            get
            {
                if (Complete)
                    return null;

                // Counts are formatted with the invariant culture so the message text does not
                // change with the host's regional settings.
                return OpaqueQuests.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " of " + Quests.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " quest record(s) are opaque: their award blocks were not decoded and have no rows in "
                    + "task_awards or in any task_award_* table. A zero-result search over those quests is "
                    + "not a measured absence.";
            }
        }

        /// <summary>The coverage gap as a statement, or null when the projection is complete.</summary>
        public PrisarenCoverageGap ToGap()
        {
            // Returning null rather than an empty gap lets row sources expose CoverageGap as null
            // whenever nothing is missing.
            return Complete ? null : new PrisarenCoverageGap(Gap, OpaqueQuests, Quests, OpaqueQuestIds);
        }
    }

    /// <summary>
    /// One row per award block of the projected quests.
    /// </summary>
    public sealed class TaskAwardsProjection
    {
        /// <summary>
        /// The same array instance is handed to every row source this projection opens and is also
        /// exposed through Blocks; nothing here copies it.
        /// </summary>
        private readonly TaskAwardBlock[] _blocks;

        internal TaskAwardsProjection(TaskAwardsSchema schema, TaskAwardBlock[] blocks, TaskAwardsCoverage coverage, long generation)
        {
            Schema = schema;
            _blocks = blocks;
            Coverage = coverage;
            Generation = generation;
        }

        public TaskAwardsSchema Schema { get; }
        public PrisarenTable Table { get { return Schema.Table; } }
        public TaskAwardsCoverage Coverage { get; }
        public long Generation { get; }
        public int RowCount { get { return _blocks.Length; } }
        public IReadOnlyList<TaskAwardBlock> Blocks { get { return _blocks; } }

        public IPrisarenRowSource OpenRows()
        {
            return new TaskAwardsRowSource(Schema, _blocks, Generation, Coverage);
        }

        /// <summary>
        /// Same rows and coverage, but locators from this source carry the given generation instead
        /// of the one fixed at projection time.
        /// </summary>
        public IPrisarenRowSource OpenRows(long generation)
        {
            return new TaskAwardsRowSource(Schema, _blocks, generation, Coverage);
        }
    }

    /// <summary>Projects quest records into award rows.</summary>
    public static class TaskGraphProjector
    {
        public static TaskAwardsProjection ProjectAwards(IReadOnlyList<tasks.ATaskTempl> quests, int version, long generation = 0)
        {
            return ProjectAwards(quests, TaskAwardsSchema.For(version), generation);
        }

        public static TaskAwardTablesProjection ProjectAwardTables(
            IReadOnlyList<tasks.ATaskTempl> quests, int version, long generation = 0)
        {
            return ProjectAwardTables(quests, TaskAwardTables.For(version), generation);
        }

        /// <summary>
        /// The award tables opened with the given write access.
        /// </summary>
        public static TaskAwardTablesProjection ProjectAwardTables(
            IReadOnlyList<tasks.ATaskTempl> quests, int version, long generation, TaskAwardWriteAccess access)
        {
            return ProjectAwardTables(quests, TaskAwardTables.For(version, access), generation);
        }

        internal static TaskAwardTablesProjection ProjectAwardTables(
            IReadOnlyList<tasks.ATaskTempl> quests, TaskAwardTables tables, long generation = 0)
        {
            // Award rows are projected against the Awards schema of the resolved tables, and the
            // result is wrapped together with those tables.
            return new TaskAwardTablesProjection(tables, ProjectAwards(quests, tables.Awards, generation));
        }

        internal static TaskAwardsProjection ProjectAwards(IReadOnlyList<tasks.ATaskTempl> quests, TaskAwardsSchema schema, long generation)
        {
            if (quests == null) throw new ArgumentNullException("quests");
            if (schema == null) throw new ArgumentNullException("schema");

            // The capacity is only an initial guess of two blocks per quest; the list grows as
            // CollectAwardBlocks appends.
            var blocks = new List<TaskAwardBlock>(quests.Count * 2);
            var opaqueIds = new List<long>();
            int structured = 0, opaque = 0;
            for (int i = 0; i < quests.Count; i++)
            {
                tasks.ATaskTempl q = quests[i];
                // Null entries are skipped outright and are not counted anywhere in the coverage.
                if (q == null)
                    continue;
                // This tally includes opaque quests too; it becomes Coverage.Quests, and
                // StructuredQuests later subtracts the opaque count from it.
                structured++;
                if (q.IsOpaqueRecord)
                {
                    // Zero rows here means the shape was never read, not that the quest pays nothing.
                    opaque++;
                    // Only the first 32 opaque ids in input order are kept, but later opaque
                    // quests still raise the opaque count. The id is read through the
                    // ATaskTemplFixedData view of the record.
                    if (opaqueIds.Count < TaskAwardsCoverage.NamedOpaqueQuests)
                        opaqueIds.Add(((tasks.ATaskTemplFixedData)q).m_ID);
                    continue;
                }
                TaskGraphInventory.CollectAwardBlocks(q, blocks);
            }

            // For five entries with one null and two opaque quests, coverage reports Quests 4,
            // OpaqueQuests 2, StructuredQuests 2 and Complete false.
            var coverage = new TaskAwardsCoverage(structured, opaque, opaqueIds.ToArray());
            return new TaskAwardsProjection(schema, blocks.ToArray(), coverage, generation);
        }
    }

    /// <summary>
    /// Serves the projected blocks by row index through the generic row-source interface and
    /// reports the projection's coverage gap alongside them.
    /// </summary>
    internal sealed class TaskAwardsRowSource : IPrisarenRowSource, IPrisarenCoverageGapSource
    {
        private readonly TaskAwardsSchema _schema;
        private readonly TaskAwardBlock[] _blocks;
        private readonly long _generation;
        private readonly PrisarenCoverageGap _gap;
        private bool _disposed;

        public TaskAwardsRowSource(TaskAwardsSchema schema, TaskAwardBlock[] blocks, long generation, TaskAwardsCoverage coverage)
        {
            _schema = schema;
            _blocks = blocks;
            _generation = generation;
            // The gap is computed once here; a complete coverage yields null.
            _gap = coverage.ToGap();
        }

        public PrisarenCoverageGap CoverageGap { get { return _gap; } }
        public string Table { get { return _schema.Table.Name; } }
        /// <summary>
        /// RowCount, ReadRow and GetLocator all go through Check, so they throw once Dispose has
        /// run. Table, DocumentGeneration and CoverageGap stay readable.
        /// </summary>
        public int RowCount { get { Check(); return _blocks.Length; } }
        public long DocumentGeneration { get { return _generation; } }

        public void ReadRow(int rowIndex, IReadOnlyList<int> columns, PrisarenValue[] destination)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _blocks.Length) throw new ArgumentOutOfRangeException("rowIndex");
            if (columns == null) throw new ArgumentNullException("columns");
            if (destination == null) throw new ArgumentNullException("destination");
            // Columns and destination are parallel: destination[j] receives the value of column
            // columns[j]. The destination may be longer than the column list but not shorter.
            if (destination.Length < columns.Count) throw new ArgumentException("Destination is shorter than the column list.", "destination");

            TaskAwardBlock b = _blocks[rowIndex];
            Func<TaskAwardBlock, PrisarenValue>[] readers = _schema.Readers;
            for (int j = 0; j < columns.Count; j++)
            {
                int c = columns[j];
                // A column index outside the schema's readers yields a Null value instead of an
                // exception; for example, column 99 with ten readers gives Null.
                destination[j] = c >= 0 && c < readers.Length ? readers[c](b) : PrisarenValue.Null;
            }
        }

        public PrisarenRecordLocator GetLocator(int rowIndex)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _blocks.Length) throw new ArgumentOutOfRangeException("rowIndex");
            TaskAwardBlock b = _blocks[rowIndex];
            // The locator names the row by table, quest id and the block's path, stamped with this
            // source's generation.
            return TaskAwardTables.AwardsLocator(_schema.Table.Name, b.QuestId, b.Path, _generation);
        }

        public void Dispose()
        {
            // Disposal only sets a flag; the shared block array is left as it is for other row
            // sources.
            _disposed = true;
        }

        private void Check()
        {
            if (_disposed)
                throw new PrisarenOperationException(PrisarenErrorCode.InternalError, "Row access outside the operation slice that opened it.");
        }
    }
}
