/*
 * Builds a cached, read-only column catalog of quest-template members for each layout version and
 * grafts it onto the tasks table. Build sorts each candidate member into either a readable
 * TaskRootField or a TaskRootWithheldField, which carries a state and a reason. The schema indexes
 * its fields by column name, ignoring case. Extend merges the fields into an existing tasks table:
 * columns already present gain aliases and labels, missing columns are appended with a reader, and
 * withheld columns are declared as absent fields. TaskRootExtension holds the resulting table and
 * the reader lookup used to evaluate appended columns against an ATaskTempl.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using tasks;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One member promoted to a readable column. Read already includes the opaque-record fallback
    /// and any reshaping chosen in Build, and Evidence is the measurement row that admitted the
    /// member.
    /// </summary>
    public sealed class TaskRootField
    {
        internal TaskRootField(
            string key,
            string column,
            TaskScalarMember<ATaskTempl> member,
            TaskRootFieldEvidence evidence,
            PrisarenColumn definition,
            Func<ATaskTempl, PrisarenValue> read,
            bool nativeName)
        {
            Key = key;
            Column = column;
            Member = member;
            Evidence = evidence;
            Definition = definition;
            Read = read;
            HasNativeName = nativeName;
        }

        public string Key { get; }
        public string Column { get; }
        public TaskScalarMember<ATaskTempl> Member { get; }
        public TaskRootFieldEvidence Evidence { get; }
        public PrisarenColumn Definition { get; }
        public Func<ATaskTempl, PrisarenValue> Read { get; }
        /// <summary>
        /// Set from TaskRootCatalog.NativeTasksColumns, matched case-insensitively; Extend decides
        /// by the table's actual columns instead.
        /// </summary>
        public bool HasNativeName { get; }
    }

    /// <summary>
    /// A candidate member kept out of Fields, with the state and sentence that say why. Column is
    /// null when the member has no SQL name, and Declare skips such entries.
    /// </summary>
    public sealed class TaskRootWithheldField
    {
        internal TaskRootWithheldField(string key, string path, string column, TaskFieldState state, string reason)
        {
            Key = key;
            Path = path;
            Column = column;
            State = state;
            Reason = reason;
        }

        public string Key { get; }
        public string Path { get; }
        public string Column { get; }
        public TaskFieldState State { get; }
        public string Reason { get; }
    }

    public sealed class TaskRootSchema
    {
        public const string TableName = "tasks";
        public const string CatalogPrefix = "tasks.mcp/root-1";
        public const string ReadOnlyReason =
            "This quest field has no writable form the measurement could confirm: the member is derived, opaque, or a write of it did not round-trip. The typed refusal names which.";
        public const string WithheldCode = "FIELD_WITHHELD";

        /// <summary>
        /// One schema per version for the life of the process. Under contention GetOrAdd may run
        /// Build more than once for a version, but only one result is kept.
        /// </summary>
        static readonly ConcurrentDictionary<int, TaskRootSchema> Cache =
            new ConcurrentDictionary<int, TaskRootSchema>();

        /// <summary>
        /// Every built column carries this shared capability, so the catalog exposes all of its
        /// fields as read-only.
        /// </summary>
        static readonly PrisarenCapability ReadOnly =
            new PrisarenCapability(PrisarenCapabilityState.ReadOnly, ReadOnlyReason, "FIELD_WRITE_UNPROVEN");

        /// <summary>
        /// Case-insensitive, so Find("Quest_Name") and Find("quest_name") return the same field.
        /// </summary>
        readonly Dictionary<string, TaskRootField> _byColumn;

        TaskRootSchema(
            int version,
            string unavailable,
            TaskRootField[] fields,
            TaskRootWithheldField[] withheld)
        {
            Version = version;
            UnavailableReason = unavailable;
            Fields = fields;
            Withheld = withheld;
            _byColumn = new Dictionary<string, TaskRootField>(StringComparer.OrdinalIgnoreCase);
            // Add throws on a duplicate key, so Build must never admit two members whose SQL names
            // differ only by case.
            foreach (var field in fields) _byColumn.Add(field.Column, field);
            // Example: version 219 with 40 admitted fields gives "tasks.mcp/root-1/v219/40";
            // withheld members are not counted.
            Identity = CatalogPrefix + "/v" + version.ToString(CultureInfo.InvariantCulture)
                       + "/" + fields.Length.ToString(CultureInfo.InvariantCulture);
        }

        public int Version { get; }
        public string Identity { get; }
        /// <summary>
        /// A null reason means evidence existed for this version. Otherwise every candidate sits in
        /// Withheld as Blocked and Fields is empty.
        /// </summary>
        public bool IsAvailable { get { return UnavailableReason == null; } }
        public string UnavailableReason { get; }
        public IReadOnlyList<TaskRootField> Fields { get; }
        public IReadOnlyList<TaskRootWithheldField> Withheld { get; }

        public TaskRootField Find(string column)
        {
            if (column == null) throw new ArgumentNullException("column");
            TaskRootField field;
            // Returns null instead of throwing for an unknown column; Extend relies on this to
            // leave native columns undecorated.
            return _byColumn.TryGetValue(column, out field) ? field : null;
        }

        public static TaskRootSchema For(int version)
        {
            return Cache.GetOrAdd(version, Build);
        }

        /// <summary>
        /// The checks run in a fixed order and the first that applies decides: no evidence for the
        /// version, identity member, no measured row, a refusing state, no SQL name. Only a member
        /// that passes all five becomes a field.
        /// </summary>
        static TaskRootSchema Build(int version)
        {
            var evidence = TaskRootEvidence.Projectable(version);
            var fields = new List<TaskRootField>();
            var withheld = new List<TaskRootWithheldField>();
            // When evidence is null, whole holds the version-wide reason, and the loop files every
            // member under it before evidence is ever dereferenced.
            string whole = evidence == null ? TaskRootEvidence.UnavailableReason(version) : null;
            var native = new HashSet<string>(TaskRootCatalog.NativeTasksColumns, StringComparer.OrdinalIgnoreCase);

            foreach (var member in Candidates(version))
            {
                string key = "ATaskTempl." + member.Name;
                // May be null. That case is checked only after the state checks, so a refused
                // member can be withheld with a null column.
                string column = TaskFieldNaming.SqlName(key);
                if (whole != null)
                {
                    withheld.Add(new TaskRootWithheldField(key, member.Path, column, TaskFieldState.Blocked, whole));
                    continue;
                }
                // The id is served as quest_id, so it is withheld here even when it was measured
                // as writable.
                if (IsIdentity(member))
                {
                    withheld.Add(new TaskRootWithheldField(key, member.Path, column, TaskFieldState.Alias,
                        "Quest identity: the tasks table serves it as quest_id."));
                    continue;
                }
                TaskRootFieldEvidence measured = evidence.Find(member.Path);
                if (measured == null)
                {
                    withheld.Add(new TaskRootWithheldField(key, member.Path, column, TaskFieldState.Blocked,
                        "The shipped measurement has no row for this member on "
                        + TaskCatalogText.At(version) + "."));
                    continue;
                }
                string refusal = Refusal(version, member, measured);
                if (refusal != null)
                {
                    withheld.Add(new TaskRootWithheldField(key, member.Path, column, measured.State, refusal));
                    continue;
                }
                if (column == null)
                {
                    withheld.Add(new TaskRootWithheldField(key, member.Path, null, measured.State,
                        "The member has no reviewed SQL name in task-field-names.tsv."));
                    continue;
                }
                PrisarenValueKind kind;
                PrisarenPhysicalType physical;
                Func<ATaskTempl, PrisarenValue> stored;
                Shape(member, out kind, out physical, out stored);
                // Computed once per field, so the lambda below captures a ready value instead of
                // building one on each read.
                var zero = Zero(kind);
                Func<ATaskTempl, PrisarenValue> read =
                    quest => quest.IsOpaqueRecord ? zero : stored(quest);
                // NeededTaskCount gets an extra caution in its description because on this layout
                // its value is not a row count.
                string meaning = member.Name == "NeededTaskCount"
                    ? key + "; " + StateText(version, measured)
                      + "; stored after the needed-quest list - meaning not established; not a row count on this layout"
                    : key + "; " + StateText(version, measured);
                // Labels are attached first and aliases second, and the bare member name is handed
                // to the alias step together with the table name.
                var definition = TaskFieldAliases.Attach(TaskFieldLabels.Attach(new PrisarenColumn(
                    column, kind, physical, meaning, false, true, 0, member.IsNested, capability: ReadOnly), key),
                    TableName, new[] { member.Name });
                fields.Add(new TaskRootField(key, column, member, measured, definition, read, native.Contains(column)));
            }
            return new TaskRootSchema(version, whole, fields.ToArray(), withheld.ToArray());
        }

        /// <summary>
        /// Yields root columns, then tree-edge columns, then NeededTaskCount only from version 219
        /// on. This order becomes the order of Fields and of appended columns.
        /// </summary>
        internal static IEnumerable<TaskScalarMember<ATaskTempl>> Candidates(int version)
        {
            foreach (var member in TaskRootInventory.RootColumns) yield return member;
            foreach (var member in TaskRootInventory.TreeEdgeColumns) yield return member;
            if (version >= 219) yield return TaskRootInventory.NeededTaskCountMember;
        }

        static bool IsIdentity(TaskScalarMember<ATaskTempl> member)
        {
            return member.Name == "m_ID" || member.Name == "ID";
        }

        /// <summary>
        /// Absent, Count, Blocked and Mixed each return a sentence that withholds the member; any
        /// other state returns null and lets the member through.
        /// </summary>
        static string Refusal(int version, TaskScalarMember<ATaskTempl> member, TaskRootFieldEvidence measured)
        {
            string at = TaskCatalogText.At(version);
            switch (measured.State)
            {
                case TaskFieldState.Absent:
                    return "The field does not exist in the " + at + " layout.";
                case TaskFieldState.Count:
                    return "A count or presence gate on " + at + "; it follows its collection.";
                case TaskFieldState.Blocked:
                    return "The standalone read or write throws on " + at + "; the member cannot be reached.";
                case TaskFieldState.Mixed:
                    return "Array positions under this path disagree on " + at + "; it is not one column.";
                default:
                    return null;
            }
        }

        static bool IsSwitchWord(string path)
        {
            return path == "CombinedSwitches[*]" || path == "CombinedSwitches";
        }

        /// <summary>
        /// Only states that Refusal let through reach here. In the default branch, a member whose
        /// first Others path is CombinedSwitches[*] is described as one flag of the packed switch
        /// word; otherwise the copies are listed.
        /// </summary>
        static string StateText(int version, TaskRootFieldEvidence measured)
        {
            string at = " (" + TaskCatalogText.At(version) + ", measured)";
            string text;
            switch (measured.State)
            {
                case TaskFieldState.Writable: text = "state: present, round-trips" + at; break;
                case TaskFieldState.Narrow: text = "state: present, stored narrower than its type" + at; break;
                case TaskFieldState.Derived: text = "state: present, derived on load" + at; break;
                default:
                    text = measured.Others.Count > 0 && IsSwitchWord(measured.Others[0])
                        ? "state: present, one flag of the packed switch word" + at
                        : "state: present, stored once and copied into " + string.Join(", ", measured.Others) + at;
                    break;
            }
            // A conditional field also states that it reads as the default whenever its gate is
            // closed.
            return measured.Conditional
                ? text + "; stored only while its gate (a count or presence flag of the quest) is set, otherwise not in the file and read as the default"
                : text;
        }

        static void Shape(
            TaskScalarMember<ATaskTempl> member,
            out PrisarenValueKind kind,
            out PrisarenPhysicalType physical,
            out Func<ATaskTempl, PrisarenValue> read)
        {
            // DiscardedTask is exposed inverted as an Int32: a stored true reads 0 and a stored
            // false reads 1. The cast requires the quest to be an ATaskTemplFixedData.
            if (member.Name == "DiscardedTask")
            {
                kind = PrisarenValueKind.Int;
                physical = PrisarenPhysicalType.Int32;
                read = quest => PrisarenValue.FromInt64(((ATaskTemplFixedData)quest).DiscardedTask ? 0L : 1L);
                return;
            }
            kind = member.ValueKind;
            physical = member.PhysicalType;
            read = member.Read;
        }

        static PrisarenValue Zero(PrisarenValueKind kind)
        {
            switch (kind)
            {
                case PrisarenValueKind.Bool: return PrisarenValue.FromBool(false);
                case PrisarenValueKind.String: return PrisarenValue.FromString(string.Empty);
                case PrisarenValueKind.Double: return PrisarenValue.FromDouble(0.0);
                default: return PrisarenValue.FromInt64(0L);
            }
        }

        /// <summary>
        /// The table must be named tasks, ignoring case. Columns already on it keep their position;
        /// only fields whose column is new are appended and given readers.
        /// </summary>
        public TaskRootExtension Extend(PrisarenTable tasks)
        {
            if ((object)tasks == null) throw new ArgumentNullException(TableName);
            if (!string.Equals(tasks.Name, TableName, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The quest catalog extends the 'tasks' table only.", TableName);

            // Example: if tasks has quest_id and name, and the fields are name and level, existing
            // ends as {quest_id, name, level} and only level is appended.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in tasks.Columns) existing.Add(column.Name);
            var appended = new List<TaskRootField>();
            foreach (var field in Fields)
            {
                if (existing.Add(field.Column)) appended.Add(field);
            }
            // claimed starts with every column name, native and appended, so no alias handed out
            // below can shadow a real column.
            var claimed = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
            var columns = new List<PrisarenColumn>(tasks.Columns.Count + appended.Count);
            // Native columns are decorated before appended ones, so they win any alias that both
            // could claim.
            foreach (var column in tasks.Columns)
            {
                var field = Find(column.Name);
                columns.Add(field == null ? column : Decorate(column, field.Definition, claimed));
            }
            // Indexed by final column position. Native slots stay null, which is how Handles(int)
            // tells appended columns from native ones.
            var readers = new Func<ATaskTempl, PrisarenValue>[tasks.Columns.Count + appended.Count];
            var byName = new Dictionary<string, Func<ATaskTempl, PrisarenValue>>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in appended)
            {
                // columns.Count is read before the Add below, so it is the index this column is
                // about to take.
                readers[columns.Count] = field.Read;
                byName.Add(field.Column, field.Read);
                // The aliases are cleared and then re-added through Decorate, so an appended
                // column keeps only aliases that no column and no earlier decoration has claimed.
                columns.Add(Decorate(field.Definition.WithAliases(new List<string>()), field.Definition, claimed));
            }
            var extended = tasks.WithColumns(columns);
            extended = Declare(extended);
            return new TaskRootExtension(this, extended, appended.ToArray(), readers, byName);
        }

        /// <summary>
        /// Merges the definition's aliases into the column, skipping the column's own name and any
        /// alias already in taken; taken.Add claims each alias it accepts. Labels are copied only
        /// when the column has none, and the same column object is returned when no alias was
        /// added.
        /// </summary>
        static PrisarenColumn Decorate(PrisarenColumn column, PrisarenColumn definition, HashSet<string> taken)
        {
            var aliases = new List<string>(column.Aliases);
            foreach (string alias in definition.Aliases)
            {
                if (!string.Equals(alias, column.Name, StringComparison.OrdinalIgnoreCase) && taken.Add(alias))
                    aliases.Add(alias);
            }
            var withAliases = aliases.Count == column.Aliases.Count ? column : column.WithAliases(aliases);
            return withAliases.Labels.Count == 0 && definition.Labels.Count > 0
                ? withAliases.WithLabels(definition.Labels)
                : withAliases;
        }

        /// <summary>
        /// Declares each withheld member that has a column, identity excepted, as an absent field,
        /// unless the table already has that column or it was already declared. Absent-state
        /// members get FIELD_ABSENT with a first-version reason, also declare their aliases, and
        /// are skipped when no first version resolves. All others use their withheld reason with
        /// FIELD_WITHHELD.
        /// </summary>
        PrisarenTable Declare(PrisarenTable table)
        {
            var absent = new List<PrisarenAbsentField>(table.AbsentFields);
            var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in absent) declared.Add(field.Name);
            foreach (var withheld in Withheld)
            {
                if (withheld.Column == null || IsIdentityKey(withheld.Key)) continue;
                string reason;
                string code;
                IReadOnlyList<string> namedBy = new string[0];
                if (withheld.State == TaskFieldState.Absent)
                {
                    var first = TaskRootFirstVersions.Resolve(withheld.Column);
                    if (first == null) continue;
                    reason = TaskFieldFirstVersions.AbsentReason(Version, first.FirstVersion);
                    code = "FIELD_ABSENT";
                    namedBy = first.Aliases;
                }
                else { reason = withheld.Reason; code = WithheldCode; }
                if (table.IndexOfColumn(withheld.Column) < 0 && declared.Add(withheld.Column))
                    absent.Add(new PrisarenAbsentField(withheld.Column, reason, code));
                foreach (string alias in namedBy)
                {
                    if (table.IndexOfColumn(alias) >= 0 || !declared.Add(alias)) continue;
                    // An alias entry embeds the column it names and reuses the same reason and
                    // code.
                    absent.Add(new PrisarenAbsentField(alias, "it names column '" + withheld.Column + "', which " + reason, code));
                }
            }
            // The table is returned unchanged when nothing new was declared.
            return absent.Count == table.AbsentFields.Count
                ? table
                : table.WithAbsentFields(absent);
        }

        static bool IsIdentityKey(string key)
        {
            return key == "ATaskTempl.m_ID" || key == "ATaskTempl.ID";
        }
    }

    /// <summary>
    /// The result of Extend: the extended table plus readers for the appended columns, looked up by
    /// final column index or by case-insensitive name. Native columns have no reader here, and
    /// Handles returns false for them.
    /// </summary>
    public sealed class TaskRootExtension
    {
        readonly Func<ATaskTempl, PrisarenValue>[] _readers;
        readonly Dictionary<string, Func<ATaskTempl, PrisarenValue>> _byName;

        internal TaskRootExtension(
            TaskRootSchema schema,
            PrisarenTable table,
            TaskRootField[] appended,
            Func<ATaskTempl, PrisarenValue>[] readers,
            Dictionary<string, Func<ATaskTempl, PrisarenValue>> byName)
        {
            Schema = schema;
            Table = table;
            Appended = appended;
            _readers = readers;
            _byName = byName;
        }

        public TaskRootSchema Schema { get; }

        public PrisarenTable Table { get; }

        public IReadOnlyList<TaskRootField> Appended { get; }

        public bool Handles(int columnIndex)
        {
            return columnIndex >= 0 && columnIndex < _readers.Length && _readers[columnIndex] != null;
        }

        public bool Handles(string column)
        {
            return column != null && _byName.ContainsKey(column);
        }

        /// <summary>
        /// Throws for negative, out-of-range and native column indexes alike.
        /// </summary>
        public PrisarenValue Read(ATaskTempl quest, int columnIndex)
        {
            if ((object)quest == null) throw new ArgumentNullException("quest");
            if (!Handles(columnIndex))
                throw new ArgumentOutOfRangeException("columnIndex", "Not a catalog column of tasks.");
            return _readers[columnIndex](quest);
        }

        /// <summary>
        /// A null or unknown column name returns false with PrisarenValue.Null instead of throwing;
        /// a null quest still throws.
        /// </summary>
        public bool TryRead(ATaskTempl quest, string column, out PrisarenValue value)
        {
            if ((object)quest == null) throw new ArgumentNullException("quest");
            Func<ATaskTempl, PrisarenValue> read;
            if (column != null && _byName.TryGetValue(column, out read))
            {
                value = read(quest);
                return true;
            }
            value = PrisarenValue.Null;
            return false;
        }
    }
}
