/*
 * Builds, once per process, the catalog of columns the task tables expose, and defines the types
 * that describe root arrays and read single leaves out of their elements. TaskRootCatalog gathers
 * root columns, the needed-task-count member, tree-edge members and the leaves of collection
 * members from TaskRootInventory. It turns them into ordered entries keyed by path and merges
 * duplicate keys. Element leaves are found by reflecting over parser members; fixed-length scalar
 * arrays expand into one entry per slot, and the talk_proc, window and option element types are
 * skipped. TaskRootLeaf keeps a chain of member accessors from an element to one scalar and uses
 * it to read or write that scalar, while TaskRootBinding ties a leaf to a declared array and
 * TaskRootColumn holds one binding per array of a scope.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>The catalog of root columns and collection leaves the task tables expose.</summary>
    public static class TaskRootCatalog
    {
        /// <summary>The table holding the root columns.</summary>
        public const string TasksTable = "tasks";

        /// <summary>The table of a collection member that belongs to no group.</summary>
        public const string UnassignedTable = "(unassigned)";

        /// <summary>
        /// The native columns of <c>tasks</c>.
        /// </summary>
        public static IReadOnlyList<string> NativeTasksColumns { get { return NativeColumns.Value; } }

        /// <summary>
        /// The fixed list of native tasks columns, built on first access to NativeTasksColumns
        /// through the NativeColumns lazy field.
        /// </summary>
        private static IReadOnlyList<string> BuildNativeColumns()
        {
            return new List<string>
            {
                "quest_id",
                "name",
                "is_opaque",
                "decode_state",
                "version",
                "layout_id",

                "description",
                "type",
                "parent_id",
                "first_child_id",
                "next_sibling_id",
                "prev_sibling_id",
                "child_count",
                "execute_children_in_order",
                "choose_one_child",
                "rand_one_child",
                "parent_also_fail",
                "parent_also_succ",
                "premise_task_least_num",
                "level_min",
                "level_max",
                "gender",
                "giver_npc",
                "receiver_npc",
                "auto_deliver",
                "can_redo",
                "can_redo_after_failure",
                "can_give_up",
                "avail_frequency",
                "period_limit",
                "frequency_num",
                "award_type_success",
                "award_type_failure",
                "distinguished_occupation",
                "method",
                "finish_type",
                "gold_wanted",
                "can_accept",
            };
        }

        public static IReadOnlyList<TaskCatalogEntry> Entries { get { return Built.Value; } }

        /// <summary>
        /// Entries are gathered in four passes, and their order becomes the catalog order: root
        /// scalar columns, the needed-task-count member, tree-edge members, then collection leaves.
        /// The first three passes all land in the tasks table with keys of the form
        /// ATaskTempl.&lt;name&gt;.
        /// </summary>
        private static IReadOnlyList<TaskCatalogEntry> Build()
        {
            // entries holds the latest merged entry per key, while order records each key's first
            // appearance, because a Dictionary does not promise any enumeration order.
            var entries = new Dictionary<string, TaskCatalogEntry>(StringComparer.Ordinal);
            var order = new List<string>();

            foreach (TaskScalarMember<tasks.ATaskTempl> scalar in TaskRootInventory.RootColumns)

                Add(entries, order, TasksTable, "ATaskTempl." + scalar.Name,

                    new TaskCatalogSource(scalar.DeclaringOwner, scalar.DeclaringMember, scalar.Path, scalar.Name));



            TaskScalarMember<tasks.ATaskTempl> needed = TaskRootInventory.NeededTaskCountMember;

            Add(entries, order, TasksTable, "ATaskTempl." + needed.Name,

                new TaskCatalogSource(needed.DeclaringOwner, needed.DeclaringMember, needed.Path, needed.Name));



            foreach (TaskRootClassification tree in TaskRootInventory.Classifications)

            {

                if (tree.Class != TaskRootMemberClass.TreeEdge)

                    continue;

                Add(entries, order, TasksTable, "ATaskTempl." + tree.Member,

                    new TaskCatalogSource(tree.Owner, tree.Member, tree.Member, tree.Member));

            }



            foreach (TaskRootClassification classification in TaskRootInventory.Classifications)

            {

                if (classification.Class != TaskRootMemberClass.Collection)

                    continue;

                // Collections with no group go to the (unassigned) table. Their entries are keyed
                // by each source's concrete path rather than by a fixed ATaskTempl prefix.
                string table = classification.Group ?? UnassignedTable;

                foreach (TaskCatalogSource source in ElementSources(classification))

                    Add(entries, order, table, source.ConcretePath, source);
            }

            // The list is rebuilt in first-insertion order, so entries appear in the order their
            // keys were first added.
            var ordered = new List<TaskCatalogEntry>();

            foreach (string key in order)

                ordered.Add(entries[key]);

            return ordered;

        }

        private static void Add(
            Dictionary<string, TaskCatalogEntry> entries, List<string> order,
            string table, string key, TaskCatalogSource source)
        {
            TaskCatalogEntry existing;
            // A repeated key keeps the table of its first entry and appends the new source, so one
            // entry lists every place the same path was found, and order is not touched again. If
            // ATaskTempl.x first comes from the root columns and again as a tree edge, the result
            // is one tasks entry with two sources.
            if (entries.TryGetValue(key, out existing))
            {
                // Entries are replaced rather than changed in place; the existing sources are
                // copied into a new list before the new one is added.
                var merged = new List<TaskCatalogSource>(existing.Sources);
                merged.Add(source);
                entries[key] = new TaskCatalogEntry(existing.Table, key, merged);
                return;
            }

            entries.Add(key, new TaskCatalogEntry(table, key, new[] { source }));
            order.Add(key);
        }

        /// <summary>Every leaf a structured member shows, named from the element and the root.</summary>
        private static IEnumerable<TaskCatalogSource> ElementSources(TaskRootClassification item)
        {
            // Members classified without an element type contribute no columns.
            if (item.ElementType == null)

                yield break;



            // FindType returns null both for the listed scalar type names and for a name not found
            // among the inventory's element types; either way, the member is treated as a scalar
            // collection.
            Type element = FindType(item.ElementType);

            if (element == null)

            {
                // A scalar element: one column for every cell.

                string path = "ATaskTempl." + item.Member + "[*]";
                // For a collection member m, the single source has owner ATaskTempl, member and
                // path m[*], and concrete path ATaskTempl.m[*].
                yield return new TaskCatalogSource("ATaskTempl", item.Member + "[*]", item.Member + "[*]", path);
                yield break;
            }



            // Elements of these three types add no columns, matching the exclusion ElementLeaves
            // applies to nested arrays.
            if (element == typeof(tasks.talk_proc) || element == typeof(tasks.window))

                yield break;

            if (element == typeof(tasks.option))

                yield break;

            // Nested sources get the collection member put in front of their relative path, while
            // their concrete path keeps the element type name. For member m of element E with
            // field f, Path becomes m.f and ConcretePath becomes E.f.
            foreach (TaskCatalogSource nested in ElementLeaves(element, element.Name))

                yield return new TaskCatalogSource(

                    nested.Owner, nested.Member,

                    item.Member + "." + nested.Path, nested.ConcretePath);

        }
        /// <summary>Every scalar a structured member's schema reads, resolved as far as the member access reaches.</summary>
        private static IEnumerable<TaskCatalogSource> ElementLeaves(Type element, string top)
        {
            // Walks one type's parser members recursively; top is the type name every concrete
            // path starts from, and excluded members are skipped at every level.
            foreach (ParserMember member in ParserMembers.Of(element))
            {
                if (TaskFieldExclusions.IsExcluded(element.Name, member.Name))
                    continue;

                if (ParserMembers.IsLeafType(member.Type))
                {
                    PrisarenValueKind kind; PrisarenPhysicalType physical; MethodInfo w; Type t;
                    // A scalar whose type TryMap cannot map is dropped. Only the success flag is
                    // used here; the mapped kind, physical type, method and type are discarded.
                    if (TaskGraphInventory.TryMap(member.Type, out kind, out physical, out w, out t))
                        yield return new TaskCatalogSource(element.Name, member.Name, member.Name,
                        top + "." + member.Name);
                    continue;
                }

                if (member.Type.IsArray)
                {
                    Type inner = member.Type.GetElementType();
                    // Arrays of arrays are unwrapped to their innermost element type before
                    // deciding how to treat them.
                    while (inner.IsArray)
                        inner = inner.GetElementType();

                    if (ParserMembers.IsLeafType(inner) || inner == typeof(string))
                    {
                        // A positive fixed length turns the array into one source per slot: a
                        // length of 3 on field w gives w[0], w[1] and w[2]. Zero or less falls
                        // through to the array handling below.
                        int tuple = TaskGraphInventory.FixedLength(element, member);
                        if (tuple > 0)
                        {
                            for (int i = 0; i < tuple; i++)

                            {

                                string position = member.Name + "[" + i.ToString() + "]";
                                yield return new TaskCatalogSource(element.Name, position, position, top + "." + member.Name + "[" + i.ToString() + "]");
                            }
                            continue;
                        }
                    }
                }

                if (!member.Type.IsArray)
                {
                    // Plain structured members are flattened by recursion with the same top, with
                    // the member name put in front. Field s holding leaf x under top E gives path
                    // s.x and concrete path E.s.x. This recursion has no depth bound, unlike
                    // TaskRootLeaf.Walk.
                    foreach (TaskCatalogSource sub in ElementLeaves(member.Type, top))
                        yield return new TaskCatalogSource(sub.Owner, sub.Member,
                        member.Name + "." + sub.Path, top + "." + member.Name + "." + sub.Path);
                    continue;
                }

                // Descend into arrays whose elements are themselves structured.
                Type element_elem = member.Type.GetElementType();

                // Reached for arrays that are variable-length or not scalar. After unwrapping, a
                // scalar array becomes a single [*] source. An array of structured elements is
                // walked from its own element type name, and its sources are passed on without
                // this member's prefix.
                while (element_elem.IsArray)

                    element_elem = element_elem.GetElementType();



                // talk_proc, window and option elements belong to their own tables.
                if (ParserMembers.IsLeafType(element_elem) || element_elem == typeof(string))

                    yield return new TaskCatalogSource(element.Name, member.Name + "[*]", member.Name + "[*]",

                        top + "." + member.Name + "[*]");

                else if (element_elem != typeof(tasks.talk_proc) && element_elem != typeof(tasks.window)
                        && element_elem != typeof(tasks.option))

                    foreach (TaskCatalogSource nested in ElementLeaves(element_elem, element_elem.Name))

                        yield return nested;
            }
        }
        /// <summary>An element class from the root inventory; scalar type names have no member schema and contribute no columns.</summary>
        private static Type FindType(string name)
        {
            // These scalar type names have no member schema, and returning null makes
            // ElementSources emit a single [*] column. Otherwise, the first inventory element type
            // with a matching simple name is returned.
            if (name == "Int32"
                || name == "Int16" || name == "Byte" || name == "Char[]"
                || name == "Int16[]" || name == "Single")
                return null;
            foreach (Type t in TaskRootInventory.ElementTypes)
                if (t.Name == name) return t;
            return null;
        }

        /// <summary>
        /// A Lazy in its default thread-safety mode builds each list once, on first access, even
        /// when several threads ask for it at the same time.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<string>> NativeColumns =

            new Lazy<IReadOnlyList<string>>(BuildNativeColumns);

        private static readonly Lazy<IReadOnlyList<TaskCatalogEntry>> Built =

            new Lazy<IReadOnlyList<TaskCatalogEntry>>(Build);
    }

    /// <summary>One root array and its accounting policy.</summary>
    public sealed class TaskRootArray
    {
        /// <summary>
        /// Prefix, column and key are optional and stay null when omitted.
        /// </summary>
        internal TaskRootArray(string path, TaskRootArrayKind kind, string prefix = null, string column = null, string key = null)

        {

            Path = path;

            Kind = kind;

            Prefix = prefix;

            Column = column;

            Key = key;

        }



        public string Path { get; }

        public TaskRootArrayKind Kind { get; }

        public string Prefix { get; }

        public string Column { get; }

        public string Key { get; }

        /// <summary>
        /// The first segment of Path: for a.b.c this is a, and a path with no dot is returned
        /// whole.
        /// </summary>
        public string TopMember
        {
            get
            {
                int dot = Path.IndexOf('.');

                return dot < 0 ? Path : Path.Substring(0, dot);
            }
        }
    }



    /// <summary>A default value for one leaf of a root array.</summary>
    internal sealed class TaskRootDefault
    {
        public TaskRootDefault(string array, string leaf, Func<int, tasks.ATaskTempl, object> value, string source)

        {

            Array = array;

            Leaf = leaf;

            Value = value;

            Source = source;

        }



        public string Array { get; }

        public string Leaf { get; }

        public Func<int, tasks.ATaskTempl, object> Value { get; }

        public string Source { get; }

    }

    public sealed class TaskRootList
    {
        /// <summary>
        /// These settable members start as empty arrays or null and are assigned after
        /// construction, since the constructor takes only the scope, arrays and counts.
        /// </summary>
        internal TaskRootDefault[] Defaults { get; set; } = new TaskRootDefault[0];
        internal string[] Required { get; set; } = new string[0];
        internal TaskRootTotal[] Totals { get; set; } = new TaskRootTotal[0];

        /// <summary>
        /// counts is a params array, so a list declared with no count members gets an empty Counts.
        /// </summary>
        internal TaskRootList(string scope, TaskRootArray[] arrays, params string[] counts)
        {
            Scope = scope;
            Arrays = arrays;
            Counts = counts;
        }

        public string Scope { get; }
        public IReadOnlyList<TaskRootArray> Arrays { get; }

        /// <summary>
        /// The count members the form declares.
        /// </summary>
        public IReadOnlyList<string> Counts { get; }
        internal string Mirror { get; set; }
        internal int? CountParameter { get; set; }
        internal Action<tasks.ATaskTempl> Resync { get; set; }
        internal string Gate { get; set; }
        internal string GateSource { get; set; }
        internal Func<int, int?> EditorLimit { get; set; }
        internal Func<int, bool> DenseIds { get; set; }
        internal string EditorLimitSource { get; set; }
    }



    /// <summary>A count member and the leaf it is totalled from.</summary>
    internal sealed class TaskRootTotal
    {
        public TaskRootTotal(string member, string leaf, bool counted, string source)

        {

            Member = member;

            Leaf = leaf;

            Counted = counted;

            Source = source;

        }

        public string Member { get; }

        public string Leaf { get; }

        public bool Counted { get; }

        public string Source { get; }
    }



    /// <summary>A readable scalar of an element, a path from the element to it.</summary>
    internal sealed class TaskRootLeaf
    {
        /// <summary>
        /// The accessor chain from the element to the member that holds the leaf; the last step
        /// reads either the leaf itself or the fixed-length array the leaf sits in.
        /// </summary>
        private readonly ParserMember[] _steps;

        /// <summary>
        /// Slot index into a fixed-length array, or -1 when the leaf is a plain member or a
        /// scalar-array element.
        /// </summary>
        private readonly int _tuple;

        /// <summary>
        /// Of and Walk always set exactly one of the two readers: _memberRead for plain members,
        /// and _elementRead for array slots and scalar-array elements.
        /// </summary>
        private readonly Func<object, PrisarenValue> _memberRead;

        private readonly Func<object, int, PrisarenValue> _elementRead;



        public TaskRootLeaf(Type elementType, string path, string collapsed, string key,

            Type type, PrisarenValueKind kind, PrisarenPhysicalType physical, ParserMember[] steps, int tuple,

            Func<object, PrisarenValue> memberRead, Func<object, int, PrisarenValue> elementRead)

        {

            ElementType = elementType;

            Path = path;

            Collapsed = collapsed;

            Key = key;

            Type = type;

            ValueKind = kind;

            PhysicalType = physical;

            _steps = steps;

            _tuple = tuple;

            _memberRead = memberRead;

            _elementRead = elementRead;

        }



        public Type ElementType { get; }

        public string Path { get; }

        /// <summary>The path with every tuple slot collapsed to <c>[*]</c>.</summary>
        public string Collapsed { get; }

        public string Key { get; }

        public Type Type { get; }

        public PrisarenValueKind ValueKind { get; }

        public PrisarenPhysicalType PhysicalType { get; }

        /// <summary>
        /// Only the scalar-array leaf built by Of has an empty path; its array cells are the values
        /// themselves, and its step chain is empty.
        /// </summary>
        public bool IsScalarArray { get { return Path.Length == 0; } }



        /// <summary>
        /// Reads the leaf on element index of the root array. Scalar arrays are read directly;
        /// otherwise the chain is followed to the owner. A missing owner or a slot beyond the
        /// actual array length gives Null rather than an exception.
        /// </summary>
        public PrisarenValue Read(Array array, int index)
        {
            if (IsScalarArray)
                return _elementRead(array, index);

            object owner = Owner(array.GetValue(index));
            if (owner == null)

                return PrisarenValue.Null;



            if (_tuple >= 0)

            {

                Array arr = _steps[_steps.Length - 1].Get(owner) as Array;

                if (arr == null || _tuple >= arr.Length)

                    return PrisarenValue.Null;

                return _elementRead(arr, _tuple);

            }

            return _memberRead(owner);
        }

        /// <summary>The leaf's value on one element.</summary>
        public object Get(Array array, int index)
        {
            // Scalar-array leaves are read straight from the array because GetIn needs at least
            // one step in the chain.
            return IsScalarArray ? array.GetValue(index) : GetIn(array.GetValue(index));
        }

        /// <summary>
        /// The same leaf with the element already in hand.
        /// </summary>
        public object GetIn(object element)
        {
            object owner = Owner(element);
            // Returns null wherever Read would return PrisarenValue.Null: a missing intermediate
            // object, a missing array, or a slot past the array's actual length.
            if (owner == null) return null;

            object value = _steps[_steps.Length - 1].Get(owner);
            if (_tuple < 0)
                return value;

            Array arr = value as Array;
            return arr != null && _tuple < arr.Length ? arr.GetValue(_tuple) : null;
        }

        public void Set(Array array, int index, object value)
        {
            // Writes mirror the reads: a scalar-array leaf replaces the array cell, and any other
            // leaf is written on the element held at that index.
            if (IsScalarArray) { array.SetValue(value, index); return; }
            SetIn(array.GetValue(index), value);
        }

        public void SetIn(object element, object value)
        {
            // Unlike reads, a write through a missing intermediate object fails with
            // InvalidOperationException.
            object owner = Owner(element) ?? throw new InvalidOperationException("The element does not hold " + Path + ".");

            ParserMember last = _steps[_steps.Length - 1];

            // A slot leaf writes into the existing fixed-length array at its slot, while a plain
            // leaf is set through the last accessor.
            if (_tuple >= 0)

                ((Array)last.Get(owner)).SetValue(value, _tuple);

            else

                last.Set(owner, value);
        }

        /// <summary>The object a leaf's accessor chain ends on, stopping before the member holding the leaf itself.</summary>
        private object Owner(object element)
        {
            // With steps [director, idirect], the loop runs once and returns element.director, and
            // the caller then applies idirect itself. A null partway stops the loop and returns
            // null.
            object owner = element;
            object next;

            for (int i = 0; i < _steps.Length - 1 && owner != null; owner = next, i++)

                next = _steps[i].Get(owner);



            return owner;
        }
        /// <summary>
        /// Builds the leaves a root array's element type offers. A scalar element type yields one
        /// leaf for the whole array; any other type is walked with field exclusions applied.
        /// </summary>
        public static List<TaskRootLeaf> Of(Type element, string ownerMember)
        {
            var leaves = new List<TaskRootLeaf>();

            if (ParserMembers.IsLeafType(element))
            {
                // A one-dimensional array of scalars: no member access, the elements are the leaf themselves.
                Func<object, int, PrisarenValue> read = TaskGraphInventory.ElementReader(element,

                    out PrisarenValueKind kind, out PrisarenPhysicalType physical)

                    ?? throw new InvalidOperationException(ownerMember + " is not an array of scalars.");



                // An empty path and an empty collapsed path mark the leaf as a scalar array. The
                // key names the owning root member, as in ATaskTempl.m[*], and the tuple is -1.
                leaves.Add(new TaskRootLeaf(element, string.Empty, string.Empty,

                    "ATaskTempl." + ownerMember + "[*]",

                    element, kind, physical, new ParserMember[0], -1, null, read));

                return leaves;

            }



            Walk(element, element, new List<ParserMember>(), string.Empty, string.Empty, leaves, 0, all: false);

            return leaves;

        }

        /// <summary>A leaf by its element-relative path; nested structs included (<i>director.idirect[0]</i>).</summary>
        public static TaskRootLeaf Find(Type element, string path)
        {
            var leaves = new List<TaskRootLeaf>();

            // all: true ignores TaskFieldExclusions, so a path left out by Of can still be
            // resolved here. Every call walks the type afresh and returns the first leaf whose
            // Path matches ordinally, or null.
            Walk(element, element, new List<ParserMember>(), string.Empty, string.Empty, leaves, 0, all: true);

            foreach (TaskRootLeaf leaf in leaves)

                if (string.Equals(leaf.Path, path, StringComparison.Ordinal))

                    return leaf;

            return null;
        }

        /// <summary>
        /// root stays the element type, used for keys and ElementType, while path and collapsed
        /// build up the dotted member names and steps builds up the accessors. A structured member
        /// other than string is walked only while depth is below 1, so for root R with struct
        /// member s holding struct t, scalars of s appear as s.x but nothing inside t is reached.
        /// </summary>
        private static void Walk(Type root, Type type, List<ParserMember> steps,

            string path, string collapsed, List<TaskRootLeaf> leaves,

            int depth, bool all)

        {

            foreach (ParserMember member in ParserMembers.Of(type))

            {

                if (!all && TaskFieldExclusions.IsExcluded(type.Name, member.Name))

                    continue;



                // Two parallel spellings are kept: next keeps slot numbers, while collapsed_next
                // has them replaced with [*] further down.
                string next = path.Length == 0 ? member.Name : path + "." + member.Name;

                string collapsed_next = collapsed.Length == 0 ? member.Name : collapsed + "." + member.Name;



                // Each member gets its own copy of the step list, so sibling members never share
                // or extend one another's accessor chain.
                var nextSteps = new List<ParserMember>(steps) { member };



                if (ParserMembers.IsLeafType(member.Type))

                {

                    Func<object, PrisarenValue> read = TaskGraphInventory.MemberReader(type, member,

                        out PrisarenValueKind kind, out PrisarenPhysicalType physical);

                    // A leaf-typed member with no reader is skipped without error.
                    if (read != null)

                        leaves.Add(new TaskRootLeaf(root, next, collapsed_next,

                            root.Name + "." + next,

                            member.Type, kind, physical, nextSteps.ToArray(), -1, read, null));

                    continue;

                }



                if (member.Type.IsArray)

                {

                    // A fixed-length array of scalars (weapon[5]) surfaces once per slot;

                    // a variable-count array is a collection in its own table, not an attribute.

                    Type inner = member.Type.GetElementType();

                    // Only arrays of scalars with a positive fixed length produce leaves; an array
                    // of structures gets 0 here and contributes nothing.
                    int tuple = ParserMembers.IsLeafType(inner)

                        ? TaskGraphInventory.FixedLength(type, member)

                        : 0;



                    if (tuple > 0)

                    {

                        Func<object, int, PrisarenValue> read = TaskGraphInventory.ElementReader(inner,

                            out PrisarenValueKind kind, out PrisarenPhysicalType physical);

                        if (read != null)

                        {

                            for (int i = 0; i < tuple; i++)

                            {

                                string position = "[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
                                // With a fixed length of 2 on member w under root R, this adds
                                // paths w[0] and w[1], both collapsed to w[*], with keys R.w[0]
                                // and R.w[1] and tuple indexes 0 and 1, over the same step chain
                                // ending at w.
                                leaves.Add(new TaskRootLeaf(root, next + position,

                                    collapsed_next + "[*]", root.Name + "." + next + position,

                                    inner, kind, physical, nextSteps.ToArray(), i, null, read));
                            }
                        }

                    }

                    continue;
                }



                // A structured member is walked one level deep.

                if (depth < 1 && member.Type != typeof(string))

                    Walk(root, member.Type, nextSteps, next, collapsed_next, leaves, depth + 1, all);

            }

        }
    }



    /// <summary>One leaf bound to a declared root array.</summary>
    internal sealed class TaskRootBinding
    {
        /// <summary>
        /// get returns the declared array from a quest record in the Array form that the leaf's
        /// Read, Get and Set methods index into.
        /// </summary>
        public TaskRootBinding(int array, TaskRootArray declared, TaskRootLeaf leaf, Func<tasks.ATaskTempl, Array> get)

        {

            ArrayIndex = array;

            Declared = declared;

            Leaf = leaf;

            GetArray = get;

        }



        public int ArrayIndex { get; }

        public TaskRootArray Declared { get; }

        public TaskRootLeaf Leaf { get; }

        public Func<tasks.ATaskTempl, Array> GetArray { get; }



        /// <summary>
        /// For declared path a and a leaf collapsed to b[*], this gives a[*].b[*]; a scalar-array
        /// leaf gives just a[*].
        /// </summary>
        public string EvidencePath
        {

            get

            {

                return Leaf.IsScalarArray

                    ? Declared.Path + "[*]"

                    : Declared.Path + "[*]." + Leaf.Collapsed;

            }

        }



        /// <summary>The bound leaf named by its owner and path.</summary>
        public string Display
        {
            get
            {
                // A scalar-array leaf has no element member, so it is named by its root member, as
                // in ATaskTempl.a. Other leaves read like E.director.idirect[0].
                return Leaf.IsScalarArray
                    ? "ATaskTempl." + Declared.Path
                    : Leaf.ElementType.Name + "." + Leaf.Path;
            }
        }
    }

    /// <summary>One column of a promoted table and the leaves its arrays bind to it.</summary>
    internal sealed class TaskRootColumn
    {
        public List<string> FrozenSpellings { get; } = new List<string>();

        public TaskRootColumn(string name, string key, PrisarenValueKind kind, PrisarenPhysicalType physical, int lists)

        {

            Name = name;

            Key = key;

            ValueKind = kind;

            PhysicalType = physical;

            // The array is sized by lists and starts with every entry null, meaning that list
            // reads nothing of this column until a binding is stored in its slot.
            Bindings = new TaskRootBinding[lists];

        }



        public string Name { get; }

        public string Key { get; }

        public PrisarenValueKind ValueKind { get; }

        public PrisarenPhysicalType PhysicalType { get; }

        /// <summary>Parallel to the scope's arrays: null where this list reads nothing of the member.</summary>
        public TaskRootBinding[] Bindings { get; }
    }
}
