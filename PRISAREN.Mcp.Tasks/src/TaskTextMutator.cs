/*
 * Locates the text cells of one quest record from key columns, converts new values into the shapes
 * the record stores, and writes them along a verified, reversible path. Plan and Apply both begin
 * with ReadKey, which checks the locator against the quest, then run ResolveColumn and Convert for
 * each column to get Edit objects. Plan compares each Edit with the staged or live value and
 * verifies only the changed cells, leaving the quest untouched. Apply verifies every edit, assigns
 * them, re-serializes, and compares the result with the verified image, restoring its snapshots in
 * reverse order on any failure. Revert replays a receipt's snapshots and checks the SHA-256 digest
 * of the record against the digest taken before the write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Writes the text cells of one quest: resolves a
    /// <c>talk_kind</c>/<c>window_index</c>/<c>option_index</c> locator, checks the supplied key
    /// columns against the record, encodes each text member for the loaded version, verifies
    /// the edited record before assigning over the live members, and can restore the record
    /// byte for byte.
    /// </summary>
    public sealed class TaskTextMutator
    {
        /// <summary>
        /// One mutator per version, shared by all callers and threads; each instance holds only its
        /// version's tables, so sharing it carries no per-write state.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskTextMutator> Cache =
            new ConcurrentDictionary<int, TaskTextMutator>();

        private readonly TaskTextTables _tables;

        internal TaskTextMutator(TaskTextTables tables)
        {
            _tables = tables;
        }

        /// <summary>The mutator that owns <paramref name="version"/>'s text semantics.</summary>
        public static TaskTextMutator For(int version)
        {
            // GetOrAdd may run the factory more than once under contention, but only one instance
            // per version is ever stored and returned. The tables are built once for the version,
            // with award writes allowed.
            return Cache.GetOrAdd(version, v => new TaskTextMutator(TaskTextTables.For(v, TaskAwardWriteAccess.Allowed)));
        }

        public int Version { get { return _tables.Version; } }
        public TaskTextTables Tables { get { return _tables; } }

        public bool Handles(string table) { return _tables.Handles(table); }

        /// <summary>Resolves one column of the row that the key columns locate in <paramref name="quest"/>.</summary>
        public TaskTextAddress Resolve(
            tasks.ATaskTempl quest,
            string table,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<PrisarenValue> keyValues,
            string column)
        {
            // The whole locator is validated first, so a column on a stale or mismatched row is
            // refused before the column name is even looked at.
            var key = ReadKey(quest, table, keyColumns, keyValues);
            return ResolveColumn(key, column);
        }

        /// <summary>
        /// Resolves every column and converts every value into the bytes that will be stored,
        /// without changing the quest. The first conversion that cannot succeed names its cell
        /// and refuses the whole write before anything below is touched.
        /// </summary>
        public TaskTextWritePlan Plan(
            tasks.ATaskTempl quest,
            string table,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<PrisarenValue> keyValues,
            IReadOnlyList<PrisarenFieldValue> values,
            IReadOnlyList<PrisarenFieldValue> currentValues = null)
        {
            // Checked before ReadKey so a missing value list is reported as such, not masked by a
            // locator error.
            if (values == null) { throw new ArgumentNullException("values"); }

            var key = ReadKey(quest, table, keyColumns, keyValues);
            var edits = new List<Edit>();
            var changes = new List<PrisarenPreparedWrite>();
            var changed = new List<TaskTextAddress>();
            // Holds canonical column names and compares them ignoring case, so "Name" and "name"
            // in one request count as the same cell assigned twice.
            var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                var address = ResolveColumn(key, value.Column);
                if (!assigned.Add(address.Column))
                {
                    throw Invalid(address,
                        "Column '" + address.Column + "' of " + address.Table
                        + " is assigned more than once in one write.");
                }

                // Every value is converted even if it turns out unchanged, so a value that cannot
                // be encoded is refused even when the write would otherwise be a no-op.
                var edit = Convert(quest, key, address, value.Value);
                // A value staged earlier in the same batch wins over the live record, so two plans
                // in one batch compare against each other rather than against stale live text.
                var current = Staged(currentValues, address.Column)
                              ?? Current(quest, key, address);
                edits.Add(edit);
                // Only cells whose physical value differs become prepared writes. A signature
                // cleared with '' or NULL yields a Null physical value, which equals Current's
                // Null for a quest without a signature, so clearing an absent signature produces
                // no change.
                if (!edit.Physical.Equals(current))
                {
                    changes.Add(new PrisarenPreparedWrite(address.Column, current, edit.Physical, edit.Physical));
                    changed.Add(address);
                }
            }

            // Collects the edits of changed cells in their original order. Reference identity
            // works because each address in the changed list is the very object that ResolveColumn
            // produced for its edit in the loop above.
            var touched = new List<Edit>();
            foreach (var edit in edits)
            {
                foreach (var address in changed)
                {
                    if (ReferenceEquals(address, edit.Address)) { touched.Add(edit); break; }
                }
            }
            // With nothing changed, no draft is verified and the plan carries empty change lists.
            if (touched.Count > 0)
            {
                Verify(quest, key, touched);
            }
            return new TaskTextWritePlan(quest.m_ID, key.Table, changes, changed);
        }

        /// <summary>
        /// Applies one plan's cell values to the live quest and returns a receipt that restores
        /// exactly what it replaced. Every cell is converted and the group is verified before any
        /// live member is touched; a failure after that restores the cells already replaced and
        /// propagates.
        /// </summary>
        public TaskTextWriteReceipt Apply(
            tasks.ATaskTempl quest,
            string table,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<PrisarenValue> keyValues,
            IReadOnlyList<PrisarenPreparedWrite> writes)
        {
            if (writes == null) { throw new ArgumentNullException("writes"); }

            // The locator is read again against the live quest, so a row that went stale between
            // plan and apply is refused here. Each write is re-converted from its physical new
            // value rather than trusting stored bytes.
            var key = ReadKey(quest, table, keyColumns, keyValues);
            var edits = new List<Edit>(writes.Count);
            foreach (var write in writes)
            {
                var address = ResolveColumn(key, write.Column);
                edits.Add(Convert(quest, key, address, write.PhysicalNewValue));
            }

            var applied = new List<PrisarenPreparedWrite>(edits.Count);
            var undoApplied = new List<PrisarenPreparedWrite>(edits.Count);
            var restores = new List<TaskTextRestore>(edits.Count);
            // An empty write returns a receipt with an empty digest. Revert returns before
            // comparing digests when there are no restores, so that empty digest is never checked.
            if (edits.Count == 0)
            {
                return new TaskTextWriteReceipt(quest.m_ID, key.Table, applied, undoApplied, restores, new byte[0]);
            }

            // The before image is taken from the live record before verification or assignment.
            // The address serves only to name the cell if serialization fails.
            var before = Serialize(quest, edits[0].Address);
            // Verification runs on every edit, changed or not, and returns the byte image the live
            // record must match once all assignments are done.
            var verified = Verify(quest, key, edits);
            try
            {
                foreach (var edit in edits)
                {
                    // The old value is read before the snapshot and the assignment, so applied
                    // records old to new and undoApplied records new to old for the same cell.
                    var current = Current(quest, key, edit.Address);
                    // The snapshot is added before Assign runs, so a cell whose assignment throws
                    // partway is still restored by the catch below.
                    restores.Add(Snapshot(quest, edit.Address));
                    TaskTextVerification.Assign(quest, edit, Version);

                    applied.Add(new PrisarenPreparedWrite(edit.Address.Column, current, edit.Physical, edit.Physical));
                    undoApplied.Add(new PrisarenPreparedWrite(edit.Address.Column, edit.Physical, current, current));
                }

                // Re-serializing after all assignments catches any difference between the detached
                // draft and the live record, including members touched by assignment but not by
                // the draft.
                var after = Serialize(quest, edits[0].Address);
                if (!TaskTextVerification.SameBytes(verified, after))
                {
                    throw Unsafe(edits[0].Address,
                        "the live quest record did not change the way its verified draft did ("
                        + after.Length.ToString(CultureInfo.InvariantCulture) + " bytes against "
                        + verified.Length.ToString(CultureInfo.InvariantCulture) + ")");
                }
            }
            catch (Exception)
            {
                // Restoring newest first means a column written twice ends at its oldest state.
                // For example, with column X snapshotted as "a" and then as "b", restoring "b" and
                // then "a" leaves X as "a".
                for (var i = restores.Count - 1; i >= 0; i--)
                {
                    Restore(quest, restores[i]);
                }
                // Rethrows the original exception, so callers see the real failure after the
                // rollback.
                throw;
            }

            return new TaskTextWriteReceipt(
                quest.m_ID,
                key.Table,
                applied,
                undoApplied,
                restores,
                Digest(before));
        }

        /// <summary>
        /// Restores every cell a receipt captured, most recent first, and confirms the record
        /// serializes to the byte image it began as.
        /// </summary>
        public void Revert(tasks.ATaskTempl quest, TaskTextWriteReceipt receipt)
        {
            if (quest == null) { throw new ArgumentNullException("quest"); }
            if (receipt == null) { throw new ArgumentNullException("receipt"); }

            // Refuses a receipt taken from another quest before any member is restored.
            if (receipt.QuestId != quest.m_ID)
            {
                throw new PrisarenOperationException(
                    PrisarenErrorCode.SnapshotConflict,
                    "The receipt belongs to quest "
                    + receipt.QuestId.ToString(CultureInfo.InvariantCulture)
                    + ", not to quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // Same newest-first order as Apply's rollback, for the same reason: repeated cells end
            // at their earliest captured state.
            for (var i = receipt.Restores.Count - 1; i >= 0; i--)
            {
                Restore(quest, receipt.Restores[i]);
            }
            if (receipt.Restores.Count == 0) { return; }

            // The first restore's address serves only as error context if serialization fails; the
            // comparison covers the whole record, so a change to any other member also fails it.
            var current = Digest(Serialize(quest, receipt.Restores[0].Address));
            if (!TaskTextVerification.SameBytes(current, receipt.BeforeDigest))
            {
                throw new PrisarenOperationException(
                    PrisarenErrorCode.SnapshotConflict,
                    "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture)
                    + " was restored for the text cells of this write, but the record is not"
                    + " byte-identical to what it was: something else changed it in between.");
            }
        }

        /// <summary>
        /// Validates from the outside in: known table, non-opaque record, paired key lists,
        /// matching quest id, then talk_kind, window_index and option_index as deep as the table
        /// needs. The early returns mean task_texts stops at the quest, task_talks at the talk, and
        /// task_talk_windows at the window. Any other text table must locate an option. Extra key
        /// columns are ignored.
        /// </summary>
        private Key ReadKey(
            tasks.ATaskTempl quest,
            string table,
            IReadOnlyList<string> keyColumns,
            IReadOnlyList<PrisarenValue> keyValues)
        {
            if (quest == null) { throw new ArgumentNullException("quest"); }
            if (table == null) { throw new ArgumentNullException("table"); }
            if (keyColumns == null) { throw new ArgumentNullException("keyColumns"); }
            if (keyValues == null) { throw new ArgumentNullException("keyValues"); }

            var schema = _tables.Find(table);
            if (schema == null)
            {
                throw new PrisarenOperationException(
                    PrisarenErrorCode.FieldNotFound,
                    "'" + table + "' is not a text table of " + TaskCatalogText.At(Version) + ".");
            }
            // All later comparisons, messages and the Key use the schema's own table name, not the
            // caller's string.
            var canonical = schema.Table.Name;
            if (quest.IsOpaqueRecord)
            {
                throw TaskWriteRules.Opaque(quest.m_ID, canonical).ToException(canonical, null);
            }

            if (keyColumns.Count != keyValues.Count)
            {
                throw Stale("The row's key columns and key values differ in number.");
            }

            // quest_id is required for every table, so a locator can never be applied to a
            // different record than the one it names.
            var questId = RequireInt(canonical, keyColumns, keyValues, "quest_id");
            if (questId != quest.m_ID)
            {
                throw Stale(
                    "The row belongs to quest " + questId.ToString(CultureInfo.InvariantCulture)
                    + ", but the record resolved for it is quest "
                    + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
            }

            var key = new Key(canonical, quest);
            if (string.Equals(canonical, "task_texts", StringComparison.Ordinal))
            {
                return key;
            }

            var talk = RequireText(canonical, keyColumns, keyValues, "talk_kind");
            // A negative index means the talk_kind name is not one of the known talk kinds.
            key.Talk = TaskTalkKinds.IndexOf(talk);
            if (key.Talk < 0)
            {
                throw Stale(canonical + " has no talk_kind '" + talk + "'.");
            }
            if (string.Equals(canonical, "task_talks", StringComparison.Ordinal))
            {
                return key;
            }

            var proc = TaskTalkKinds.Get(quest, key.Talk);
            var window = RequireInt(canonical, keyColumns, keyValues, "window_index");
            // The range is checked on the 64-bit value before the cast. Without that, 4294967296
            // would cast to 0 and silently address window 0; here it is refused because it is at
            // least the array length.
            if (window < 0 || proc.windows == null || window >= proc.windows.Length)
            {
                throw Stale(
                    "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " talk '" + talk
                    + "' has no window " + window.ToString(CultureInfo.InvariantCulture) + ".");
            }
            key.Window = (int)window;
            if (string.Equals(canonical, "task_talk_windows", StringComparison.Ordinal))
            {
                return key;
            }

            var father = proc.windows[key.Window];
            var option = RequireInt(canonical, keyColumns, keyValues, "option_index");
            // Same order for options: a bound check on the long first, then the cast, with a null
            // options array treated as having no options.
            if (option < 0 || father.options == null || option >= father.options.Length)
            {
                throw Stale(
                    "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " talk '" + talk
                    + "' window " + window.ToString(CultureInfo.InvariantCulture)
                    + " has no option " + option.ToString(CultureInfo.InvariantCulture) + ".");
            }
            key.Option = (int)option;
            return key;
        }

        private TaskTextAddress ResolveColumn(Key key, string column)
        {
            if (column == null) { throw new ArgumentNullException("column"); }

            // Find cannot return null here, because ReadKey only builds a Key from a table that
            // Find already resolved.
            var schema = _tables.Find(key.Table);
            var declared = schema.Table.FindColumn(column);
            if (declared == null)
            {
                // A column the layout knows to be missing for this version gets a specific
                // FIELD_ABSENT refusal that points to the schema tool; any other unknown name gets
                // a plain UnknownColumn error.
                var absent = schema.Table.FindAbsentField(column);
                if (absent != null)
                {
                    throw new TaskWriteRefusal(
                            "FIELD_ABSENT",
                            PrisarenErrorCode.UnknownColumn,
                            key.Table + "." + absent.Name + " does not exist in the "
                            + TaskCatalogText.At(Version) + " layout: " + absent.Reason
                            + ". List the columns of the loaded version with prisaren_describe_schema(table='" + key.Table + "').")
                        .ToException(key.Table, absent.Name);
                }
                throw new PrisarenOperationException(
                    PrisarenErrorCode.UnknownColumn,
                    "'" + key.Table + "' has no column '" + column + "' on "
                    + TaskCatalogText.At(Version) + ".");
            }
            var member = TaskTextMembers.Find(key.Table, declared.Name);
            // A writable column named "param" is the only declared column accepted without a text
            // member. Every other column needs a member to encode into.
            if (member == null && !(declared.Writable && string.Equals(declared.Name, "param", StringComparison.Ordinal)))
            {
                var reason = declared.UpdateCapability;
                throw new TaskWriteRefusal(
                        reason.ReasonCode ?? "FIELD_WRITE_UNPROVEN",
                        PrisarenErrorCode.FieldNotWritable,
                        reason.Reason ?? key.Table + "." + declared.Name + " is not a writable text column.")
                    .ToException(key.Table, declared.Name);
            }
            // Applies even when a member exists, so a column with a text member is still refused
            // unless the schema marks it writable and its update capability as supported.
            if (!declared.Writable || !declared.UpdateCapability.IsSupported)
            {
                var reason = declared.UpdateCapability;
                throw new TaskWriteRefusal(
                        reason.ReasonCode ?? "FIELD_WRITE_UNPROVEN",
                        PrisarenErrorCode.FieldNotWritable,
                        reason.Reason ?? key.Table + "." + declared.Name + " is not a writable text column.")
                    .ToException(key.Table, declared.Name);
            }

            return new TaskTextAddress(
                key.Quest.m_ID,
                key.Table,
                declared.Name,
                member,
                key.Talk,
                key.Window,
                key.Option);
        }

        /// <summary>
        /// Turns <paramref name="value"/> into the exact bytes the column stores. Every failure
        /// names the cell and the value, so a refusal says what to send instead.
        /// </summary>
        private Edit Convert(tasks.ATaskTempl quest, Key key, TaskTextAddress address, PrisarenValue value)
        {
            // Every refusal below starts with this cell label, so the message names the table and
            // column it concerns.
            var cell = "Column '" + address.Column + "' of " + address.Table;

            // A stored-integer cell takes only an Int value within 32 bits. For example,
            // 3000000000 is an Int but is refused as out of int range.
            if (address.Param)
            {
                if (value.Kind != PrisarenValueKind.Int
                    || value.AsInt64 < int.MinValue || value.AsInt64 > int.MaxValue)
                {
                    throw Invalid(address,
                        cell + " is a stored integer; the value given is "
                        + (value.IsNull ? "NULL" : value.Kind != PrisarenValueKind.Int ? value.Kind.ToString() : "out of int range")
                        + ". Use an integer: >= 0 opens the window with that id, negative is an action code.");
                }

                var param = (int)value.AsInt64;
                var proc = TaskTalkKinds.Get(quest, key.Talk);
                // A non-negative param must be the id of a window of this same talk; a negative
                // one must map to a known service name. Either failure is refused before any
                // encoding.
                if (param >= 0)
                {
                    if (TaskTalkServices.WindowIndexOf(proc, param) < 0)
                    {
                        throw Invalid(address,
                            cell + ": " + param.ToString(CultureInfo.InvariantCulture)
                            + " is not the id of a window of this talk of quest "
                            + quest.m_ID.ToString(CultureInfo.InvariantCulture)
                            + ". A non-negative param opens the window with that id; use one of the"
                            + " talk's window ids, or a service code. Nothing was changed.");
                    }
                }
                else if (TaskTalkServices.NameOf(param) == null)
                {
                    throw Invalid(address,
                        cell + ": " + param.ToString(CultureInfo.InvariantCulture)
                        + " is not a known service code (GlobalData.SERVICE_TYPE, 0x80000000 to"
                        + " 0x80000020). Nothing was changed.");
                }
                // The service's id kind decides the stored id: the quest's own id when it is
                // "quest_id", 0 otherwise. The Edit carries no shorts and no sign flag for this
                // cell.
                var questId = TaskTalkServices.IdKind(param) == "quest_id"
                    ? quest.m_ID : 0;
                return new Edit(address, null, null, null, PrisarenValue.FromInt64(param), param, questId);
            }

            var member = address.Member;
            // For a signature, NULL and '' are both a clear: the empty string is encoded with the
            // quest id as its key, the sign flag is false, and the physical value is Null.
            if (member.Kind == TaskTextKind.Signature
                && (value.IsNull || value.Kind == PrisarenValueKind.Text && value.AsString.Length == 0))
            {
                var loverEnc = TaskTextCodec.EncodeFixed(
                        member.Encoding, quest.m_ID, string.Empty, member.Width, member.MaxChars, Version, cell);
                return new Edit(address, null, loverEnc, false, PrisarenValue.Null);
            }

            // Non-signature text refuses NULL; '' is the only way to clear it, as the message
            // says.
            if (value.Kind != PrisarenValueKind.Text)
            {
                throw Invalid(address,
                    cell + " is text; the value given is "
                    + (value.IsNull ? "NULL" : value.Kind.ToString())
                    + ". Use a string (an empty string ''"
                    + (member.Kind == TaskTextKind.Signature ? " or NULL" : string.Empty)
                    + " clears the text).");
            }
            var text = value.AsString;
            short[] encoded;
            try
            {
                // The encoding key comes from the member kind and whichever talk, window and
                // option the locator reached; levels the table does not locate are passed as null.
                var id = TaskTextMembers.Key(
                        member.Kind, quest, Talk(quest, key), WindowOf(quest, key), OptionOf(quest, key));
                // Fixed-width members encode into a set width and character limit; the other
                // members get a prefixed encoding, optionally followed by a zero.
                encoded = member.IsFixedWidth
                    ? TaskTextCodec.EncodeFixed(
                        member.Encoding, id, text, member.Width, member.MaxChars, Version, cell)
                    : TaskTextCodec.EncodePrefixed(
                        id,
                        text,
                        member.AppendZero,
                        member.MaxChars,
                        Version,
                        cell);
            }
            catch (PrisarenOperationException ex) when (ex.Error.Code == PrisarenErrorCode.ValueOutOfRange)
            {
                throw Invalid(address, ex.Error.Message);
            }
            // The sign flag is true for signature text and null for every other member.
            return new Edit(address, text, encoded, member.Kind == TaskTextKind.Signature ? true : default(bool?), PrisarenValue.FromString(text));
        }

        private static tasks.talk_proc Talk(tasks.ATaskTempl quest, Key key)
        {
            // Each helper returns null when the Key never located that level. ReadKey only sets
            // Window after Talk and Option after Window, so the deeper indexing below is always in
            // bounds.
            return key.Talk < 0 ? null : TaskTalkKinds.Get(quest, key.Talk);
        }

        private static tasks.window WindowOf(tasks.ATaskTempl quest, Key key)
        {
            return key.Window < 0 ? null : TaskTalkKinds.Get(quest, key.Talk).windows[key.Window];
        }

        private static tasks.option OptionOf(tasks.ATaskTempl quest, Key key)
        {
            return key.Option < 0 ? null : TaskTalkKinds.Get(quest, key.Talk).windows[key.Window].options[key.Option];
        }

        private PrisarenValue Current(tasks.ATaskTempl quest, Key key, TaskTextAddress address)
        {
            if (address.Param)
            {
                // A param cell reads its option's stored integer, with no text decoding.
                return PrisarenValue.FromInt64(OptionOf(quest, key).param);
            }
            var proc = Talk(quest, key);
            var window = WindowOf(quest, key);
            var option = OptionOf(quest, key);
            // An absent signature reads as Null, the same value a clear produces, so clearing it
            // compares as unchanged.
            if (address.Member.Kind == TaskTextKind.Signature && !quest.m_bHasSign)
            {
                return PrisarenValue.Null;
            }
            return PrisarenValue.FromString(
                TaskTextMembers.Read(address.Member.Kind, quest, proc, window, option, Version));
        }

        /// <summary>
        /// The value already staged for <paramref name="column"/> by an earlier write of the same
        /// group, if any, so a batch's later plan entries see the batch rather than the
        /// live record.
        /// </summary>
        private static PrisarenValue? Staged(IReadOnlyList<PrisarenFieldValue> current, string column)
        {
            // Returns the first entry whose column matches, ignoring case. A staged Null is still
            // a returned value, which differs from "nothing staged" and becomes the baseline.
            if (current == null) { return null; }
            foreach (var value in current)
            {
                if (string.Equals(value.Column, column, StringComparison.OrdinalIgnoreCase))
                {
                    return value.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Captures the member's stored form, or for a param cell the option's param and id. The
        /// quest's sign flag is recorded for every cell but only put back for signature cells.
        /// </summary>
        private static TaskTextRestore Snapshot(tasks.ATaskTempl quest, TaskTextAddress address)
        {
            var proc = address.Talk < 0 ? null : TaskTalkKinds.Get(quest, address.Talk);
            var window = address.Window < 0 ? null : proc.windows[address.Window];
            var option = address.Option < 0 ? null : window.options[address.Option];
            return new TaskTextRestore(
                address,
                address.Param ? null : TaskTextMembers.Stored(address.Member.Kind, quest, proc, window, option),
                quest.m_bHasSign,
                address.Param ? (int?)option.param : null,
                address.Param ? (int?)option.id : null);
        }

        private static void Restore(tasks.ATaskTempl quest, TaskTextRestore restore)
        {
            var address = restore.Address;
            var proc = address.Talk < 0 ? null : TaskTalkKinds.Get(quest, address.Talk);
            var window = address.Window < 0 ? null : proc.windows[address.Window];
            var option = address.Option < 0 ? null : window.options[address.Option];
            if (address.Param)
            {
                // Param snapshots always carry StoredInt, because Snapshot sets it whenever
                // address.Param holds; the id is restored only when one was captured.
                option.param = restore.StoredInt.Value;
                if (restore.StoredId.HasValue) { option.id = restore.StoredId.Value; }
                return;
            }
            TaskTextMembers.Store(address.Member.Kind, quest, proc, window, option, restore.Stored);
            // Restoring the flag together with the stored text keeps a signature's presence
            // consistent with its content.
            if (address.Member.Kind == TaskTextKind.Signature)
            {
                quest.m_bHasSign = restore.HadSign;
            }
        }

        /// <summary>
        /// Verifies the edits and returns the verified byte image the check is anchored to.
        /// </summary>
        private byte[] Verify(tasks.ATaskTempl quest, Key key, List<Edit> edits)
        {
            return TaskTextVerification.Verify(this, quest, edits);
        }

        internal byte[] Serialize(tasks.ATaskTempl quest, TaskTextAddress address)
        {
            try
            {
                // The writer leaves the stream open and is disposed before ToArray, so every
                // buffered byte is flushed into the returned image.
                using (var buffer = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
                    {
                        quest.Write(Version, writer, true);
                    }
                    return buffer.ToArray();
                }
            }
            catch (Exception e) when (!(e is PrisarenOperationException))
            {
                throw Unsafe(address,
                    "the quest record cannot be serialized for " + TaskCatalogText.At(Version)
                    + " (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        /// <summary>
        /// Rebuilds a record from a byte image. With a seed, a realignment sequence is begun from
        /// it and ended in finally even when construction throws; without a seed, null is passed to
        /// both calls.
        /// </summary>
        internal tasks.ATaskTempl Parse(byte[] bytes, tasks.ATaskTempl seed = null)
        {
            using (var buffer = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(buffer))
            {
                object realignment = seed == null
                    ? null
                    : tasks.ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
                try
                {
                    return new tasks.ATaskTempl(Version, reader, 0, (Microsoft.Extensions.Logging.ILogger)null, 0, realignment);
                }
                finally
                {
                    tasks.ATaskTempl.EndPwstrRealignmentSequence(realignment);
                }
            }
        }

        /// <summary>
        /// A SHA-256 hash, 32 bytes, used to compare record images without keeping them.
        /// </summary>
        internal static byte[] Digest(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(bytes);
            }
        }

        /// <summary>
        /// The refusal for a verified draft the live path failed to reproduce; it tells the caller
        /// to report the problem rather than retry.
        /// </summary>
        internal PrisarenOperationException Unsafe(TaskTextAddress address, string finding)
        {
            return new TaskWriteRefusal(
                    "WRITER_UNSAFE",
                    PrisarenErrorCode.FieldNotWritable,
                    "The write of " + address + " was applied to a detached copy of the quest and"
                    + " did not verify on " + TaskCatalogText.At(Version) + ": " + finding
                    + ". Nothing was changed. The text path does not reproduce this record; report"
                    + " it rather than retrying.")
                .ToException(address.Table, address.Column);
        }

        /// <summary>
        /// The refusal for an edit that fails its own verification, tagged FIELD_WRITE_UNPROVEN.
        /// </summary>
        internal PrisarenOperationException Unproven(TaskTextAddress address, string finding)
        {
            return new TaskWriteRefusal(
                    "FIELD_WRITE_UNPROVEN",
                    PrisarenErrorCode.FieldNotWritable,
                    "The write of " + address + " fails verification: " + finding
                    + ". Nothing was changed.")
                .ToException(address.Table, address.Column);
        }

        /// <summary>
        /// Tagged with the phase "plan" and no effects; Apply also raises it through Convert before
        /// touching any live member.
        /// </summary>
        private static PrisarenOperationException Invalid(TaskTextAddress address, string message)
        {
            return new PrisarenOperationException(new PrisarenError(
                PrisarenErrorCode.ValueOutOfRange,
                message,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    { "phase", "plan" },
                    { "table", address.Table },
                    { "field", address.Column },
                },
                effects: PrisarenEffects.None));
        }

        /// <summary>
        /// Locator mismatches are reported as snapshot conflicts, meaning the row the caller saw no
        /// longer matches the record.
        /// </summary>
        private static PrisarenOperationException Stale(string message)
        {
            return new PrisarenOperationException(PrisarenErrorCode.SnapshotConflict, message);
        }

        private static long RequireInt(
            string table, IReadOnlyList<string> keyColumns, IReadOnlyList<PrisarenValue> keyValues, string column)
        {
            // The first key column whose name matches, ignoring case, wins. A type mismatch and a
            // missing column are both reported as stale.
            for (var i = 0; i < keyColumns.Count; i++)
            {
                if (string.Equals(keyColumns[i], column, StringComparison.OrdinalIgnoreCase))
                {
                    if (keyValues[i].Kind != PrisarenValueKind.Int)
                    {
                        throw Stale("Key column '" + column + "' of " + table
                                    + " is an integer; the locator carries " + keyValues[i].Kind + ".");
                    }
                    return keyValues[i].AsInt64;
                }
            }
            throw Stale(
                "The row locator of " + table + " does not carry the key column '" + column + "'.");
        }

        private static string RequireText(
            string table, IReadOnlyList<string> keyColumns, IReadOnlyList<PrisarenValue> keyValues, string column)
        {
            // The text counterpart of RequireInt, with the same first-match and stale-error rules.
            for (var i = 0; i < keyColumns.Count; i++)
            {
                if (string.Equals(keyColumns[i], column, StringComparison.OrdinalIgnoreCase))
                {
                    if (keyValues[i].Kind != PrisarenValueKind.Text)
                    {
                        throw Stale("Key column '" + column + "' of " + table
                                    + " is text; the locator carries " + keyValues[i].Kind + ".");
                    }
                    return keyValues[i].AsString;
                }
            }
            throw Stale(
                "The row locator of " + table + " does not carry the key column '" + column + "'.");
        }

        /// <summary>A talk locator, validated the way the readers validate it.</summary>
        internal sealed class Key
        {
            public Key(string table, tasks.ATaskTempl quest)
            {
                Table = table;
                Quest = quest;
            }

            public string Table { get; private set; }
            public tasks.ATaskTempl Quest { get; private set; }
            /// <summary>
            /// -1 means the locator did not reach this level; ReadKey fills the levels in order,
            /// talk before window before option.
            /// </summary>
            public int Talk { get; set; } = -1;
            public int Window { get; set; } = -1;
            public int Option { get; set; } = -1;
        }

        /// <summary>One resolved cell and the bytes that will be stored in it.</summary>
        internal sealed class Edit
        {
            public Edit(TaskTextAddress address, string text, short[] stored, bool? hasSign, PrisarenValue physical, int? storedInt = null, int? storedId = null)
            {
                Address = address;
                Text = text;
                Stored = stored;
                StoredInt = storedInt;
                StoredId = storedId;
                HasSign = hasSign;
                Physical = physical;
            }

            public TaskTextAddress Address { get; private set; }

            /// <summary>The cell's text; null for a stored-integer cell.</summary>
            public string Text { get; private set; }

            /// <summary>
            /// Stored holds the encoded text shorts; StoredInt and StoredId hold a param cell's
            /// integer and id. HasSign is true for a signature text, false for a cleared signature,
            /// and null otherwise. Physical is the value Plan compares and the prepared writes
            /// record.
            /// </summary>
            public short[] Stored { get; private set; }
            public int? StoredInt { get; private set; }
            public int? StoredId { get; private set; }
            public bool? HasSign { get; private set; }
            public PrisarenValue Physical { get; private set; }
        }
    }
}
