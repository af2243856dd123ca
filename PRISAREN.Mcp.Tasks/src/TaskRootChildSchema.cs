/*
 * Turns task templates into child rows for a tasks table, one row per populated position in each
 * present list. A TaskRootListSchema reads a list's arrays through delegates from its collection
 * and decides how many rows the list holds. TaskRootChildSchema.Collect walks the present lists in
 * order and emits one TaskRootRow per position. Each row's Position is then used to index the
 * list's arrays. FieldOf maps a column and list back to its published field, matching on the
 * list's scope.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks {
    public static class TaskRootProjector {
        /// <summary>
        /// Picks the schema for the given version and lets it extend the supplied table.
        /// </summary>
        public static TaskRootExtension ExtendTasksTable(PrisarenTable tasks, int version) {
            return TaskRootSchema.For(version).Extend(tasks);
        }
    }

    public sealed class TaskRootPublishedField {
        /// <summary>
        /// Twins, binding and refusal stay internal, so published fields are built only inside this
        /// assembly.
        /// </summary>
        internal TaskRootPublishedField(
            string table,
            string column,
            string scope,
            TaskRootBinding binding,
            TaskRootFieldEvidence evidence,
            TaskRootLeaf[] twins,
            TaskWriteRefusal refusal) {
            Table = table;
            Column = column;
            Scope = scope;
            Binding = binding;
            Evidence = evidence;
            Twins = twins;
            Refusal = refusal;
        }

        public string Table { get; }
        public string Column { get; }
        public string Scope { get; }
        public string Display { get { return Binding.Display; } }
        public string Path { get { return Binding.EvidencePath; } }
        public TaskRootFieldEvidence Evidence { get; }
        /// <summary>
        /// A field counts as writable exactly when no write refusal was attached at construction.
        /// </summary>
        public bool Writable { get { return Refusal == null; } }
        internal TaskRootBinding Binding { get; }
        internal TaskRootLeaf[] Twins { get; }
        internal TaskWriteRefusal Refusal { get; }
    }

    public sealed class TaskRootListSchema {
        readonly Func<tasks.ATaskTempl, Array>[] _arrays;
        readonly Func<tasks.ATaskTempl, long> _count;
        internal TaskRootListSchema(
            TaskRootCollection collection,
            int index,
            int version,
            bool present,
            string countMember,
            TaskWriteRefusal structure,
            IReadOnlyList<string> sectionScalars,
            bool[] stored) {
            Stored = stored;
            Collection = collection;
            Index = index;
            Declared = collection.Lists[index];
            Version = version;
            // Lists whose declaration supplies no dense-id rule are treated as prefix lists.
            Dense = Declared.DenseIds != null ? Declared.DenseIds(version) : false;
            // A null editor limit means the row count is not capped by editor positions.
            _positions = Declared.EditorLimit != null
                ? Declared.EditorLimit(version) : (int?)null;
            Present = present;
            CountMember = countMember;
            StructureRefusal = structure;
            SectionScalars = sectionScalars;
            // One reader per declared array, taken from the collection at the same list and array
            // index, so array indexes here match Declared.Arrays.
            _arrays = new Func<tasks.ATaskTempl, Array>[Declared.Arrays.Count];
            for (int array = 0; array < _arrays.Length; array++) {
                _arrays[array] = collection.ArrayReader(index, array);
            }
            // Resolving the count path here makes a bad path fail when the schema is built, not on
            // first read.
            _count = countMember == null ? null : CountReader(countMember);
        }

        readonly int? _positions;
        internal TaskRootCollection Collection { get; }
        public int Index { get; }
        public TaskRootList Declared { get; }
        public int Version { get; }
        internal bool Dense { get; }
        public string Scope { get { return Declared.Scope; } }
        public bool Present { get; }
        public string CountMember { get; }
        public TaskWriteRefusal StructureRefusal { get; }
        internal IReadOnlyList<string> SectionScalars { get; }
        internal bool[] Stored { get; }

        internal Array ArrayOf(tasks.ATaskTempl quest, int array) {
            return _arrays[array].Invoke(quest);
        }

        internal long StoredCount(tasks.ATaskTempl quest) {
            // -1 marks a list with no count member; Rows turns any count of zero or below into
            // zero rows.
            return _count == null ? -1 : _count.Invoke(quest);
        }

        internal static bool NonZero(object value) {
            // Null and any value that converts to zero count as empty; non-numeric values make
            // Convert throw.
            return value != null && Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>
        /// For a prefix list this takes the shortest stored array, caps it by the editor limit,
        /// then by the stored count. For example, lengths 8 and 5, limit 6 and count 7 give 5, and
        /// a count of 3 gives 3. Without a count member the answer is 0, unless a stored Json array
        /// is reached first.
        /// </summary>
        public int Rows(tasks.ATaskTempl quest) {
            if (Dense) { return Positions(quest).Length; }
            int rows = int.MaxValue;
            for (int array = 0; array < _arrays.Length; array++) {
                if (!Stored[array]) { continue; }
                Array stored = _arrays[array].Invoke(quest);
                // A stored Json array alone decides the row count; shorter arrays, the editor
                // limit and the stored count are not consulted.
                if (Declared.Arrays[array].Kind == TaskRootArrayKind.Json) {
                    return stored == null ? 0 : stored.Length;
                }
                rows = Math.Min(rows, stored == null ? 0 : stored.Length);
            }
            rows = Math.Min(rows, _positions ?? int.MaxValue);
            long counted = StoredCount(quest);
            return counted <= 0 ? 0 : (int)Math.Min(counted, rows);
        }

        // The populated positions are the row identity for a dense list; the
        // other lists answer their stored prefix.
        internal int[] Positions(tasks.ATaskTempl quest) {
            // Prefix lists use positions 0 to Rows-1, so row and array index coincide.
            if (!Dense) {
                int[] all = new int[Rows(quest)];
                for (int i = 0; i < all.Length; i++) { all[i] = i; }
                return all;
            }
            // The first array holds the ids; a slot counts as populated when its id is non-zero.
            // For example, ids [4, 0, 9] give positions [0, 2].
            Array ids = _arrays[0].Invoke(quest);
            if (ids == null) { return new int[0]; }
            var positions = new List<int>();
            for (int i = 0; i < ids.Length; i++) {
                if (NonZero(ids.GetValue(i))) { positions.Add(i); }
            }
            return positions.ToArray();
        }

        // Row index to array index.
        internal int PositionOf(tasks.ATaskTempl quest, int row) {
            // The dense case rescans the ids on every call, so with ids [4, 0, 9] row 1 maps to
            // array index 2.
            return Dense ? Positions(quest)[row] : row;
        }

        static Func<tasks.ATaskTempl, long> CountReader(string path) {
            var steps = new List<Measurement.ParserMember>();
            Type type = typeof(tasks.ATaskTempl);
            foreach (string name in path.Split('.')) {
                Measurement.ParserMember found = null;
                foreach (Measurement.ParserMember member in Measurement.ParserMembers.Of(type)) {
                    // No break here, so if several members share the name, the last one listed
                    // wins.
                    if (string.Equals(member.Name, name, StringComparison.Ordinal)) { found = member; }
                }
                if (found == null) {
                    throw new InvalidOperationException(type.Name + " has no member " + name + " (" + path + ").");
                }
                steps.Add(found);
                // Each later segment is looked up on the type of the member just resolved.
                type = found.Type;
            }
            Measurement.ParserMember[] resolved = steps.ToArray();
            return quest => {
                object hit = quest;
                // A null anywhere along the path stops the walk.
                for (int i = 0; i < resolved.Length && hit != null; i++) {
                    hit = resolved[i].Get(hit);
                }
                // A missing intermediate or final value reads as a count of 0.
                return hit == null ? 0 : Convert.ToInt64(hit, System.Globalization.CultureInfo.InvariantCulture);
            };
        }
    }

    /// <summary>
    /// Index is the row's ordinal within its list, while Position is the slot in that list's arrays
    /// it came from.
    /// </summary>
    internal readonly struct TaskRootRow {
        public TaskRootRow(tasks.ATaskTempl quest, int list, int index, int position) {
            Quest = quest;
            List = list;
            Index = index;
            Position = position;
        }
        public tasks.ATaskTempl Quest { get; }
        public int List { get; }
        public int Index { get; }
        // Array position of the row.
        public int Position { get; }
    }

    public sealed class TaskRootChildSchema {
        internal TaskRootChildSchema(
            int version,
            TaskRootCollection collection,
            PrisarenTable table,
            TaskRootListSchema[] lists,
            Func<TaskRootRow, PrisarenValue>[] readers,
            TaskRootPublishedField[] fields,
            TaskWithheldField[] withheld,
            Dictionary<string, TaskRootColumn> catalogColumns) {
            Version = version;
            Collection = collection;
            Table = table;
            Lists = lists;
            Readers = readers;
            Fields = fields;
            Withheld = withheld;
            CatalogColumns = catalogColumns;
            // Copied into a new array, so later changes to the collection's key list do not reach
            // this schema.
            List<string> keys = new List<string>(collection.KeyColumns);
            KeyColumns = keys.ToArray();
        }

        public int Version { get; }
        public TaskRootCollection Collection { get; }
        public PrisarenTable Table { get; }
        public IReadOnlyList<TaskRootListSchema> Lists { get; }
        public IReadOnlyList<TaskRootPublishedField> Fields { get; }
        public IReadOnlyList<TaskWithheldField> Withheld { get; }
        internal string[] KeyColumns { get; }
        internal Func<TaskRootRow, PrisarenValue>[] Readers { get; }
        internal Dictionary<string, TaskRootColumn> CatalogColumns { get; }

        internal TaskRootPublishedField FieldOf(string column, int list) {
            // When the collection has no scope column every field has a null scope, so the list
            // index no longer matters.
            string scope = Collection.ScopeColumn == null ? null : Collection.Lists[list].Scope;
            foreach (TaskRootPublishedField field in Fields) {
                // Column names match case-insensitively but scopes must match exactly, and the
                // first match in Fields wins.
                if (string.Equals(field.Column, column, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(field.Scope, scope, StringComparison.Ordinal)) {
                    return field;
                }
            }
            return null;
        }

        internal string ScopeName(int list) {
            return Collection.ScopeColumn == null ? null : Collection.Lists[list].Scope;
        }

        /// <summary>
        /// Appends to the caller's list rather than clearing it, so rows for several templates can
        /// be gathered into one list.
        /// </summary>
        internal void Collect(tasks.ATaskTempl quest, List<TaskRootRow> rows) {
            for (int i = 0; i < Lists.Count; i++) {
                if (!Lists[i].Present) { continue; }
                int[] positions = Lists[i].Positions(quest);
                for (int row = 0; row < positions.Length; row++) {
                    rows.Add(new TaskRootRow(quest, i, row, positions[row]));
                }
            }
        }
    }
}
