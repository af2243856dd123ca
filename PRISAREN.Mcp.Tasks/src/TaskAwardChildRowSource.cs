/*
 * Exposes a fixed array of award child rows through schema column readers, stamped with one
 * document generation and a coverage gap, and builds record locators from the schema's key
 * columns. Disposing the source ends row access, so rows cannot be read or located outside the
 * operation that opened them. TaskAwardWriteAccess turns one mutation's permission into capability
 * maps for tables and columns. Three shared instances plus the Blocked factory give four identity
 * suffixes for cached table identities. TaskCollectionInsertHelp builds an example INSERT for a
 * child table from the collection's scope and index columns and the required members of its
 * structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    internal sealed class TaskAwardChildRowSource : IPrisarenRowSource, IPrisarenCoverageGapSource
    {
        private readonly TaskAwardChildSchema _schema;
        private readonly TaskAwardChildRow[] _rows;
        private readonly long _generation;
        private readonly PrisarenCoverageGap _gap;
        private bool _disposed;

        public TaskAwardChildRowSource(TaskAwardChildSchema schema, TaskAwardChildRow[] rows, long generation, TaskAwardsCoverage coverage)
        {
            _schema = schema;
            _rows = rows;
            _generation = generation;
            // The coverage gap is computed once here, so later changes to the coverage object do
            // not reach CoverageGap.
            _gap = coverage.ToGap();
        }

        public PrisarenCoverageGap CoverageGap
        {
            get { return _gap; }
        }

        public string Table
        {
            get { return _schema.Table.Name; }
        }

        public int RowCount
        {
            // Only RowCount, ReadRow and GetLocator check disposal; Table, DocumentGeneration and
            // CoverageGap stay readable after Dispose.
            get { Check(); return _rows.Length; }
        }

        public long DocumentGeneration
        {
            get { return _generation; }
        }

        public void ReadRow(int rowIndex, IReadOnlyList<int> columns, PrisarenValue[] destination)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _rows.Length) throw new ArgumentOutOfRangeException("rowIndex");
            if (columns == null) throw new ArgumentNullException("columns");
            if (destination == null) throw new ArgumentNullException("destination");
            // The destination may be longer than the column list; slots past columns.Count are
            // left untouched.
            if (destination.Length < columns.Count) throw new ArgumentException("Destination is shorter than the column list.", "destination");
            TaskAwardChildRow row = _rows[rowIndex];
            var values = _schema.Readers;
            for (int i = 0; i < columns.Count; i++)
            {
                int column = columns[i];
                // An unknown column index yields Null instead of throwing; with five readers,
                // columns [0, 99] fill destination[0] from reader 0 and destination[1] with Null.
                destination[i] = column >= 0 && column < values.Length ? values[column](row) : PrisarenValue.Null;
            }
        }

        public PrisarenRecordLocator GetLocator(int rowIndex)
        {
            Check();
            if (rowIndex < 0 || rowIndex >= _rows.Length) throw new ArgumentOutOfRangeException("rowIndex");
            TaskAwardChildRow row = _rows[rowIndex];
            string[] keyColumns = _schema.KeyColumns;
            var readers = _schema.Readers;
            PrisarenValue[] key = new PrisarenValue[keyColumns.Length];
            for (int i = 0; i < keyColumns.Length; i++)
            {
                // Key column names are resolved to reader indexes on every call, and the key
                // values keep the order of KeyColumns.
                key[i] = readers[_schema.Table.IndexOfColumn(keyColumns[i])](row);
            }
            // The generation captured at construction goes into the locator, tying it to the
            // document state these rows came from.
            return TaskAwardTables.ChildLocator(_schema, key, _generation);
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private void Check()
        {
            // Every guarded row access after Dispose fails with LocatorExpired instead of reading
            // rows.
            if (_disposed) throw new PrisarenOperationException(PrisarenErrorCode.LocatorExpired, "Row access outside the operation slice that opened it.");
        }
    }

    /// <summary>
    /// Whether one mutating operation may touch rows of the four award tables.
    /// </summary>
    public sealed class TaskAwardWriteAccess
    {
        private TaskAwardWriteAccess(bool allowed, string reason, string reasonCode, string identitySuffix, bool structure = false)
        {
            AllowsStructure = structure;
            IsAllowed = allowed;
            Reason = reason;
            ReasonCode = reasonCode;
            IdentitySuffix = identitySuffix;
        }

        /// <summary>A present, populated table mutation refused for the named reason.</summary>
        public static TaskAwardWriteAccess Blocked(string reason)
        {
            return Blocked(reason, null);
        }

        /// <summary>A present, populated table mutation refused for the named reason and stable cause.</summary>
        public static TaskAwardWriteAccess Blocked(string reason, string reasonCode)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("A blocked write access states its reason.", "reason");
            // A reason code is validated only when one is supplied; null is accepted and leaves
            // ReasonCode empty.
            if (reasonCode != null) PrisarenReasonCodes.Require(reasonCode, "reasonCode");
            // Every blocked access shares the "/b" suffix whatever its reason; Allowed uses "/w",
            // Structural "/s" and NotServed an empty suffix.
            return new TaskAwardWriteAccess(false, reason, reasonCode, "/b");
        }

        /// <summary>The medium serves no award task tables; every mutation is refused.</summary>
        public static TaskAwardWriteAccess NotServed { get; } = new TaskAwardWriteAccess(false, null, null, string.Empty);

        /// <summary>The tables are present and populated; column tiers decide each update.</summary>
        public static TaskAwardWriteAccess Allowed { get; } = new TaskAwardWriteAccess(true, null, null, "/w");

        /// <summary>Column and insert tiers remain table-based; structure also permits guarded delete.</summary>
        public static TaskAwardWriteAccess Structural { get; } = new TaskAwardWriteAccess(true, null, null, "/s", true);

        /// <summary>True when guarded structural changes and deletes are permitted.</summary>
        public bool AllowsStructure { get; }

        /// <summary>True when updates are permitted.</summary>
        public bool IsAllowed { get; }

        /// <summary>The reason a blocked access refuses; null otherwise.</summary>
        public string Reason { get; }

        /// <summary>The stable reason code of a blocked access, if any.</summary>
        public string ReasonCode { get; }

        /// <summary>Folded into cached table identities.</summary>
        internal string IdentitySuffix { get; }

        internal string UpdateRefusal(string table)
        {
            // Allowed and Structural refuse nothing. Blocked returns its own reason. NotServed has
            // no reason, so it falls back to the table's read-only reason.
            return IsAllowed ? null : Reason ?? TaskAwardTables.ReadOnlyReason(table);
        }

        internal PrisarenTableCapabilityMap Table(string table, TaskWriteRefusal structureRefusal)
        {
            // Without structure permission, structureRefusal is ignored and the single-argument
            // map is used.
            if (!AllowsStructure) return Table(table);
            PrisarenCapability guarded = structureRefusal == null ? PrisarenCapability.Supported : structureRefusal.ToCapability();
            PrisarenCapability delete = structureRefusal == null ? PrisarenCapability.Supported : structureRefusal.ToCapability();
            // In the structural map, the first and third slots are always Supported. The second
            // and fourth follow structureRefusal. The fifth is always blocked with the table's
            // duplicate reason.
            return new PrisarenTableCapabilityMap(PrisarenCapability.Supported, guarded, PrisarenCapability.Supported, delete, PrisarenCapability.Block(TaskStructureRules.DuplicateReason(table)));
        }
        internal PrisarenTableCapabilityMap Table(string table)
        {
            string refusal = UpdateRefusal(table);
            PrisarenCapability blocked = refusal == null ? PrisarenCapability.Supported
                : ReasonCode == null ? PrisarenCapability.Block(refusal) : PrisarenCapability.Block(refusal, ReasonCode);
            // For Allowed, the map is (Supported, Block(StructureReason), Supported,
            // Block(StructureReason), Block(StructureReason)). For a refusing access, every slot
            // after the first carries the same refusal, with the reason code when present.
            PrisarenCapability structure = refusal == null ? PrisarenCapability.Block(TaskAwardTables.StructureReason(table)) : blocked;
            return new PrisarenTableCapabilityMap(PrisarenCapability.Supported, structure, blocked, structure, structure);
        }

        internal PrisarenCapability Column(TaskWriteRefusal refusal)
        {
            // A refusing access blocks every column with this fixed message and no reason code,
            // before any column refusal is looked at.
            if (!IsAllowed) return PrisarenCapability.Block("read-only table");
            return refusal == null ? PrisarenCapability.Supported : refusal.ToCapability();
        }
    }

    internal static class TaskCollectionInsertHelp
    {
        // Enough authored values to clear referential validation; the store assigns a free identity.
        public static string Example(TaskAwardChildSchema child)
        {
            if (child == null) throw new ArgumentNullException("child");
            TaskAwardCollection collection = child.Collection;
            string table = child.Table.Name;
            // Columns and values are parallel lists; each entry at a given position in one pairs
            // with the entry at the same position in the other, and the first two pairs are always
            // these literals.
            List<string> columns = new List<string>(new[] { "quest_id", "award_path" });
            List<string> values = new List<string>(new[] { "14302", "'/success'" });
            string scope = null;
            // The scope column is added only when the collection has a scope column and at least
            // one scope. The first scope is used, and it later limits which scoped fields can
            // satisfy required members.
            if (collection.ScopeColumn != null && collection.Scopes.Count > 0)
            {
                scope = collection.Scopes[0].Name;
                columns.Add(collection.ScopeColumn); values.Add("'" + scope + "'");
            }
            // The first index column gets 0 only when the collection has more than one index
            // column.
            if (collection.IndexColumns.Count > 1)
            {
                columns.Add(collection.IndexColumns[0]); values.Add("0");
            }
            TaskCollectionStructure structure = TaskCollectionStructure.Find(table);
            if (structure != null)
            {
                // Required members with no matching published field are skipped, so the example
                // can omit them.
                foreach (string member in structure.Required)
                {
                    string column = ColumnOf(child, member, scope);
                    if (column != null) { columns.Add(column); values.Add(Literal(child, column)); }
                }
            }
            // With no scope, no extra index and no structure, this yields "For example: INSERT
            // INTO t (quest_id, award_path) VALUES (14302, '/success')." for table t.
            return "For example: INSERT INTO " + table + " (" + string.Join(", ", columns.ToArray()) + ") VALUES (" + string.Join(", ", values.ToArray()) + ").";
        }
        private static string ColumnOf(TaskAwardChildSchema child, string member, string scope)
        {
            foreach (TaskPublishedField field in child.Fields)
            {
                // The first field whose member matches ordinally wins. An unscoped field matches
                // any scope, including none, while a scoped field matches only the chosen scope.
                if (string.Equals(field.Member, member, StringComparison.Ordinal) && (field.Scope == null || string.Equals(field.Scope, scope, StringComparison.Ordinal))) return field.Column;
            }
            return null;
        }
        private static string Literal(TaskAwardChildSchema child, string column)
        {
            PrisarenColumn published = child.Table.FindColumn(column);
            // The object cast compares references, bypassing any == overload on PrisarenColumn; an
            // unpublished column falls back to the integer literal.
            if ((object)published == null) return "1";
            switch (published.Kind)
            {
                case PrisarenValueKind.Boolean: return "true";
                case PrisarenValueKind.Double: return "0.5";
                case PrisarenValueKind.Text: return "'text'";
                // Kinds other than Boolean, Double and Text, including integers, get the literal
                // 1.
                default: return "1";
            }
        }
    }
}
