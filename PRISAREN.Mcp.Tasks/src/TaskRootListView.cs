/*
 * Applies row edits to the lists a quest record holds and checks the result. TaskRootOp is one
 * staged edit, addressed by quest, scope and index, that can match itself against a prepared
 * record's locator. TaskRootListView inserts and removes rows in one list's arrays, keeps counts,
 * mirror, gate, totals and special parameters in step, and returns a Change that Restore or Invert
 * undoes. TaskRootCollectionsImage captures rows and derived members as plain tables and is edited
 * the same way; Compare then reports its first difference from a re-read image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One edit to a row of a list a quest record holds.
    /// </summary>
    internal sealed class TaskRootOp
    {
        public TaskRootOp(int questId, PrisarenOperationKind kind, TaskRootChildSchema child, int list)
        {
            QuestId = questId; Kind = kind; Child = child; List = list;
        }

        public int QuestId { get; }
        public PrisarenOperationKind Kind { get; }
        public TaskRootChildSchema Child { get; }
        public int List { get; }
        public int? RequestedIndex { get; set; }
        /// <summary>
        /// Index and Anchor stay at -1 until the operation is given a position.
        /// </summary>
        public int Index { get; set; } = -1;
        public int Anchor { get; set; } = -1;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public IReadOnlyList<PrisarenFieldValue> Values { get; set; } = new PrisarenFieldValue[0];
        public string Guard { get; set; }
        public bool Prepared { get; set; }

        /// <summary>The sub-table suffix of a list that lives in one of several tables.</summary>
        public string ScopeName => Child.ScopeName(List);

        /// <summary>The key cells of the row this operation addresses.</summary>
        public IReadOnlyList<PrisarenValue> KeyValues() { return Keys(Index); }
        /// <summary>
        /// Builds the key cells in table order: quest id, then the scope name when the collection
        /// has a scope column, then the row index. For example, quest 42 at index 3 in an unscoped
        /// collection gives 42, 3.
        /// </summary>
        public IReadOnlyList<PrisarenValue> Keys(int index)
        {
            var keys = new List<PrisarenValue> { PrisarenValue.FromInt64(QuestId) };
            if (Child.Collection.ScopeColumn != null) keys.Add(PrisarenValue.FromString(ScopeName));
            keys.Add(PrisarenValue.FromInt64(index));
            return keys;
        }

        public bool Matches(PrisarenRecordLocator locator, PrisarenOperationKind kind)
        {
            // Kind and table are checked first. The guard is then compared with the operation's
            // own guard, or, when it has none, with the stable guard computed from its key cells.
            // Only after that are the key cells compared one by one.
            if (kind != Kind
                || !string.Equals(locator.Table, Child.Table.Name, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(locator.Guard, Guard ?? TaskRootTables.StableGuard(Child.Table.Name, KeyValues()),
                    StringComparison.Ordinal)) return false;
            var keys = KeyValues();
            // A locator with a different number of key cells never matches.
            if (keys.Count != locator.KeyValues.Count) return false;
            for (int i = 0; i < keys.Count; i++)
                if (!keys[i].Equals(locator.KeyValues[i])) return false;
            return true;
        }
    }

    /// <summary>
    /// The rows and members the relational store holds for a record, edited beside the record
    /// and compared with what a re-read gives back.
    /// </summary>
    internal sealed class TaskRootCollectionsImage
    {
        private readonly TaskRootTables _tables;
        /// <summary>
        /// Rows of every quest of the record, one list per child table, keyed case-insensitively by
        /// table name.
        /// </summary>
        private readonly Dictionary<string, List<PrisarenValue[]>> _rows = new Dictionary<string, List<PrisarenValue[]>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Derived member values keyed by Key(quest id, path). _memberOrder keeps the order in
        /// which they were first seen, so Compare reports in a stable order.
        /// </summary>
        private readonly Dictionary<string, PrisarenValue> _members = new Dictionary<string, PrisarenValue>(StringComparer.Ordinal);
        private readonly List<string> _memberOrder = new List<string>();

        private TaskRootCollectionsImage(TaskRootTables tables) { _tables = tables; }

        /// <summary>
        /// Reads <paramref name="record"/> and the quests beneath it into the tables, and remembers
        /// every member a present list derives from its rows.
        /// </summary>
        public static TaskRootCollectionsImage Capture(TaskRootTables tables, tasks.ATaskTempl record)
        {
            var image = new TaskRootCollectionsImage(tables);
            // Flattening yields the record and every quest beneath it, so the rows of sub-quests
            // land in the same tables.
            var quests = TaskGraphInventory.Flatten(new[] { record });
            foreach (var child in tables.Children)
            {
                var rows = new List<PrisarenValue[]>();
                var collected = new List<TaskRootRow>();
                foreach (var quest in quests)
                {
                    // Opaque records contribute neither rows nor members.
                    if (quest.IsOpaqueRecord) continue;
                    child.Collect(quest, collected);
                    foreach (var list in child.Lists)
                    {
                        // Members are remembered only for lists present in this layout, so an
                        // absent list's count is never compared.
                        if (!list.Present) continue;
                        var view = new TaskRootListView(quest, list);
                        foreach (var path in view.FollowerPaths())
                            image.Remember(((tasks.ATaskTemplFixedData)quest).m_ID, path, TaskGraphMutator.ToValue(TaskGraphPath.Get(quest, path)));
                        foreach (var path in list.SectionScalars)
                            image.Remember(((tasks.ATaskTemplFixedData)quest).m_ID, path, TaskGraphMutator.ToValue(TaskGraphPath.Get(quest, path)));
                    }
                }
                // Each collected row becomes one cell per column, each produced by the child's
                // reader at the same position.
                foreach (var row in collected)
                {
                    var cells = new PrisarenValue[child.Readers.Length];
                    for (int i = 0; i < cells.Length; i++) cells[i] = child.Readers[i](row);
                    rows.Add(cells);
                }
                // A table with no rows still gets an empty list, so Rows and the edit methods can
                // find it.
                image._rows[child.Table.Name] = rows;
            }
            return image;
        }

        /// <summary>
        /// Throws when the table was not captured.
        /// </summary>
        public IReadOnlyList<PrisarenValue[]> Rows(string table) { return _rows[table]; }

        /// <summary>
        /// Returns the first row of the list that has this index value, or null.
        /// </summary>
        public PrisarenValue[] Find(TaskRootChildSchema child, int questId, int list, int position)
        {
            int indexColumn = child.Table.IndexOfColumn(child.Collection.IndexColumn);
            foreach (var row in _rows[child.Table.Name])
                if (InList(child, questId, list, row) && row[indexColumn].AsInt64 == position) return row;
            return null;
        }

        /// <summary>
        /// Opens the position by moving every row of the list at or after it up by one, then
        /// appends the cells, which must already carry the position. For example, rows at 0, 1 and
        /// 2 with an insert at 1 leave 0, 2 and 3, plus the new row at 1.
        /// </summary>
        public void Insert(TaskRootChildSchema child, int questId, int list, int position, PrisarenValue[] cells)
        {
            int indexColumn = child.Table.IndexOfColumn(child.Collection.IndexColumn);
            var rows = _rows[child.Table.Name];
            foreach (var row in rows)
                if (InList(child, questId, list, row) && row[indexColumn].AsInt64 >= position)
                    row[indexColumn] = PrisarenValue.FromInt64(row[indexColumn].AsInt64 + 1);
            rows.Add(cells);
        }

        /// <summary>
        /// The mirror of Insert: drops the row at the position and closes the gap. For example,
        /// rows 0, 1, 2 and 3 minus position 1 become 0, 1 and 2.
        /// </summary>
        public void Delete(TaskRootChildSchema child, int questId, int list, int position)
        {
            int indexColumn = child.Table.IndexOfColumn(child.Collection.IndexColumn);
            var rows = _rows[child.Table.Name];
            rows.RemoveAll(row => InList(child, questId, list, row) && row[indexColumn].AsInt64 == position);
            foreach (var row in rows)
                if (InList(child, questId, list, row) && row[indexColumn].AsInt64 > position)
                    row[indexColumn] = PrisarenValue.FromInt64(row[indexColumn].AsInt64 - 1);
        }

        /// <summary>
        /// Throws rather than create a row, so a cell edit cannot add a row the record lacks.
        /// </summary>
        public void SetCell(TaskRootChildSchema child, int questId, int list, int position, string column, PrisarenValue value)
        {
            var row = Find(child, questId, list, position)
                ?? throw new InvalidOperationException("The image holds no such row of " + child.Table.Name + ".");
            row[child.Table.IndexOfColumn(column)] = value;
        }

        public int RowCount(TaskRootChildSchema child, int questId, int list)
        {
            int count = 0;
            foreach (var row in _rows[child.Table.Name]) if (InList(child, questId, list, row)) count++;
            return count;
        }

        /// <summary>
        /// Counts the list's rows whose column equals the value; a column the table lacks gives 0.
        /// </summary>
        public int Count(TaskRootChildSchema child, int questId, int list, string column, PrisarenValue value)
        {
            int index = child.Table.IndexOfColumn(column);
            int count = 0;
            foreach (var row in _rows[child.Table.Name])
                if (index >= 0 && InList(child, questId, list, row) && row[index].Equals(value)) count++;
            return count;
        }

        /// <summary>
        /// Throws when the member was never captured.
        /// </summary>
        public PrisarenValue Member(int questId, string path) { return _members[Key(questId, path)]; }
        public bool HasMember(int questId, string path) { return _members.ContainsKey(Key(questId, path)); }

        public void SetMember(int questId, string path, PrisarenValue value)
        {
            string key = Key(questId, path);
            // Only members captured from the record can be set. An unknown path throws instead of
            // adding a member that Compare would then expect.
            if (!_members.ContainsKey(key)) throw new InvalidOperationException("The image does not hold " + path + ".");
            _members[key] = value;
        }

        /// <returns>The first mismatch, or null when the two hold the same tables.</returns>
        public static string Compare(TaskRootCollectionsImage expected, TaskRootCollectionsImage actual)
        {
            // Tables are compared in the order of the expected schema's children, and rows are
            // matched by their key cells. A duplicate on either side, a row held by only one side,
            // or a differing cell each ends the comparison with a message.
            foreach (var child in expected._tables.Children)
            {
                var table = child.Table;
                var was = new Dictionary<string, PrisarenValue[]>(StringComparer.Ordinal);
                foreach (var row in expected._rows[table.Name])
                {
                    string key = RowKey(table, row);
                    if (was.ContainsKey(key)) return table.Name + " would hold two rows at " + key;
                    was[key] = row;
                }
                var read = new HashSet<string>(StringComparer.Ordinal);
                foreach (var row in actual._rows[table.Name])
                {
                    string key = RowKey(table, row);
                    if (!read.Add(key)) return table.Name + " reads back two rows at " + key;
                    if (!was.TryGetValue(key, out var expectedRow))
                        return table.Name + " reads back a row at " + key + " that the edit does not produce";
                    for (int i = 0; i < expectedRow.Length; i++)
                        if (!expectedRow[i].Equals(row[i]))
                            return table.Name + "." + table.Columns[i].Name + " of row " + key + " reads back as "
                                + row[i] + " instead of " + expectedRow[i];
                }
                foreach (var key in was.Keys)
                    if (!read.Contains(key)) return table.Name + " does not read back the row at " + key;
            }
            // Members follow. Each expected member must be present and equal in the re-read image;
            // after that, any member that only the re-read image holds is reported.
            foreach (var member in expected._memberOrder)
            {
                if (!actual._members.TryGetValue(member, out var actualValue))
                    return "the re-read record does not hold " + member;
                if (!expected._members[member].Equals(actualValue))
                    return Describe(member) + " reads back as " + actualValue + " instead of "
                        + expected._members[member];
            }
            foreach (var member in actual._memberOrder)
                if (!expected._members.ContainsKey(member))
                    return "the re-read record holds " + member + ", which the untouched record does not";
            return null;
        }

        /// <summary>
        /// A repeated path keeps its first place in the order but takes the latest value.
        /// </summary>
        private void Remember(int questId, string path, PrisarenValue value)
        {
            string key = Key(questId, path);
            if (!_members.ContainsKey(key)) _memberOrder.Add(key);
            _members[key] = value;
        }

        private static string Key(int questId, string path)
        {
            return questId.ToString(CultureInfo.InvariantCulture) + "|" + path;
        }

        /// <summary>
        /// Turns a key back into prose: 42|m_ulTimetable reads as "m_ulTimetable of quest 42". The
        /// first bar is the split point, since the quest id holds none.
        /// </summary>
        private static string Describe(string key)
        {
            int cut = key.IndexOf('|');
            return key.Substring(cut + 1) + " of quest " + key.Substring(0, cut);
        }

        /// <summary>
        /// Joins the key column values, each preceded by a slash. For example, quest 42 at index 3
        /// gives /42/3.
        /// </summary>
        private static string RowKey(PrisarenTable table, PrisarenValue[] row)
        {
            var key = new System.Text.StringBuilder();
            foreach (var column in table.KeyColumns) key.Append('/').Append(row[table.IndexOfColumn(column)]);
            return key.ToString();
        }

        /// <summary>
        /// A row belongs to the list when its quest_id matches and, for scoped lists, its scope
        /// column equals the list's scope name exactly. When there is no scope name, the quest
        /// alone decides.
        /// </summary>
        private static bool InList(TaskRootChildSchema child, int questId, int list, PrisarenValue[] row)
        {
            var table = child.Table;
            if (row[table.IndexOfColumn("quest_id")].AsInt64 != questId) return false;
            string scope = child.ScopeName(list);
            return scope == null
                || string.Equals(row[table.IndexOfColumn(child.Collection.ScopeColumn)].AsString, scope, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The operations one list schema permits.
    /// </summary>
    internal sealed class TaskRootListView
    {
        private readonly tasks.ATaskTempl _quest;
        private readonly TaskRootListSchema _schema;

        public TaskRootListView(tasks.ATaskTempl quest, TaskRootListSchema schema)
        {
            _quest = quest;
            _schema = schema;
        }

        public TaskRootListSchema Schema { get { return _schema; } }
        private TaskRootList Declared { get { return _schema.Declared; } }

        public int Rows { get { return _schema.Rows(_quest); } }

        /// <summary>
        /// The smallest length among the stored Fixed arrays, or 0 when one of them is unallocated.
        /// A list with no stored Fixed array reports int.MaxValue, so only Fixed arrays cap the
        /// rows here.
        /// </summary>
        public int FixedCapacity
        {
            get
            {
                int capacity = int.MaxValue;
                for (int i = 0; i < Declared.Arrays.Count; i++)
                    if (Declared.Arrays[i].Kind == TaskRootArrayKind.Fixed && _schema.Stored[i])
                    {
                        var array = _schema.ArrayOf(_quest, i);
                        capacity = Math.Min(capacity, array == null ? 0 : array.Length);
                    }
                return capacity;
            }
        }

        /// <summary>
        /// Throws rather than return null, so the edit methods stop before writing through an
        /// unallocated array.
        /// </summary>
        public Array ArrayAt(int array)
        {
            return _schema.ArrayOf(_quest, array)
                ?? throw new InvalidOperationException(Declared.Arrays[array].Path + " is not allocated in this quest.");
        }

        /// <returns>A description of any internal disagreement, or null.</returns>
        public string Inconsistency()
        {
            // accompanying stays at -1 until a stored Accompanying array is seen. All such arrays
            // must agree in length, and that length then stands for the row count.
            int accompanying = -1;
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (_schema.Stored[i])
                {
                    Array array = _schema.ArrayOf(_quest, i);
                    if (array == null) return Declared.Arrays[i].Path + " is not allocated";
                    if (Declared.Arrays[i].Kind == TaskRootArrayKind.Accompanying)
                    {
                        if (accompanying >= 0 && accompanying != array.Length)
                            return Declared.Arrays[i].Path + " holds " + array.Length.ToString(CultureInfo.InvariantCulture)
                                + " entries beside " + accompanying.ToString(CultureInfo.InvariantCulture)
                                + " in " + Declared.Arrays[0].Path;
                        accompanying = array.Length;
                    }
                }
            long count = _schema.StoredCount(_quest);
            // With no Accompanying array, the row count comes from the schema. A positional list's
            // stored count must equal that row count; a dense list's stored member is not
            // compared.
            if (accompanying < 0)
            {
                accompanying = Rows;
                if (!_schema.Dense && count != accompanying)
                    return _schema.CountMember + " = " + count.ToString(CultureInfo.InvariantCulture)
                        + " exceeds the " + accompanying.ToString(CultureInfo.InvariantCulture)
                        + " position(s) of this layout — the record is inconsistent";
            }
            else if (count != accompanying)
                return _schema.CountMember + " = " + count.ToString(CultureInfo.InvariantCulture)
                    + " over " + accompanying.ToString(CultureInfo.InvariantCulture) + " row(s)";
            // Every other stored array must reach at least the row count, since the rows are read
            // from its first positions.
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (Declared.Arrays[i].Kind != TaskRootArrayKind.Accompanying && _schema.Stored[i])
                {
                    Array array = ArrayAt(i);
                    if (array.Length < accompanying)
                        return Declared.Arrays[i].Path + " holds " + array.Length.ToString(CultureInfo.InvariantCulture)
                            + " position(s) under " + accompanying.ToString(CultureInfo.InvariantCulture) + " row(s)";
                }
            if (Declared.Gate != null && accompanying > 0 && !GateSet())
                return Declared.Gate + " is not set over " + accompanying.ToString(CultureInfo.InvariantCulture)
                    + " row(s), so the writer drops them";
            return null;
        }

        /// <summary>
        /// A list without a gate always counts as set; otherwise the gate member is converted to
        /// bool.
        /// </summary>
        public bool GateSet()
        {
            return Declared.Gate == null
                || Convert.ToBoolean(TaskGraphPath.Get(_quest, Declared.Gate), CultureInfo.InvariantCulture);
        }

        public Change InsertAt(int position, object[] values)
        {
            // Dense lists take their own path. The other lists keep their rows at the front of
            // each array, under the count member.
            if (_schema.Dense) return InsertDense(position, values);
            int rows = Rows;
            var change = new Change { Position = position, Inserted = true };
            // The arrays and follower members are captured before anything changes, so Restore can
            // return the record to this state.
            Remember(change);
            // Inserting into an empty list first zeroes its section scalars, noting their old
            // values in the change.
            if (rows == 0) ResetSection(change);
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (_schema.Stored[i])
                {
                    TaskRootArray declared = Declared.Arrays[i];
                    Array old = ArrayAt(i);
                    // Fixed arrays, and Padded arrays with spare length, shift in place: the
                    // entries from the position onward move one slot right, and the value lands in
                    // the freed slot. For example, a Fixed array of 4 holding 2 rows, with an
                    // insert at 0, moves entries 0 and 1 to slots 1 and 2.
                    if (declared.Kind == TaskRootArrayKind.Fixed
                        || (declared.Kind == TaskRootArrayKind.Padded && old.Length > rows))
                    {
                        // A full array of this kind has no room, so the insert stops here with an
                        // exception.
                        if (rows >= old.Length)
                            throw new InvalidOperationException(declared.Path + " has no free position.");
                        Array.Copy(old, position, old, position + 1, rows - position);
                        old.SetValue(values[i], position);
                    }
                    else
                    {
                        // Other arrays are rebuilt with exactly rows + 1 entries and set back by
                        // path. Entries beyond the old row count are not carried over.
                        Array array = Array.CreateInstance(old.GetType().GetElementType(), rows + 1);
                        Array.Copy(old, 0, array, 0, position);
                        array.SetValue(values[i], position);
                        Array.Copy(old, position, array, position + 1, rows - position);
                        TaskGraphPath.Set(_quest, declared.Path, array);
                    }
                }
            // The count, mirror and any count parameter take the new row count before the gate and
            // totals are updated.
            SetCounts(rows + 1);
            // A row added under a clear gate would be dropped by the writer. The gate is therefore
            // set, converted to the gate member's own type, and GateSet records that.
            if (Declared.Gate != null && !GateSet())
            {
                Type type = TaskGraphPath.Get(_quest, Declared.Gate).GetType();
                TaskGraphPath.Set(_quest, Declared.Gate, Convert.ChangeType(true, type, CultureInfo.InvariantCulture));
                change.GateSet = true;
            }
            Recount();
            return change;
        }

        /// <summary>
        /// A declaration whose arrays hold one entry per position the game keeps, never padded
        /// and never grown. The rows are gathered in the game's order, the new row goes in at its
        /// position, and the rest of each array is blanked.
        /// </summary>
        private Change InsertDense(int position, object[] values)
        {
            int rows = Rows;
            var change = new Change { Position = position, Inserted = true };
            Remember(change);
            // A dense list never grows its arrays, so the stored Fixed capacity is the hard limit.
            if (rows >= FixedCapacity) throw new InvalidOperationException(Declared.Arrays[0].Path + " has no free position.");
            if (rows == 0) ResetSection(change);
            // Positions gives the array slot of each current row, in order. The rows are rebuilt
            // as a column with a gap at the insert position, then written back from slot 0 with
            // the tail blanked. For example, ids 5, 0, 7, 0 with rows at slots 0 and 2, inserting
            // 9 at 1, become 5, 9, 7, 0.
            int[] order = _schema.Positions(_quest);
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (_schema.Stored[i])
                {
                    Array array = ArrayAt(i);
                    Type element = array.GetType().GetElementType();
                    var column = new object[rows + 1];
                    for (int r = 0; r < rows; r++) column[r + (r >= position ? 1 : 0)] = array.GetValue(order[r]);
                    column[position] = values[i];
                    for (int r = 0; r < array.Length; r++) array.SetValue(r < column.Length ? column[r] : Blank(element), r);
                }
            Recount();
            return change;
        }

        private Change RemoveDense(int position)
        {
            int rows = Rows;
            var change = new Change { Position = position, Removed = new object[Declared.Arrays.Count] };
            Remember(change);
            int[] order = _schema.Positions(_quest);
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (_schema.Stored[i])
                {
                    Array array = ArrayAt(i);
                    // The removed value is read through the row's slot. The remaining rows are
                    // then packed into the front of the array and the rest is blanked.
                    change.Removed[i] = array.GetValue(order[position]);
                    Type element = array.GetType().GetElementType();
                    int write = 0;
                    for (int r = 0; r < rows; r++) if (r != position) array.SetValue(array.GetValue(order[r]), write++);
                    for (int r = write; r < array.Length; r++) array.SetValue(Blank(element), r);
                }
            // Removing the last row zeroes the section scalars afterwards.
            if (rows - 1 == 0) ResetSection(change);
            Recount();
            return change;
        }

        public Change RemoveAt(int position)
        {
            if (_schema.Dense) return RemoveDense(position);
            int rows = Rows;
            var change = new Change { Position = position, Removed = new object[Declared.Arrays.Count] };
            Remember(change);
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (_schema.Stored[i])
                {
                    TaskRootArray declared = Declared.Arrays[i];
                    Array old = ArrayAt(i);
                    change.Removed[i] = old.GetValue(position);
                    Type element = old.GetType().GetElementType();
                    // Accompanying arrays, and Padded arrays filled exactly to the row count,
                    // shrink to rows - 1 entries. The rest shift down in place and blank the last
                    // occupied slot. For example, a Fixed array 4, 5, 6, 0 with 3 rows, removing
                    // position 0, becomes 5, 6, 0, 0.
                    if (declared.Kind == TaskRootArrayKind.Accompanying
                        || (declared.Kind == TaskRootArrayKind.Padded && old.Length == rows))
                    {
                        Array array = Array.CreateInstance(element, rows - 1);
                        Array.Copy(old, 0, array, 0, position);
                        Array.Copy(old, position + 1, array, position, rows - position - 1);
                        TaskGraphPath.Set(_quest, declared.Path, array);
                    }
                    else
                    {
                        Array.Copy(old, position + 1, old, position, rows - position - 1);
                        old.SetValue(Blank(element), rows - 1);
                    }
                }
            // Counts drop before the section is reset, so an emptied list reads a count of 0 with
            // zeroed scalars.
            SetCounts(rows - 1);
            if (rows - 1 == 0) ResetSection(change);
            Recount();
            return change;
        }

        /// <summary>
        /// Puts back every snapshot array by path, then the follower members and section scalars.
        /// </summary>
        public void Restore(Change change)
        {
            foreach (var pair in change.Arrays) TaskGraphPath.Set(_quest, pair.Key, pair.Value);
            RestoreMembers(change);
        }

        public void Invert(Change change)
        {
            // Dense edits rewrite whole arrays, so they are undone from the snapshot. Positional
            // edits are undone by the opposite edit at the same position.
            if (_schema.Dense)
            {
                Restore(change);
                return;
            }
            if (change.Inserted) RemoveAt(change.Position);
            else
            {
                var values = new object[change.Removed.Length];
                for (int i = 0; i < values.Length; i++) values[i] = change.Removed[i];
                // Removed holds one entry per declared array, with null for arrays that are not
                // stored; InsertAt skips those.
                InsertAt(change.Position, values);
            }
            // The Special parameter arrays belong to no declared list, and an insert or a delete rewrites them.
            if (Declared.CountParameter.HasValue)
                foreach (var pair in change.Arrays)
                    if (pair.Key.StartsWith("SpecialParameters.Parameter", StringComparison.Ordinal)
                        || pair.Key == "SpecialParameters.unk176")
                        TaskGraphPath.Set(_quest, pair.Key, pair.Value);
            // Members and scalars go back last, overriding what the opposite edit derived. For
            // example, a gate that InsertAt set returns to clear once the row is removed again.
            RestoreMembers(change);
        }

        private void RestoreMembers(Change change)
        {
            foreach (var pair in change.Members) TaskGraphPath.Set(_quest, pair.Key, pair.Value);
            foreach (var pair in change.Scalars) TaskGraphPath.Set(_quest, pair.Key, pair.Value);
        }

        /// <summary>
        /// The value a freed slot gets: a freshly constructed element, which is zero for numeric
        /// types.
        /// </summary>
        internal static object Blank(Type element)
        {
            return Activator.CreateInstance(element)
                ?? throw new InvalidOperationException(element.Name + " has no parameterless constructor.");
        }

        /// <summary>
        /// Every member re-derived from the rows when the rows change.
        /// </summary>
        public List<string> FollowerPaths()
        {
            // The order is count, mirror, gate, totals, view members, then the special parameter
            // count. Both Capture and Remember use this list, so a member added here is both
            // snapshotted and compared.
            var paths = new List<string>();
            if (_schema.CountMember != null) paths.Add(_schema.CountMember);
            if (Declared.Mirror != null) paths.Add(Declared.Mirror);
            if (Declared.Gate != null) paths.Add(Declared.Gate);
            foreach (var total in Declared.Totals) paths.Add(total.Member);
            if (Declared.Resync != null)
                foreach (var entry in TaskRootCollections.SpecialParameterViewMap)
                    paths.Add("SpecialParameters." + entry.Item2);
            if (Declared.CountParameter != null) paths.Add("SpecialParametersCount");
            return paths;
        }

        private void Remember(Change change)
        {
            for (int i = 0; i < Declared.Arrays.Count; i++)
                if (_schema.Stored[i])
                {
                    TaskRootArray declared = Declared.Arrays[i];
                    Array array = ArrayAt(i);
                    // Accompanying arrays are kept by reference, because the positional edits
                    // replace them rather than write into them. Every other array is cloned, since
                    // it may be changed in place.
                    change.Arrays.Add(new KeyValuePair<string, Array>(declared.Path,
                        declared.Kind == TaskRootArrayKind.Accompanying ? array : (Array)array.Clone()));
                }
            foreach (string path in FollowerPaths())
                change.Members.Add(new KeyValuePair<string, object>(path, TaskGraphPath.Get(_quest, path)));
            // Lists tied to a count parameter also snapshot the tagged arrays, because
            // SyncCountParameter may change a value in them or replace them with longer arrays.
            if (Declared.CountParameter != null)
                foreach (string path in new[] { "SpecialParameters.ParameterTypes", "SpecialParameters.ParameterValues",
                                               "SpecialParameters.unk176" })
                {
                    if (!TaskGraphPath.TryGet(_quest, path, out var value)) continue;
                    if (value is int[] ints) change.Arrays.Add(new KeyValuePair<string, Array>(path, (int[])ints.Clone()));
                }
        }

        private void SetCounts(int rows)
        {
            SetNumber(_schema.CountMember, rows);
            SetNumber(Declared.Mirror, rows);
            if (Declared.CountParameter is int countParameter) SyncCountParameter(rows, countParameter);
        }

        /// <summary>
        /// Moves the value of the special parameter that holds this list's count to the new count,
        /// or appends that parameter when the record does not declare it yet.
        /// </summary>
        private void SyncCountParameter(int rows, int countParameter)
        {
            // Nothing happens unless both tagged arrays exist as int arrays.
            if (TaskGraphPath.TryGet(_quest, "SpecialParameters.ParameterTypes", out var typesValue)
                && typesValue is int[] types
                && TaskGraphPath.TryGet(_quest, "SpecialParameters.ParameterValues", out var valuesValue)
                && valuesValue is int[] values)
            {
                bool moved = false;
                // Every entry of the matching type takes the new count; types and values are
                // paired only up to the shorter array.
                for (int i = 0; i < types.Length && i < values.Length; i++)
                    if (types[i] == countParameter) { values[i] = rows; moved = true; }
                if (moved) return;
                // With no such entry, the type and value arrays each grow by one. For example,
                // types 0, 3 and values 1, 4, with parameter 6 and 2 rows, become types 0, 3, 6
                // and values 1, 4, 2, and SpecialParametersCount becomes 3.
                int next = types.Length;
                var typesGrown = new int[next + 1];
                types.CopyTo(typesGrown, 0);
                typesGrown[next] = countParameter;
                TaskGraphPath.Set(_quest, "SpecialParameters.ParameterTypes", typesGrown);
                var valuesGrown = new int[next + 1];
                Array.Copy(values, 0, valuesGrown, 0, Math.Min(values.Length, next));
                valuesGrown[next] = rows;
                TaskGraphPath.Set(_quest, "SpecialParameters.ParameterValues", valuesGrown);
                // An existing guard array is only lengthened; the new slot stays blank.
                if (TaskGraphPath.TryGet(_quest, "SpecialParameters.unk176", out var guardValue) && guardValue is int[] guard)
                {
                    var guardGrown = new int[next + 1];
                    Array.Copy(guard, 0, guardGrown, 0, Math.Min(guard.Length, next));
                    TaskGraphPath.Set(_quest, "SpecialParameters.unk176", guardGrown);
                }
                // The stored entry count is rewritten in its own numeric type, when that member
                // exists.
                object count = TaskGraphPath.Get(_quest, "SpecialParametersCount");
                if (count != null)
                    TaskGraphPath.Set(_quest, "SpecialParametersCount",
                        Convert.ChangeType(next + 1, count.GetType(), CultureInfo.InvariantCulture));
            }
        }

        private void SetNumber(string path, int value)
        {
            if (path == null) return;
            object current = TaskGraphPath.Get(_quest, path);
            // The new value keeps the member's current type, or int when the member holds null. A
            // value too large for that type makes Convert.ChangeType throw.
            Type type = current == null ? typeof(int) : current.GetType();
            TaskGraphPath.Set(_quest, path, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        /// <summary>Re-derives the totals from the rows: each total counts the rows whose flag
        /// equals the value the total is declared to count.</summary>
        internal void Recount()
        {
            // Resync runs first and on every call, including for lists without totals.
            Declared.Resync?.Invoke(_quest);
            if (Declared.Totals.Length == 0) return;
            // Totals read their flag from the rows of the first declared array, up to the current
            // row count. A flag that is not a bool is never counted.
            Array first = ArrayAt(0);
            int rows = Rows;
            foreach (var total in Declared.Totals)
            {
                // The total's leaf must be a member of the row type, otherwise the recount throws.
                var leaf = TaskRootLeaf.Find(first.GetType().GetElementType(), total.Leaf)
                    ?? throw new InvalidOperationException(total.Leaf + " is not a member of the rows of " + Declared.Arrays[0].Path + ".");
                int count = 0;
                for (int r = 0; r < rows; r++)
                {
                    object value = leaf.Get(first, r);
                    if (value is bool b && b == total.Counted) count++;
                }
                SetNumber(total.Member, count);
            }
        }

        /// <summary>A count of zero implies the scalars that described the list are zeroed too.</summary>
        private void ResetSection(Change change)
        {
            // Each non-null section scalar is logged with its old value and reset to the default
            // of its type. Null scalars are left alone and are not logged.
            foreach (var path in _schema.SectionScalars)
            {
                object value = TaskGraphPath.Get(_quest, path);
                if (value == null) continue;
                change.Scalars.Add(new KeyValuePair<string, object>(path, value));
                TaskGraphPath.Set(_quest, path, Activator.CreateInstance(value.GetType()));
            }
        }

        /// <summary>
        /// The undo record of one edit: the arrays, follower members and section scalars as they
        /// were, plus the values a remove took out.
        /// </summary>
        internal sealed class Change
        {
            public int Position;
            public bool Inserted;
            public bool GateSet;
            /// <summary>
            /// Stays empty after an insert; after a remove it holds one slot per declared array.
            /// </summary>
            public object[] Removed = new object[0];
            public List<KeyValuePair<string, Array>> Arrays = new List<KeyValuePair<string, Array>>();
            public List<KeyValuePair<string, object>> Members = new List<KeyValuePair<string, object>>();
            public List<KeyValuePair<string, object>> Scalars = new List<KeyValuePair<string, object>>();
        }
    }

    /// <summary>
    /// What the apply left in the record, for the writer to invert.
    /// </summary>
    public sealed class TaskRootCollectionsApplyReceipt
    {
        /// <summary>
        /// Bundles the locator and kind of an edit, whether it was applied, its inverse records,
        /// its findings, and the member, scalar and array snapshots taken before it.
        /// </summary>
        internal TaskRootCollectionsApplyReceipt(PrisarenRecordLocator locator, PrisarenOperationKind kind, bool applied,
            IReadOnlyList<PrisarenPreparedRecord> inverse, List<KeyValuePair<string, object>> membersBefore,
            List<KeyValuePair<string, object>> scalarsBefore, List<KeyValuePair<string, Array>> arraysBefore,
            IReadOnlyList<PrisarenFinding> findings)
        {
            Locator = locator; Kind = kind; Applied = applied; Inverse = inverse;
            MembersBefore = membersBefore; ScalarsBefore = scalarsBefore; ArraysBefore = arraysBefore;
            Findings = findings;
        }

        public PrisarenRecordLocator Locator { get; }
        public PrisarenOperationKind Kind { get; }
        public bool Applied { get; }
        public IReadOnlyList<PrisarenPreparedRecord> Inverse { get; }
        public IReadOnlyList<PrisarenFinding> Findings { get; }
        internal List<KeyValuePair<string, object>> MembersBefore { get; }
        internal List<KeyValuePair<string, object>> ScalarsBefore { get; }
        internal List<KeyValuePair<string, Array>> ArraysBefore { get; }
    }
}
