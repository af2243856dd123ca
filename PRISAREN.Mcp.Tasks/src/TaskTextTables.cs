/*
 * Builds and caches the catalogue of four text tables for a tasks document: quest texts, the five
 * talks, talk windows and window options. Each table is assembled from column specs that pair
 * column metadata with a reader that pulls a value out of a TaskTextRow. Whether a column can be
 * written, and whether rows can be inserted, deleted or duplicated, depends on the
 * TaskAwardWriteAccess passed to For. Catalogues for the three standard access values are cached
 * per version. Callers use Find to look up a table by name and Locator to build row locators from
 * key values in the table's key order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The four text tables of a tasks document.
    /// </summary>
    public sealed class TaskTextTables
    {
        /// <summary>A present column that carries no value for the document: refused rather than inventing NULL.</summary>
        public const string FieldAbsentCode = "FIELD_ABSENT";

        /// <summary>The tables in a document of <paramref name="version"/>.</summary>
        public IReadOnlyList<TaskTextSchema> Schemas { get; }

        /// <summary>The tables as <see cref="PrisarenTable"/>s, in the same order.</summary>
        public IReadOnlyList<PrisarenTable> Tables { get; }

        /// <summary>
        /// Lookup by table name with case-insensitive ordinal comparison, so "TASK_TALKS" and
        /// "task_talks" resolve to the same schema.
        /// </summary>
        private readonly Dictionary<string, TaskTextSchema> _byName;
        /// <summary>
        /// Only Build calls this. Schemas, Tables and the lookup are filled in the order the
        /// schemas array gives.
        /// </summary>
        private TaskTextTables(int version, TaskAwardWriteAccess access, TaskTextSchema[] schemas)
        {
            Version = version;
            Access = access;
            Schemas = schemas;
            // Dictionary.Add throws on a repeated name, so two schemas whose names differ only in
            // case would fail construction.
            _byName = new Dictionary<string, TaskTextSchema>(StringComparer.OrdinalIgnoreCase);
            var tables = new List<PrisarenTable>(schemas.Length);
            // Each schema adds its name to the lookup and its table to Tables, so Tables[i] is
            // always Schemas[i].Table.
            foreach (var schema in schemas) { _byName.Add(schema.Table.Name, schema); tables.Add(schema.Table); }
            Tables = tables;
            // The column total feeds Identity, so adding or removing a column anywhere changes the
            // identity string.
            int columns = 0;
            foreach (var table in tables) columns += table.Columns.Count;
            // Example: with four schemas and 40 columns in total, the identity is
            // "tasks.mcp/texts-1" + the access suffix + "+4/40".
            Identity = "tasks.mcp/texts-1" + access.IdentitySuffix + "+" + schemas.Length.ToString(CultureInfo.InvariantCulture)
                + "/" + columns.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The tasks version these tables describe.</summary>
        public int Version { get; }

        /// <summary>The write access the tables were built with.</summary>
        public TaskAwardWriteAccess Access { get; }

        /// <summary>Stable identity of the schema set.</summary>
        public string Identity { get; }

        /// <summary>The schema of a table by name, or <c>null</c>.</summary>
        public TaskTextSchema Find(string table) => table != null && _byName.TryGetValue(table, out var schema) ? schema : null;

        /// <summary>Whether the tables carry a table named <paramref name="table"/>.</summary>
        public bool Handles(string table) => Find(table) != null;

        /// <summary>
        /// One cache per standard access value, keyed by tasks version. GetOrAdd may run the
        /// factory more than once under contention, but only one instance is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskTextTables> ReadCache = new ConcurrentDictionary<int, TaskTextTables>();
        private static readonly ConcurrentDictionary<int, TaskTextTables> WriteCache = new ConcurrentDictionary<int, TaskTextTables>();
        private static readonly ConcurrentDictionary<int, TaskTextTables> StructuralCache = new ConcurrentDictionary<int, TaskTextTables>();

        /// <summary>The tables a document of <paramref name="version"/> publishes, with read-only access (scalar reads still work). Cached.</summary>
        public static TaskTextTables For(int version) => For(version, TaskAwardWriteAccess.NotServed);

        /// <summary>
        /// The tables a document of <paramref name="version"/> publishes, with the write access of the file.
        /// An unserved access gets the read-only catalogue (scalar reads still work). Cached per access value.
        /// </summary>
        public static TaskTextTables For(int version, TaskAwardWriteAccess access)
        {
            // The checks run in order: structural first, then allowed, then unserved. An access
            // that allows structure always lands in StructuralCache.
            if (access == null) throw new ArgumentNullException(nameof(access));
            // A cached instance is built with the canonical access value, not the caller's, so its
            // Access and Identity come from TaskAwardWriteAccess.Structural or Allowed.
            if (access.AllowsStructure) return StructuralCache.GetOrAdd(version, v => Build(v, TaskAwardWriteAccess.Structural));
            if (access.IsAllowed) return WriteCache.GetOrAdd(version, v => Build(v, TaskAwardWriteAccess.Allowed));
            // Only a refused access with no Reason shares the read-only cache. A refusal that
            // carries its own reason is rebuilt on each call (next line) so that reason reaches
            // the blocked capabilities.
            if (access.Reason == null) return ReadCache.GetOrAdd(version, v => Build(v, TaskAwardWriteAccess.NotServed));
            return Build(version, access);
        }

        // ---------------- locators ----------------

        /// <summary>A locator for a row of <paramref name="table"/> by its key values, in the table's key order.</summary>
        public PrisarenRecordLocator Locator(string table, IReadOnlyList<PrisarenValue> keyValues, long generation)
        {
            // An unknown or null table name throws here; Find itself returns null for both.
            var schema = Find(table) ?? throw new ArgumentException("No text table named '" + table + "'.", nameof(table));
            if (keyValues == null) throw new ArgumentNullException(nameof(keyValues));
            // The key must be complete. For example, task_talk_windows needs exactly three values:
            // quest_id, talk_kind and window_index.
            if (keyValues.Count != schema.KeyColumns.Length)
                throw new ArgumentException("A row of " + schema.Table.Name + " is keyed by " + string.Join(", ", schema.KeyColumns) + ".", nameof(keyValues));
            // Copies the caller's list into a fresh array, so the locator does not depend on later
            // changes to that list.
            var values = new PrisarenValue[keyValues.Count];
            for (int i = 0; i < values.Length; i++) values[i] = keyValues[i];
            return MakeLocator(schema, values, generation);
        }
        internal static PrisarenRecordLocator MakeLocator(TaskTextSchema schema, PrisarenValue[] values, long generation)
        {
            // The locator string starts with "text:" and the table name, then the key values
            // follow.
            var sb = new StringBuilder("text:").Append(schema.Table.Name);
            // The first key value follows a ':' and the rest follow '/'. For example, three keys
            // give "text:task_talk_windows:a/b/c" with each part rendered by
            // PrisarenValue.ToString.
            for (int i = 0; i < values.Length; i++) sb.Append(i == 0 ? ':' : '/').Append(values[i].ToString());
            // The document role passed is "tasks", together with the schema's key column names,
            // the copied values and the caller's generation, unchanged.
            return new PrisarenRecordLocator("tasks", schema.Table.Name, schema.KeyColumns, values, generation, sb.ToString());
        }

        // ---------------- catalogue ----------------

        private static TaskTextTables Build(int version, TaskAwardWriteAccess access)
        {
            // This order (texts, talks, windows, options) fixes the order of Schemas and Tables.
            var schemas = new List<TaskTextSchema>
            {
                BuildTexts(version, access), BuildTalks(version, access), BuildWindows(version, access), BuildOptions(version, access),
            };
            return new TaskTextTables(version, access, schemas.ToArray());
        }

        // ---------------- columns ----------------

        private sealed class Spec
        {
            /// <summary>
            /// Holds everything Assemble needs for one column. A column is writable only through a
            /// member or writableMember; otherwise the refusal and its code become the blocked
            /// capability.
            /// </summary>
            public Spec(string name, PrisarenValueKind kind, PrisarenPhysicalType physical, string semantic, bool nullable, Func<TaskTextRow, PrisarenValue> read, TaskTextMember member, string refusal, string refusalCode, string encoding, bool writableMember = false)
            {
                Name = name; Kind = kind; Physical = physical; Semantic = semantic; Nullable = nullable; Read = read;
                Member = member; Refusal = refusal; RefusalCode = refusalCode; Encoding = encoding; WritableMember = writableMember;
            }
            public string Name { get; }
            public PrisarenValueKind Kind { get; }
            public PrisarenPhysicalType Physical { get; }
            public string Semantic { get; }
            public bool Nullable { get; }
            public Func<TaskTextRow, PrisarenValue> Read { get; }
            public TaskTextMember Member { get; }
            public string Refusal { get; }
            public string RefusalCode { get; }
            public string Encoding { get; }
            public bool WritableMember { get; }
            /// <summary>
            /// Set only by Assemble, for key columns of structural tables. Specs are created fresh
            /// on each Build, so setting this never leaks between catalogues.
            /// </summary>
            public PrisarenInsertRole InsertRole { get; set; }
        }

        private const string QuestIdSemantic = "Owning quest id (ATaskTempl.m_ID).";
        private const string QuestNameSemantic = "Name of the owning quest, copied onto the row (the same value as task_texts.name).";
        private const string KindSemantic = "Which of the quest's five talks the row belongs to: deliver (m_DelvTaskTalk), unqualified (m_UnqualifiedTaskTalk), deliver_item (m_DelvItemTalk), execute (m_ExeTalk) or award (m_AwardTalk).";
        private const string WindowIndexSemantic = "Zero-based position of the window in the talk's stored window array.";
        private const string OptionIndexSemantic = "Zero-based position of the option in the window's stored option array.";

        /// <summary>
        /// Reads the quest id from the row's quest cast to ATaskTemplFixedData, widened to Int64.
        /// </summary>
        private static readonly Func<TaskTextRow, PrisarenValue> QuestId = r => PrisarenValue.FromInt64(((ATaskTemplFixedData)r.Quest).m_ID);
        /// <summary>
        /// Maps the row's talk index through TaskTalkKinds.Names to the talk_kind text used in
        /// keys.
        /// </summary>
        private static readonly Func<TaskTextRow, PrisarenValue> TalkKind = r => PrisarenValue.FromString(TaskTalkKinds.Names[r.Kind]);
        private static readonly Func<TaskTextRow, PrisarenValue> WindowIndex = r => PrisarenValue.FromInt64(r.Window);
        private static readonly Func<TaskTextRow, PrisarenValue> OptionIndex = r => PrisarenValue.FromInt64(r.Option);

        /// <summary>
        /// Refusal code attached to every key, derived and stored column built by the helpers
        /// below.
        /// </summary>
        private const string IdentityCode = "DERIVED_FIELD";

        /// <summary>
        /// Integer key column, never nullable, with no member, so it is always refused for scalar
        /// writes; the refusal text names the table and column.
        /// </summary>
        private static Spec Key(string name, string semantic, Func<TaskTextRow, PrisarenValue> read, string table) => new Spec(name, PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, semantic,
            false, read, null,
            table + "." + name + " is part of the row's key: it addresses the quest, talk, window or option the row stores. A key changes only by structural edits, never by a scalar write.", IdentityCode, null);

        /// <summary>
        /// Same as Key but for text-valued keys such as talk_kind.
        /// </summary>
        private static Spec KeyText(string name, string semantic, Func<TaskTextRow, PrisarenValue> read, string table) => new Spec(name, PrisarenValueKind.Text, PrisarenPhysicalType.Unknown, semantic,
            false, read, null,
            table + "." + name + " is part of the row's key: it addresses the talk the row stores and is not a stored text.", IdentityCode, null);

        /// <summary>
        /// Derived and Stored build identical specs. Both are read-only columns refused with
        /// IdentityCode and the caller's explanation appended after "is ".
        /// </summary>
        private static Spec Derived(string name, PrisarenValueKind kind, PrisarenPhysicalType physical, string semantic, bool nullable, Func<TaskTextRow, PrisarenValue> read, string table, string why) =>
            new Spec(name, kind, physical, semantic, nullable, read, null, table + "." + name + " is " + why, IdentityCode, null);
        private static Spec Stored(string name, PrisarenValueKind kind, PrisarenPhysicalType physical, string semantic, bool nullable, Func<TaskTextRow, PrisarenValue> read, string table, string why) =>
            new Spec(name, kind, physical, semantic, nullable, read, null, table + "." + name + " is " + why, IdentityCode, null);
        /// <summary>
        /// Writable text column bound to a member. Its name and semantic come from the member, and
        /// the encoding tag is "gbk" for GBK members and "utf-16le" for all others.
        /// </summary>
        private static Spec Text(TaskTextMember member, bool nullable, Func<TaskTextRow, PrisarenValue> read) => new Spec(member.Column, PrisarenValueKind.Text, PrisarenPhysicalType.Unknown, member.Describe(),
            nullable, read, member, null, null, member.Encoding == TaskTextEncoding.Gbk ? "gbk" : "utf-16le",
            writableMember: false);

        /// <summary>
        /// Reader for a quest-level text member: only the quest is passed, and the talk, window and
        /// option arguments stay null.
        /// </summary>
        private static Func<TaskTextRow, PrisarenValue> QuestText(TaskTextKind kind, int version) =>
            row => PrisarenValue.FromString(TaskTextMembers.Read(kind, row.Quest, null, null, null, version));
        private static Func<TaskTextRow, PrisarenValue> QuestName(int version) =>
            row => PrisarenValue.FromString(TaskTextMembers.Read(TaskTextKind.Name, row.Quest, null, null, null, version));

        // ---------------- tables ----------------

        private static TaskTextSchema BuildTexts(int version, TaskAwardWriteAccess access)
        {
            // Columns come out as quest_id, quest_name, the members of this table in
            // TaskTextMembers.All order that exist in the version, then text_residue.
            const string table = "task_texts";
            var specs = new List<Spec>
            {
                Key("quest_id", QuestIdSemantic, QuestId, table),
                Derived("quest_name", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown, QuestNameSemantic, false, QuestName(version), table, "a copy of the quest's name, the same value as the name column. Write name."),
            };
            var members = new List<TaskTextMember>();
            // Members whose table name does not match exactly (ordinal) or that the version does
            // not carry are skipped. A skipped member gets neither a column nor a place in the
            // members list.
            foreach (var member in TaskTextMembers.All)
            {
                if (!string.Equals(member.Table, table, StringComparison.Ordinal)) continue;
                if (!member.ExistsIn(version)) continue;
                members.Add(member);
                switch (member.Kind)
                {
                    // The signature is the only nullable text. It reads NULL while m_bHasSign is
                    // false, and reads the stored text otherwise.
                    case TaskTextKind.Signature:
                        specs.Add(Text(member, nullable: true, read: row =>
                            (((tasks.ATaskTemplFixedData)row.Quest).m_bHasSign) ? PrisarenValue.FromString(TaskTextMembers.Read(TaskTextKind.Signature, row.Quest, null, null, null, version)) : PrisarenValue.Null));
                        break;
                    default: specs.Add(Text(member, nullable: false, read: QuestText(member.Kind, version))); break;
                }
            }
            // Unlike the per-row residue columns of the other tables, this one is a
            // comma-separated list of column names, and empty text when no buffer has residue.
            specs.Add(Derived("text_residue", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown,
                "Comma-separated text columns of this quest whose stored buffer holds stale characters after the first NUL (the original editor left them); empty when none does. Reading ignores them, an UPDATE of the column rewrites the whole buffer without them.",
                false, row => PrisarenValue.FromString(TaskTextMembers.ResidueOfQuest(row.Quest, version)), table, "derived by reading every stored buffer; it is not stored."));
            // The absences list dialog from 156 and event_char from 140. Assemble records one only
            // when the version left that column out. Example: version 150 keeps event_char and
            // marks dialog absent.
            return Assemble(version, access, table,
                "Display texts of a quest, one row per quest and one column per stored text: name, signature (NULL while the quest has none), description, ok_text, no_text, tribute, dialog (tasks v156+), event_char (tasks v140+). Decoded exactly as the editor shows them.",
                new[] { "quest_id" }, specs, members,
                new[] { new TaskTextAbsence("dialog", 156), new TaskTextAbsence("event_char", 140) });
        }

        /// <summary>
        /// One row per talk, keyed by quest_id and talk_kind. It is built non-structural, so talk
        /// rows can never be inserted or deleted even with structural access.
        /// </summary>
        private static TaskTextSchema BuildTalks(int version, TaskAwardWriteAccess access)
        {
            const string table = "task_talks";
            var text = TaskTextMembers.Of(TaskTextKind.TalkText);
            var specs = new List<Spec>
            {
                Key("quest_id", QuestIdSemantic, QuestId, table),
                Derived("quest_name", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown, QuestNameSemantic, false, QuestName(version), table, "a copy of the quest's name. Write it on task_texts.name."),
                KeyText("talk_kind", KindSemantic, TalkKind, table),
                Stored("id_talk", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, "talk_proc.id_talk, stored as it is.", false, row => PrisarenValue.FromInt64(row.Talk.id_talk), table,
                    "a stored id the editor shows read-only; it is derived from the record's talk slot, not a scalar write."),
                Derived("crypt_key", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, "talk_proc.crypt_key: the key this talk's texts are XOR-ed with. The parser sets it to the quest id on every read.",
                    false, row => PrisarenValue.FromInt64(row.Talk.crypt_key), table, "the quest id; a quest id change re-keys every text (not a scalar write)."),
                Text(text, nullable: false, read: row => PrisarenValue.FromString(TaskTextMembers.Read(TaskTextKind.TalkText, row.Quest, row.Talk, null, null, version))),
                Derived("window_count", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, "Number of windows of this talk (talk_proc.num_window, equal to the length of the stored window array).",
                    false, row => PrisarenValue.FromInt64(row.Talk.windows == null ? 0 : row.Talk.windows.Length), table, "a count that changes only with the windows themselves."),
                ResidueSpec(table, row => TaskTextMembers.HasResidue(TaskTextKind.TalkText, row.Quest, row.Talk, null, null, version)),
            };
            return Assemble(version, access, table,
                "The five talks of a quest (deliver, unqualified, deliver_item, execute, award): one row per talk, present even when the talk has no windows. text is the talk's own text; the dialogue itself is in task_talk_windows and task_talk_options.",
                new[] { "quest_id", "talk_kind" }, specs, new[] { text }, null);
        }

        /// <summary>
        /// Rows are keyed by position in the talk's window array. The structural flag lets window
        /// rows be appended and removed when the access allows structure.
        /// </summary>
        private static TaskTextSchema BuildWindows(int version, TaskAwardWriteAccess access)
        {
            const string table = "task_talk_windows";
            var text = TaskTextMembers.Of(TaskTextKind.WindowText);
            var specs = new List<Spec>
            {
                Key("quest_id", QuestIdSemantic, QuestId, table),
                Derived("quest_name", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown, QuestNameSemantic, false, QuestName(version), table, "a copy of the quest's name. Write it on task_texts.name."),
                KeyText("talk_kind", KindSemantic, TalkKind, table),
                Key("window_index", WindowIndexSemantic, WindowIndex, table),
                Stored("id", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32,
                    "window.id as stored. It is a value, not a position: ids need not be contiguous or unique (options point at them through param).",
                    false, row => PrisarenValue.FromInt64(row.WindowObject.id), table, "a stored id; it is derived from the structure - a window's id is assigned when the window is appended."),
                Stored("id_parent", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32,
                    "window.id_parent as stored: -1 for a root window, otherwise the id of the window it follows.",
                    false, row => PrisarenValue.FromInt64(row.WindowObject.id_parent), table, "a stored id; it is derived from the structure - id_parent points at the window that preceded the append."),
                Derived("parent_window_index", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32,
                    "Position of the first window of this talk whose id equals id_parent; NULL for a root window or when no window has that id.",
                    true, row => ParentIndex(row), table, "derived from id_parent; it is not stored."),
                Text(text, nullable: false, read: row => PrisarenValue.FromString(TaskTextMembers.Read(TaskTextKind.WindowText, row.Quest, row.Talk, row.WindowObject, null, version))),
                Derived("option_count", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, "Number of options of this window (window.num_option, equal to the length of the stored option array).",
                    false, row => PrisarenValue.FromInt64(row.WindowObject.options == null ? 0 : row.WindowObject.options.Length), table, "a count that changes only with the options themselves."),
                ResidueSpec(table, row => TaskTextMembers.HasResidue(TaskTextKind.WindowText, row.Quest, row.Talk, row.WindowObject, null, version)),
            };
            // With structural: true, window_index (the last key) gets StructuralLastOrdinal and
            // quest_id and talk_kind get StructuralPositional.
            return Assemble(version, access, table,
                "Dialogue windows: one row per window of each of a quest's five talks, keyed by position. id, id_parent are published as stored.",
                new[] { "quest_id", "talk_kind", "window_index" }, specs, new[] { text }, null, structural: true);
        }

        /// <summary>
        /// Turns id_parent into a position. Example: id_parent 7 with windows holding ids [3, 7, 7]
        /// gives 1, the first match.
        /// </summary>
        private static PrisarenValue ParentIndex(TaskTextRow row)
        {
            int parent = row.WindowObject.id_parent;
            // A negative id_parent (-1 for a root) yields NULL without searching.
            if (parent < 0) return PrisarenValue.Null;
            // A non-negative id that no window carries also yields NULL, since WindowIndexOf
            // reports a miss below zero.
            int index = TaskTalkServices.WindowIndexOf(row.Talk, parent);
            return index >= 0 ? PrisarenValue.FromInt64(index) : PrisarenValue.Null;
        }

        /// <summary>
        /// Keyed by four positions. Only text and param are writable, and the other param and id
        /// columns explain what the stored values mean.
        /// </summary>
        private static TaskTextSchema BuildOptions(int version, TaskAwardWriteAccess access)
        {
            const string table = "task_talk_options";
            var text = TaskTextMembers.Of(TaskTextKind.OptionText);
            var specs = new List<Spec>
            {
                Key("quest_id", QuestIdSemantic, QuestId, table),
                Derived("quest_name", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown, QuestNameSemantic, false, QuestName(version), table, "a copy of the quest's name. Write it on task_texts.name."),
                KeyText("talk_kind", KindSemantic, TalkKind, table),
                Key("window_index", WindowIndexSemantic, WindowIndex, table),
                Key("option_index", OptionIndexSemantic, OptionIndex, table),
                Text(text, nullable: false, read: row => PrisarenValue.FromString(TaskTextMembers.Read(TaskTextKind.OptionText, row.Quest, row.Talk, row.WindowObject, row.OptionObject, version))),
                new Spec("param", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32,
                    "option.param as stored: a value >= 0 is the id of a window of the same talk to open, a negative value is an action code (GlobalData.SERVICE_TYPE, 0x8000xxxx as a signed integer). See param_kind and param_name.",
                    false, row => PrisarenValue.FromInt64(row.OptionObject.param), null, null, null, null, writableMember: true),
                Derived("param_kind", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown,
                    "What param means: window (a window of this talk has that id), window_missing (param >= 0 but no window has that id), service (a known action code) or service_unknown (a negative value that is no known code).",
                    false, row => PrisarenValue.FromString(TaskTalkServices.ParamKind(row.Talk, row.OptionObject.param)), table, "derived from param; it is not stored."),
                Derived("param_name", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown,
                    "The GlobalData.SERVICE_TYPE name of a negative param (for example NPC_GIVE_TASK = 0x80000006, TALK_EXIT = 0x80000012); NULL otherwise.",
                    true, row => { var name = TaskTalkServices.NameOf(row.OptionObject.param); return name == null ? PrisarenValue.Null : PrisarenValue.FromString(name); }, table, "derived from param; it is not stored."),
                Derived("target_window_index", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, "Position of the first window of this talk whose id equals param, for param_kind window; NULL otherwise.",
                    true, row => { int index = TaskTalkServices.WindowIndexOf(row.Talk, row.OptionObject.param); return index >= 0 ? PrisarenValue.FromInt64(index) : PrisarenValue.Null; }, table, "derived from param; it is not stored."),
                Stored("id", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32,
                    "option.id as stored. Polymorphic: for the task services (NPC_GIVE_TASK, NPC_COMPLETE_TASK, NPC_GIVE_TASK_MATTER, TALK_GIVEUP_TASK) it is a quest id; 0 for a window target, TALK_RETURN and TALK_EXIT. See id_kind.",
                    false, row => PrisarenValue.FromInt64(row.OptionObject.id), table, "a stored id; it is derived from the param the option carries - a quest id for the task services, 0 otherwise."),
                Derived("id_kind", PrisarenValueKind.Text, PrisarenPhysicalType.Unknown,
                    "What id means for this option: quest_id (a task service), unused (window target, return, exit) or unspecified.",
                    false, row => PrisarenValue.FromString(TaskTalkServices.IdKind(row.OptionObject.param)), table, "derived from param; it is not stored."),
                ResidueSpec(table, row => TaskTextMembers.HasResidue(TaskTextKind.OptionText, row.Quest, row.Talk, row.WindowObject, row.OptionObject, version)),
            };
            // option_index, the last key, gets StructuralLastOrdinal; the other three keys get
            // StructuralPositional.
            return Assemble(version, access, table,
                "Dialogue options: one row per option of each window of a quest's five talks, keyed by position. param and id are published as stored, with derived columns that say what they mean.",
                new[] { "quest_id", "talk_kind", "window_index", "option_index" }, specs, new[] { text }, null, structural: true);
        }

        /// <summary>
        /// Per-row residue flag shared by talks, windows and options. The caller's predicate picks
        /// which stored buffer is checked.
        /// </summary>
        private static Spec ResidueSpec(string table, Func<TaskTextRow, bool> residue) => Derived("text_residue", PrisarenValueKind.Boolean, PrisarenPhysicalType.Unknown,
            "True when the stored text buffer holds stale characters after the first NUL (the original editor left them). Reading ignores them; an UPDATE of text rewrites the whole buffer without them.",
            false, row => PrisarenValue.FromBool(residue(row)), table, "derived by reading the stored buffer; it is not stored.");

        /// <summary>A text column that documents before <see cref="FirstVersion"/> do not carry.</summary>
        private sealed class TaskTextAbsence
        {
            public TaskTextAbsence(string column, int firstVersion) { Column = column; FirstVersion = firstVersion; }
            public string Column { get; }
            public int FirstVersion { get; }
        }

        /// <summary>
        /// Turns specs into a PrisarenTable plus the per-column readers, which stay in the same
        /// order as the columns. The capability of each column, and of the table's insert, edit,
        /// delete and duplicate operations, follows from access and structural.
        /// </summary>
        private static TaskTextSchema Assemble(int version, TaskAwardWriteAccess access, string tableName, string title, string[] keyColumns, List<Spec> specs, IReadOnlyList<TaskTextMember> members, TaskTextAbsence[] absences, bool structural = false)
        {
            var columns = new List<PrisarenColumn>(specs.Count);
            var readers = new List<Func<TaskTextRow, PrisarenValue>>(specs.Count);
            foreach (var spec in specs)
            {
                // Only key columns of structural tables get an insert role. Non-key columns keep
                // the default role.
                if (structural)
                {
                    int keyIndex = Array.IndexOf(keyColumns, spec.Name);
                    // Example for windows keys [quest_id, talk_kind, window_index]: window_index
                    // has index 2, which is Length - 1, so it is the last ordinal; the other two
                    // are positional.
                    if (keyIndex >= 0) spec.InsertRole = keyIndex == keyColumns.Length - 1 ? PrisarenInsertRole.StructuralLastOrdinal : PrisarenInsertRole.StructuralPositional;
                }
                PrisarenCapability capability;
                bool writable = false;
                // Member text columns and param are the only candidates for writes. Under a
                // refusing access they carry the ReadOnly reason instead of the spec's own
                // refusal.
                if (spec.Member != null || spec.WritableMember)
                {
                    if (access.IsAllowed) { capability = PrisarenCapability.Supported; writable = true; }
                    else capability = ReadOnly(access, tableName);
                }
                else capability = PrisarenCapability.Block(spec.Refusal, spec.RefusalCode);
                // Each column is published with writable set only when access allowed it above.
                columns.Add(new PrisarenColumn(spec.Name, spec.Kind, spec.Physical, spec.Semantic, writable, true, 0, spec.Nullable, null,
                    default(PrisarenValue?), capability, spec.Encoding, null, null, false, null, spec.InsertRole));
                readers.Add(spec.Read);
            }
            // Data edits follow IsAllowed alone and are the same for every table.
            var dataEdit = access.IsAllowed ? PrisarenCapability.Supported : ReadOnly(access, tableName);
            PrisarenCapability insert, delete, duplicate;
            // Insert and delete are opened only when the table is structural and the access allows
            // structure. Duplication is still refused there, with DuplicateReason and no code.
            if (structural && access.AllowsStructure) { insert = PrisarenCapability.Supported; delete = PrisarenCapability.Supported; duplicate = PrisarenCapability.Block(TaskTextTables.DuplicateReason(tableName)); }
            else
            {
                // An allowed but non-structural case refuses structure with StructureReason and
                // IdentityCode. A refusing access reuses the read-only capability for all three
                // operations.
                var structure = access.IsAllowed ? PrisarenCapability.Block(TaskTextTables.StructureReason(tableName), IdentityCode) : dataEdit;
                duplicate = structure; delete = structure; insert = structure;
            }
            // The first capability of the map is Supported for every table, whatever the access.
            var table = new PrisarenTable(tableName, PrisarenDocumentRole.Child, columns, new PrisarenTableCapabilityMap(PrisarenCapability.Supported, insert, dataEdit, delete, duplicate),
                title, keyColumns, PrisarenKeyKind.Hierarchical, "tasks");
            // Only task_texts passes absences; the other tables pass null and skip this block.
            if (absences != null)
            {
                var absent = new List<PrisarenAbsentField>();
                foreach (var absence in absences)
                {
                    // An absence is recorded only when the column is missing from the built table,
                    // so versions that carry the column list nothing for it.
                    if (table.IndexOfColumn(absence.Column) < 0)
                        absent.Add(new PrisarenAbsentField(absence.Column, TaskFieldFirstVersions.AbsentReason(version, absence.FirstVersion), TaskTextTables.FieldAbsentCode));
                }
                // WithAbsentFields returns a table that replaces the local one, and only when
                // there is at least one absence.
                if (absent.Count > 0) table = table.WithAbsentFields(absent);
            }
            // The schema receives the readers in column order and the member list, which the texts
            // table filters by version.
            return new TaskTextSchema(version, table, keyColumns, readers.ToArray(), members);
        }

        /// <summary>
        /// Builds the blocked capability for a refusing access. The access's own reason and code
        /// win; otherwise a generic message naming the table is used without a code.
        /// </summary>
        internal static PrisarenCapability ReadOnly(TaskAwardWriteAccess access, string table)
        {
            var reason = access.Reason ?? (table + " is read-only in this document: the file gate does not allow text writes here.");
            // The code is attached only when the access supplies one.
            if (access.ReasonCode != null) return PrisarenCapability.Block(reason, access.ReasonCode);
            return PrisarenCapability.Block(reason);
        }

        /// <summary>True for the two tables whose rows mirror stored strands.</summary>
        public static bool IsStructuralTable(string table)
            => string.Equals(table, "task_talk_windows", StringComparison.OrdinalIgnoreCase) || string.Equals(table, "task_talk_options", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Explains the structural refusals. Windows and options get rules about appending and
        /// removing from the end, and any other name gets the fixed-rows message that covers
        /// task_texts and task_talks.
        /// </summary>
        public static string StructureReason(string table)
        {
            if (string.Equals(table, "task_talk_windows", StringComparison.OrdinalIgnoreCase))
                return "task_talk_windows rows mirror the stored windows of a talk: they are appended (INSERT INTO task_talk_windows"
                    + " (quest_id, talk_kind, text)) and the last window is removed with DELETE once no option of the talk opens its id. Inserting in the middle or renumbering is refused because window ids are what options and id_parent refer to.";
            if (string.Equals(table, "task_talk_options", StringComparison.OrdinalIgnoreCase))
                return "task_talk_options rows mirror the stored options of a window: they are appended with INSERT and removed with DELETE; inserting in the middle or renumbering options is refused. UPDATE writes text and param of an existing option.";
            // The fallback text fits task_texts and task_talks, whose rows the record owns: one
            // texts row and five talk rows per quest.
            return table + " rows mirror stored text: every quest has exactly one task_texts row and its five task_talks rows. Adding, removing and re-numbering them are refused: the record owns exactly these rows. UPDATE the text columns of existing rows.";
        }

        /// <summary>
        /// Example: for task_talk_options it reads "task_talk_options rows are not duplicated:
        /// append a row with INSERT INTO task_talk_options (quest_id, talk_kind, ...) ...".
        /// </summary>
        public static string DuplicateReason(string table)
            => table + " rows are not duplicated: append a row with INSERT INTO " + table + " (quest_id, talk_kind, ...) and give it the values to copy.";
    }
}
