using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks;

// One staged operation against the quest's kao talk tables. A record carries its staged
// cell in KeyValues so it can be identified from its locator alone; the exact cells and
// plan are kept here as well.
internal sealed class TaskTalkOp
{
    public TaskTalkOp(int questId, string table, PrisarenOperationKind kind, int talk, int window, int option)
    {
        QuestId = questId;
        Table = table;
        Kind = kind;
        Talk = talk;
        Window = window;
        Option = option;
    }

    public int QuestId { get; }

    public string Table { get; }

    public PrisarenOperationKind Kind { get; }

    public IReadOnlyList<PrisarenValue> KeyValues { get; set; } = Array.Empty<PrisarenValue>();

    public int Talk { get; }

    public int Window { get; }

    public int Option { get; }

    // The planned shape, for table-4 operations; null for table 6.
    public TaskTalkPlan Plan { get; set; }

    // The index actually written, for table 4 -- the leftmost live option may lie before the
    // planned one. Null until known, and for table 6.
    public int? StagedParam { get; set; }

    // The locator guard this operation was staged under, remembered so a change set can be
    // asked which operation a given record belongs to.
    public string Guard { get; set; }

    public bool Matches(PrisarenRecordLocator locator, PrisarenOperationKind kind)
    {
        // The table name is compared case-insensitively, but the guard must match exactly. A count
        // mismatch is rejected here so the positional loop below never indexes past the locator's
        // list.
        if (locator == null || kind != Kind
            || !string.Equals(locator.Table, Table, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(locator.Guard, Guard, StringComparison.Ordinal)
            || KeyValues.Count != locator.KeyValues.Count)
        {
            return false;
        }

        // Key values are compared pairwise in order, so the same values in a different order do
        // not match.
        for (var i = 0; i < KeyValues.Count; i++)
        {
            if (!KeyValues[i].Equals(locator.KeyValues[i]))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Staged kao talk edits for one provider within a session, applied together. The
/// counterpart to TaskAwardChangeSet for the talk tables.
/// </summary>
public sealed class TaskTalkChangeSet
{
    private readonly List<TaskTalkOp> _ops = new List<TaskTalkOp>();
    // Option-table row lists, one per kao window, keyed by questId * 256 + talk. The table-4
    // counterpart to TaskAwardChangeSet's row-list ledger: one record covers a whole window.
    private readonly Dictionary<long, TaskAwardChangeSet.ListState> _windows =
        new Dictionary<long, TaskAwardChangeSet.ListState>();
    private int _sequence;

    public int StagedCount => _ops.Count;

    public void Discard(PrisarenPreparedRecord record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        // Every matching op is removed, not just the first. A record that matches nothing leaves
        // the set unchanged. The window row lists are not touched.
        _ops.RemoveAll(op => op.Matches(record.Locator, record.Kind));
    }

    // The window's row list, created on first touch.
    internal TaskAwardChangeSet.ListState TouchWindows(int questId, int talk, int originalLength)
    {
        var key = WindowKey(questId, talk);
        if (!_windows.TryGetValue(key, out var state))
        {
            // originalLength is used only when the window is first touched. Later calls get the
            // existing state and their length argument is ignored.
            state = new TaskAwardChangeSet.ListState(originalLength);
            _windows[key] = state;
        }

        return state;
    }

    internal TaskAwardChangeSet.ListState PeekWindows(int questId, int talk)
    {
        return _windows.TryGetValue(WindowKey(questId, talk), out var state) ? state : null;
    }

    // The position a planned option occupies in the window as already staged -- its planned
    // index, or where an earlier operation's reshuffle moved it. The planned index itself when
    // nothing is staged for that window.
    internal int WindowPosition(int questId, int talk, int planIndex)
    {
        var state = PeekWindows(questId, talk);
        return state == null ? planIndex : state.PositionOfPlanIndex(planIndex);
    }

    // Where a window slot's original row now sits -- its index, while nothing has been staged
    // for the window. What a choice addresses stays the row it rendered.
    internal int OriginalWindowPosition(int questId, int talk, int planIndex)
    {
        var state = PeekWindows(questId, talk);
        return state == null ? planIndex : state.PositionOfOriginal(planIndex);
    }

    private static long WindowKey(int questId, int talk)
    {
        // Only the low 8 bits of talk reach the key, so talk values that differ by a multiple of
        // 256 share a window entry. For example, questId 3 and talk 5 give 3 * 256 + 5 = 773.
        return ((long)questId << 8) | ((uint)talk & 0x0FFu);
    }

    // The counter disambiguates two new slots staged in one change set.
    internal string NextGuard()
    {
        // The post-increment gives each call a distinct sequence number within this change set.
        return TaskAwardChangeSet.Guard(-1, _sequence++);
    }

    internal void Stage(TaskTalkOp op)
    {
        if (op == null)
        {
            throw new ArgumentNullException(nameof(op));
        }

        // Ops are kept in staging order with no duplicate check. OptionPosition and Of rely on
        // that order.
        _ops.Add(op);
    }

    internal IReadOnlyList<TaskTalkOp> Of(int questId)
    {
        // The result is a fresh list in staging order. Changing it does not affect the staged ops.
        var list = new List<TaskTalkOp>();
        foreach (var op in _ops)
        {
            if (op.QuestId == questId)
            {
                list.Add(op);
            }
        }

        return list;
    }

    // Table-4 overwrites reshuffle their window's row list, so an operation's target moves
    // once an earlier overwrite on the same window has acted. This is where the planned
    // option now sits among that window's already-staged, still-unapplied overwrites.
    public int OptionPosition(int questId, int talk, int window, int planIndex)
    {
        var before = 0;
        foreach (var op in _ops)
        {
            // Only overwrites in the same quest, talk and window count. Ops with a negative Option
            // never shift anything.
            if (op.QuestId != questId || op.Talk != talk || op.Window != window
                || op.Kind != PrisarenOperationKind.Overwrite || op.Option < 0)
            {
                continue;
            }

            // An overwrite already staged for this exact option claims it, so -1 tells the caller
            // the planned option has no free position.
            if (op.Option == planIndex)
            {
                return -1;
            }

            // Each staged overwrite of a lower planned option shifts this one left by one. For
            // example, planIndex 5 with overwrites staged at options 1 and 3 gives 5 - 2 = 3.
            if (op.Option < planIndex)
            {
                before++;
            }
        }

        return planIndex - before;
    }
}

/// <summary>
/// Receipt for applying a task's staged talk edits.
/// </summary>
public sealed class TaskTalkApplyReceipt
{
    internal TaskTalkApplyReceipt(PrisarenRecordLocator locator, PrisarenOperationKind kind,
        bool applied, TaskTalkReceipt talk, TaskTextWriteReceipt text)
    {
        Locator = locator;
        Kind = kind;
        Applied = applied;
        Talk = talk;
        Text = text;
    }

    public PrisarenRecordLocator Locator { get; }

    public PrisarenOperationKind Kind { get; }

    public bool Applied { get; }

    public TaskTalkReceipt Talk { get; }

    public TaskTextWriteReceipt Text { get; }
}
