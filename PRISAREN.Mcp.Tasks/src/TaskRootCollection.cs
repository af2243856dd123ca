using System;
using System.Collections.Generic;
using tasks;
using PRISAREN.Mcp.Tasks.Measurement;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// A table that hangs over several arrays of the quest at once.
    ///
    /// Columns of the arrays that share a name are joined into one column, as long as they
    /// agree on its type; an array with a prefix puts "&lt;prefix&gt;_&lt;column&gt;" in front of its names.
    /// </summary>
    public sealed class TaskRootCollection
    {
        private sealed class Compiled
        {
            public List<TaskRootColumn> Columns = new List<TaskRootColumn>();
            public Func<ATaskTempl, Array>[][] Arrays = new Func<ATaskTempl, Array>[0][];
            public Type[][] Elements = new Type[0][];
            public List<string> Unnamed = new List<string>();
        }

        /// <summary>
        /// Compile runs once, on the first read of Columns, ArrayReader, ElementType or Unnamed, so
        /// a bad path or a type clash throws there and not in the constructor.
        /// </summary>
        private readonly System.Lazy<Compiled> _compiled;

        internal TaskRootCollection(string table, string description, string indexColumn,
            string scopeColumn, params TaskRootList[] lists)
        {
            Table = table;
            Description = description;
            IndexColumn = indexColumn;
            ScopeColumn = scopeColumn;
            Lists = lists;
            // A null scope column leaves the key with only quest_id and the index, so rows from
            // two lists could not be told apart; a single list is therefore required, and for
            // example two lists with no scope column throw here.
            if (scopeColumn == null && lists.Length != 1)
                throw new InvalidOperationException(
                    table + ": several lists need a scope column.");
            _compiled = new System.Lazy<Compiled>(() => Compile(this));
        }

        public string Table { get; }
        public string Description { get; }
        public string IndexColumn { get; }
        public string ScopeColumn { get; }
        public IReadOnlyList<TaskRootList> Lists { get; }

        public IReadOnlyList<string> FixedColumns
        {
            get
            {
                // A new list is built on each call, ordered quest_id, quest_name, the scope column
                // if any, then the index column; KeyColumns below is the same without quest_name.
                var fixed_ = new List<string> { "quest_id", "quest_name" };
                if (ScopeColumn != null) fixed_.Add(ScopeColumn);
                fixed_.Add(IndexColumn);
                return fixed_;
            }
        }

        public IReadOnlyList<string> KeyColumns
        {
            get
            {
                var key = new List<string> { "quest_id" };
                if (ScopeColumn != null) key.Add(ScopeColumn);
                key.Add(IndexColumn);
                return key;
            }
        }

        internal IReadOnlyList<TaskRootColumn> Columns => _compiled.Value.Columns;
        internal Func<ATaskTempl, Array> ArrayReader(int list, int array)
            => _compiled.Value.Arrays[list][array];
        internal Type ElementType(int list, int array)
            => _compiled.Value.Elements[list][array];
        internal IReadOnlyList<string> Unnamed => _compiled.Value.Unnamed;

        /// <summary>
        /// Returns the position in Lists whose Scope matches ignoring case, or -1 if none does;
        /// with no scope column the only list is at 0, whatever scope is passed.
        /// </summary>
        public int ListIndex(string scope)
        {
            if (ScopeColumn == null) return 0;
            for (var i = 0; i < Lists.Count; i++)
                if (string.Equals(Lists[i].Scope, scope, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        private static Compiled Compile(TaskRootCollection collection)
        {
            var comp = new Compiled
            {
                Arrays = new Func<ATaskTempl, Array>[collection.Lists.Count][],
                Elements = new Type[collection.Lists.Count][]
            };
            // Names are compared ignoring case, so "Count" from one list and "count" from another
            // become one column.
            var byName = new Dictionary<string, TaskRootColumn>(StringComparer.OrdinalIgnoreCase);

            for (var li = 0; li < collection.Lists.Count; li++)
            {
                var lst = collection.Lists[li];
                comp.Arrays[li] = new Func<ATaskTempl, Array>[lst.Arrays.Count];
                comp.Elements[li] = new Type[lst.Arrays.Count];
                for (var ai = 0; ai < lst.Arrays.Count; ai++)
                {
                    var arr = lst.Arrays[ai];
                    var get = ArrayGetter(arr.Path, out var arrayType);
                    var element = arrayType.GetElementType()
                        ?? throw new InvalidOperationException(
                            arr.Path + " is not an array.");
                    comp.Arrays[li][ai] = get;
                    comp.Elements[li][ai] = element;

                    // The last segment of the path names the leaves, e.g. "A.B" gives "B"; a path
                    // without a dot gives LastIndexOf -1, so the whole path is used.
                    var root = arr.Path.Substring(arr.Path.LastIndexOf('.') + 1);
                    foreach (var leaf in TaskRootLeaf.Of(element, root))
                    {
                        var cased = TaskFieldNaming.SqlName(leaf.Key);
                        // A scalar-array leaf takes the array's explicit Column name when one is
                        // set, otherwise the SQL name of its key; a null result is recorded in
                        // Unnamed and skipped.
                        var column = leaf.IsScalarArray && arr.Column != null
                            ? arr.Column : cased;
                        if (column == null) { comp.Unnamed.Add(leaf.Key); continue; }
                        // The prefix is added after naming, so prefix "p" and column "x" give
                        // "p_x".
                        if (arr.Prefix != null) column = arr.Prefix + "_" + column;

                        // The first list to yield a name creates the column with one binding slot
                        // per list; each later list that yields it must match its ValueKind and
                        // PhysicalType or compilation fails.
                        if (!byName.TryGetValue(column, out var col))
                        {
                            col = new TaskRootColumn(column,
                                leaf.IsScalarArray && arr.Key != null ? arr.Key : leaf.Key,
                                leaf.ValueKind, leaf.PhysicalType, collection.Lists.Count);
                            byName.Add(column, col);
                            comp.Columns.Add(col);
                        }
                        else if (col.ValueKind != leaf.ValueKind
                            || col.PhysicalType != leaf.PhysicalType)
                            throw new InvalidOperationException(
                                collection.Table + "." + column
                                + ": the lists disagree about its type.");

                        // Each column takes at most one binding per list, so two leaves or arrays
                        // in one list that map to the same name throw.
                        if (col.Bindings[li] != null)
                            throw new InvalidOperationException(
                                collection.Table + "." + column + " is stored twice in " + lst.Scope
                                + ".");
                        col.Bindings[li] = new TaskRootBinding(ai, arr, leaf, get);

                        // When an explicit column name replaced the SQL spelling of an unprefixed
                        // array, that spelling is kept once in FrozenSpellings.
                        if (cased != null
                            && !string.Equals(cased, column, StringComparison.OrdinalIgnoreCase)
                            && arr.Prefix == null
                            && !col.FrozenSpellings.Contains(cased))
                            col.FrozenSpellings.Add(cased);
                    }
                }
            }
            return comp;
        }

        /// <summary>
        /// Builds <c>quest =&gt; quest.A.B</c> from a path.
        /// </summary>
        private static Func<ATaskTempl, Array> ArrayGetter(string path, out Type arrayType)
        {
            var steps = new List<ParserMember>();
            var current = typeof(ATaskTempl);
            // Each dot-separated segment is matched exactly, case included, against the members of
            // the current type; if several share the name, the last one found is used.
            foreach (var name in path.Split('.'))
            {
                ParserMember step = null;
                foreach (var member in ParserMembers.Of(current))
                    if (string.Equals(member.Name, name, StringComparison.Ordinal))
                        step = member;
                if (step == null)
                    throw new InvalidOperationException(current.Name + " has no member " + name
                        + " (" + path + ").");
                steps.Add(step);
                current = step.Type;
            }
            if (!current.IsArray) throw new InvalidOperationException(path + " is not an array.");
            arrayType = current;

            var chain = steps.ToArray();
            // A one-step path reads the member directly, without the loop.
            if (chain.Length == 1)
            {
                var direct = chain[0].Get;
                return quest => direct(quest) as Array;
            }
            return quest =>
            {
                object cur = quest;
                // The walk stops at the first null member, and a null or non-array end value
                // yields null through the as cast, so callers must expect a null array.
                for (var i = 0; i < chain.Length && cur != null; i++) cur = chain[i].Get(cur);
                return cur as Array;
            };
        }
    }
}
