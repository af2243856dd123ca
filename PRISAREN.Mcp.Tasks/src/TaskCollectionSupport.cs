/*
 * Describes how award collections in the task data are counted, capped and edited.
 * TaskCollectionStructure.All lists each collection table with its counter paths and roles, its
 * editor row limit and its required members. TaskCollectionCapacity combines an editor limit with
 * a measured round-trip count into one limit and a readable sentence. TaskCollectionList resolves
 * a group or record scope through TaskGraphPath, a reflection walk over ParserMembers. It inserts
 * or removes rows by replacing whole arrays, moving counters and resetting section scalars, and
 * records each step in a Change that Restore or Invert can undo. TaskFieldAliases loads
 * alternative spellings from an embedded tab-separated resource once, and TaskVersionEvidence
 * holds per-version member measurements keyed by path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Tasks.Measurement;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Pairs a counter path with the role that Inconsistency and SetCounts check it under. A "[*]"
    /// in the path is replaced with the parent group's index in CountPaths before the counter is
    /// read or written.
    /// </summary>
    internal sealed class TaskCountMember
    {
        public TaskCountMember(string path, TaskCountRole role)
        {
            Path = path;
            Role = role;
        }

        public string Path { get; }
        public TaskCountRole Role { get; }
    }

    // The decomposition of AWARD_DATA that carries a group.
    internal sealed class TaskCollectionStructure
    {
        /// <summary>
        /// A null scopeCounts, editorDefaults or scopeEditorLimited becomes an empty array, so
        /// those lists are never null for readers. Counts and required are kept exactly as passed.
        /// </summary>
        private TaskCollectionStructure(string table, TaskCountMember[] counts, string[] scopeCounts,
            Func<int, int?> editorLimit, string editorLimitSource,
            KeyValuePair<string, object>[] editorDefaults, string[] required, string reference, string[] scopeEditorLimited = null)
        {
            Table = table;
            Counts = counts;
            ScopeCounts = scopeCounts ?? new string[0];
            EditorLimit = editorLimit;
            EditorLimitSource = editorLimitSource;
            EditorDefaults = editorDefaults ?? new KeyValuePair<string, object>[0];
            Required = required;
            Reference = reference;
            ScopesWithoutEditor = scopeEditorLimited ?? new string[0];
        }

        public string Table { get; }

        /// <summary>
        /// Only non-record collections use these counters, through CountPaths. Record scopes use
        /// ScopeCounts instead, picked by scope number.
        /// </summary>
        public IReadOnlyList<TaskCountMember> Counts { get; }

        /// <summary>
        /// Indexed by scope number, and a scope past the end of the list has no counter. For
        /// task_award_change_keys, scope 2 maps to "NewChangeKeyCnt".
        /// </summary>
        public IReadOnlyList<string> ScopeCounts { get; }

        /// <summary>
        /// Maps a version to the editor's row cap. The delegate itself is null where the structure
        /// records no editor limit, as for task_award_faction_targets.
        /// </summary>
        public Func<int, int?> EditorLimit { get; }

        public string EditorLimitSource { get; }

        public IReadOnlyList<KeyValuePair<string, object>> EditorDefaults { get; }

        public IReadOnlyList<string> Required { get; }

        public string Reference { get; }

        // The scopes by version through the supplied limit, while the quest editor imposes no limit of its own.
        public IReadOnlyList<string> ScopesWithoutEditor { get; }

        /// <summary>
        /// Scans All in order with a case-insensitive comparison and returns the first match. An
        /// unknown table returns null rather than throwing.
        /// </summary>
        public static TaskCollectionStructure Find(string table)
        {
            foreach (TaskCollectionStructure structure in All)
            {
                if (string.Equals(structure.Table, table, StringComparison.OrdinalIgnoreCase)) return structure;
            }
            return null;
        }

        /// <summary>
        /// Eight structures. Most carry whole-group counters in Counts, while the change-key and
        /// display-key entries carry no Counts and instead name one counter per scope in
        /// ScopeCounts.
        /// </summary>
        public static IReadOnlyList<TaskCollectionStructure> All { get; } = new[]
        {
            new TaskCollectionStructure("task_award_candidates",
                counts: new[] { new TaskCountMember("m_ulCandItems", TaskCountRole.Count) },
                scopeCounts: null,
                editorLimit: v => tasks.GlobalFunctions.GetMaxAwardCandidates(v),
                editorLimitSource: "sTASKedit: GlobalFunctions.GetMaxAwardCandidates(version)",
                editorDefaults: null,
                required: new string[0],
                reference: null),

            new TaskCollectionStructure("task_award_items",
                counts: new[] { new TaskCountMember("m_CandItems[*].m_ulAwardItems", TaskCountRole.Count) },
                scopeCounts: null,
                editorLimit: v => 64,
                editorLimitSource: "sTASKedit and the reader: GlobalData.MAX_ITEM_AWARD",
                editorDefaults: null,
                required: new[] { "m_ulItemTemplId" },
                reference: "m_ulItemTemplId"),

            new TaskCollectionStructure("task_award_summons",
                counts: new[]
                {
                    new TaskCountMember("m_SummonedMonsters.m_ulMonsterNum", TaskCountRole.Mirror),
                    new TaskCountMember("m_ulSummonedMonsters", TaskCountRole.Gate),
                },
                scopeCounts: null,
                editorLimit: v => 32,
                editorLimitSource: "sTASKedit: GlobalData.MAX_MONSTER_SUMMONED",
                editorDefaults: new[]
                {
                    new KeyValuePair<string, object>("m_ulMonsterNum", 1),
                    new KeyValuePair<string, object>("m_fSummonProb", 1.0f),
                },
                required: new[] { "m_ulMonsterTemplId" },
                reference: null),

            new TaskCollectionStructure("task_award_pq_rankings",
                counts: new[]
                {
                    new TaskCountMember("m_PQRankingAward.m_ulRankingAwardNum", TaskCountRole.Mirror),
                    new TaskCountMember("m_ulPQRankingAwardCnt", TaskCountRole.Count),
                },
                scopeCounts: null,
                editorLimit: v => 32,
                editorLimitSource: "sTASKedit and the reader: GlobalData.MAX_AWARD_PQ_RANKING",
                editorDefaults: null,
                required: new[] { "m_ulAwardItemId" },
                reference: null),

            new TaskCollectionStructure("task_award_titles",
                counts: new[] { new TaskCountMember("m_ulTitleNum", TaskCountRole.Count) },
                scopeCounts: null,
                editorLimit: v => 1024,
                editorLimitSource: "sTASKedit: GlobalData.MAX_TITLE_AWARD_NUM",
                editorDefaults: null,
                required: new[] { "m_ulTitleID" },
                reference: null),

            new TaskCollectionStructure("task_award_faction_targets",
                counts: new[] { new TaskCountMember("AwardFactionTarget", TaskCountRole.Count) },
                scopeCounts: null,
                editorLimit: null,
                editorLimitSource: null,
                editorDefaults: null,
                required: new[] { "FactionTargetId" },
                reference: null),

            new TaskCollectionStructure("task_award_change_keys",
                counts: new TaskCountMember[0],
                scopeCounts: new[] { "m_ulChangeKeyCnt", "PersonChangeKeyCnt", "NewChangeKeyCnt", "m_ulHistoryChangeCnt" },
                editorLimit: v => 255,
                editorLimitSource: "sTASKedit: GlobalData.TASK_AWARD_MAX_CHANGE_VALUE",
                editorDefaults: null,
                required: new[] { "m_plChangeKey" },
                reference: null,
                scopeEditorLimited: new[] { "new" }),

            new TaskCollectionStructure("task_award_display_keys",
                counts: new TaskCountMember[0],
                scopeCounts: new[] { "m_ulDisplayKeyCnt" },
                editorLimit: v => 64,
                editorLimitSource: "sTASKedit: GlobalData.TASK_AWARD_MAX_DISPLAY_VALUE",
                editorDefaults: null,
                required: new[] { "m_plDisplayKey" },
                reference: null),
        };
    }

    // The most rows one collection round-trips, named for the binding that establishes it and not
    // a librarian's confidence. Where the quest editor limits the count the editor owns the limit;
    // an array there the editor never reads is as large as its declared dimension and the writer's
    // count field, and the behaviour behind every index is never reached from that array.
    public sealed class TaskCollectionCapacity
    {
        public const int ProbeCeiling = 2048;

        internal TaskCollectionCapacity(string table, string scope, int version, int? editorLimit,
            string editorSource, int measured, bool measuredOpen, string measuredDetail)
        {
            Table = table;
            Scope = scope;
            Version = version;
            EditorLimit = editorLimit;
            EditorSource = editorSource;
            Measured = measured;
            MeasuredOpen = measuredOpen;
            MeasuredDetail = measuredDetail;
        }

        public string Table { get; }
        public string Scope { get; }
        public int Version { get; }
        public int? EditorLimit { get; }
        public string EditorSource { get; }
        public int Measured { get; }
        public bool MeasuredOpen { get; }
        public string MeasuredDetail { get; }

        /// <summary>
        /// The smaller of the editor limit and the measured count, or the measured count alone when
        /// there is no editor limit. With an editor limit of 64 and 100 measured rows the limit is
        /// 64; with no editor limit and 40 measured rows it is 40.
        /// </summary>
        public int Limit
        {
            get { return EditorLimit.HasValue ? Math.Min(EditorLimit.Value, Measured) : Measured; }
        }

        /// <summary>
        /// A tie goes to the editor. An editor limit of 64 over 64 measured rows reports
        /// EditorLimit, while 64 over 50 measured rows reports MeasuredRoundTrip.
        /// </summary>
        public TaskCapacitySource Source
        {
            get
            {
                return !EditorLimit.HasValue || EditorLimit.Value > Measured
                    ? TaskCapacitySource.MeasuredRoundTrip
                    : TaskCapacitySource.EditorLimit;
            }
        }

        /// <summary>
        /// MeasuredOpen picks wording that says the measured count still round-trips, rather than
        /// that it is the most. Only the closed wording quotes MeasuredDetail for the row beyond.
        /// All numbers are formatted with the invariant culture.
        /// </summary>
        public string Describe()
        {
            string measured = MeasuredOpen
                ? "the writer and reader of " + TaskCatalogText.At(Version) + " still round-trip " + Measured.ToString(CultureInfo.InvariantCulture) + " rows"
                : "the writer and reader of " + TaskCatalogText.At(Version) + " round-trip at most " + Measured.ToString(CultureInfo.InvariantCulture) + " rows (measured; one more: " + MeasuredDetail + ")";
            // EditorLimit.Value is present here because Source returns EditorLimit only when
            // HasValue is true. The editor clause leads, and the measured clause follows in
            // parentheses.
            if (Source == TaskCapacitySource.EditorLimit)
            {
                return "at most " + Limit.ToString(CultureInfo.InvariantCulture) + " rows (editor limit, " + EditorSource + " = " +
                    EditorLimit.Value.ToString(CultureInfo.InvariantCulture) + "; " + measured + ")";
            }
            // Here the measured clause leads. An editor limit, if any, is named as larger than the
            // measured count; otherwise the text states that the editor sets no limit.
            return "at most " + Limit.ToString(CultureInfo.InvariantCulture) + " rows: " + measured +
                (EditorLimit.HasValue
                    ? "; the editor limit " + EditorSource + " = " + EditorLimit.Value.ToString(CultureInfo.InvariantCulture) + " is larger"
                    : "; the quest editor enforces no limit of its own");
        }
    }

    // A view over one collection scope of an award. It reads the declared members through the
    // reader's own path and writes back through it, so a row the reader cannot follow is a path
    // that does not exist and neither can be read nor changed. Every member run keeps the index
    // the reader assigned to it: the array and its counter move together, one place at a time.
    internal sealed class TaskCollectionList
    {
        /// <summary>
        /// The root that every path is resolved against. Inserts and removals replace arrays inside
        /// this object rather than editing them in place.
        /// </summary>
        private readonly tasks.AWARD_DATA _award;
        private readonly TaskAwardChildSchema _child;
        private readonly TaskCollectionStructure _structure;
        /// <summary>
        /// Indexes Collection.Scopes and, for record scopes, the structure's ScopeCounts.
        /// </summary>
        private readonly int _scope;
        /// <summary>
        /// The index written into the first "[*]" marker of ArrayPath and of each counter path.
        /// </summary>
        private readonly int _parent;
        /// <summary>
        /// The award scalars that ResetSection clears when the group gains its first row or loses
        /// its last.
        /// </summary>
        private readonly IReadOnlyList<TaskAwardField> _sectionScalars;

        public TaskCollectionList(tasks.AWARD_DATA award, TaskAwardChildSchema child, TaskCollectionStructure structure,
            int scope, int parent, IReadOnlyList<TaskAwardField> sectionScalars)
        {
            _award = award;
            _child = child;
            _structure = structure;
            _scope = scope;
            _parent = parent;
            _sectionScalars = sectionScalars;
        }

        public TaskAwardCollection Collection
        {
            get { return _child.Collection; }
        }

        public bool IsRecords
        {
            get { return Collection.Shape == TaskCollectionShape.Records; }
        }

        /// <summary>
        /// Taken from the runtime type of the array currently stored at ArrayPath. If the path does
        /// not resolve, TaskGraphPath.Get throws InvalidOperationException.
        /// </summary>
        public Type ElementType
        {
            get { return ((Array)TaskGraphPath.Get(_award, ArrayPath)).GetType().GetElementType(); }
        }

        /// <summary>
        /// Cuts the collection path at its last "[*]", then puts the parent index into the first
        /// marker that remains. For example, "a[*].b[*]" with parent 3 becomes "a[*].b" and then
        /// "a[3].b". A path with no "[*]" makes Substring throw.
        /// </summary>
        public string ArrayPath
        {
            get
            {
                string marker = Collection.Path;
                string group = marker.Substring(0, marker.LastIndexOf("[*]", StringComparison.Ordinal));
                return TaskGraphPath.Fix(group, _parent);
            }
        }

        /// <summary>
        /// A record collection always reports that it exists. Otherwise the path must resolve to an
        /// Array, so a missing path, a null value or a non-array value gives false.
        /// </summary>
        public bool Exists
        {
            get
            {
                if (IsRecords) return true;
                object value;
                return TaskGraphPath.TryGet(_award, ArrayPath, out value) && value is Array;
            }
        }

        public int Length
        {
            get
            {
                // The count is the keys' own; the other members of a scope are read under the
                // same indices and are not a copy of it.
                return IsRecords ? KeyArray().Length : ((Array)TaskGraphPath.Get(_award, ArrayPath)).Length;
            }
        }

        // A mirror counter always agrees; a gate counter agrees when it is zero exactly when the
        // group is empty; any other counter must equal the number of rows.
        public string Inconsistency()
        {
            // Returns a description of the first counter that disagrees with the row count, or
            // null when all of them agree. With three rows, a gate counter of 5 agrees, a gate
            // counter of 0 does not, and a plain counter of 2 gives "... = 2 over 3 row(s)".
            int length = Length;
            foreach (KeyValuePair<string, TaskCountRole> count in CountPaths())
            {
                // Convert.ToInt64 accepts any numeric counter type, and a null counter is read as
                // 0.
                long value = Convert.ToInt64(TaskGraphPath.Get(_award, count.Key) ?? 0, CultureInfo.InvariantCulture);
                // The gate test parses as (value == 0) == (length == 0), so a gate agrees whenever
                // its emptiness matches the group's.
                bool agrees = count.Value == TaskCountRole.Mirror
                    || (count.Value == TaskCountRole.Gate
                        ? value == 0 == (length == 0)
                        : value == length);
                if (!agrees) return count.Key + " = " + value.ToString(CultureInfo.InvariantCulture) + " over " + length.ToString(CultureInfo.InvariantCulture) + " row(s)";
            }
            return null;
        }

        /// <summary>
        /// Reads from the group array at ArrayPath; a position outside the array makes GetValue
        /// throw.
        /// </summary>
        public object ElementAt(int position)
        {
            return ((Array)TaskGraphPath.Get(_award, ArrayPath)).GetValue(position);
        }

        /// <summary>
        /// The length is read and Remember runs before anything changes, so the Change holds the
        /// old array and counters. On the first row, ResetSection records and clears the section
        /// scalars. The array is then replaced with a copy one element longer and the counters are
        /// moved. The position must lie between 0 and the current length.
        /// </summary>
        public Change InsertAt(int position, object element)
        {
            if (element == null) throw new ArgumentNullException("element");
            Change change = new Change { Position = position, Inserted = true, Element = element };
            int length = Length;
            Remember(change);
            if (length == 0) ResetSection(change);
            Array array = (Array)TaskGraphPath.Get(_award, ArrayPath);
            TaskGraphPath.Set(_award, ArrayPath, Insert(array, position, element));
            SetCounts(length, length + 1);
            return change;
        }

        /// <summary>
        /// Visits every non-null member column of the scope. A missing value becomes a new instance
        /// of the column's element type, which is zero for numeric columns. Counters move from the
        /// old length to one more. The returned Change holds no element, because the columns
        /// themselves are snapshotted by Remember.
        /// </summary>
        public Change InsertRecordAt(int position, IReadOnlyDictionary<string, object> values, Func<string, bool> stored)
        {
            Change change = new Change { Position = position, Inserted = true };
            int length = Length;
            Remember(change);
            foreach (string member in Collection.Scopes[_scope].Members)
            {
                if (member == null) continue;
                Array array = (Array)TaskGraphPath.Get(_award, member);
                // A column that is not reported stored and does not hold exactly the current rows
                // is a column of defaults and is left untouched.
                if (!IsStored(array, length, member, stored)) continue;
                // A stored column shorter than the current row count is first padded with default
                // values. For instance, a stored column of 1 element over 3 rows grows to 3, then
                // to 4 after the insert, so every column keeps the same row indices.
                array = Pad(array, length);
                object value = values.TryGetValue(member, out object supplied)
                    ? supplied
                    : Activator.CreateInstance(array.GetType().GetElementType());
                TaskGraphPath.Set(_award, member, Insert(array, position, value));
            }
            SetCounts(length, length + 1);
            return change;
        }

        // Removes the row at the position, remembering what it held and the counts it changed.
        public Change RemoveAt(int position)
        {
            Change change = new Change { Position = position };
            int length = Length;
            Remember(change);
            // For records, every member column gives up the value at the position. Values are
            // saved by member index into RecordValues so that Invert can put them back.
            if (IsRecords)
            {
                IReadOnlyList<string> members = Collection.Scopes[_scope].Members;
                change.RecordValues = new object[members.Count];
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i] == null) continue;
                    Array array = (Array)TaskGraphPath.Get(_award, members[i]);
                    // A column too short to hold this row is a column of defaults. It is left
                    // alone, and its slot in RecordValues stays null.
                    if (position >= array.Length) continue;
                    change.RecordValues[i] = array.GetValue(position);
                    TaskGraphPath.Set(_award, members[i], Remove(array, position));
                }
            }
            else
            {
                Array array = (Array)TaskGraphPath.Get(_award, ArrayPath);
                // A group row keeps its element object, which is what InsertAt needs to put it
                // back.
                change.Element = array.GetValue(position);
                TaskGraphPath.Set(_award, ArrayPath, Remove(array, position));
            }
            // Counters move after the arrays change. The section reset follows, so its recorded
            // scalar values are those held just before the group emptied.
            SetCounts(length, length - 1);
            // An emptied group also resets the award's section.
            if (length - 1 == 0) ResetSection(change);
            return change;
        }

        /// <summary>
        /// Writes back the snapshots in order: arrays first, then counters, then section scalars.
        /// The saved arrays still hold their old contents because every change in this class
        /// installs a new array instead of editing the saved one.
        /// </summary>
        public void Restore(Change change)
        {
            foreach (KeyValuePair<string, Array> entry in change.Arrays) TaskGraphPath.Set(_award, entry.Key, entry.Value);
            foreach (KeyValuePair<string, object> count in change.Counts) TaskGraphPath.Set(_award, count.Key, count.Value);
            foreach (KeyValuePair<TaskAwardField, object> scalar in change.Scalars) TaskGraphPath.Set(_award, scalar.Key.Member.Path, scalar.Value);
        }

        // Applies the opposite of a change, then puts back the counts and section values it recorded.
        public void Invert(Change change, Func<string, bool> stored)
        {
            // An insertion is undone by removing at the same position. A removal is undone by
            // inserting the saved element or record values again. The Change objects these calls
            // return are discarded.
            if (change.Inserted)
            {
                RemoveAt(change.Position);
            }
            else if (IsRecords)
            {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
                IReadOnlyList<string> members = Collection.Scopes[_scope].Members;
                // A null saved value is left out, so InsertRecordAt fills that column with its
                // element type's default.
                for (int i = 0; i < members.Count; i++)
                    if (members[i] != null && change.RecordValues[i] != null) values[members[i]] = change.RecordValues[i];
                InsertRecordAt(change.Position, values, stored);
            }
            else
            {
                InsertAt(change.Position, change.Element);
            }
            // After the inverse operation, the counter and scalar values recorded by the original
            // change are written over whatever SetCounts and ResetSection produced, so gate
            // counters and section values come back exactly.
            foreach (KeyValuePair<string, object> count in change.Counts) TaskGraphPath.Set(_award, count.Key, count.Value);
            foreach (KeyValuePair<TaskAwardField, object> scalar in change.Scalars) TaskGraphPath.Set(_award, scalar.Key.Member.Path, scalar.Value);
        }

        // The counters this scope moves, as paths; a record scope has at most its own counter
        // from the structure's scope counts.
        public List<KeyValuePair<string, TaskCountRole>> CountPaths()
        {
            List<KeyValuePair<string, TaskCountRole>> paths = new List<KeyValuePair<string, TaskCountRole>>();
            if (IsRecords)
            {
                // A scope number past the end of ScopeCounts gives a record scope no counter at
                // all.
                string counter = _scope < _structure.ScopeCounts.Count ? _structure.ScopeCounts[_scope] : null;
                if (counter != null) paths.Add(new KeyValuePair<string, TaskCountRole>(counter, TaskCountRole.Count));
                return paths;
            }
            // Every structure counter is used, with its first "[*]" replaced by the parent index.
            // For example, "m_CandItems[*].m_ulAwardItems" with parent 2 becomes
            // "m_CandItems[2].m_ulAwardItems".
            foreach (TaskCountMember count in _structure.Counts)
                paths.Add(new KeyValuePair<string, TaskCountRole>(TaskGraphPath.Fix(count.Path, _parent), count.Role));
            return paths;
        }

        // Resets the award's scalar section on the first row and on an empty group, recording the
        // old values so the change is reversed whole. A scalar's raw twin count is recorded and
        // reset with it.
        private void ResetSection(Change change)
        {
            // Each scalar's old value is recorded before it is replaced with a new instance of its
            // member type, which is zero for numeric types.
            foreach (TaskAwardField scalar in _sectionScalars)
            {
                object old = TaskGraphPath.Get(_award, scalar.Member.Path);
                change.Scalars.Add(new KeyValuePair<TaskAwardField, object>(scalar, old));
                TaskGraphPath.Set(_award, scalar.Member.Path, Activator.CreateInstance(scalar.Member.Type));
                string twin = scalar.Evidence.RawTwin;
                object count;
                // A twin count is recorded and reset only when its path resolves to a non-null
                // value. It goes into Counts so that Restore and Invert write it back along with
                // the counters.
                if (twin != null && TaskGraphPath.TryGet(_award, twin, out count) && count != null)
                {
                    change.Counts.Add(new KeyValuePair<string, object>(twin, count));
                    TaskGraphPath.Set(_award, twin, Activator.CreateInstance(count.GetType()));
                }
            }
        }

        /// <summary>
        /// Snapshots the counter values and the array references before any change. It keeps
        /// references, not copies, which is enough because later steps only install new arrays.
        /// Record scopes snapshot every non-null member column, and groups snapshot the single
        /// array.
        /// </summary>
        private void Remember(Change change)
        {
            foreach (KeyValuePair<string, TaskCountRole> count in CountPaths())
                change.Counts.Add(new KeyValuePair<string, object>(count.Key, TaskGraphPath.Get(_award, count.Key)));
            if (IsRecords)
            {
                foreach (string member in Collection.Scopes[_scope].Members)
                    if (member != null)
                        change.Arrays.Add(new KeyValuePair<string, Array>(member, (Array)TaskGraphPath.Get(_award, member)));
            }
            else
            {
                change.Arrays.Add(new KeyValuePair<string, Array>(ArrayPath, (Array)TaskGraphPath.Get(_award, ArrayPath)));
            }
        }

        /// <summary>
        /// Sets each counter to the new length, converted back to the counter's own runtime type,
        /// or to int when the counter reads null. A length beyond that type's range makes
        /// Convert.ChangeType throw OverflowException.
        /// </summary>
        private void SetCounts(int oldLength, int newLength)
        {
            foreach (KeyValuePair<string, TaskCountRole> count in CountPaths())
            {
                object current = TaskGraphPath.Get(_award, count.Key);
                long existing = Convert.ToInt64(current ?? 0, CultureInfo.InvariantCulture);
                long target = newLength;
                // A gate counter holding a value other than the old length keeps it while the
                // group stays non-empty.
                if (count.Value == TaskCountRole.Gate && newLength > 0 && existing != 0 && existing != oldLength) target = existing;
                Type type = current == null ? typeof(int) : current.GetType();
                TaskGraphPath.Set(_award, count.Key, Convert.ChangeType(target, type, CultureInfo.InvariantCulture));
            }
        }

        private Array KeyArray()
        {
            // The scope's first member is the key column, and its length is the row count of the
            // whole scope.
            return (Array)TaskGraphPath.Get(_award, Collection.Scopes[_scope].Members[0]);
        }

        // A column takes the new row when the caller reports it stored or when it already holds
        // exactly the current, non-empty rows.
        private static bool IsStored(Array array, int oldLength, string member, Func<string, bool> stored)
        {
            // With no existing rows only the caller's predicate decides. Over 3 rows, a column of
            // length 3 takes the new row even when the predicate says no.
            return stored(member) || (oldLength > 0 && array.Length == oldLength);
        }

        private static Array Pad(Array array, int length)
        {
            // Never truncates. An array at least as long as required is returned as it is, and a
            // shorter one is copied into a longer array whose extra slots hold defaults.
            if (array.Length >= length) return array;
            Array padded = Array.CreateInstance(array.GetType().GetElementType(), length);
            Array.Copy(array, padded, array.Length);
            return padded;
        }

        /// <summary>
        /// Builds an array one element longer, copies the prefix, places the element, and copies
        /// the rest shifted by one. For example, [a,b,c] with x inserted at 1 becomes [a,x,b,c]. A
        /// position outside 0 to Length makes Array.Copy throw.
        /// </summary>
        private static Array Insert(Array array, int position, object element)
        {
            Array grown = Array.CreateInstance(array.GetType().GetElementType(), array.Length + 1);
            Array.Copy(array, 0, grown, 0, position);
            grown.SetValue(element, position);
            Array.Copy(array, position, grown, position + 1, array.Length - position);
            return grown;
        }

        /// <summary>
        /// [a,b,c] with position 1 removed becomes [a,c]. An empty array makes CreateInstance throw
        /// on the negative length.
        /// </summary>
        private static Array Remove(Array array, int position)
        {
            Array shrunk = Array.CreateInstance(array.GetType().GetElementType(), array.Length - 1);
            Array.Copy(array, 0, shrunk, 0, position);
            Array.Copy(array, position + 1, shrunk, position, array.Length - position - 1);
            return shrunk;
        }

        /// <summary>
        /// One undoable edit. Element is used only for groups, and RecordValues only for records,
        /// aligned with the scope's Members. Counts holds counter and twin values from before the
        /// edit, Scalars holds the section values, and Arrays holds the array references replaced.
        /// </summary>
        internal sealed class Change
        {
            public int Position;
            public bool Inserted;
            public object Element;
            public object[] RecordValues;
            public List<KeyValuePair<string, object>> Counts = new List<KeyValuePair<string, object>>();
            public List<KeyValuePair<TaskAwardField, object>> Scalars = new List<KeyValuePair<TaskAwardField, object>>();
            public List<KeyValuePair<string, Array>> Arrays = new List<KeyValuePair<string, Array>>();
        }
    }

    // A member path is the reader's own spelling, scalar navigation by "." and array navigation
    // by "[n]"; a "[*]" marker is fixed to the index of the parent group.
    internal static class TaskGraphPath
    {
        // Replaces the first "[*]" marker of the path with the parent's index.
        public static string Fix(string path, int parent)
        {
            // Only the first marker changes, so "a[*].b[*]" with parent 4 becomes "a[4].b[*]".
            int marker = path.IndexOf("[*]", StringComparison.Ordinal);
            if (marker >= 0) return path.Substring(0, marker) + "[" + parent.ToString(CultureInfo.InvariantCulture) + "]" + path.Substring(marker + 3);
            return path;
        }

        /// <summary>
        /// A path that does not resolve throws InvalidOperationException. A path that resolves to a
        /// null member returns null.
        /// </summary>
        public static object Get(object root, string path)
        {
            object value;
            if (!TryGet(root, path, out value)) throw new InvalidOperationException("Path " + path + " does not exist in " + root.GetType().Name + ".");
            return value;
        }

        /// <summary>
        /// Splits at '.' and steps through each segment. A null value before the last segment gives
        /// false, while a null final value gives true with a null result.
        /// </summary>
        public static bool TryGet(object root, string path, out object value)
        {
            value = null;
            object current = root;
            foreach (string segment in path.Split('.'))
            {
                if (current == null) return false;
                if (!Step(current, segment, out current)) return false;
            }
            value = current;
            return true;
        }

        /// <summary>
        /// The owner is found with Get on everything before the last dot, and a missing or null
        /// owner throws. A bracketed last segment writes into the existing array in place using
        /// only its first index. Otherwise the member's setter is invoked.
        /// </summary>
        public static void Set(object root, string path, object value)
        {
            int dot = path.LastIndexOf('.');
            object owner = dot < 0 ? root : Get(root, path.Substring(0, dot)) ?? throw new InvalidOperationException("Path " + path + " has no owner.");
            string last = dot < 0 ? path : path.Substring(dot + 1);
            int bracket = last.IndexOf('[');
            if (bracket >= 0)
            {
                Array array = (Array)Member(owner, last.Substring(0, bracket)).Get.Invoke(owner);
                array.SetValue(value, Index(last, bracket));
            }
            else
            {
                Member(owner, last).Set.Invoke(owner, value);
            }
        }

        /// <summary>
        /// Finds the member by exact name and reads it, then follows each "[n]" in turn. A
        /// non-array value, a negative index or an index past the end gives false instead of
        /// throwing.
        /// </summary>
        private static bool Step(object current, string segment, out object next)
        {
            next = null;
            int bracket = segment.IndexOf('[');
            string name = bracket < 0 ? segment : segment.Substring(0, bracket);
            ParserMember found = Find(current.GetType(), name);
            if (found == null) return false;
            object value = found.Get.Invoke(current);
            while (bracket >= 0)
            {
                int index = Index(segment, bracket);
                Array array = value as Array;
                if (array == null || index < 0 || index >= array.Length) return false;
                value = array.GetValue(index);
                // Looks for the next '[' after the current ']', so a segment such as "x[1][0]"
                // indexes twice.
                bracket = segment.IndexOf('[', segment.IndexOf(']', bracket));
            }
            next = value;
            return true;
        }

        private static int Index(string segment, int bracket)
        {
            int close = segment.IndexOf(']', bracket);
            // A marker that was never replaced, such as "[*]", makes int.Parse throw
            // FormatException, so TryGet throws on such a path rather than returning false.
            return int.Parse(segment.Substring(bracket + 1, close - bracket - 1), CultureInfo.InvariantCulture);
        }

        private static ParserMember Member(object owner, string name)
        {
            return Find(owner.GetType(), name) ?? throw new InvalidOperationException(owner.GetType().Name + " has no member " + name + ".");
        }

        /// <summary>
        /// A linear, case-sensitive scan of the type's parser members that returns the first member
        /// with a matching name.
        /// </summary>
        private static ParserMember Find(Type type, string name)
        {
            foreach (ParserMember member in ParserMembers.Of(type))
                if (string.Equals(member.Name, name, StringComparison.Ordinal)) return member;
            return null;
        }
    }

    // Spellings the reader accepts for a declared member, reachable without renaming the column a
    // descriptor is published under; an alias is a spelling, never a second column.
    public static class TaskFieldAliases
    {
        /// <summary>
        /// The embedded resource that Load reads as rows of four columns.
        /// </summary>
        internal const string Resource = "PRISAREN.Mcp.Tasks.task-field-aliases.tsv";

        /// <summary>
        /// Load runs once on first access. Because Lazy caches a failure from its factory, an
        /// exception from a malformed resource is raised again on every later access.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<TaskFieldAlias>> Loaded =
            new Lazy<IReadOnlyList<TaskFieldAlias>>(Load);

        public static IReadOnlyList<TaskFieldAlias> Legacy { get { return Loaded.Value; } }

        // The spelling the facets fold and the path resolver reads a member by: the index
        // notation that binds the value to one award, and never part of the name itself.
        public static string MemberSpelling(string member)
        {
            if (member == null) throw new ArgumentNullException("member");
            // Removes every "[*]", so "m_CandItems[*].m_ulAwardItems" becomes
            // "m_CandItems.m_ulAwardItems". Numeric indices are left in place.
            return member.Replace("[*]", string.Empty);
        }

        internal static PRISAREN.Mcp.Abstractions.PrisarenColumn Attach(PRISAREN.Mcp.Abstractions.PrisarenColumn column, string table, IEnumerable<string> members)
        {
            List<string> aliases = new List<string>();
            // Member spellings come first, followed by the resource aliases whose table and column
            // match exactly. Duplicates are not removed, and a column with no aliases is returned
            // unchanged.
            if (members != null) foreach (string member in members) aliases.Add(MemberSpelling(member));
            foreach (TaskFieldAlias alias in Loaded.Value)
                if (string.Equals(alias.Table, table, StringComparison.Ordinal) && string.Equals(alias.Column, column.Name, StringComparison.Ordinal))
                    aliases.Add(alias.Alias);
            return aliases.Count == 0 ? column : column.WithAliases(aliases);
        }

        private static IReadOnlyList<TaskFieldAlias> Load()
        {
            List<TaskFieldAlias> aliases = new List<TaskFieldAlias>();
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each row is read as table, column, alias and reason, in that order, matching
            // TaskFieldAlias's constructor. The column and alias must be non-empty and the reason
            // non-blank, while an empty table is accepted.
            foreach (string[] row in TaskFieldResources.Rows(Resource, 4))
            {
                if (row[1].Length == 0 || row[2].Length == 0) throw new InvalidOperationException("Malformed line in " + Resource + ": " + string.Join("\t", row));
                if (row[3].Trim().Length == 0) throw new InvalidOperationException("Alias " + row[0] + "." + row[2] + " has no reason.");
                // Rows are keyed by table and alias, ignoring case. The same alias on two columns
                // of one table, or two spellings that differ only in case, stop the load.
                if (!keys.Add(row[0] + "\t" + row[2])) throw new InvalidOperationException("Duplicate alias " + row[0] + "." + row[2] + " in " + Resource + ".");
                aliases.Add(new TaskFieldAlias(row[0], row[1], row[2], row[3]));
            }
            return aliases;
        }
    }

    // An alternative spelling of a member the reader accepts beside the catalog's own.
    public sealed class TaskFieldAlias
    {
        internal TaskFieldAlias(string table, string column, string alias, string reason)
        {
            Table = table;
            Column = column;
            Alias = alias;
            Reason = reason;
        }

        public string Table { get; }
        public string Column { get; }
        public string Alias { get; }
        public string Reason { get; }
    }

    // One member of one shipped type as measured, paths spelled as the reader itself spells them.
    public sealed class TaskFieldMeasurement
    {
        /// <summary>
        /// Conditional defaults to false, and every string is stored exactly as passed, null
        /// included.
        /// </summary>
        internal TaskFieldMeasurement(string path, string member, TaskFieldState state, string detail, string twinOf, string rawTwin,
            bool conditional = false)
        {
            Conditional = conditional;
            Path = path;
            Member = member;
            State = state;
            Detail = detail;
            TwinOf = twinOf;
            RawTwin = rawTwin;
        }

        public string Path { get; }
        public string Member { get; }
        public TaskFieldState State { get; }
        public string Detail { get; }
        public string TwinOf { get; }
        public string RawTwin { get; }
        public bool Conditional { get; }
    }

    /// <summary>
    /// Measurement results for one version, with the reason it was blocked, if any, and the time
    /// the measurement took. The dictionary is kept by reference, so Fields is a live view of its
    /// values.
    /// </summary>
    public sealed class TaskVersionEvidence
    {
        private readonly Dictionary<string, TaskFieldMeasurement> _fields;

        internal TaskVersionEvidence(int version, string blockedReason, Dictionary<string, TaskFieldMeasurement> fields, TimeSpan cost)
        {
            Version = version;
            BlockedReason = blockedReason;
            _fields = fields;
            MeasurementCost = cost;
        }

        public int Version { get; }

        public string BlockedReason { get; }

        public TimeSpan MeasurementCost { get; }

        public IReadOnlyCollection<TaskFieldMeasurement> Fields { get { return _fields.Values; } }

        public TaskFieldMeasurement Find(string path)
        {
            // A null path throws. An unknown path returns null, and the lookup uses whatever
            // comparer the passed dictionary was built with.
            if (path == null) throw new ArgumentNullException("path");
            TaskFieldMeasurement found;
            return _fields.TryGetValue(path, out found) ? found : null;
        }

        public TaskFieldState StateOf(string path)
        {
            TaskFieldMeasurement found = Find(path);
            // Unlike Find, an unknown path throws ArgumentException instead of yielding a default
            // state.
            return found == null ? throw new ArgumentException("No such member path on the measured type: " + path, "path") : found.State;
        }
    }
}
