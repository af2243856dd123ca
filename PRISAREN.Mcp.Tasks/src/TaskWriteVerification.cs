using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The read-back that makes an applied write trustworthy: the edited
    /// graph is projected into the same tables as the baseline and compared
    /// cell by cell, and the serialized records are compared byte by byte.
    /// </summary>
    internal static class TaskWriteVerification
    {
        /// <summary>
        /// Every cell of every catalog column, read first in the baseline and
        /// then after the edit: a cell that differs from its baseline value is
        /// named unless it is one of the written cells carrying the value that
        /// was written.
        ///
        /// Three things this check proves:
        ///  — a write landing on a *copy* of a repeated ancestor is read in
        ///    every row that carries the copy, and such a row may differ only
        ///    by carrying the value that was written;
        ///  — the written cell is identified by where it was addressed, not by
        ///    the value it held before the write, so writing a value a cell
        ///    already holds proves the write;
        ///  — rows the graph gave several slots to must still agree, and any
        ///    other disagreement is named with the row it is in rather than
        ///    accepted.
        /// </summary>
        public static string? CompareCells(TaskAwardTables tables, tasks.ATaskTempl baseline, tasks.ATaskTempl edited,
            IReadOnlyList<TaskGraphMutator.Edit> edits)
        {
            // Baseline and edited graphs go through the same flatten and projection, so any
            // difference in a cell comes from the edit and not from how the two were read.
            var before = TaskGraphProjector.ProjectAwardTables(TaskGraphInventory.Flatten(new[] { baseline }), tables);
            var after = TaskGraphProjector.ProjectAwardTables(TaskGraphInventory.Flatten(new[] { edited }), tables);
            // One flag per edit; an edit whose addressed cell is never met in any row is reported
            // after every table has been read.
            var written = new bool[edits.Count];
            foreach (var table in tables.Tables)
            {
                // Null when the table is not a child listing, and then every column is compared.
                var child = tables.FindChild(table.Name);
                var keys = new List<int>();
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    // Columns that copy the enclosing entry are left out: the
                    // entry's own cell is compared where it is kept.
                    if (child == null
                        || !child.CatalogColumns.TryGetValue(table.Columns[i].Name, out var owned)
                        || !owned.Copy) keys.Add(i);
                }
                // Only edits addressed to this table can claim a cell of it; the table name is
                // matched without regard to case.
                var targets = new List<Target>();
                for (var i = 0; i < edits.Count; i++)
                {
                    var address = edits[i].Address;
                    if (string.Equals(address.Table, table.Name, StringComparison.OrdinalIgnoreCase))
                        targets.Add(new Target(i, table, child, address));
                }
                using var b = before.OpenRows(table.Name);
                using var a = after.OpenRows(table.Name);
                // Every cell is compared at its own position, so the row
                // count must not change.
                if (b.RowCount != a.RowCount)
                    return table.Name + " has " + a.RowCount + " row(s) for the quest after the edit and "
                        + b.RowCount + " before it";
                var old = new PrisarenValue[keys.Count];
                var now = new PrisarenValue[keys.Count];
                // Rows are paired by position, so a reorder shows up as changed cells, not as
                // moved rows.
                for (var row = 0; row < b.RowCount; row++)
                {
                    b.ReadRow(row, keys, old);
                    a.ReadRow(row, keys, now);
                    for (var i = 0; i < keys.Count; i++)
                    {
                        var column = keys[i];
                        // If several edits address the same cell, the last matching one wins and
                        // its value is the one expected.
                        Target? hit = null;
                        foreach (var target in targets)
                        {
                            if (target.Column != column || !target.Matches(a, row)) continue;
                            hit = target;
                        }
                        if (hit != null)
                        {
                            // A written cell counts as found even when its value is wrong, so the
                            // failure names the read-back value and not a missing cell.
                            written[hit.Edit] = true;
                            var wanted = edits[hit.Edit].Physical;
                            // The written value is compared, not the old one, so writing a value
                            // the cell already held still passes.
                            if (now[i].Equals(wanted)) continue;
                            return table.Name + "." + table.Columns[column].Name + " reads back as "
                                + now[i] + " instead of " + wanted;
                        }
                        // A changed cell that was not addressed passes only as a copy of a shared
                        // written cell that carries the written value.
                        if (!old[i].Equals(now[i]) && !SharedCell(a, row, table, column, now[i], targets, edits))
                            return table.Name + "." + table.Columns[column].Name + " of row " + a.GetLocator(row).IdentityKey
                                + " changed from " + old[i] + " to " + now[i] + " although it was not written";
                    }
                }
            }
            // An edit counts as reached only when some row's key columns match its address.
            for (var i = 0; i < written.Length; i++)
                if (!written[i]) return "the written cell " + edits[i].Address + " is not among the rows read back";
            return null;
        }

        /// <summary>
        /// A row's copy of a shared written cell being the cell that changed
        /// is the write reaching a place the value is kept, not drift: it
        /// counts when the row's award path lies under the written cell's path
        /// and the cell carries the value that was written.
        /// </summary>
        private static bool SharedCell(IPrisarenRowSource rows, int row, PrisarenTable table, int column, PrisarenValue changed,
            List<Target> targets, IReadOnlyList<TaskGraphMutator.Edit> edits)
        {
            // Without an award_path column no row can sit under a shared prefix, so nothing is
            // excused.
            var locationIndex = table.IndexOfColumn("award_path");
            if (locationIndex < 0) return false;
            var buffer = new PrisarenValue[1];
            foreach (var target in targets)
            {
                var edit = edits[target.Edit];
                // Only shared targets in the same column qualify, and only when the changed value
                // is exactly the value that was written.
                if (target.SharedPrefix == null || target.Column != column ||
                    !changed.Equals(edit.Physical)) continue;
                rows.ReadRow(row, new[] { locationIndex }, buffer);
                // The comparison is ordinal: a prefix "a/b/" excuses rows "a/b/c" and "a/b/" but
                // not "a/bc".
                if (buffer[0].Kind == PrisarenValueKind.Text
                    && buffer[0].AsString.StartsWith(target.SharedPrefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The bytes behind the cells: the two serialized records must be the
        /// same length and differ only inside Σ(declared_width) of the cells
        /// that were written, each difference enlarged to at most the declared
        /// width of its cell. The per-cell check proves every catalog cell
        /// reads the value it should; this one proves nothing else moved.
        /// Writing the value a cell already holds proves nothing in place, so
        /// the check is one-sided: a cell that did not differ passes.
        ///
        /// The budget is summed per cell, not taken from the widest one, so
        /// several narrow writes do not excuse a wide change at each of them.
        /// </summary>
        public static string? CompareBytes(byte[] before, byte[] after, IReadOnlyList<TaskGraphMutator.Edit> edits)
        {
            // Width is the widest cell and bounds one run; budget sums every cell. For an int and
            // a long, width is 8 and budget 12.
            var width = 0;
            var budget = 0;
            foreach (var edit in edits)
            {
                var stored = StoredWidth(edit.Address.Type);
                width = Math.Max(width, stored);
                budget += stored;
            }
            return CompareBytes(before, after, edits.Count, width, budget);
        }

        /// <param name="cells">
        /// The cells that were written: each run of differing bytes counts
        /// against one of them.
        /// </param>
        /// <param name="width">The widest stored width — the length of one run.</param>
        /// <param name="budget">The per-cell widths summed — the tolerance of the check.</param>
        internal static string? CompareBytes(byte[] before, byte[] after,
            int cells, int width, int budget)
        {
            // A length change is reported before any byte is counted, since offsets after it would
            // no longer line up.
            if (before.Length != after.Length)
                return "the serialized record is " + after.Length + " byte(s) after the edit and " + before.Length
                    + " before it; a scalar write never changes the length";
            var count = 0;
            var differs = 0;
            var run = -1;
            var outside = -1;
            // A difference that starts at or past the end of the current run opens a new run of
            // width bytes; differences inside a run only add to the byte count.
            for (var i = 0; i < before.Length; i++)
                if (before[i] != after[i])
                {
                    differs++;
                    // With width 4, differences at 10 and 13 form one run, while a difference at
                    // 14 opens a second.
                    if (i < run) continue;
                    count++;
                    run = i + width;
                    // The first difference that opens more runs than cells were written is kept
                    // for the message.
                    if (count > cells && outside < 0) outside = i;
                }
            // Too many runs or too many differing bytes fails, so several writes cannot hide a
            // wide change at each of them.
            if (count > cells || differs > budget)
                return differs + " byte(s) of the serialized record differ in " + count
                    + " place(s), but " + cells + " cell(s) of at most " + width + " byte(s) were written"
                    + (outside < 0 ? string.Empty : " (first unexpected difference at offset " + outside + ")")
                    + "; something other than the written field changed";
            return null;
        }

        /// <summary>The widest footprint a field's value can occupy in its record.</summary>
        internal static int StoredWidth(Type type)
        {
            switch (Type.GetTypeCode(type.IsEnum ? Enum.GetUnderlyingType(type) : type))
            {
                // A boolean is counted as four bytes, the same as an int.
                case TypeCode.Boolean: return sizeof(int);
                case TypeCode.SByte:
                case TypeCode.Byte: return 1;
                case TypeCode.Char:
                case TypeCode.Int16:
                case TypeCode.UInt16: return 2;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Double: return 8;
                // Any type not listed, int and float included, is counted as four bytes.
                default: return sizeof(int);
            }
        }

        private sealed class Target
        {
            private readonly int[] _keyColumns;
            private readonly PrisarenValue[] _keyValues;
            private readonly PrisarenValue[] _buffer;

            public Target(int edit, PrisarenTable table, TaskAwardChildSchema? child, TaskFieldAddress address)
            {
                Edit = edit;
                Column = table.IndexOfColumn(address.Column);
                // Every target is keyed by quest id and award path; a child listing adds its scope
                // and index columns.
                var keys = new List<int>
                {
                    table.IndexOfColumn("quest_id"), table.IndexOfColumn("award_path"),
                };
                var values = new List<PrisarenValue>
                {
                    PrisarenValue.FromInt64(address.QuestId), PrisarenValue.FromString(address.AwardPath),
                };
                if (child != null)
                {
                    var collection = child.Collection;
                    if (collection.ScopeColumn != null)
                    {
                        keys.Add(table.IndexOfColumn(collection.ScopeColumn));
                        values.Add(PrisarenValue.FromString(address.Scope));
                    }
                    keys.Add(table.IndexOfColumn(collection.IndexColumns[0]));
                    // A missing index is compared as 0.
                    values.Add(PrisarenValue.FromInt64(address.Index0.GetValueOrDefault()));
                    if (collection.IndexColumns.Count > 1)
                    {
                        keys.Add(table.IndexOfColumn(collection.IndexColumns[1]));
                        values.Add(PrisarenValue.FromInt64(address.Index1.GetValueOrDefault()));
                    }
                }
                _keyColumns = keys.ToArray();
                _keyValues = values.ToArray();
                _buffer = new PrisarenValue[_keyColumns.Length];
                // A shared address is keyed by its path up to and including the last '/', or by
                // the whole path when it has no '/'.
                if (address.Shared)
                {
                    var cut = address.AwardPath.LastIndexOf('/');
                    SharedPrefix = cut < 0 ? address.AwardPath : address.AwardPath.Substring(0, cut + 1);
                }
            }

            public int Edit { get; }
            public int Column { get; }

            /// <summary>
            /// Set for a shared cell: a row copying an ancestor through a path
            /// under this one read the value too, so a change seen there is
            /// the write reaching a place the value is kept.
            /// </summary>
            public string? SharedPrefix { get; }

            public bool Matches(IPrisarenRowSource rows, int row)
            {
                // Reads into a buffer held by the instance, so Matches must not be called for one
                // target from two threads.
                rows.ReadRow(row, _keyColumns, _buffer);
                for (var i = 0; i < _buffer.Length; i++)
                    if (!_buffer[i].Equals(_keyValues[i])) return false;
                return true;
            }
        }
    }
}
