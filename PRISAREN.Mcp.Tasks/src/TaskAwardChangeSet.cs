using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One insert or removal of a row of an award collection table: the award twin of TaskRootOp.
    /// </summary>
    internal sealed class TaskStructureOp
    {
        public TaskStructureOp(int questId, PrisarenOperationKind kind, TaskAwardChildSchema child, string awardPath,
            int scope, int parent)
        {
            QuestId = questId; Kind = kind; Child = child; AwardPath = awardPath; Scope = scope; Parent = parent;
        }

        public int QuestId { get; }
        public PrisarenOperationKind Kind { get; }
        public TaskAwardChildSchema Child { get; }

        /// <summary>The award block the row belongs to, e.g. /success/items/2.</summary>
        public string AwardPath { get; }

        /// <summary>The index of the stored list in the collection's scopes; 0 without a scope column.</summary>
        public int Scope { get; }

        /// <summary>The index of the enclosing entry of a two-level collection, or -1.</summary>
        public int Parent { get; }
        public int? RequestedIndex { get; set; }
        public int Index { get; set; } = -1;
        public int Anchor { get; set; } = -1;
        public IReadOnlyList<PrisarenFieldValue> Values { get; set; } = new PrisarenFieldValue[0];
        public string Guard { get; set; }
        public bool Prepared { get; set; }

        /// <summary>The name of the stored list in the scope column; null when the collection has none.</summary>
        public string ScopeName
        {
            get { return Child.Collection.ScopeColumn == null ? null : Child.Collection.Scopes[Scope].Name; }
        }

        /// <summary>The key cells of the row this operation addresses.</summary>
        public IReadOnlyList<PrisarenValue> KeyValues()
        {
            // Keys follow the table's key order: quest id, award path, the scope name when the
            // collection has a scope column, the enclosing entry's index for a two-level
            // collection, then the row index.
            var keys = new List<PrisarenValue> { PrisarenValue.FromInt64(QuestId), PrisarenValue.FromString(AwardPath) };
            if (Child.Collection.ScopeColumn != null) keys.Add(PrisarenValue.FromString(ScopeName));
            if (Child.Collection.IndexColumns.Count > 1) keys.Add(PrisarenValue.FromInt64(Parent));
            keys.Add(PrisarenValue.FromInt64(Index));
            return keys;
        }
    }

    /// <summary>
    /// The staged award-collection edits of one plan, and the positions of every list the plan has
    /// rewritten, so that later statements keep naming rows as the loaded document has them.
    /// </summary>
    public sealed class TaskAwardChangeSet
    {
        private const string GuardPrefix = "new:";

        private readonly Dictionary<string, ListState> _lists = new Dictionary<string, ListState>(StringComparer.Ordinal);
        private readonly List<TaskStructureOp> _staged = new List<TaskStructureOp>();

        internal void Stage(TaskStructureOp op)
        {
            _staged.Add(op);
        }

        /// <summary>The staged operations on one quest, in staging order.</summary>
        internal IEnumerable<TaskStructureOp> OfQuest(int questId)
        {
            return _staged.FindAll(op => op.QuestId == questId);
        }

        internal TaskAwardChangeSet CopyPositions()
        {
            var clone = new TaskAwardChangeSet();
            // The list states are cloned, so a trial pass on the copy leaves these positions alone.
            foreach (KeyValuePair<string, ListState> pair in _lists)
                clone._lists[pair.Key] = pair.Value.Clone();
            return clone;
        }

        internal void Adopt(TaskAwardChangeSet positions)
        {
            // The other set's state objects are taken over as they are, not cloned.
            _lists.Clear();
            foreach (KeyValuePair<string, ListState> pair in positions._lists)
                _lists[pair.Key] = pair.Value;
        }

        /// <summary>The list's state, or null while the plan has not rewritten it.</summary>
        internal ListState Peek(string key)
        {
            ListState state;
            return _lists.TryGetValue(key, out state) ? state : null;
        }

        /// <summary>The list's state, created with the given original length on first touch.</summary>
        internal ListState Touch(string key, int length)
        {
            ListState state;
            if (!_lists.TryGetValue(key, out state))
            {
                state = new ListState(length);
                _lists[key] = state;
            }
            return state;
        }

        internal static string Key(int questId, string awardPath, string table, int scope, int parent)
        {
            // Quest 42, block /success, table "Task_Award_Items", scope 0, entry 3 gives
            // "42|/success|task_award_items|0|3".
            return questId.ToString(CultureInfo.InvariantCulture) + "|" + awardPath + "|" + table.ToLowerInvariant()
                   + "|" + scope.ToString(CultureInfo.InvariantCulture) + "|" + parent.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The guard of a row a plan adds: the original position it goes before (-1 appends) and a
        /// number that tells two new rows apart, e.g. "new:2:5".
        /// </summary>
        internal static string Guard(int anchor, int sequence)
        {
            return GuardPrefix + anchor.ToString(CultureInfo.InvariantCulture) + ":" + sequence.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryReadGuard(string guard, out int anchor)
        {
            anchor = -1;
            if (guard == null || !guard.StartsWith(GuardPrefix, StringComparison.Ordinal)) return false;
            string[] parts = guard.Substring(GuardPrefix.Length).Split(':');
            int sequence;
            return parts.Length == 2
                   && int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out anchor)
                   && int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out sequence);
        }

        /// <summary>Whether a locator names a row a plan added, which has no position in the loaded document.</summary>
        internal static bool IsNewRow(PrisarenRecordLocator locator)
        {
            int anchor;
            return locator != null && TryReadGuard(locator.Guard, out anchor);
        }

        /// <summary>
        /// The rows of one list as a plan has reshaped it: the loaded rows keep their original
        /// position as plan index, rows the plan adds get the plan indices after them.
        /// </summary>
        internal sealed class ListState
        {
            private readonly List<Entry> _order;

            public ListState(int originalLength)
            {
                Original = originalLength;
                _order = new List<Entry>(originalLength);
                for (int i = 0; i < originalLength; i++)
                    _order.Add(new Entry(i, i, null));
            }

            private ListState(int original, int appended, List<Entry> order)
            {
                Original = original;
                Appended = appended;
                _order = order;
            }

            /// <summary>The length of the list as loaded.</summary>
            public int Original { get; }

            /// <summary>How many plan indices the plan has given to rows it added.</summary>
            public int Appended { get; private set; }

            /// <summary>The rows in their present order.</summary>
            public IReadOnlyList<Entry> Order { get { return _order; } }

            /// <summary>Where the row with this plan index sits now; -1 when it is gone.</summary>
            public int PositionOfPlanIndex(int planIndex)
            {
                for (int i = 0; i < _order.Count; i++)
                    if (_order[i].PlanIndex == planIndex) return i;
                return -1;
            }

            /// <summary>Where the loaded row at this position sits now; -1 when it is gone or never was.</summary>
            public int PositionOfOriginal(int original)
            {
                if (original < 0) return -1;
                for (int i = 0; i < _order.Count; i++)
                    if (_order[i].Original == original) return i;
                return -1;
            }

            public void RemoveAt(int position)
            {
                _order.RemoveAt(position);
            }

            /// <summary>
            /// Where a row anchored before the loaded row <paramref name="anchor"/> goes now: before
            /// that row, or where it stood when it is gone, after the rows added before it earlier;
            /// -1 appends.
            /// </summary>
            public int InsertPosition(int anchor)
            {
                if (anchor < 0) return _order.Count;
                for (int i = 0; i < _order.Count; i++)
                {
                    Entry entry = _order[i];
                    int added;
                    // The first loaded row at or past the anchor, the first row added before a
                    // later loaded row, or the first appended row comes after the new one.
                    if (entry.Original >= anchor) return i;
                    if (entry.Original < 0 && (!TryReadGuard(entry.Guard, out added) || added < 0 || added > anchor)) return i;
                }
                return _order.Count;
            }

            /// <summary>
            /// Records a row added at <paramref name="position"/>. A fresh row gets the next plan
            /// index and a new guard; a prepared row keeps the ones it was prepared with.
            /// </summary>
            public Entry Insert(int anchor, int position, int? planIndex, string guard)
            {
                int index = planIndex ?? Original + Appended;
                if (index >= Original + Appended) Appended = index - Original + 1;
                var entry = new Entry(index, -1, guard ?? TaskAwardChangeSet.Guard(anchor, index));
                _order.Insert(position, entry);
                return entry;
            }

            public ListState Clone()
            {
                return new ListState(Original, Appended, new List<Entry>(_order));
            }
        }

        /// <summary>
        /// One row of a list state: its plan index, its loaded position (-1 for a row the plan
        /// added) and the guard of an added row.
        /// </summary>
        internal sealed class Entry
        {
            public Entry(int planIndex, int original, string guard)
            {
                PlanIndex = planIndex;
                Original = original;
                Guard = guard;
            }

            public int PlanIndex { get; }
            public int Original { get; }
            public string Guard { get; }
        }
    }
}
