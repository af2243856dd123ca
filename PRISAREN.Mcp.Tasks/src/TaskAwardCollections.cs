using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The reviewed collections inside a quest award block. Their identity, table names and
    /// descriptions are part of the data contract the way a lookup table's are.
    /// </summary>
    public static class TaskAwardCollections
    {
        /// <summary>Candidate item groups (AWARD_DATA.m_CandItems).</summary>
        public const string Candidates = "task_award_candidates";
        /// <summary>Reward items inside a candidate group (m_CandItems[].m_AwardItems).</summary>
        public const string Items = "task_award_items";
        /// <summary>Monsters, NPCs or mines the block summons (m_SummonedMonsters.m_Monsters).</summary>
        public const string Summons = "task_award_summons";
        /// <summary>PQ ranking awards (m_PQRankingAward.m_RankingAward).</summary>
        public const string PqRankings = "task_award_pq_rankings";
        /// <summary>Titles the block grants (m_pTitleAward).</summary>
        public const string Titles = "task_award_titles";
        /// <summary>Guild targets credited when the block applies (AwardFactionTargetData).</summary>
        public const string FactionTargets = "task_award_faction_targets";
        /// <summary>Variable changes applied - m_plChangeKey with its value and type arrays.</summary>
        public const string ChangeKeys = "task_award_change_keys";

        /// <summary>Display keys shown when the block applies (m_plDisplayKey).</summary>
        public const string DisplayKeys = "task_award_display_keys";
        /// <summary>Display expressions (m_pszExp).</summary>
        public const string Expressions = "task_award_expressions";
        /// <summary>Display texts (m_pTaskChar).</summary>
        public const string Texts = "task_award_texts";
        /// <summary>Random dialog groups (RandomDialogGroups), every text line of a group.</summary>
        public const string DialogGroups = "task_award_dialog_groups";

        /// <summary>
        /// The top-level collection claiming the member at one exact record path, or null when
        /// no collection claims it.
        /// </summary>
        public static TaskAwardCollection StoredUnder(string topMember)
        {
            // Only top-level collections are matched here; a nested collection's claimed members
            // are relative to its parent, so matching them against a top-level member would claim
            // the wrong path.
            foreach (TaskAwardCollection collection in All)
            {
                if (collection.ParentPrefix != null) continue;
                foreach (string claimed in collection.ClaimedMembers)
                    if (string.Equals(claimed, topMember, StringComparison.Ordinal)) return collection;
            }
            // A null result makes the catalog fall back to "entries in the collection it heads"
            // when describing a conditional field.
            return null;
        }

        /// <summary>
        /// The collection a nested collection lives inside - the one whose path is the nested
        /// path up to its first "[*]". Null for a top-level collection or when none matches.
        /// </summary>
        public static TaskAwardCollection ParentOf(TaskAwardCollection collection)
        {
            if (collection == null) throw new ArgumentNullException("collection");
            if (collection.ParentPrefix == null) return null;
            // The parent path is cut at the first "[*]", so for "m_CandItems[*].m_AwardItems[*]"
            // the parent path is "m_CandItems[*]" (separator 11, plus 3 for the marker's length).
            // A deeper nesting still resolves to the outermost collection.
            int separator = collection.Path.IndexOf("[*]", StringComparison.Ordinal);
            if (separator < 0) return null;
            string parentPath = collection.Path.Substring(0, separator + 3);
            // The collection itself is skipped so that a path whose first "[*]" is also its end
            // cannot resolve to itself.
            foreach (TaskAwardCollection candidate in All)
                if (!ReferenceEquals(candidate, collection)
                    && string.Equals(candidate.Path, parentPath, StringComparison.Ordinal))
                    return candidate;
            return null;
        }

        /// <summary>The collection bound to a table name, or null.</summary>
        public static TaskAwardCollection Find(string table)
        {
            // Table names are compared case-insensitively, unlike member paths, which StoredUnder
            // and ParentOf compare ordinally.
            foreach (TaskAwardCollection collection in All)
                if (string.Equals(collection.Table, table, StringComparison.OrdinalIgnoreCase))
                    return collection;
            return null;
        }

        /// <summary>Every collection, in the order the projection builds them.</summary>
        public static IReadOnlyList<TaskAwardCollection> All { get; } = new TaskAwardCollection[]
        {
            new TaskAwardCollection(
                Candidates,
                "Candidate item groups of quest award blocks (AWARD_DATA.m_CandItems): one row per "
                + "group, including a group that holds no item.",
                TaskCollectionShape.Structs, "m_CandItems[*]", new[] { "cand_index" },
                parentPrefix: null, scopeColumn: null),

            new TaskAwardCollection(
                Items,
                "Reward items of quest award blocks (AWARD_DATA.m_CandItems[].m_AwardItems[]): "
                + "one row per item, with the candidate group it belongs to.",
                TaskCollectionShape.Structs, "m_CandItems[*].m_AwardItems[*]",
                new[] { "cand_index", "item_index" },
                parentPrefix: "cand", scopeColumn: null),

            new TaskAwardCollection(
                Summons,
                "Monsters, NPCs or mines a quest award block summons (AWARD_DATA."
                + "m_SummonedMonsters.m_Monsters[]): one row per entry.",
                TaskCollectionShape.Structs, "m_SummonedMonsters.m_Monsters[*]",
                new[] { "monster_index" }, null, null),

            new TaskAwardCollection(
                PqRankings,
                "PQ ranking awards of quest award blocks (AWARD_DATA.m_PQRankingAward."
                + "m_RankingAward[]): one row per ranking band.",
                TaskCollectionShape.Structs, "m_PQRankingAward.m_RankingAward[*]",
                new[] { "ranking_index" }, null, null),

            new TaskAwardCollection(
                Titles,
                "Titles a quest award block grants (AWARD_DATA.m_pTitleAward[]): one row per "
                + "title.",
                TaskCollectionShape.Structs, "m_pTitleAward[*]", new[] { "title_index" },
                null, null),

            new TaskAwardCollection(
                FactionTargets,
                "Guild targets a quest award block credits (AWARD_DATA."
                + "AwardFactionTargetData[]): one row per target.",
                TaskCollectionShape.Structs, "AwardFactionTargetData[*]",
                new[] { "target_index" }, null, null),

            new TaskAwardCollection(
                ChangeKeys,
                "Variable changes of quest award blocks: one row per change. key_scope names "
                + "the stored list: global (m_plChangeKey), person (PersonChangeKey), new "
                + "(NewChangeKey, purpose not established) or history (m_plHistoryChangeKey).",
                TaskCollectionShape.Records, string.Empty, new[] { "key_index" },
                null, scopeColumn: "key_scope",
                scopes: new[]
                {
                    new TaskCollectionScope("global",
                        "m_plChangeKey", "m_plChangeKeyValue", "m_plChangeKeyValue2",
                        "m_pbChangeType"),
                    new TaskCollectionScope("person",
                        "PersonChangeKey", "PersonChangeKeyValue", "PersonChangeKeyValue2",
                        "PersonChangeType"),
                    new TaskCollectionScope("new",
                        "NewChangeKey", "NewChangeKeyValue", "NewChangeKeyValue2",
                        "NewChangeType"),
                    new TaskCollectionScope("history",
                        "m_plHistoryChangeKey", "m_plHistoryChangeKeyValue",
                        "m_plHistoryChangeKeyValue2", "m_pbHistoryChangeType"),
                }),

            new TaskAwardCollection(
                DisplayKeys,
                "Display keys of quest award blocks (AWARD_DATA.m_plDisplayKey[]): one row per "
                + "key.",
                TaskCollectionShape.Records, string.Empty, new[] { "key_index" },
                null, null,
                scopes: new[] { new TaskCollectionScope("display", "m_plDisplayKey") }),

            new TaskAwardCollection(
                Expressions,
                "Display expressions of quest award blocks (AWARD_DATA.m_pszExp[]): one row per "
                + "expression text.",
                TaskCollectionShape.Text, "m_pszExp[*]", new[] { "expression_index" },
                null, null),

            new TaskAwardCollection(
                Texts,
                "Display texts of quest award blocks (AWARD_DATA.m_pTaskChar[]): one row per "
                + "text, decoded as UTF-16 units the way the quest editor shows it.",
                TaskCollectionShape.Text, "m_pTaskChar[*]", new[] { "text_index" },
                null, null),

            new TaskAwardCollection(
                DialogGroups,
                "Random dialog groups of quest award blocks (AWARD_DATA.RandomDialogGroups[][]): "
                + "one row per text line of a group.",
                TaskCollectionShape.Text, "RandomDialogGroups[*][*]",
                new[] { "group_index", "line_index" },
                null, null),
        };
    }

    /// <summary>
    /// Strings stored in fixed char buffers, read up to the first zero.
    /// </summary>
    internal static class TaskCollectionText
    {
        public static string Of(char[] buffer)
        {
            // A buffer with no zero is read in full, so a completely filled buffer yields all its
            // characters rather than an empty string.
            int zero = Array.IndexOf(buffer, '\0');
            return new string(buffer, 0, zero < 0 ? buffer.Length : zero);
        }

        /// <summary>
        /// Each 16-bit unit is cast to a char without any surrogate or encoding check, so the text
        /// is the raw UTF-16 units up to the first zero.
        /// </summary>
        public static string Of(short[] buffer)
        {
            int zero = Array.IndexOf(buffer, (short)0);
            if (zero < 0) zero = buffer.Length;
            // An empty buffer or a leading zero gives a zero-length array and so an empty string.
            char[] chars = new char[zero];
            for (int i = 0; i < zero; i++)
                chars[i] = (char)buffer[i];
            return new string(chars);
        }
    }

    /// <summary>One stored member feeding a collection cell - its owner, member and exact path.</summary>
    internal sealed class TaskCollectionSource
    {
        public TaskCollectionSource(string owner, string member, string path, string display, string scope = null)
        {
            Owner = owner;
            Member = member;
            Path = path;
            Display = display;
            Scope = scope;
        }

        public string Owner { get; }
        public string Member { get; }

        /// <summary>The stored path of the source.</summary>
        public string Path { get; }

        /// <summary>The member's display name.</summary>
        public string Display { get; }

        /// <summary>The array scope the source belongs to.</summary>
        public string Scope { get; }
    }

    /// <summary>One cell of a collection row - one property read from a row's element chain.</summary>
    internal sealed class TaskCollectionColumn
    {
        public TaskCollectionColumn(
            string key,
            string prefix,
            PrisarenValueKind kind,
            PrisarenPhysicalType physical,
            Func<TaskAwardChildRow, PrisarenValue> read,
            TaskCollectionSource[] sources,
            bool copy = false,
            bool nullable = false)
        {
            // A copied cell is always nullable, whatever the caller passes for nullable.
            Nullable = nullable || copy;
            Key = key;
            Prefix = prefix;
            ValueKind = kind;
            PhysicalType = physical;
            Read = read;
            Sources = sources;
            Copy = copy;
        }

        /// <summary>The member name inside the structure the row reads - never the SQL column.</summary>
        public string Key { get; }

        /// <summary>Prefix put before the SQL name of the cell, or null.</summary>
        public string Prefix { get; }
        public PrisarenValueKind ValueKind { get; }
        public PrisarenPhysicalType PhysicalType { get; }
        public Func<TaskAwardChildRow, PrisarenValue> Read { get; }
        public IReadOnlyList<TaskCollectionSource> Sources { get; }
        public bool Copy { get; }
        public bool Nullable { get; }

        /// <summary>The SQL column the cell is stored under.</summary>
        public string Column
        {
            get
            {
                // A key without a reviewed SQL name gives a null column rather than an invented
                // one; callers must treat null as "not servable".
                string name = TaskFieldNaming.SqlName(Key);
                // With Prefix "cand" and a key named "m_ulId" whose SQL name is "id", the column
                // is "cand_id".
                return name == null ? null
                    : Prefix == null ? name : Prefix + "_" + name;
            }
        }
    }

    /// <summary>A row read from a block's award record - its block and its element.</summary>
    internal readonly struct TaskAwardChildRow
    {
        /// <summary>
        /// Indices of the arrays above this one, and the scope the row belongs to.
        /// </summary>
        public TaskAwardChildRow(TaskAwardBlock block, object element, object parent,
            int index0, int index1, int scope)
        {
            Block = block;
            Element = element;
            Parent = parent;
            Index0 = index0;
            Index1 = index1;
            Scope = scope;
        }

        public TaskAwardBlock Block { get; }

        /// <summary>The element this row is.</summary>
        public object Element { get; }

        /// <summary>The element this row hangs under.</summary>
        public object Parent { get; }
        /// <summary>
        /// Index0 and Index1 hold the positions in the enclosing arrays, e.g. cand_index and
        /// item_index for an item row.
        /// </summary>
        public int Index0 { get; }
        public int Index1 { get; }
        public int Scope { get; }
    }

    /// <summary>The strings the award catalog prints.</summary>
    internal static class TaskCatalogText
    {
        public static string At(int version)
        {
            return "tasks v" + version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>True unless the field is absent from the layout.</summary>
        public static bool Readable(TaskFieldState state)
        {
            // Only Absent makes a field unreadable; Count, Blocked and other non-round-trip states
            // still pass here and are sorted out by the write rules.
            return state != TaskFieldState.Absent;
        }

        public static string State(int version, TaskFieldMeasurement measured)
        {
            string presence = State(version, measured.State);
            // Unconditional fields carry only the presence text; the qualifier is appended just
            // for fields stored conditionally.
            if (!measured.Conditional) return presence;
            TaskAwardCollection stored = TaskAwardCollections.StoredUnder(measured.Member);
            string qualifier = stored == null
                ? "entries in the collection it heads"
                : "rows in " + stored.Table;
            return presence + "; stored only while the block has " + qualifier
                + ", otherwise not in the file (reads as 0, a write is refused)";
        }

        public static string State(int version, TaskFieldState state)
        {
            string at = " (" + At(version) + ", measured)";
            switch (state)
            {
                case TaskFieldState.Writable: return "state: present, round-trips" + at;
                case TaskFieldState.Narrow: return "state: present, stored narrower than its type" + at;
                case TaskFieldState.Unsafe: return "state: present, the writer alters some values" + at;
                // Every state without its own case, including Count, falls into "derived on load".
                default: return "state: present, derived on load" + at;
            }
        }

        public static string Withheld(int version, TaskFieldMeasurement measured)
        {
            switch (measured.State)
            {
                // A count gate is withheld because its value is fixed by how many rows its
                // collection holds, so serving it separately would let the two disagree.
                case TaskFieldState.Count:
                    return "A count or presence gate on " + At(version) + "; it follows its collection.";
                case TaskFieldState.Absent:
                    return "The field does not exist in the " + At(version) + " layout.";
                default: return "Not measurable on " + At(version) + ": " + measured.Detail;
            }
        }
    }

    /// <summary>One projected award field, addressable without building the table list.</summary>
    public sealed class TaskAwardField
    {
        internal TaskAwardField(
            TaskScalarMember<tasks.AWARD_DATA> member,
            string column,
            TaskFieldMeasurement evidence)
        {
            Member = member;
            Column = column;
            Evidence = evidence;
        }

        public TaskScalarMember<tasks.AWARD_DATA> Member { get; }
        public string Column { get; }
        public TaskFieldMeasurement Evidence { get; }
    }

    /// <summary>A declared award column that is not projected, and why.</summary>
    public sealed class TaskAwardWithheldField
    {
        internal TaskAwardWithheldField(
            string member,
            string column,
            TaskFieldState state,
            string reason)
        {
            Member = member;
            Column = column;
            State = state;
            Reason = reason;
        }

        public string Member { get; }
        public string Column { get; }
        public TaskFieldState State { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// The quest award blocks of one file layout: one row per AWARD_DATA on the owning
    /// side of a decoded quest, first the success block and then any scale entries, each
    /// with the quest it was read from, its stable path and the stored scale key.
    /// </summary>
    public sealed class TaskAwardsSchema
    {
        /// <summary>The SQL table name.</summary>
        public const string TableName = "task_awards";

        /// <summary>The open document the table is served from.</summary>
        public const string DocumentId = "tasks";

        /// <summary>First segments of the catalog identity.</summary>
        public const string CatalogPrefix = "tasks.mcp/awards-2";

        /// <summary>The owning quest's id - ATaskTempl.m_ID.</summary>
        public const string QuestIdColumn = "quest_id";

        /// <summary>The owning quest's name, copied onto the row for browsing.</summary>
        public const string QuestNameColumn = "quest_name";

        /// <summary>
        /// Stable path of the block inside the owning quest: /success, /failure,
        /// /success/items/2, /success/ratio/1, /success/task_event/0, /success/carrier_hp/0
        /// or /success/var/1.
        /// </summary>
        public const string AwardPathColumn = "award_path";

        /// <summary>success or failure - whether the block pays out on completion or on failure.</summary>
        public const string OutcomeColumn = "outcome";

        /// <summary>
        /// Stored family of the block's scale key: normal, ratio, items, task_event,
        /// carrier_hp or var.
        /// </summary>
        public const string ScaleKindColumn = "scale_kind";

        /// <summary>Index inside the scale family's own list; 0 for a normal block.</summary>
        public const string ScaleIndexColumn = "scale_index";

        /// <summary>
        /// The stored threshold of the scale entry - its time ratio for ratio and task_event,
        /// its item count for items, its carrier HP for carrier_hp. NULL for a normal block
        /// and for a var entry.
        /// </summary>
        public const string ScaleThresholdColumn = "scale_threshold";

        /// <summary>
        /// The item whose held count selects the entry of an items scale (AWARD_ITEMS_SCALE.
        /// m_ulItemId). NULL for every other family.
        /// </summary>
        public const string TriggerItemIdColumn = "trigger_item_id";

        /// <summary>
        /// Whether the quest's award type (m_ulAwardType_S / m_ulAwardType_F) selects this
        /// block's family: yes, no, or unknown. It says nothing about which scale entry
        /// within a family a player reaches.
        /// unknown: award types 4 and 5 and any unlisted type, whose delivery is not established.
        /// </summary>
        public const string ActiveColumn = "active";

        /// <summary>
        /// Rows come from the stored award count, so inserts and deletes are never offered on this
        /// table; only cell updates can be allowed.
        /// </summary>
        public const string ReadOnlyReason =
            "task_awards is read-only on this document: its rows are the record's award "
            + "blocks, created by the stored award count, not inserted or deleted.";

        public const string ColumnReadOnlyReason = "read-only table";

        static readonly string[] IdentityColumns =
        {
            QuestIdColumn, QuestNameColumn, AwardPathColumn, OutcomeColumn, ScaleKindColumn,
            ScaleIndexColumn, ScaleThresholdColumn, TriggerItemIdColumn, ActiveColumn,
        };

        TaskAwardsSchema(
            int version,
            string identity,
            PrisarenTable table,
            Func<TaskAwardBlock, PrisarenValue>[] readers,
            TaskAwardField[] fields,
            TaskAwardWithheldField[] withheld,
            TaskVersionEvidence evidence)
        {
            // Published fields are built from the projected fields only, so withheld members never
            // reach the documentation catalog.
            var published = new TaskPublishedField[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                TaskScalarMember<tasks.AWARD_DATA> member = fields[i].Member;
                published[i] = new TaskPublishedField(
                    TableName, fields[i].Column, member.DeclaringOwner, member.DeclaringMember,
                    member.Path, null, fields[i].Evidence);
            }
            PublishedFields = published;

            Version = version;
            Identity = identity;
            Table = table;
            Readers = readers;
            Fields = fields;
            Withheld = withheld;
            Evidence = evidence;
        }

        /// <summary>The fixed identity columns.</summary>
        public static IReadOnlyList<string> FixedColumns { get { return IdentityColumns; } }

        /// <summary>The detected record version.</summary>
        public int Version { get; }

        /// <summary>Versioned catalog identity, changing with the fields projected.</summary>
        public string Identity { get; }

        /// <summary>The finished table contract.</summary>
        public PrisarenTable Table { get; }

        /// <summary>Every measured scalar column actually projected.</summary>
        public IReadOnlyList<TaskAwardField> Fields { get; }

        /// <summary>
        /// Every projected field, for the documentation catalog.
        /// </summary>
        public IReadOnlyList<TaskPublishedField> PublishedFields { get; }

        /// <summary>Declared columns withheld, and exactly why.</summary>
        public IReadOnlyList<TaskAwardWithheldField> Withheld { get; }

        /// <summary>The measurement this schema was derived from.</summary>
        public TaskVersionEvidence Evidence { get; }

        internal Func<TaskAwardBlock, PrisarenValue>[] Readers { get; }

        /// <summary>Resolves the memoized award table for the detected record version.</summary>
        public static TaskAwardsSchema For(int version)
        {
            return TaskAwardTables.For(version).Awards;
        }

        /// <summary>Builds the memoized award tables of a version.</summary>
        public static void WarmUp(int version)
        {
            TaskAwardTables.WarmUp(version);
        }

        /// <summary>
        /// True only when the record version was measured.
        /// </summary>
        public static bool IsMeasured(int version)
        {
            return TaskAwardTables.IsMeasured(version);
        }

        internal static TaskAwardsSchema Build(int version, TaskVersionEvidence evidence)
        {
            return Build(version, evidence, TaskAwardWriteAccess.NotServed);
        }

        internal static TaskAwardsSchema Build(
            int version, TaskVersionEvidence evidence, TaskAwardWriteAccess access)
        {
            var columns = new List<PrisarenColumn>();
            var readers = new List<Func<TaskAwardBlock, PrisarenValue>>();
            // Identity columns are added first so that readers[i] always lines up with columns[i];
            // AddIdentity and the loop below each push one column and one reader together.
            AddIdentity(version, access, columns, readers);

            var fields = new List<TaskAwardField>();
            var withheld = new List<TaskAwardWithheldField>();

            foreach (TaskScalarMember<tasks.AWARD_DATA> member in TaskGraphInventory.AwardColumns)
            {
                // Excluded members are dropped silently and appear neither as columns nor in the
                // withheld list.
                if (TaskFieldExclusions.IsExcluded(member.DeclaringOwner, member.DeclaringMember))
                    continue;

                string column = TaskFieldNaming.SqlName(member.Owner, member.Name);
                TaskFieldMeasurement measured = evidence.Find(member.Path);
                // A member the measurement never classified is withheld as Blocked rather than
                // guessed at.
                if (measured == null)
                {
                    withheld.Add(new TaskAwardWithheldField(
                        member.Name, column, TaskFieldState.Blocked,
                        "The measurement did not classify this member."));
                    continue;
                }
                if (!TaskCatalogText.Readable(measured.State))
                {
                    withheld.Add(new TaskAwardWithheldField(
                        member.Name, column, measured.State,
                        TaskCatalogText.Withheld(version, measured)));
                    continue;
                }
                // The readability check runs before the name check, so an absent member is
                // reported with its measurement reason even when it also lacks a SQL name.
                if (column == null)
                {
                    withheld.Add(new TaskAwardWithheldField(
                        member.Name, null, measured.State,
                        "The member has no reviewed SQL name in task-field-names.tsv."));
                    continue;
                }

                // The delegate is copied into a local so that the lambda below captures this
                // member's reader, not the loop variable.
                Func<tasks.AWARD_DATA, PrisarenValue> read = member.Read;
                TaskWriteRefusal refusal = TaskWriteRules.ByState(version, TableName, column, measured);
                columns.Add(TaskFieldAliases.Attach(
                    TaskFieldLabels.Attach(
                        new PrisarenColumn(
                            column,
                            member.ValueKind,
                            member.PhysicalType,
                            member.Owner + "." + member.Name + "; "
                                + TaskCatalogText.State(version, measured),
                            access.IsAllowed && refusal == null,
                            true,
                            0,
                            member.IsNested,
                            null,
                            default(PrisarenValue?),
                            access.Column(refusal),
                            null,
                            null,
                            null,
                            false,
                            null,
                            default(PrisarenInsertRole)),
                        member.Owner + "." + member.Name),
                    TableName, new[] { member.Name }));
                readers.Add(block => read(block.Award));
                fields.Add(new TaskAwardField(member, column, measured));
            }

            // The identity changes with the count of projected fields, e.g. version 3 with 42
            // fields gives "tasks.mcp/awards-2/v3/42" plus the access suffix, so a different
            // projection never shares a catalog identity.
            string identity = CatalogPrefix + "/v"
                + version.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + fields.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + access.IdentitySuffix;

            var table = new PrisarenTable(
                TableName,
                PrisarenDocumentRole.Editable,
                columns,
                access.Table(TableName),
                "Quest award blocks in tasks.data: one row per stored block (the success and "
                    + "failure blocks of every decoded quest and each scale entry), including "
                    + "blocks with no items.",
                new[] { QuestIdColumn, AwardPathColumn },
                PrisarenKeyKind.Composite,
                DocumentId,
                null,
                null,
                null,
                null,
                null,
                null);

            // First-version declarations are applied after every column exists, so they cover the
            // identity and measured columns alike.
            table = TaskFieldFirstVersions.Declare(table, version);
            return new TaskAwardsSchema(version, identity, table, readers.ToArray(), fields.ToArray(),
                withheld.ToArray(), evidence);
        }

        static void AddIdentity(int version, TaskAwardWriteAccess access,
            List<PrisarenColumn> columns, List<Func<TaskAwardBlock, PrisarenValue>> readers)
        {
            int before = columns.Count;
            AddIdentity(columns, readers);
            // Without write access the identity columns keep the blocked read-only capability they
            // were built with.
            if (!access.IsAllowed) return;

            // scale_threshold and trigger_item_id stay writable; every other identity column
            // takes the refusal of the identity write rules.
            for (int index = before; index < columns.Count; index++)
            {
                PrisarenColumn column = columns[index];
                // The threshold and trigger item are stored values of the scale entry and can be
                // edited. The other identity columns are derived from the block's position or its
                // quest, so they are refused.
                if (string.Equals(column.Name, ScaleThresholdColumn,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(column.Name, TriggerItemIdColumn,
                        StringComparison.OrdinalIgnoreCase))
                {
                    columns[index] = new PrisarenColumn(
                        column.Name, column.Kind, column.PhysicalType, column.SemanticType,
                        true, true, 0, column.Nullable,
                        null, default(PrisarenValue?), PrisarenCapability.Supported,
                        null, null, null, false, null, default(PrisarenInsertRole));
                    continue;
                }

                TaskWriteRefusal refusal = IdentityRefusal(version, TableName, column.Name);
                columns[index] = new PrisarenColumn(
                    column.Name, column.Kind, column.PhysicalType, column.SemanticType,
                    false, true, 0, column.Nullable,
                    null, default(PrisarenValue?), refusal.ToCapability(),
                    null, null, null, false, null, default(PrisarenInsertRole));
            }
        }

        internal static TaskWriteRefusal IdentityRefusal(int version, string table, string column)
        {
            // The version is accepted but not used; identity refusals depend only on the table and
            // column.
            return TaskWriteRules.Identity(table, column);
        }

        static void AddIdentity(List<PrisarenColumn> columns,
            List<Func<TaskAwardBlock, PrisarenValue>> readers)
        {
            Add(columns, readers, Int(QuestIdColumn,
                    "Owning quest id (ATaskTempl.m_ID)."),
                block => PrisarenValue.FromInt64(block.QuestId));
            Add(columns, readers, Text(QuestNameColumn,
                    "Name of the owning quest, copied onto the row."),
                block => PrisarenValue.FromString(block.Quest.Name ?? string.Empty));
            Add(columns, readers, Text(AwardPathColumn,
                    "Stable path of the block inside its quest: /success, /failure, "
                    + "/success/ratio/0, /failure/items/2, /success/task_event/0, "
                    + "/success/carrier_hp/0, /success/var/1."),
                block => PrisarenValue.FromString(block.Path));
            Add(columns, readers, Text(OutcomeColumn,
                    "success or failure."),
                block => PrisarenValue.FromString(TaskAwardNames.Outcome(block.Outcome)));
            Add(columns, readers, Text(ScaleKindColumn,
                    "Stored family of the block: normal, ratio, items, task_event, carrier_hp "
                    + "or var."),
                block => PrisarenValue.FromString(TaskAwardNames.ScaleKind(block.ScaleKind)));
            Add(columns, readers, Int(ScaleIndexColumn,
                    "Index inside the scale family; 0 for a normal block."),
                block => PrisarenValue.FromInt64(block.ScaleIndex));

            Add(columns, readers, new PrisarenColumn(
                    ScaleThresholdColumn, PrisarenValueKind.Float, PrisarenPhysicalType.Double,
                    "Stored threshold of the scale entry: time ratio (ratio, task_event), item "
                    + "count (items) or carrier HP (carrier_hp). NULL for a normal block and "
                    + "for a var entry.",
                    false, true, 0, true, null, default(PrisarenValue?),
                    PrisarenCapability.Block(ColumnReadOnlyReason),
                    null, null, null, false, null, default(PrisarenInsertRole)),
                block => block.ScaleThreshold.HasValue
                    ? PrisarenValue.FromDouble(block.ScaleThreshold.Value) : PrisarenValue.Null);

            Add(columns, readers, new PrisarenColumn(
                    TriggerItemIdColumn, PrisarenValueKind.Integer, PrisarenPhysicalType.Int32,
                    "Item whose held count selects the entry of an items scale (AWARD_ITEMS_SCALE."
                    + "m_ulItemId). NULL for every other family.",
                    false, true, 0, true, null, default(PrisarenValue?),
                    PrisarenCapability.Block(ColumnReadOnlyReason),
                    null, null, null, false, null, default(PrisarenInsertRole)),
                block => block.TriggerItemId.HasValue
                    ? PrisarenValue.FromInt64(block.TriggerItemId.Value) : PrisarenValue.Null);

            Add(columns, readers, Text(ActiveColumn,
                    "Whether the quest's award type (m_ulAwardType_S/_F) selects this block's "
                    + "family: yes, no or unknown. It does not say which scale entry a player "
                    + "reaches. unknown: award types 4 and 5 and any unlisted type, whose "
                    + "delivery is not established."),
                block => PrisarenValue.FromString(
                    TaskAwardActivity.Of(block.AwardType, block.ScaleKind)));
        }

        static void Add(List<PrisarenColumn> columns, List<Func<TaskAwardBlock, PrisarenValue>> readers,
            PrisarenColumn column, Func<TaskAwardBlock, PrisarenValue> reader)
        {
            columns.Add(column);
            readers.Add(reader);
        }

        static PrisarenColumn Int(string name, string semantic)
        {
            return new PrisarenColumn(
                name, PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, semantic, false,
                true, 0, false, null,
                default(PrisarenValue?), PrisarenCapability.Block(ColumnReadOnlyReason),
                null, null, null, false, null, default(PrisarenInsertRole));
        }

        static PrisarenColumn Text(string name, string semantic)
        {
            return new PrisarenColumn(
                name, PrisarenValueKind.Text, PrisarenPhysicalType.String, semantic, false,
                true, 0, false, null,
                default(PrisarenValue?), PrisarenCapability.Block(ColumnReadOnlyReason),
                null, null, null, false, null, default(PrisarenInsertRole));
        }

    }
}
