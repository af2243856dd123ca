/*
 * Builds the child-table layout of a quest's root collections for one tasks version and one write
 * grant, then caches it by version and grant suffix. For obtains a layout. Build checks
 * TaskRootEvidence for the version and hands each collection to BuildChild. BuildChild measures
 * every stored list, publishes identity columns and the measured value columns, each with a row
 * reader, trims clashing aliases and derives the table's capability map. A collection that yields
 * no readable list or no named column is declared absent instead. Locator and StableGuard turn key
 * values into record locators, and Project wraps a quest list with a layout for row access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The root collections of a quest, published as child tables: the required items, the
    /// wanted monsters and players, the wanted items, the award items, the award selections
    /// and the inventory templates.
    /// A member of a root collection stores no back-reference to its quest, so every row is
    /// identified by the id of the quest that owns it together with its position inside the
    /// stored list.
    /// </summary>
    public sealed class TaskRootTables
    {
        /// <summary>
        /// Layouts keyed by the version text followed by the grant's IdentitySuffix, compared
        /// ordinally. GetOrAdd may run the factory more than once under contention, but only one
        /// layout is kept per key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskRootTables> Cache =
            new ConcurrentDictionary<string, TaskRootTables>(StringComparer.Ordinal);

        /// <summary>
        /// Memo for FirstVersion, keyed by "table|column", with an empty column part for the
        /// table-level question. Keys compare ignoring case, and int.MaxValue is stored when no
        /// measured version qualifies.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> FirstVersions =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tables that are no longer published; each is declared absent together with the
        /// tables that hold its rows now.
        /// </summary>
        private static readonly (string, string)[] RemovedTables =
        {
            ("task_objectives",
                "Table 'task_objectives' was removed: the kill objectives live in "
                + "task_wanted_monsters and task_wanted_players, and the collected items in "
                + "task_wanted_items."),
            ("task_reward_items",
                "Table 'task_reward_items' was removed: the award items live in "
                + "task_award_items, keyed by quest_id, award_path, cand_index and item_index.")
        };

        /// <summary>
        /// Case-insensitive lookup from child table name to its schema. It holds only the
        /// collections that produced a child and is what FindChild and Handles consult.
        /// </summary>
        private readonly Dictionary<string, TaskRootChildSchema> _children;

        /// <summary>
        /// Keeps the children's tables in the order given and sums their field counts for the
        /// identity. When the version is unavailable, children is empty, so the identity ends in
        /// "+0/0".
        /// </summary>
        private TaskRootTables(
            int version,
            TaskAwardWriteAccess access,
            string unavailable,
            TaskRootChildSchema[] children,
            List<PrisarenAbsentTable> absent)
        {
            Version = version;
            Access = access;
            UnavailableReason = unavailable;
            Children = children;
            AbsentTables = absent;

            var tables = new List<PrisarenTable>();
            var byTable = new Dictionary<string, TaskRootChildSchema>(StringComparer.OrdinalIgnoreCase);
            int fieldCount = 0;
            foreach (var child in children)
            {
                // Dictionary.Add throws if two children share a table name ignoring case, so a
                // clash fails construction instead of hiding a table.
                byTable.Add(child.Table.Name, child);
                tables.Add(child.Table);
                fieldCount += child.Fields.Count;
            }

            _children = byTable;
            Tables = tables;

            // The identity names the layout and the write grant together.
            string grant = access.IdentitySuffix;
            // For version 3, a grant suffix S, 4 children and 20 fields in total, the identity
            // reads "root-collections-1/3S+4/20". Layouts that differ in grant or in measured
            // shape therefore get different identities.
            Identity = "root-collections-1/" + version.ToString(CultureInfo.InvariantCulture)
                + grant + "+" + children.Length.ToString(CultureInfo.InvariantCulture)
                + "/" + fieldCount.ToString(CultureInfo.InvariantCulture);
        }

        public int Version { get; }

        /// <summary>The write grant the layout was stated for.</summary>
        public TaskAwardWriteAccess Access { get; }

        /// <summary>
        /// UnavailableReason is set only when Build found no projectable evidence for the version.
        /// In that case Children and Tables are empty and every collection appears among
        /// AbsentTables.
        /// </summary>
        public bool IsAvailable => UnavailableReason == null;
        public string UnavailableReason { get; }
        public string Identity { get; }
        public IReadOnlyList<TaskRootChildSchema> Children { get; }
        public IReadOnlyList<PrisarenTable> Tables { get; }
        public IReadOnlyList<PrisarenAbsentTable> AbsentTables { get; }

        /// <summary>TABLE_ABSENT: the spec explains why nothing is stored behind it.</summary>
        public const string TableAbsentCode = "TABLE_ABSENT";
        /// <summary>
        /// TABLE_UNMEASURED marks collections of a version with no projectable evidence, and
        /// TABLE_WITHHELD marks the entries of TaskRootCollections.Withheld.
        /// </summary>
        public const string TableUnmeasuredCode = "TABLE_UNMEASURED";
        public const string TableWithheldCode = "TABLE_WITHHELD";

        /// <summary>The read-only layout. Callers that may write go through the other overload.</summary>
        public static TaskRootTables For(int version)
        {
            // Uses the NotServed grant, so this layout is cached under that grant's suffix and
            // shared by every read-only caller of the version.
            return For(version, TaskAwardWriteAccess.NotServed);
        }

        /// <summary>
        /// The layout, stated for the write grant. The same version with a different grant is
        /// a different schema.
        /// </summary>
        public static TaskRootTables For(int version, TaskAwardWriteAccess access)
        {
            // The grant is required because its IsAllowed, Reason and IdentitySuffix shape both
            // the cache key and every capability built below.
            if (access == null) throw new ArgumentNullException(nameof(access));
            // A refused grant that carries its own reason is built each time rather than cached.
            if (!access.IsAllowed && access.Reason != null)
            {
                // The cache key holds only the version and IdentitySuffix, while a layout keeps
                // the Access it was built with. Caching here would hand the first caller's refusal
                // reason to later callers, so such layouts are rebuilt on each call.
                return Build(version, access);
            }

            string key = version.ToString(CultureInfo.InvariantCulture) + access.IdentitySuffix;
            // The lambda captures this call's access, so the grant object stored in a cached
            // layout is the one from whichever call first filled the key.
            return Cache.GetOrAdd(key, (string _) => Build(version, access));
        }

        public TaskRootChildSchema FindChild(string table)
        {
            // A null name returns null here, because Dictionary.TryGetValue would throw on a null
            // key. Lookup ignores case.
            return table != null && _children.TryGetValue(table, out TaskRootChildSchema child) ? child : null;
        }

        public bool Handles(string table)
        {
            return FindChild(table) != null;
        }

        /// <summary>
        /// Declares the absent child tables on the handle it was handed, keeping the absent
        /// tables that handle already names.
        /// </summary>
        public PrisarenTable DeclareOn(PrisarenTable tasks)
        {
            // Existing absent tables on the handle come first and win on a case-insensitive name
            // clash. Only names not already present are appended, in this layout's order.
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));
            // With nothing to declare, the same handle object is returned unchanged.
            if (AbsentTables.Count == 0) return tasks;

            var merged = new List<PrisarenAbsentTable>(tasks.AbsentTables);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PrisarenAbsentTable existing in merged) seen.Add(existing.Name);
            foreach (PrisarenAbsentTable extra in AbsentTables)
            {
                if (seen.Add(extra.Name)) merged.Add(extra);
            }

            return tasks.WithAbsentTables(merged);
        }

        /// <summary>
        /// Validates the table and the number of key values against the child's KeyColumns before
        /// building a locator. The values are copied into a fresh array, so later changes to the
        /// caller's list do not reach the locator.
        /// </summary>
        public PrisarenRecordLocator Locator(string table, IReadOnlyList<PrisarenValue> keyValues, long generation)
        {
            TaskRootChildSchema child = FindChild(table);
            if (child == null)
            {
                throw new ArgumentException(
                    "No root collection table named '" + table + "' on tasks v"
                    + Version.ToString(CultureInfo.InvariantCulture) + ".", nameof(table));
            }

            if (keyValues == null) throw new ArgumentNullException(nameof(keyValues));
            if (keyValues.Count != child.KeyColumns.Length)
            {
                throw new ArgumentException(
                    "A row of " + child.Table.Name + " is keyed by "
                    + string.Join(", ", child.KeyColumns) + ".", nameof(keyValues));
            }

            var values = new PrisarenValue[keyValues.Count];
            for (int index = 0; index < values.Length; index++) values[index] = keyValues[index];
            return ChildLocator(child, values, generation);
        }

        internal static PrisarenRecordLocator ChildLocator(
            TaskRootChildSchema schema, IReadOnlyList<PrisarenValue> values, long generation)
        {
            // Child locators always name the "tasks" document and carry the child's own key
            // columns, the caller's generation and the guard text built from the same values.
            return new PrisarenRecordLocator(
                "tasks",
                schema.Table.Name,
                schema.KeyColumns,
                values,
                generation,
                StableGuard(schema.Table.Name, values));
        }

        /// <summary>
        /// The guard text: the table name followed by the key values.
        /// </summary>
        internal static string StableGuard(string table, IReadOnlyList<PrisarenValue> keys)
        {
            // Starts with the table name and puts ':' before the first key and '/' before each
            // later one. A table T with keys printing as 12 and 0 gives "T:12/0". An empty key
            // list gives just the table name.
            var text = new StringBuilder(table);
            for (int index = 0; index < keys.Count; index++)
            {
                text.Append(index == 0 ? ':' : '/');
                text.Append(keys[index].ToString());
            }

            return text.ToString();
        }

        /// <summary>
        /// Generation defaults to 0 when the caller has none. The projection receives this layout
        /// and the quest list as passed.
        /// </summary>
        public TaskRootTablesProjection Project(IReadOnlyList<tasks.ATaskTempl> quests, long generation = 0L)
        {
            if (quests == null) throw new ArgumentNullException(nameof(quests));
            return new TaskRootTablesProjection(this, quests, generation);
        }

        /// <summary>
        /// Used by Capabilities as the insert, delete and duplicate refusal when the grant does not
        /// serve structure or is refused without its own reason.
        /// </summary>
        public static string StructureReason(string table)
        {
            return table + " rows are entries of a collection of the quest. Adding and removing "
                + "them is a structural quest edit: SQL INSERT and DELETE of the row on a file "
                + "that serves structure. This document does not, so row statements that add, "
                + "remove or copy rows are refused here.";
        }

        /// <summary>
        /// Used only in the duplicate slot of a grant that serves structure, where inserting and
        /// deleting may still be allowed.
        /// </summary>
        public static string DuplicateReason(string table)
        {
            return table + " rows are not duplicated: add a new row with INSERT INTO " + table
                + " (quest_id, ...) and give it the values to copy.";
        }

        /// <summary>
        /// Fallback refusal text for a refused grant that carries no reason of its own.
        /// </summary>
        public static string ReadOnlyReason(string table)
        {
            return table + " is read-only on this document: the file gate does not allow quest "
                + "collection writes here.";
        }

        /// <summary>
        /// Absent entries are appended in a fixed order: per-collection entries first, then
        /// withheld tables, then removed tables. The removed tables are listed for every version
        /// and grant.
        /// </summary>
        private static TaskRootTables Build(int version, TaskAwardWriteAccess access)
        {
            TaskRootVersionEvidence evidence = TaskRootEvidence.Projectable(version);
            var absent = new List<PrisarenAbsentTable>();
            if (evidence == null)
            {
                // With no evidence, no child is built at all. Every collection is reported as
                // unmeasured with the evidence's own reason, and the layout is marked unavailable.
                string reason = TaskRootEvidence.UnavailableReason(version);
                foreach (TaskRootCollection collection in TaskRootCollections.All)
                {
                    absent.Add(new PrisarenAbsentTable(
                        collection.Table,
                        "version not measured: " + reason
                        + " No row of " + collection.Table + " is published rather than guessed.",
                        TableUnmeasuredCode));
                }

                AddWithheld(absent);
                AddRemoved(absent);
                return new TaskRootTables(
                    version, access, reason, Array.Empty<TaskRootChildSchema>(), absent);
            }

            var children = new List<TaskRootChildSchema>();
            foreach (TaskRootCollection collection in TaskRootCollections.All)
            {
                // BuildChild returns null when no list of the collection is readable or no column
                // gets published. Such a collection becomes an absent table instead of an empty
                // one.
                TaskRootChildSchema child = BuildChild(version, collection, evidence, access);
                if (child != null)
                {
                    children.Add(child);
                    continue;
                }

                // A null column asks about any column of the collection. int.MaxValue means no
                // usable evidence set stores any of its members, which selects the generic reason
                // below.
                int first = FirstVersion(collection.Table, column: null);
                absent.Add(new PrisarenAbsentTable(
                    collection.Table,
                    first == int.MaxValue
                        ? "no measured tasks version stores a member of it"
                        : TaskFieldFirstVersions.AbsentReason(version, first),
                    TableAbsentCode));
            }

            AddWithheld(absent);
            AddRemoved(absent);
            return new TaskRootTables(
                version, access, null, children.ToArray(), absent);
        }

        /// <summary>
        /// Both entries of RemovedTables are appended with TABLE_ABSENT on every build, measured or
        /// not.
        /// </summary>
        private static void AddRemoved(List<PrisarenAbsentTable> absent)
        {
            // A removed table is an absent table with a reason, not a row.
            foreach ((string Name, string Because) in RemovedTables)
            {
                absent.Add(new PrisarenAbsentTable(Name, Because, TableAbsentCode));
            }
        }

        /// <summary>
        /// Each withheld entry supplies its table name as key and its reason as value.
        /// </summary>
        private static void AddWithheld(List<PrisarenAbsentTable> absent)
        {
            foreach (var entry in TaskRootCollections.Withheld)
            {
                absent.Add(new PrisarenAbsentTable(entry.Key, entry.Value, TableWithheldCode));
            }
        }

        /// <summary>
        /// Every state except Absent counts as readable, including states that later refuse writes.
        /// </summary>
        internal static bool Readable(TaskFieldState state)
        {
            return state != TaskFieldState.Absent;
        }

        /// <summary>
        /// Evidence sets are visited in the order of TaskRootEvidence.All, and those with a
        /// BlockedReason are skipped. The version of the first set where any binding of a matching
        /// column finds a readable field is returned. The result is memoised per table and column,
        /// so evidence changes after the first call are not seen.
        /// </summary>
        internal static int FirstVersion(string table, string column)
        {
            string key = table + "|" + (column ?? string.Empty);
            return FirstVersions.GetOrAdd(key, (string _) =>
            {
                TaskRootCollection collection = TaskRootCollections.Find(table);
                foreach (TaskRootVersionEvidence evidence in TaskRootEvidence.All)
                {
                    if (evidence.BlockedReason != null) continue;
                    foreach (TaskRootColumn candidate in collection.Columns)
                    {
                        // Column names match ignoring case. A null column lets every column of the
                        // collection count.
                        if (column != null && !string.Equals(candidate.Name, column, StringComparison.OrdinalIgnoreCase)) continue;
                        foreach (TaskRootBinding binding in candidate.Bindings)
                        {
                            // A null binding means the column has no member in that list, so it is
                            // skipped.
                            TaskRootFieldEvidence found = binding == null ? null : evidence.Find(binding.EvidencePath);
                            if (found != null && Readable(found.State)) return evidence.Version;
                        }
                    }
                }

                return int.MaxValue;
            });
        }

        /// <summary>
        /// Copies the evidence's norm, member, state, detail and conditional flag into the
        /// measurement type that the shared catalog and write rules consume. The two remaining
        /// slots are left null.
        /// </summary>
        internal static TaskFieldMeasurement Measurement(TaskRootFieldEvidence evidence)
        {
            return new TaskFieldMeasurement(
                evidence.Norm, evidence.Member, evidence.State, evidence.Detail, null, null,
                evidence.Conditional);
        }

        /// <summary>
        /// Only Alias and Mixed get wording here. Every other state uses the shared catalog text.
        /// </summary>
        private static string StateText(int version, TaskFieldState state)
        {
            string at = " (" + TaskCatalogText.At(version) + ", measured)";
            switch (state)
            {
                case TaskFieldState.Alias:
                    return "state: present, stored together with its raw twin" + at;
                case TaskFieldState.Mixed:
                    return "state: present, positions of the stored array disagree" + at;
                default:
                    return TaskCatalogText.State(version, state);
            }
        }

        /// <summary>
        /// The <c>*Raw</c> twins stored beside an aliased member, or null when they cannot all
        /// be resolved.
        /// </summary>
        private static TaskRootLeaf[] Twins(TaskRootBinding binding, TaskRootFieldEvidence evidence)
        {
            // All or nothing: every entry of evidence.Others must look like "<declared
            // path>[*].<leaf>Raw" and resolve to a leaf of the element type. Any mismatch returns
            // null, so a partial twin set is never returned. For a declared path P, "P[*].xRaw"
            // yields the suffix "xRaw".
            if (binding.Leaf.IsScalarArray || evidence.Others.Count == 0) return null;
            string prefix = binding.Declared.Path + "[*].";
            var twins = new List<TaskRootLeaf>();
            foreach (string norm in evidence.Others)
            {
                if (!norm.StartsWith(prefix, StringComparison.Ordinal)) return null;
                string suffix = norm.Substring(prefix.Length);
                if (!suffix.EndsWith("Raw", StringComparison.Ordinal)) return null;
                TaskRootLeaf leaf = TaskRootLeaf.Find(binding.Leaf.ElementType, suffix);
                if (leaf == null) return null;
                twins.Add(leaf);
            }

            return twins.ToArray();
        }

        /// <summary>
        /// Decides whether a readable member may be written and reports the Raw twins a write must
        /// also touch. Only an Alias member of bool type whose twins all resolve escapes the
        /// state-based rules. Every other case, including an unresolved alias, goes to
        /// TaskWriteRules.ByState, and twins stays empty.
        /// </summary>
        private static TaskWriteRefusal WriteRefusal(
            int version, string table, string column, TaskRootBinding binding,
            TaskRootFieldEvidence evidence, out TaskRootLeaf[] twins)
        {
            twins = Array.Empty<TaskRootLeaf>();
            if (evidence.State == TaskFieldState.Alias)
            {
                TaskRootLeaf[] pair = Twins(binding, evidence);
                if (pair != null && binding.Leaf.Type == typeof(bool))
                {
                    twins = pair;
                    return null;
                }
            }

            return TaskWriteRules.ByState(version, table, column, Measurement(evidence));
        }

        /// <summary>
        /// Builds one child table in three passes. It first measures each stored list and builds
        /// its list schema. It then adds the fixed identity columns and one column per collection
        /// column with a readable binding, alongside parallel readers. Finally it trims aliases and
        /// attaches capabilities. Column order and reader order must stay identical, because
        /// readers are applied by position.
        /// </summary>
        private static TaskRootChildSchema BuildChild(
            int version,
            TaskRootCollection collection,
            TaskRootVersionEvidence evidence,
            TaskAwardWriteAccess access)
        {
            string table = collection.Table;
            var columns = new List<PrisarenColumn>();
            var readers = new List<Func<TaskRootRow, PrisarenValue>>();
            var byName = new Dictionary<string, TaskRootColumn>(StringComparer.OrdinalIgnoreCase);
            var published = new List<TaskRootPublishedField>();
            var withheld = new List<TaskWithheldField>();
            var absent = new List<PrisarenAbsentField>();

            var lists = new TaskRootListSchema[collection.Lists.Count];
            var present = new bool[lists.Length];
            var bound = new bool[lists.Length][];
            // One flag per stored array of each list. It marks the arrays that have at least one
            // measured, non-absent member.
            for (int index = 0; index < lists.Length; index++) bound[index] = new bool[collection.Lists[index].Arrays.Count];
            foreach (TaskRootColumn column in collection.Columns)
            {
                for (int index = 0; index < lists.Length; index++)
                {
                    // Bindings are indexed by list position, so column.Bindings[i] is the member
                    // of list i, or null when that list has none.
                    TaskRootBinding binding = column.Bindings[index];
                    TaskRootFieldEvidence found = binding == null ? null : evidence.Find(binding.EvidencePath);
                    if (found != null && Readable(found.State)) present[index] = true;
                    if (found != null && found.State != TaskFieldState.Absent) bound[index][binding.ArrayIndex] = true;
                }
            }

            bool anyPresent = false;
            for (int index = 0; index < lists.Length; index++)
            {
                TaskRootList list = collection.Lists[index];
                // The count member is chosen whether or not the list is present. Only present
                // lists are checked for a structural refusal.
                string count = CountMember(list, evidence, out TaskRootFieldEvidence countEvidence);
                TaskWriteRefusal refusal = present[index]
                    ? StructureRefusal(version, collection, index, evidence, count)
                    : null;
                lists[index] = new TaskRootListSchema(
                    collection, index, version, present[index], count, refusal,
                    SectionScalars(list, evidence), bound[index]);
                anyPresent |= present[index];
            }

            // No readable member in any list means there are no rows to publish, and Build reports
            // the table as absent.
            if (!anyPresent) return null;

            PrisarenCapability writable = PrisarenCapability.Block("read-only table");

            // Identity columns come first, each added with its reader through Add so the two lists
            // stay aligned.
            Add(columns, readers,
                IdentityColumn(table, "quest_id", PrisarenValueKind.Integer,
                    "Owning quest id (ATaskTempl.m_ID).", PrisarenInsertRole.RequiredReadOnly, access),
                row => PrisarenValue.FromInt64(row.Quest.m_ID));

            Add(columns, readers,
                IdentityColumn(table, "quest_name", PrisarenValueKind.Text,
                    "Name of the owning quest, copied onto the row.",
                    PrisarenInsertRole.Optional, access),
                row => PrisarenValue.FromString(row.Quest.Name ?? string.Empty));

            if (collection.ScopeColumn != null)
            {
                // The reader turns the row's list position into that list's scope name, so
                // row.List must be a valid index into Lists.
                var names = new string[collection.Lists.Count];
                for (int index = 0; index < names.Length; index++) names[index] = collection.Lists[index].Scope;
                Add(columns, readers,
                    IdentityColumn(table, collection.ScopeColumn, PrisarenValueKind.Text,
                        "Stored list the row belongs to: " + string.Join(", ", names) + ".",
                        PrisarenInsertRole.RequiredReadOnly, access),
                    row => PrisarenValue.FromString(names[row.List]));
            }

            // The index column reports the row's zero-based position in its stored list, taken
            // from row.Index.
            Add(columns, readers,
                IdentityColumn(table, collection.IndexColumn, PrisarenValueKind.Integer,
                    "Zero-based position inside the stored list.",
                    PrisarenInsertRole.AutomaticReorder, access),
                row => PrisarenValue.FromInt64(row.Index));

            // For each collection column, every list's binding is classified. Readable bindings
            // feed the published measurements, aliases and write decision. A null binding or an
            // unclassified member marks the column as missing in some list.
            foreach (TaskRootColumn column in collection.Columns)
            {
                TaskRootBinding[] bindings = column.Bindings;
                TaskRootFieldEvidence chosen = null;
                bool anyMissing = false;
                bool usableInSome = false;
                bool exhaustive = true;
                TaskWriteRefusal refusal = null;
                var hit = new List<string>();
                var tails = new List<string>();
                var measurements = new List<TaskRootPublishedField>();

                for (int index = 0; index < bindings.Length; index++)
                {
                    TaskRootBinding binding = bindings[index];
                    if (binding == null)
                    {
                        anyMissing = true;
                        continue;
                    }

                    TaskRootFieldEvidence found = evidence.Find(binding.EvidencePath);
                    // exhaustive stays true only while every bound member is unmeasured or Absent.
                    // Only then is a column without readable bindings declared absent instead of
                    // quietly skipped.
                    if (found != null && found.State != TaskFieldState.Absent) exhaustive = false;
                    bool readable = found != null && Readable(found.State);
                    if (readable)
                    {
                        // The first readable list supplies the state shown in the column's
                        // description. Later lists only add measurements, displays and aliases.
                        chosen = chosen ?? found;
                        TaskWriteRefusal here = WriteRefusal(version, table, column.Name, binding, found, out TaskRootLeaf[] twins);
                        usableInSome |= here == null;
                        // The first refusal is kept, but it is used only if no list at all can
                        // write the column.
                        refusal = refusal ?? here;
                        string scope = collection.ScopeColumn == null ? null : collection.Lists[index].Scope;
                        measurements.Add(new TaskRootPublishedField(
                            table, column.Name, scope, binding, found, twins, here));
                        hit.Add(scope == null ? binding.Display : scope + ": " + binding.Display);
                        // A scalar-array leaf contributes its declared path as alias. Any other
                        // leaf contributes the last segment of its path, so "a.b.c" gives "c".
                        tails.Add(binding.Leaf.IsScalarArray
                            ? binding.Declared.Path
                            : binding.Leaf.Path.Substring(binding.Leaf.Path.LastIndexOf('.') + 1));
                    }
                    else
                    {
                        anyMissing = true;
                        // Given Readable, this branch sees only a missing or Absent measurement,
                        // so only members the evidence does not classify are recorded as withheld,
                        // with state Blocked.
                        if (found == null || found.State != TaskFieldState.Absent)
                        {
                            withheld.Add(new TaskWithheldField(
                                table, binding.EvidencePath, column.Name,
                                found == null ? TaskFieldState.Blocked : found.State,
                                found == null
                                    ? "The shipped evidence does not classify this member."
                                    : TaskCatalogText.Withheld(version, Measurement(found))));
                        }
                    }
                }

                // A column with no readable binding is neither published nor given a reader. It is
                // declared FIELD_ABSENT only when the evidence shows it absent everywhere.
                if (chosen == null)
                {
                    if (exhaustive)
                    {
                        int first = FirstVersion(table, column.Name);
                        absent.Add(new PrisarenAbsentField(
                            column.Name,
                            first == int.MaxValue ? "no measured tasks version stores it" : TaskFieldFirstVersions.AbsentReason(version, first),
                            "FIELD_ABSENT"));
                    }

                    continue;
                }

                published.AddRange(measurements);

                // The leaf names of the bindings become aliases of the column.
                var existing = new List<string>();
                foreach (string tail in tails)
                {
                    // Duplicate tails from several lists collapse into one alias, keeping
                    // first-seen order.
                    if (!existing.Contains(tail)) existing.Add(tail);
                }

                // A frozen catalog spelling of an unprefixed leaf stays an alias as well.
                foreach (TaskRootPublishedField measurement in measurements)
                {
                    // Only leaves declared without a prefix are checked against the column's
                    // frozen spellings.
                    string spelling = measurement.Binding.Declared.Prefix == null
                        ? TaskFieldNaming.SqlName(measurement.Binding.Leaf.Key)
                        : null;
                    if (spelling != null && column.FrozenSpellings.Contains(spelling)
                        && !existing.Contains(spelling))
                    {
                        existing.Add(spelling);
                    }
                }

                // The column is writable when at least one list can write it.
                TaskWriteRefusal sharedReason = usableInSome ? null : refusal;
                // The description joins each readable list's display with the state text of the
                // first one. Writability also requires an allowed grant. anyMissing records that
                // some list has no readable binding for the column. TaskFieldLabels.Attach adds
                // the labels for column.Key.
                PrisarenColumn naming = TaskFieldLabels.Attach(new PrisarenColumn(
                    column.Name,
                    column.ValueKind,
                    column.PhysicalType,
                    string.Join(", ", hit.ToArray()) + "; " + StateText(version, chosen.State),
                    access.IsAllowed && sharedReason == null,
                    true,
                    0,
                    anyMissing,
                    null,
                    null,
                    access.Column(sharedReason),
                    null,
                    null,
                    null,
                    false,
                    null,
                    PrisarenInsertRole.Optional), column.Key);

                // Aliases are attached only when some tail or frozen spelling was collected.
                // Clashes are removed in the pass further below.
                columns.Add(existing.Count == 0 ? naming : naming.WithAliases(existing));
                TaskRootColumn captured = column;
                readers.Add(row =>
                {
                    // Each row reads through the binding of its own list. A list without the
                    // member yields Null instead of another list's value.
                    TaskRootBinding binding = captured.Bindings[row.List];
                    if (binding == null) return PrisarenValue.Null;
                    Array stored = binding.GetArray(row.Quest);
                    // A missing array, or a position at or past its length, reads as Null. With 3
                    // stored elements, position 3 gives Null.
                    return stored == null || row.Position >= stored.Length
                        ? PrisarenValue.Null
                        : binding.Leaf.Read(stored, row.Position);
                });
                // Only published columns are registered by name. An empty map after the loop means
                // the child has no value columns.
                byName[column.Name] = column;
            }

            // Members without a reviewed SQL name are always reported as withheld and Blocked,
            // whatever their measured state.
            foreach (string member in collection.Unnamed)
            {
                withheld.Add(new TaskWithheldField(
                    table, member, null, TaskFieldState.Blocked,
                    "The member has no reviewed SQL name in task-field-names.tsv."));
            }

            // Lists may be readable, but without any named value column the child is still dropped
            // and Build declares the table absent.
            if (byName.Count == 0) return null;

            // An alias that names another column, or that an earlier column already claims,
            // is dropped.
            for (int index = 0; index < columns.Count; index++)
            {
                PrisarenColumn column = columns[index];
                if (column.Aliases.Count == 0) continue;
                var kept = new List<string>();
                foreach (string spelling in column.Aliases)
                {
                    bool claimed = false;
                    // The scan covers every column, including the current one. An alias equal to
                    // any column name is dropped, even the column's own name. An alias already
                    // kept by an earlier column is dropped too. If columns A and B both carry
                    // alias "count", A keeps it and B loses it.
                    for (int other = 0; other < columns.Count && !claimed; other++)
                    {
                        if (string.Equals(columns[other].Name, spelling, StringComparison.OrdinalIgnoreCase))
                        {
                            claimed = true;
                        }

                        if (other < index)
                        {
                            foreach (string earlier in columns[other].Aliases)
                            {
                                if (string.Equals(earlier, spelling, StringComparison.OrdinalIgnoreCase))
                                {
                                    claimed = true;
                                }
                            }
                        }
                    }

                    if (!claimed) kept.Add(spelling);
                }

                // A column is replaced in place only when an alias was removed. Positions are
                // unchanged, so the readers stay aligned.
                if (kept.Count != column.Aliases.Count) columns[index] = column.WithAliases(kept);
            }

            var map = Capabilities(table, access, lists);
            // The child is a secondary table of the "tasks" document with retained keys. Its key
            // columns are copied from the collection.
            PrisarenTable rowTable = new PrisarenTable(
                table,
                PrisarenDocumentRole.Secondary,
                columns,
                map,
                collection.Description,
                new List<string>(collection.KeyColumns),
                PrisarenKeyKind.Retained,
                "tasks",
                null,
                null,
                null,
                null,
                null,
                null);

            return new TaskRootChildSchema(
                version,
                collection,
                absent.Count == 0 ? rowTable : rowTable.WithAbsentFields(absent),
                lists,
                readers.ToArray(),
                published.ToArray(),
                withheld.ToArray(),
                byName);
        }

        /// <summary>
        /// Builds the five capability slots in the order read, insert, update, delete, duplicate,
        /// as the comment on the structure case lays out. Read is supported in every case.
        /// </summary>
        private static PrisarenTableCapabilityMap Capabilities(
            string table, TaskAwardWriteAccess access, TaskRootListSchema[] lists)
        {
            if (!access.IsAllowed)
            {
                // A grant's own reason takes precedence over the generic read-only text. Its
                // ReasonCode, when present, is attached to the refusal.
                string reason = access.Reason ?? ReadOnlyReason(table);

                // With a file-gate reason every refused operation carries it; without one, the
                // row operations keep the structural reason.
                PrisarenCapability not = access.ReasonCode == null
                    ? PrisarenCapability.Block(reason)
                    : PrisarenCapability.Block(reason, access.ReasonCode);
                // Insert, delete and duplicate show the structural reason only when the grant gave
                // no reason. Update always gets the read-only or grant refusal.
                PrisarenCapability structureNo = access.Reason == null ? PrisarenCapability.Block(StructureReason(table)) : not;
                return new PrisarenTableCapabilityMap(
                    PrisarenCapability.Supported,
                    structureNo,
                    not,
                    structureNo,
                    structureNo);
            }

            // Without the structure surface rows can be read and updated, but not added,
            // removed or copied.
            if (!access.AllowsStructure)
            {
                PrisarenCapability refuses = PrisarenCapability.Block(StructureReason(table));
                return new PrisarenTableCapabilityMap(
                    PrisarenCapability.Supported, refuses, PrisarenCapability.Supported, refuses, refuses);
            }

            // Among present lists, blocked keeps the first structural refusal, and anyFits records
            // a list that can take new rows.
            TaskWriteRefusal blocked = null;
            bool anyFits = false;
            foreach (TaskRootListSchema list in lists)
            {
                if (!list.Present) continue;
                if (list.StructureRefusal != null)
                {
                    blocked = blocked ?? list.StructureRefusal;
                }
                else
                {
                    anyFits = true;
                }
            }

            // Insert and delete are supported when some present list can grow or shrink, or when
            // no present list refused. Otherwise the first list's refusal is reported. Duplicating
            // rows is refused even then.
            PrisarenCapability insertDelete = anyFits || blocked == null ? PrisarenCapability.Supported : blocked.ToCapability();
            return new PrisarenTableCapabilityMap(
                PrisarenCapability.Supported,
                insertDelete,
                PrisarenCapability.Supported,
                insertDelete,
                PrisarenCapability.Block(DuplicateReason(table)));
        }

        // --- List keys ---

        /// <summary>
        /// Names the count member of a list: the stored member with the strongest measurement,
        /// and the evidence behind it. A list with no stored counter has none.
        /// </summary>
        private static string CountMember(TaskRootList list, TaskRootVersionEvidence evidence, out TaskRootFieldEvidence chosen)
        {
            // Strength is 3 for Count, 2 for Present and 1 for any other non-absent state. The
            // comparison is strict, so on a tie the earlier name in list.Counts wins. With Counts
            // [a, b], a Present and b Count, the result is b. No stored counter returns null,
            // which StructureRefusal turns into FIELD_WRITE_UNPROVEN.
            chosen = null;
            string choice = null;
            int rank = 0;
            foreach (string name in list.Counts)
            {
                TaskRootFieldEvidence found = evidence.Find(name);
                if (found == null || found.State == TaskFieldState.Absent) continue;

                int strength = found.State == TaskFieldState.Count ? 3 : found.State == TaskFieldState.Present ? 2 : 1;
                if (strength > rank)
                {
                    rank = strength;
                    choice = name;
                    chosen = found;
                }
            }

            return choice;
        }

        /// <summary>
        /// For each array nested under a section (a dotted path), collects evidence fields inside
        /// that section's top member. A field qualifies when it has no array index, is not the
        /// list's mirror, is conditional and is Present or Narrow. The result is sorted ordinally.
        /// </summary>
        private static IReadOnlyList<string> SectionScalars(TaskRootList list, TaskRootVersionEvidence evidence)
        {
            var scalars = new List<string>();
            foreach (TaskRootArray array in list.Arrays)
            {
                if (array.Path.IndexOf('.') < 0) continue;
                string section = array.TopMember + ".";
                foreach (TaskRootFieldEvidence field in evidence.Fields)
                {
                    if (field.Norm.StartsWith(section, StringComparison.Ordinal)
                        && field.Norm.IndexOf('[') < 0
                        && !string.Equals(field.Norm, list.Mirror, StringComparison.Ordinal)
                        && field.Conditional
                        && (field.State == TaskFieldState.Present || field.State == TaskFieldState.Narrow))
                        scalars.Add(field.Norm);
                }
            }

            scalars.Sort(StringComparer.Ordinal);
            return scalars;
        }

        // --- Structure ---

        private static TaskWriteRefusal StructureRefusal(int version, TaskRootCollection collection,
            int listIndex, TaskRootVersionEvidence evidence, string count)
        {
            TaskRootList list = collection.Lists[listIndex];
            string owner = "Rows of " + collection.Table
                + (collection.ScopeColumn == null ? string.Empty : " (" + collection.ScopeColumn + " '" + list.Scope + "')")
                + " cannot be added or removed on " + TaskCatalogText.At(version) + ": ";

            // Without a count member, a new row could not be counted in. The refusal names every
            // candidate count member.
            if (count == null)
            {
                return new TaskWriteRefusal(
                    "FIELD_WRITE_UNPROVEN",
                    PrisarenErrorCode.UnsupportedOperation,
                    owner + "this layout stores no count for the list ("
                    + string.Join(" / ", new List<string>(list.Counts).ToArray())
                    + " is absent), so a row cannot be counted in. The rows can be read.");
            }

            // A collapsed twin is not a separate member and is not mirrored to one.
            var collapsed = new HashSet<string>(StringComparer.Ordinal);
            foreach (TaskRootColumn column in collection.Columns)
            {
                TaskRootBinding binding = column.Bindings[listIndex];
                TaskRootFieldEvidence found = binding == null ? null : evidence.Find(binding.EvidencePath);
                if (found != null && found.State == TaskFieldState.Alias)
                {
                    TaskRootLeaf[] twins = Twins(binding, found);
                    if (twins != null)
                    {
                        foreach (TaskRootLeaf twin in twins)
                        {
                            // The collapsed path is built in the same "<declared path>[*].<leaf>"
                            // form as an evidence path, so it can be matched against
                            // binding.EvidencePath below.
                            collapsed.Add(binding.Declared.Path + "[*]." + twin.Collapsed);
                        }
                    }
                }
            }

            foreach (TaskRootColumn column in collection.Columns)
            {
                TaskRootBinding binding = column.Bindings[listIndex];
                if (binding == null) continue;
                TaskRootFieldEvidence measurement = evidence.Find(binding.EvidencePath);
                if (measurement == null || measurement.State == TaskFieldState.Absent) continue;
                if (measurement.State == TaskFieldState.Derived && collapsed.Contains(binding.EvidencePath)) continue;

                // Only the refusal matters here. The twins output is discarded because a
                // structural edit is refused or allowed for the whole list.
                TaskWriteRefusal refusal = WriteRefusal(version, collection.Table, column.Name, binding, measurement, out _);
                if (refusal != null)
                {
                    return new TaskWriteRefusal(
                        refusal.Code,
                        PrisarenErrorCode.UnsupportedOperation,
                        owner + "a row is never created without every value its element stores, "
                        + "and " + binding.EvidencePath + " was measured "
                        + measurement.State.ToString() + " there (" + Sentence(measurement.Detail)
                        + "). The rows can be read"
                        + (measurement.State == TaskFieldState.Mixed ? string.Empty : " and their writable columns updated") + ".");
                }
            }

            return null;
        }

        private static string Sentence(string detail)
        {
            // Example: the detail "stored twice. " becomes "stored twice", ready to sit inside
            // parentheses. Null or empty becomes "no detail was recorded".
            return string.IsNullOrEmpty(detail) ? "no detail was recorded" : detail.TrimEnd('.', ' ');
        }

        // --- Columns ---

        private static PrisarenColumn IdentityColumn(
            string table, string name, PrisarenValueKind kind, string semantic, PrisarenInsertRole role,
            TaskAwardWriteAccess access)
        {
            // Identity columns are never written: an allowed grant states why, any other grant
            // reports a read-only table.
            PrisarenCapability insert = access.IsAllowed
                ? IdentityRefusal(table, name).ToCapability()
                : PrisarenCapability.Block("read-only table");

            // Identity columns are built non-writable. Integer kinds get an Integer physical type
            // and others Unknown.
            return new PrisarenColumn(
                name,
                kind,
                kind == PrisarenValueKind.Integer ? PrisarenPhysicalType.Integer : PrisarenPhysicalType.Unknown,
                semantic,
                false,
                true,
                0,
                false,
                null,
                null,
                insert,
                null,
                null,
                null,
                false,
                null,
                role);
        }

        /// <summary>
        /// quest_id and quest_name get their own explanation. Any other identity column, meaning
        /// the scope or index column, is treated as part of the row's position.
        /// </summary>
        internal static TaskWriteRefusal IdentityRefusal(string table, string column)
        {
            string detail;
            if (string.Equals(column, "quest_id", StringComparison.OrdinalIgnoreCase))
                detail = table + ".quest_id identifies the quest that stores the row; a row does not move to another quest.";
            else if (string.Equals(column, "quest_name", StringComparison.OrdinalIgnoreCase))
                detail = table + ".quest_name is a copy of the quest's name. Write the name on the tasks table.";
            else
                detail = table + "." + column + " is part of the row's position inside the quest. "
                    + "A position changes only by adding or removing rows (INSERT, DELETE).";

            return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.UnsupportedOperation, detail);
        }

        /// <summary>
        /// Appending a column and its reader together keeps index i of readers producing the value
        /// of column i.
        /// </summary>
        private static void Add(List<PrisarenColumn> columns, List<Func<TaskRootRow, PrisarenValue>> readers,
            PrisarenColumn column, Func<TaskRootRow, PrisarenValue> reader)
        {
            columns.Add(column);
            readers.Add(reader);
        }
    }
}
