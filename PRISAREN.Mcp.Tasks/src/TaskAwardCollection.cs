using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// A 1:N child of one task's award block, read by reading one field of AWARD_DATA.
    /// </summary>
    /// <remarks>
    /// This is not a byte range. <b>There are no byte offsets anywhere
    /// in this type</b> — not in its path, not in its columns.
    /// <em>Every</em> field of <see cref="tasks.AWARD_DATA"/> is a declared field, so
    /// every read is a member read and nothing else.
    ///
    /// <para>What this type decides is the <em>shape</em> of a read — which
    /// interior array, at which nesting levels, and which members carry across.
    /// The C# type of each field is the compiler's business: the read
    /// is the same member access whether it passes through a struct or a
    /// character buffer decoded to text.</para>
    /// </remarks>
    public sealed class TaskAwardCollection
    {
        /// One step down the member graph: either a named member, or descending
        /// into the elements an array holds — which consumes an index.
        private sealed class Step
        {
            public Step(ParserMember member)
            {
                Member = member;
            }

            public ParserMember Member { get; }
        }

        private sealed class Compiled
        {
            public Step[] Steps = new Step[0];
            public ParserMember[] ScopeKeys = new ParserMember[0];
            public List<TaskCollectionColumn> Columns = new List<TaskCollectionColumn>();
            public List<string> Claimed = new List<string>();
        }

        private readonly Lazy<Compiled> _compiled;

        internal TaskAwardCollection(string table, string description,
            TaskCollectionShape shape, string path, string[] indexColumns,
            string parentPrefix = null, string scopeColumn = null, TaskCollectionScope[] scopes = null)
        {
            Table = table;
            Description = description;
            Shape = shape;
            Path = path;
            IndexColumns = indexColumns;
            ParentPrefix = parentPrefix;
            ScopeColumn = scopeColumn;
            Scopes = scopes ?? new TaskCollectionScope[0];
            // Compiling is deferred to first use, so a bad path or scope throws at that point and
            // not here.
            _compiled = new Lazy<Compiled>(() => Compile(this));
        }

        /// <summary>Canonical parent+collection view name.</summary>
        public string Table { get; }

        public string Description { get; }

        public TaskCollectionShape Shape { get; }

        /// <summary>
        /// Dotted member path into AWARD_DATA, with <c>[*]</c> at every level
        /// the collection descends.
        /// </summary>
        public string Path { get; }

        /// <summary>The index columns <c>[*]</c> produces, in order: 1 or 2.</summary>
        public IReadOnlyList<string> IndexColumns { get; }

        /// <summary>
        /// The struct that holds <c>[Path]</c>'s element inline, whose own
        /// members (prefixed) are copied onto every child row. Null for one-level
        /// collections and for the text buffer.
        /// </summary>
        public string ParentPrefix { get; }

        /// <summary>
        /// For records shape: the prefixed column that holds each scope's entry
        /// count, so a record which did not carry a collection can be
        /// distinguished from one that carried an empty one.
        /// </summary>
        public string ScopeColumn { get; }

        /// <summary>Records shape only: the arrays whose indices match up.</summary>
        public IReadOnlyList<TaskCollectionScope> Scopes { get; }

        /// <summary>The columns a child row carries, in order.</summary>
        public IReadOnlyList<string> FixedColumns
        {
            get
            {
                // The order is fixed: identity columns, then the optional scope count, then the
                // index columns, then "active".
                var columns = new List<string>(new[] { "quest_id", "quest_name", "award_path" });
                if (ScopeColumn != null)
                    columns.Add(ScopeColumn);
                columns.AddRange(IndexColumns);
                columns.Add("active");
                return columns;
            }
        }

        /// <summary>
        /// The top-level AWARD_DATA members this collection reads.
        /// </summary>
        public IReadOnlyList<string> ClaimedMembers => _compiled.Value.Claimed;

        internal IReadOnlyList<TaskCollectionColumn> Columns => _compiled.Value.Columns;

        internal void Collect(TaskAwardBlock block, List<TaskAwardChildRow> rows)
        {
            var compiled = _compiled.Value;
            if (Shape == TaskCollectionShape.Records)
            {
                // The scope position s becomes row.Scope, and the record columns use it to pick
                // that scope's array.
                for (var s = 0; s < compiled.ScopeKeys.Length; s++)
                {
                    // A scope whose key array is null or not an array adds no rows. An empty array
                    // also adds none, and ScopeColumn is what tells those two cases apart.
                    if (!(compiled.ScopeKeys[s].Get(block.Award) is Array entries))
                        continue;
                    // Rows come from the key array's length only. Other columns of the same scope
                    // that are shorter read null past their end rather than failing.
                    for (var i = 0; i < entries.Length; i++)
                        rows.Add(new TaskAwardChildRow(block, block.Award, null, i, 0, s));
                }
                return;
            }

            Walk(compiled.Steps, block, block.Award, 0, 0, 0, 0, null, rows);
        }

        /// <summary>
        /// Descend. <paramref name="node"/> is the struct (or array) at the
        /// current position; <paramref name="step"/> is the next thing to
        /// resolve. An index step consumes one array and carries no node of its
        /// own.
        /// </summary>
        private void Walk(Step[] steps, TaskAwardBlock block, object node, int step, int depth,
            int i0, int i1, object parent, List<TaskAwardChildRow> rows)
        {
            if (step == steps.Length)
            {
                // The parent is the enclosing struct only for a two-level
                // collection; a one-level one was accounted as the element
                // itself, so carrying its own prefix too would put every leaf of
                // the element in two columns. Nothing at one level reads its
                // holder.
                rows.Add(new TaskAwardChildRow(block, node, parent, i0, i1, 0));
                return;
            }

            var member = steps[step].Member;
            if (member != null)
            {
                var next = member.Get(node);
                // A null member ends this branch without a row, so a missing nested struct or
                // array counts the same as an empty one.
                if (next != null)
                    Walk(steps, block, next, step + 1, depth, i0, i1, parent, rows);
                return;
            }

            // An index.
            var array = (Array)node;
            // True when this index is the last one the path declares, for example at depth 1 with
            // two index columns. Only then does the enclosing struct stay the parent.
            var inner = depth + 1 == IndexColumns.Count;
            for (var i = 0; i < array.Length; i++)
            {
                var element = array.GetValue(i);
                // Null elements make no row and keep no index slot, but the surviving rows keep
                // their own array position as i0 or i1, so the numbering can have gaps.
                if (element == null)
                    continue;
                // Both index values are carried down: depth 0 fills i0, depth 1 fills i1, and the
                // other keeps its incoming value. At the innermost index the element is the leaf
                // row, so the holder passed in is kept; at an outer index the element itself
                // becomes the parent copied onto every row below it.
                Walk(steps, block, element, step + 1, depth + 1, depth == 0 ? i : i0, depth == 1 ? i : i1,
                    inner ? parent : element, rows);
            }
        }

        private static Compiled Compile(TaskAwardCollection collection)
        {
            var compiled = new Compiled();
            if (collection.Shape == TaskCollectionShape.Records)
            {
                CompileRecords(collection, compiled);
                return compiled;
            }

            var steps = new List<Step>();
            var type = typeof(AWARD_DATA);
            Type holder = null;
            var members = 0;

            // Walk the path, resolving each member and descending through every
            // bracket it carries.
            foreach (var segment in collection.Path.Split('.'))
            {
                var bracket = segment.IndexOf('[');
                var name = bracket < 0 ? segment : segment.Substring(0, bracket);
                var member = Member(type, name);
                // Only the first segment names a top-level AWARD_DATA member; deeper names belong
                // to nested types and are not claimed.
                if (steps.Count == 0)
                    compiled.Claimed.Add(name);
                steps.Add(new Step(member));

                type = member.Type;
                var index = bracket;
                while (index >= 0)
                {
                    if (!type.IsArray)
                        throw new InvalidOperationException($"{collection.Path}: {name} is not an array.");
                    steps.Add(new Step(null));
                    type = type.GetElementType();
                    members++;
                    // Holder ends up as the element type one level above the innermost index. With
                    // two index columns that is the struct holding the inner array; with one it
                    // stays null.
                    if (members < collection.IndexColumns.Count)
                        holder = type;
                    // Each further '[' in the same segment descends one more array level, so
                    // "a[*][*]" makes two index steps from one member.
                    index = segment.IndexOf('[', index + 1);
                }
            }

            // The number of bracket levels must equal the declared index columns and be 1 or 2,
            // because rows carry only i0 and i1.
            if (members != collection.IndexColumns.Count || members < 1 || members > 2)
                throw new InvalidOperationException($"{collection.Table}: index columns do not match the path {collection.Path}.");

            compiled.Steps = steps.ToArray();

            if (collection.Shape == TaskCollectionShape.Text)
            {
                // After the index steps, type is the element type, which for text must itself be a
                // char or short buffer. Anything else ends in the throw below.
                var element = type.IsArray ? type.GetElementType() : typeof(void);
                Func<TaskAwardChildRow, PrisarenValue> text;
                if (element == typeof(char))
                    text = row => PrisarenValue.FromString(TaskCollectionText.Of((char[])row.Element));
                else if (element == typeof(short))
                    text = row => PrisarenValue.FromString(TaskCollectionText.Of((short[])row.Element));
                else
                    throw new InvalidOperationException($"{collection.Path} is not an array of character buffers.");

                // Text columns are attributed to the single top-level member the path starts with.
                var key = compiled.Claimed[0];
                compiled.Columns.Add(new TaskCollectionColumn(
                    $"AWARD_DATA.{collection.Path}", null, PrisarenValueKind.Text, PrisarenPhysicalType.Text,
                    text, new[] { new TaskCollectionSource("AWARD_DATA", key, $"{collection.Path}[*]", $"AWARD_DATA.{key}") },
                    false, false));
                return compiled;
            }

            // The struct that holds the collection — one level is the element
            // itself, so there is nothing to copy. Prefixed with the path up to
            // and including the first collection level.
            if (collection.ParentPrefix != null)
            {
                // A parent prefix with a one-level path would copy the element's own leaves a
                // second time, so it is rejected while compiling.
                if (holder == (Type)null)
                    throw new InvalidOperationException($"{collection.Table}: a parent prefix needs a nested path.");
                // The prefix path runs up to and including the first "[*]". For example,
                // "A[*].B[*]" gives "A[*]", the level whose element is the parent.
                var cut = collection.Path.Substring(0, collection.Path.IndexOf("[*]", StringComparison.Ordinal) + 3);
                AddStructColumns(compiled, holder, cut, collection.ParentPrefix, true);
            }

            AddStructColumns(compiled, type, collection.Path, null, false);
            return compiled;
        }

        /// <summary>
        /// Add one column per leaf a struct carries, each reading the named
        /// member of the element it was handed.
        /// </summary>
        /// <remarks>
        /// The member readers are fetched during compilation and only invoked
        /// per row; a copied column reads the row's parent.
        /// </remarks>
        private static void AddStructColumns(Compiled compiled, Type element, string path,
            string prefix, bool copy)
        {
            foreach (var member in ParserMembers.Of(element))
            {
                if (!ParserMembers.IsLeafType(member.Type) || TaskFieldExclusions.IsExcluded(element.Name, member.Name))
                    continue;
                PrisarenValueKind kind;
                PrisarenPhysicalType physical;
                // Readers are built once here. A member the inventory cannot read is skipped, so
                // it gets no column.
                var leaf = TaskGraphInventory.MemberReader(element, member, out kind, out physical);
                if (leaf == null)
                    continue;
                Func<TaskAwardChildRow, PrisarenValue> read = copy
                    ? row => row.Parent == null ? PrisarenValue.Null : leaf(row.Parent)
                    : row => leaf(row.Element);
                compiled.Columns.Add(new TaskCollectionColumn(
                    $"{element.Name}.{member.Name}", prefix, kind, physical, read,
                    new[] { new TaskCollectionSource(element.Name, member.Name, $"{path}.{member.Name}", $"{element.Name}.{member.Name}") },
                    copy, false));
            }
        }

        /// <summary>
        /// Records are dense rows, and the scopes index the same records.
        /// </summary>
        /// <remarks>
        /// A scope that does not carry a column reads null for it rather than
        /// zero, so "not recorded" and "recorded as 0" stay apart.
        /// </remarks>
        private static void CompileRecords(TaskAwardCollection collection, Compiled compiled)
        {
            if (collection.Scopes.Count == 0)
                throw new InvalidOperationException($"{collection.Table}: a record collection names its arrays.");

            var width = collection.Scopes[0].Members.Count;
            var keys = new ParserMember[collection.Scopes.Count];
            var arrays = new ParserMember[collection.Scopes.Count, width];
            for (var s = 0; s < collection.Scopes.Count; s++)
            {
                var scope = collection.Scopes[s];
                // Every scope must list the same number of members and name its first one, because
                // that first member is the key array whose length sets the row count.
                if (scope.Members.Count != width || scope.Members[0] == null)
                    throw new InvalidOperationException($"{collection.Table}: scope {scope.Name} is not rectangular.");
                for (var i = 0; i < width; i++)
                {
                    var name = scope.Members[i];
                    // A null name leaves a hole for this scope; its column then reads null for
                    // that scope's rows.
                    if (name == null) continue;
                    arrays[s, i] = Member(typeof(AWARD_DATA), name);
                    compiled.Claimed.Add(name);
                }
                keys[s] = arrays[s, 0];
            }
            compiled.ScopeKeys = keys;

            for (var i = 0; i < width; i++)
            {
                // The first scope sets each column's name, type and reader, so it may not have
                // holes.
                var first = arrays[0, i] ?? throw new InvalidOperationException($"{collection.Table}: the first scope defines every column.");
                var element = first.Type.GetElementType();
                var readElement = TaskGraphInventory.ElementReader(element, out var kind, out var physical)
                    ?? throw new InvalidOperationException($"{first.Name} is not a scalar array.");

                // Every scope that carries this column, and the AWARD_DATA
                // member it takes its values from.
                var bySource = new List<TaskCollectionSource>();
                var byScope = new ParserMember[collection.Scopes.Count];
                for (var s = 0; s < collection.Scopes.Count; s++)
                {
                    var member = arrays[s, i];
                    byScope[s] = member;
                    if (member == null) continue;
                    // All scopes in one column must share an array type, because a single element
                    // reader serves them all.
                    if (member.Type != first.Type)
                        throw new InvalidOperationException($"{member.Name} and {first.Name} differ in type.");
                    bySource.Add(new TaskCollectionSource("AWARD_DATA", member.Name, $"{member.Name}[*]", $"AWARD_DATA.{member.Name}",
                        collection.Scopes.Count > 1 ? collection.Scopes[s].Name : null));
                }

                // A scope that does not carry this column, or a record past the
                // end of its array, reads null rather than zero.
                compiled.Columns.Add(new TaskCollectionColumn(
                    $"AWARD_DATA.{first.Name}[*]", null, kind, physical,
                    row =>
                    {
                        var member = byScope[row.Scope];
                        if (member == null || !(member.Get(row.Element) is Array values) || row.Index0 >= values.Length)
                            return PrisarenValue.Null;
                        return readElement(values, row.Index0);
                    }, bySource.ToArray(), false, i > 0));
            }
        }

        private static ParserMember Member(Type type, string name)
        {
            // Names are matched ordinally and case-sensitively, and the first match wins.
            foreach (var member in ParserMembers.Of(type))
                if (string.Equals(member.Name, name, StringComparison.Ordinal))
                    return member;
            throw new InvalidOperationException($"{type.Name} has no member {name}.");
        }
    }
}
