/*
 * Plans, checks and applies edits to the child lists of a quest record: it inserts and deletes
 * rows and updates cells, with one cached instance for each layout version. Before an edit touches
 * anything live, it runs on a draft read back from a real serialization. The draft is then
 * written, re-read and compared with an expected image derived from the pre-edit image, and the
 * edit is undone on the re-read copy to prove the original bytes come back. Prepare stages inserts
 * and deletes in a change set, and a later statement replays the earlier staged ones on its own
 * draft, so every position names a row as the loaded document has it. ApplyRecord repeats that
 * verification, executes on the live quest, requires the live bytes to equal the verified draft's,
 * and undoes the edit if they differ. Each list's row capacity is measured once by binary search
 * over trial quests and then cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using PRISAREN.Mcp.Abstractions;
namespace PRISAREN.Mcp.Tasks {
  /// <summary>
  /// Instances come only from For, because the constructor is private; one instance per version is
  /// shared by every caller, so its state is limited to the concurrent capacity cache.
  /// </summary>
  public sealed class TaskRootCollectionsMutator {
    /// <summary>
    /// Keyed by layout version. GetOrAdd may build a spare instance under contention, but only one
    /// is kept for each version.
    /// </summary>
    static readonly ConcurrentDictionary<int, TaskRootCollectionsMutator> Cache = new ConcurrentDictionary<int, TaskRootCollectionsMutator>();

    /// <summary>
    /// Finding code that Findings reports when an insert sets a list's gate member that was unset
    /// before.
    /// </summary>
    public const string GateSetFinding = "TASK_LIST_GATE_SET";

    /// <summary>
    /// Finding code for a derived total member whose value changes because rows were added, removed
    /// or edited; it is used by ExpectTotals and Findings.
    /// </summary>
    public const string TotalsFinding = "TASK_LIST_TOTALS_RECOUNTED";

    /// <summary>
    /// Finding code for a section scalar that goes back to zero or false when its list becomes
    /// empty.
    /// </summary>
    public const string SectionFinding = "TASK_LIST_SECTION_RESET";

    /// <summary>
    /// Tables opened with structural write access for this instance's version; every schema lookup
    /// goes through them.
    /// </summary>
    readonly TaskRootTables _tables;
    /// <summary>
    /// Measured capacities keyed by table name, "|" and list index, so list 1 of a table caches
    /// under its name followed by "|1". Each entry is measured once by Measure.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCollectionCapacity> _capacities = new ConcurrentDictionary<string, TaskCollectionCapacity>(StringComparer.Ordinal);

    TaskRootCollectionsMutator(TaskRootTables tables) { _tables = tables; }

    public static TaskRootCollectionsMutator For(int version) {
      // The factory receives the key as v, so the tables match the requested version.
      return Cache.GetOrAdd(version, v => new TaskRootCollectionsMutator(TaskRootTables.For(v, TaskAwardWriteAccess.Structural)));
    }

    public int Version { get { return _tables.Version; } }
    public TaskRootTables Tables { get { return _tables; } }

    public bool Handles(string table) { return _tables.Handles(table); }

    /// <summary>
    /// Throws through RequireChild when the table is not a known collection table of this version.
    /// </summary>
    public string InsertExample(string table) { return Example(RequireChild(table)); }

    static string Example(TaskRootChildSchema child) {
      var columns = new List<string> { "quest_id" };
      var values = new List<string> { "14302" };
      // Picks the first list that is present and carries no structure refusal. If every list fails
      // that test, usable stays 0 and the example still names list 0.
      int usable = 0;
      for (int i = 0; i < child.Lists.Count; i++) {
        if (child.Lists[i].Present && child.Lists[i].StructureRefusal == null) { usable = i; break; }
      }
      // The scope column appears only for collections that store rows in more than one named list,
      // and its value must name the chosen list.
      if (child.Collection.ScopeColumn != null) {
        columns.Add(child.Collection.ScopeColumn);
        values.Add("'" + child.Collection.Lists[usable].Scope + "'");
      }
      int shown = 0;
      foreach (TaskRootPublishedField field in child.Fields) {
        // Shows at most two writable fields, and only those belonging to the chosen list's scope,
        // which keeps the example short and keeps it insertable into that list.
        if (shown == 2 || !field.Writable || !string.Equals(field.Scope, child.ScopeName(usable), StringComparison.Ordinal)) continue;
        columns.Add(field.Column);
        // The sample value follows the field's value kind: true for Boolean, 0.5 for Double, and 1
        // for everything else.
        values.Add(field.Binding.Leaf.ValueKind == PrisarenValueKind.Boolean ? "true" : field.Binding.Leaf.ValueKind == PrisarenValueKind.Double ? "0.5" : "1");
        shown++;
      }
      // With a scope column and two shown fields, the result reads like "INSERT INTO t (quest_id,
      // s, a, b) VALUES (14302, 'x', 1, true)", followed by the rule for the index column.
      return "For example: INSERT INTO " + child.Table.Name + " (" + string.Join(", ", columns.ToArray()) + ") VALUES (" + string.Join(", ", values.ToArray()) + "); leave " + child.Collection.IndexColumn + " out to append, or give the position of the existing row the new one goes before.";
    }

    public TaskCollectionCapacity Capacity(string table, string scope = null) {
      TaskRootChildSchema child = RequireChild(table);
      // ListIndex throws a stale-record error that lists the known scopes when the scope names no
      // list.
      int list = ListIndex(child, scope);
      // A missing list, or one that refuses structural edits, throws before any costly measurement
      // starts.
      RequireStructure(child, list);
      return CapacityOf(child, list);
    }

    TaskCollectionCapacity CapacityOf(TaskRootChildSchema child, int list) {
      // A measurement serializes and re-reads many trial quests. GetOrAdd may run Measure twice
      // under contention, but a single result is kept for each table and list.
      return _capacities.GetOrAdd(child.Table.Name + "|" + list.ToString(CultureInfo.InvariantCulture), key => Measure(child, list));
    }

    /// <summary>
    /// Finds the largest row count of one list that survives a write, read and rewrite on this
    /// version. tryLength returns null when a given length round-trips and otherwise returns the
    /// reason it fails.
    /// </summary>
    TaskCollectionCapacity Measure(TaskRootChildSchema child, int list) {
      var lst = child.Lists[list];
      var declared = lst.Declared;
      var scope = child.ScopeName(list);
      // The editor limit is only reported in the result; it does not bound the search below.
      int? editorLimit = declared.EditorLimit == null ? (int?)null : declared.EditorLimit(Version);
      Func<int, string> tryLength = length => {
        try {
          var quest = new tasks.ATaskTempl();
          // A list whose count lives in a special parameter needs that parameter present on the
          // trial quest, or the reader would have no count to follow.
          if (declared.CountParameter.HasValue) {
            int countParameter = declared.CountParameter.Value;
            SeedCountParameter(quest, countParameter);
          }
          var view = new TaskRootListView(quest, lst);
          // Lengths past the in-memory array are refused without writing anything, which keeps the
          // search from throwing on an index.
          if (length > view.FixedCapacity) return "the parser's array holds " + view.FixedCapacity.ToString(CultureInfo.InvariantCulture) + " positions";
          // Each row gets distinct values from FilledValues, so a reader that drops, swaps or
          // truncates rows shows up in the comparison below.
          for (int k = 0; k < length; k++) view.InsertAt(k, FilledValues(child, list, quest, k));
          var bytes = Write(quest);
          var reread = Read(bytes);
          // The row count has to come back exactly. A reader that caps or pads the list fails here
          // even when the bytes looked valid.
          int back = lst.Rows(reread);
          if (back != length) return "the reader returns " + back.ToString(CultureInfo.InvariantCulture) + " rows";
          // Each writable field of this scope is compared row by row between the written quest and
          // the re-read one.
          foreach (TaskRootPublishedField field in child.Fields) {
            if (!field.Writable || !string.Equals(field.Scope, scope, StringComparison.Ordinal)) continue;
            var was = field.Binding.GetArray(quest);
            var now = field.Binding.GetArray(reread);
            for (int k = 0; k < length; k++) {
              PrisarenValue want = field.Binding.Leaf.Read(was, k);
              if (!want.Equals(field.Binding.Leaf.Read(now, k))) return field.Column + " of row " + k.ToString(CultureInfo.InvariantCulture) + " reads back as " + field.Binding.Leaf.Read(now, k).ToString() + " instead of " + want.ToString();
            }
          }
          // Writing the re-read quest must reproduce the first bytes exactly, so a lossy read is
          // caught as well.
          return Same(Write(reread), bytes) ? null : "a second write differs";
        } catch (Exception exception) when (!(exception is PrisarenOperationException)) {
          // Exceptions raised through reflection arrive wrapped, so the inner exception is the one
          // reported.
          Exception cause = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
          return cause.GetType().Name + ": " + cause.Message;
        }
      };

      // If even an empty list fails to round-trip, the capacity is 0 and the result carries that
      // reason.
      string refusal = tryLength(0);
      if (refusal != null) return new TaskCollectionCapacity(child.Table.Name, scope, Version, editorLimit, declared.EditorLimitSource, 0, false, refusal);
      // The search starts with floor known to pass (0) and an upper bound of 2048 rows.
      int floor = 0, ceiling = 2048;
      string top = tryLength(ceiling);
      // This is the only place that passes true: the ceiling of 2048 itself round-trips, so the
      // search stops there.
      if (top == null) return new TaskCollectionCapacity(child.Table.Name, scope, Version, editorLimit, declared.EditorLimitSource, ceiling, true, string.Empty);
      // Invariant: floor passes and ceiling fails, and top holds the reason the current ceiling
      // failed. This assumes that a length which works implies every shorter length works.
      // Example: if lengths up to 40 pass, the midpoints 1024, 512 and so on fail until floor is
      // 40 and ceiling is 41.
      while (ceiling - floor > 1) {
        int middle = floor + (ceiling - floor) / 2;
        string why = tryLength(middle);
        if (why == null) floor = middle;
        else { ceiling = middle; top = why; }
      }
      // Returns the largest passing length, along with the reason that one more row fails.
      return new TaskCollectionCapacity(child.Table.Name, scope, Version, editorLimit, declared.EditorLimitSource, floor, false, top);
    }

    /// <summary>
    /// Gives a blank trial quest exactly one special parameter of the list's count type, with value
    /// 0. Every parallel array gets length 1, and the count is set to match.
    /// </summary>
    static void SeedCountParameter(tasks.ATaskTempl quest, int countParameter) {
      tasks.SPECIAL_PARAMETERS parameters = quest.SpecialParameters;
      parameters.ParameterTypes = new int[] { countParameter };
      parameters.ParameterValues = new int[1];
      parameters.unk176 = new int[1];
      quest.SpecialParametersCount = 1;
    }

    /// <summary>
    /// Builds one trial row for Measure: the list's defaults first, then a value for each writable
    /// field of the list's scope, derived from the row index and the field's 1-based ordinal.
    /// </summary>
    object[] FilledValues(TaskRootChildSchema child, int list, tasks.ATaskTempl quest, int row) {
      object[] values = NewValues(child, list, quest);
      string scope = child.ScopeName(list);
      int ordinal = 0;
      foreach (TaskRootPublishedField field in child.Fields) {
        if (!field.Writable || !string.Equals(field.Scope, scope, StringComparison.Ordinal)) continue;
        ordinal++;
        TaskRootLeaf leaf = field.Binding.Leaf;
        // Enum fields are filled through their underlying integer type and converted back to the
        // enum afterwards.
        Type elem = leaf.Type.IsEnum ? Enum.GetUnderlyingType(leaf.Type) : leaf.Type;
        object raw;
        switch (Type.GetTypeCode(elem)) {
          // Booleans alternate with row plus ordinal, so neighbouring rows and neighbouring fields
          // differ.
          case TypeCode.Boolean: raw = ((row + ordinal) % 2) == 0; break;
          case TypeCode.SByte:
          // Byte-sized fields stay in 1..100; for example, row 3 with ordinal 2 gives (5 % 100) +
          // 1 = 6.
          case TypeCode.Byte: raw = Convert.ChangeType(((row + ordinal) % 100) + 1, elem, CultureInfo.InvariantCulture); break;
          // Other types get ((row * 7 + ordinal) % 30000) + 1; for example, row 3 with ordinal 2
          // gives 24. Keeping values below 30001 lets them fit a 16-bit field.
          default: raw = Convert.ChangeType(((row * 7 + ordinal) % 30000) + 1, elem, CultureInfo.InvariantCulture); break;
        }
        if (leaf.Type.IsEnum) raw = Enum.ToObject(leaf.Type, raw);
        SetValue(values, field, raw);
      }
      // Twin leaves are then set from their gate booleans, since no column here is marked as
      // supplied.
      NormalizeTwins(child, list, values);
      return values;
    }

    /// <summary>
    /// Checks one statement against the plan so far without touching the live quest. An update is
    /// verified cell by cell and not staged. An insert or delete is replayed after the plan's
    /// earlier statements for the same quest, verified, and then staged.
    /// </summary>
    public PrisarenPreparation Prepare(TaskRootCollectionsChangeSet plan, tasks.ATaskTempl quest, PrisarenPrepareRequest request, long generation) {
      if (plan == null) throw new ArgumentNullException("plan");
      if (quest == null) throw new ArgumentNullException("quest");
      if (request == null) throw new ArgumentNullException("request");
      TaskRootChildSchema child = RequireChild(request.Table);
      // A quest held as an opaque record is refused before any other check runs.
      Gate(quest, child.Table.Name);

      if (request.Kind == PrisarenOperationKind.Update) {
        PrisarenRecordLocator target = request.Locator ?? throw Stale("An UPDATE of " + request.Table + " needs the row's locator.");
        // A row inserted earlier in the same plan has no loaded position, so an update cannot
        // address it.
        if (request.TargetIsPlanLocal || TaskAwardChangeSet.IsNewRow(target)) throw PlanLocal(request.Table, "changed");
        // ReadKey checks the locator's quest id against this quest and yields the list and the
        // row's loaded position.
        ReadKey(quest, child, target, out int list, out int position);
        List<CellEdit> edits = ResolveEdits(child, list, request.Values, false);
        int questId = quest.m_ID;
        int jumpedTo = position;
        TaskAwardChangeSet.ListState touched = null;
        bool appended = false;
        // Set when any earlier staged statement targets this quest and this same child table,
        // whatever its kind.
        foreach (TaskRootOp earlier in plan.Staged) appended |= earlier.QuestId == questId && ReferenceEquals(earlier.Child, child);
        if (appended) {
          // Replays this quest's earlier staged statements on a fresh draft, using a private
          // change set, to learn how positions in this list have moved.
          var planDraft = Draft(SerializeLive(quest, child.Table.Name, "The plan so far"), child.Table.Name, "The plan so far", quest);
          TaskRootCollectionsChangeSet planThrough = new TaskRootCollectionsChangeSet();
          foreach (TaskRootOp earlier in plan.Staged) if (earlier.QuestId == questId) Execute(planDraft, planThrough, earlier);
          // touched stays null when nothing staged has touched this list, in which case the loaded
          // position is used as it is.
          touched = planThrough.Peek(TaskRootCollectionsChangeSet.Key(questId, child.Table.Name, list));
        }
        // The row is stale when its loaded position maps to no current row but still lay within
        // the loaded rows, which means an earlier statement removed it.
        if (touched != null && touched.PositionOfOriginal(position) < 0 && position < touched.Original) {
          throw Stale(Moved(target, "an earlier statement of the same plan removed the row"));
        }
        // The cells are checked against the live quest's bytes at the row's loaded position.
        CellVerified cells = VerifyCells(SerializeLive(quest, child.Table.Name, "The write of " + child.Table.Name + " of quest " + questId.ToString(CultureInfo.InvariantCulture)), child, list, jumpedTo, edits, questId, quest);
        // false marks a cell update; ApplyRecord passes true after a structural edit.
        plan.Note(quest.m_ID, child, list, false);
        // The preparation carries one write per edited column, each with its old and new value,
        // plus the findings from recounted totals.
        return new PrisarenPreparation(target, cells.Writes, null, cells.Findings, null);
      }

      // Anything other than an update, insert or delete is refused with no effects.
      if (request.Kind != PrisarenOperationKind.Insert && request.Kind != PrisarenOperationKind.Delete) {
        throw new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.Unsupported,
          TaskRootTables.DuplicateReason(request.Table),
          PlanDetails(request.Table), plan: PrisarenEffects.None));
      }

      TaskRootOp op = request.Kind == PrisarenOperationKind.Insert ? InsertOp(quest, child, request.Values) : DeleteOp(quest, child, request);
      // Checked on the op's list, because an insert learns its list from its scope value.
      RequireStructure(child, op.List);

      var live = SerializeLive(quest, child.Table.Name, Describe(op));
      var draft = Draft(live, child.Table.Name, Describe(op), quest);
      TaskRootCollectionsChangeSet through = new TaskRootCollectionsChangeSet();
      // Earlier staged statements for other quests are skipped; positions are tracked per quest,
      // table and list.
      foreach (TaskRootOp earlier in plan.Staged) if (earlier.QuestId == quest.m_ID) Execute(draft, through, earlier);
      Verified verified = ExecuteVerified(draft, through, op, out Outcome outcome);
      // Staged only after verification passes. A refused statement throws first and leaves the
      // plan's staged list as it was.
      plan.Stage(op);
      return Preparation(op, outcome, verified, generation);
    }

    /// <summary>
    /// Applies one prepared record to the live quest. An update goes to ApplyUpdate; an insert or
    /// delete is verified on a draft, executed on the live quest, and checked against the draft's
    /// bytes before the change set takes the new positions.
    /// </summary>
    public TaskRootCollectionsApplyReceipt ApplyRecord(TaskRootCollectionsChangeSet changeSet, tasks.ATaskTempl quest, PrisarenPreparedRecord record, long generation) {
      if (changeSet == null) throw new ArgumentNullException("changeSet");
      if (quest == null) throw new ArgumentNullException("quest");
      if (record == null) throw new ArgumentNullException("record");
      PrisarenRecordLocator locator = record.Locator;
      TaskRootChildSchema child = RequireChild(locator.Table);
      Gate(quest, child.Table.Name);
      // Updates follow their own path through ApplyUpdate.
      if (record.Kind == PrisarenOperationKind.Update) return ApplyUpdate(changeSet, quest, child, record, generation);
      // Only update, insert and delete records are applied here.
      if (record.Kind != PrisarenOperationKind.Insert && record.Kind != PrisarenOperationKind.Delete) {
        throw new PrisarenOperationException(PrisarenErrorCode.InconsistentState, "A " + record.Kind.ToString() + " record of " + locator.Table + " is not applied here: put a deleted row back with the inverse records of its receipt.");
      }
      TaskRootOp op = RecordOp(quest, child, record);
      RequireStructure(child, op.List);
      byte[] live = SerializeLive(quest, child.Table.Name, Describe(op));
      tasks.ATaskTempl draft = Draft(live, child.Table.Name, Describe(op), quest);
      Outcome drafted;
      // The draft run works on a copy of the positions, so verifying cannot move the change set's
      // real positions.
      Verified verified = ExecuteVerified(draft, changeSet.CopyPositions(), op, out drafted);
      // A second copy is used for the live run and is adopted only once the live bytes match the
      // verified draft.
      TaskRootCollectionsChangeSet positions = changeSet.CopyPositions();
      Outcome outcome = Execute(quest, positions, op);
      // If the live quest did not change the way the draft did, the view is restored from the
      // recorded change and the exception propagates; the change set has not been touched yet.
      try { RequireLive(quest, child.Table.Name, verified.After, Describe(op)); }
      catch (Exception) { outcome.View.Restore(outcome.Change); throw; }
      changeSet.Adopt(positions);
      changeSet.Note(quest.m_ID, child, op.List, true);
      // The receipt's locator names the position the row now holds. It also carries the inverse
      // records and the member, scalar and array values the change replaced.
      return new TaskRootCollectionsApplyReceipt(TaskRootTables.ChildLocator(child, op.Keys(outcome.Position), generation), record.Kind, true, Inverse(op, outcome, verified, generation), outcome.Change.Members, outcome.Change.Scalars, outcome.Change.Arrays, Findings(op, outcome, verified));
    }

    /// <summary>
    /// Undoes an applied receipt. The inverse records are applied first, each with its own fresh
    /// change set; then the saved arrays, members and scalars are written back, in that order.
    /// </summary>
    public void Revert(tasks.ATaskTempl quest, TaskRootCollectionsApplyReceipt receipt, long generation) {
      if (quest == null) throw new ArgumentNullException("quest");
      if (receipt == null) throw new ArgumentNullException("receipt");
      foreach (PrisarenPreparedRecord inverse in receipt.Inverse) ApplyRecord(new TaskRootCollectionsChangeSet(), quest, inverse, generation);
      foreach (KeyValuePair<string, Array> array in receipt.ArraysBefore) TaskGraphPath.Set(quest, array.Key, array.Value);
      foreach (KeyValuePair<string, object> member in receipt.MembersBefore) TaskGraphPath.Set(quest, member.Key, member.Value);
      foreach (KeyValuePair<string, object> scalar in receipt.ScalarsBefore) TaskGraphPath.Set(quest, scalar.Key, scalar.Value);
    }

    /// <summary>
    /// Turns column values into edits on the fields of one list. When prepared is false, any column
    /// that cannot be placed throws. When prepared is true, such a column is skipped, but a
    /// duplicate column always throws.
    /// </summary>
    List<CellEdit> ResolveEdits(TaskRootChildSchema child, int list, IReadOnlyList<PrisarenFieldValue> values, bool prepared) {
      string table = child.Table.Name;
      var edits = new List<CellEdit>();
      // Case-insensitive, matching how FindColumn resolves names, so "Foo" and "foo" count as the
      // same column.
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (PrisarenFieldValue value in values) {
        PrisarenColumn column = child.Table.FindColumn(value.Column);
        if (column == null) {
          if (!prepared) throw Unknown(child, value.Column);
          continue;
        }
        string name = column.Name;
        // Columns outside the catalog, such as the identity and key columns, cannot be written as
        // cells.
        if (!child.CatalogColumns.ContainsKey(name)) {
          if (!prepared) throw TaskRootTables.IdentityRefusal(table, name).ToException(table, name);
          continue;
        }
        // Stored fields have no NULL. A strict call refuses one, and a prepared record simply
        // skips it.
        if (value.Value.IsNull || value.Value.IsAbsent) {
          if (prepared) continue;
          throw Invalid(table, name, "Column '" + name + "' of " + table + " is a stored value and is never NULL in the file. Write the value that means 'nothing' for this field (usually 0), or leave the column out.");
        }
        // The same column can map to different members in different lists, so the field is
        // resolved for this list's scope.
        TaskRootPublishedField field = child.FieldOf(name, list);
        // A column that exists in the table but has no member in this list gets a FIELD_ABSENT
        // refusal; otherwise the field's own refusal, if any, applies.
        TaskWriteRefusal refusal = field == null ? new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.UnknownColumn, table + "." + name + " has no stored member for " + child.Collection.ScopeColumn + " '" + child.ScopeName(list) + "' in the " + TaskCatalogText.At(Version) + " layout, so a row of that list cannot carry it.") : field.Refusal;
        if (refusal != null) {
          if (!prepared) throw refusal.ToException(table, name);
          continue;
        }
        // The check runs after name resolution, so two spellings of one column collide.
        if (!seen.Add(name)) throw Invalid(table, name, "Column '" + name + "' of " + table + " is given more than once for one row.");
        PrisarenValue physical;
        // Converts the value to the field's runtime type and also yields the physical value used
        // in images and writes.
        object stored = TaskRootValues.ToStored(table, name, field.Binding.Leaf.Type, value.Value, out physical);
        edits.Add(new CellEdit(field, stored, physical));
      }
      return edits;
    }

    /// <summary>
    /// Proves a cell update on a draft without touching the quest it came from. The steps are: read
    /// a draft, take its bytes and an expected image, set the cells, serialize, re-read, compare
    /// with the expected image, undo the cells and require the original bytes back.
    /// </summary>
    CellVerified VerifyCells(byte[] bytes, TaskRootChildSchema child, int list, int position, List<CellEdit> edits, int questId, tasks.ATaskTempl seed = null) {
      string table = child.Table.Name;
      string what = "The write of " + table + " row " + RowText(child, list, position) + " of quest " + questId.ToString(CultureInfo.InvariantCulture);
      tasks.ATaskTempl draft = Draft(bytes, table, what, seed);
      // The baseline is the draft re-serialized rather than the bytes passed in, so reader
      // normalization cannot cause a false mismatch at the end.
      byte[] original = Serialize(draft, table);
      tasks.ATaskTempl quest = FindQuest(draft, questId);
      TaskRootListSchema lst = child.Lists[list];
      TaskRootListView view = new TaskRootListView(quest, lst);
      // Rejects positions outside the rows the draft actually holds.
      if (position < 0 || position >= view.Rows) throw Stale(table + " has no row at " + RowText(child, list, position) + " in quest " + questId.ToString(CultureInfo.InvariantCulture) + ": the list holds " + view.Rows.ToString(CultureInfo.InvariantCulture) + " row(s).");
      TaskRootCollectionsImage expected = TaskRootCollectionsImage.Capture(_tables, draft);
      CellVerified result = new CellVerified();
      // Maps the row position to its storage slot; the two can differ for lists that skip empty
      // slots.
      int slot = lst.PositionOf(quest, position);
      foreach (CellEdit edit in edits) {
        Array array = edit.Field.Binding.GetArray(quest);
        PrisarenValue old = edit.Field.Binding.Leaf.Read(array, slot);
        // Each write records the value in the draft before the edit and the new physical value.
        result.Writes.Add(new PrisarenPreparedWrite(edit.Field.Column, old, edit.Physical, edit.Physical));
      }
      CellUndo undo = SetCells(quest, child, list, position, edits);
      // The expected image gets the new cells, their twins, recounted totals and special-parameter
      // view members.
      ExpectCells(expected, child, list, position, edits, questId, quest, result.Findings);
      try { result.After = Serialize(draft, table); }
      catch (PrisarenOperationException exception) { throw TaskStructureRules.Unsafe(Version, what, "the writer rejects the edited record: " + exception.Error.Message).ToException(table, null); }
      catch (Exception exception) { throw TaskStructureRules.Unsafe(Version, what, "the writer rejects the edited record (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }

      tasks.ATaskTempl reread = Reparse(result.After, table, what, draft);
      // The edited bytes must be a fixed point of read and write, or the reader would not keep
      // what was written.
      if (!Same(Serialize(reread, table), result.After)) throw TaskStructureRules.Unsafe(Version, what, "the edited record does not serialize to the same bytes after a read").ToException(table, null);
      string inconsistency = new TaskRootListView(FindQuest(reread, questId), lst).Inconsistency();
      // Each count member must agree with the length of its array in the re-read record.
      if (inconsistency != null) throw TaskStructureRules.Unsafe(Version, what, "the re-read record holds " + inconsistency + ": a count and its array disagree").ToException(table, null);
      // Any cell or member that differs from the expectation, including one outside the edited
      // row, refuses the write.
      string differences = TaskRootCollectionsImage.Compare(expected, TaskRootCollectionsImage.Capture(_tables, reread));
      if (differences != null) throw TaskStructureRules.Unsafe(Version, what, differences).ToException(table, null);
      UndoCells(FindQuest(reread, questId), child, list, position, undo);
      // Undoing the exact cells must restore the original bytes, which shows nothing else moved
      // with the edit.
      if (!Same(Serialize(reread, table), original)) throw TaskStructureRules.Unsafe(Version, what, "putting the old values back on the re-read record does not give back its original bytes, so something else changed with the write").ToException(table, null);
      return result;
    }

    /// <summary>
    /// Writes the edits into one row of the given quest and returns what is needed to undo them:
    /// the follower member values before the edit, and each leaf's previous value in the order the
    /// leaves were set.
    /// </summary>
    static CellUndo SetCells(tasks.ATaskTempl quest, TaskRootChildSchema child, int list, int position, List<CellEdit> edits) {
      CellUndo undo = new CellUndo();
      TaskRootListView view = new TaskRootListView(quest, child.Lists[list]);
      int slot = child.Lists[list].PositionOf(quest, position);
      // Followers are saved before any cell changes, because Recount below may rewrite them.
      foreach (string path in view.FollowerPaths()) undo.Members.Add(new KeyValuePair<string, object>(path, TaskGraphPath.Get(quest, path)));
      foreach (CellEdit edit in edits) {
        TaskRootBinding binding = edit.Field.Binding;
        Array array = binding.GetArray(quest);
        undo.Leaves.Add(new KeyValuePair<TaskRootLeaf, object>(binding.Leaf, binding.Leaf.Get(array, slot)));
        binding.Leaf.Set(array, slot, edit.Stored);
        // Twins follow their gate's boolean; the cast means a field with twins always carries a
        // boolean stored value.
        foreach (TaskRootLeaf twin in edit.Field.Twins) {
          object was = twin.Get(array, slot);
          undo.Leaves.Add(new KeyValuePair<TaskRootLeaf, object>(twin, was));
          twin.Set(array, slot, TwinValue((bool)edit.Stored, was, twin.Type));
        }
      }
      // Recomputes the list's derived members from the edited rows.
      view.Recount();
      return undo;
    }

    /// <summary>
    /// Restores the leaves in reverse order, so a leaf set twice ends with its earliest saved
    /// value, and then restores the follower members.
    /// </summary>
    static void UndoCells(tasks.ATaskTempl quest, TaskRootChildSchema child, int list, int position, CellUndo undo) {
      int slot = child.Lists[list].PositionOf(quest, position);
      for (int i = undo.Leaves.Count - 1; i >= 0; i--) {
        TaskRootLeaf leaf = undo.Leaves[i].Key;
        // The undo list keeps only leaves, so the array holding each one is found again in this
        // quest.
        Array array = ArrayOfLeaf(quest, child, list, leaf);
        leaf.Set(array, slot, undo.Leaves[i].Value);
      }
      foreach (KeyValuePair<string, object> member in undo.Members) TaskGraphPath.Set(quest, member.Key, member.Value);
    }

    /// <summary>
    /// Finds the array of the list's scope that holds a leaf, either as a field's own leaf or as
    /// one of its twins, using reference identity.
    /// </summary>
    static Array ArrayOfLeaf(tasks.ATaskTempl quest, TaskRootChildSchema child, int list, TaskRootLeaf leaf) {
      foreach (TaskRootPublishedField field in child.Fields) {
        if (!string.Equals(field.Scope, child.ScopeName(list), StringComparison.Ordinal)) continue;
        if (ReferenceEquals(field.Binding.Leaf, leaf)) return field.Binding.GetArray(quest);
        foreach (TaskRootLeaf twin in field.Twins) if (ReferenceEquals(twin, leaf)) return field.Binding.GetArray(quest);
      }
      throw new InvalidOperationException("The leaf " + leaf.Path + " belongs to no array of the list.");
    }

    /// <summary>
    /// Turning on keeps an existing non-zero value and otherwise writes 1; turning off writes 0.
    /// For example, 3 with on stays 3, 0 with on becomes 1, and any value with off becomes 0.
    /// </summary>
    static object TwinValue(bool on, object raw, Type type) {
      long was = raw == null ? 0L : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
      return Convert.ChangeType(on ? (was == 0L ? 1L : was) : 0L, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies to the expected image what SetCells does to the record: the new cells, twin cells
    /// using the same rule as TwinValue, recounted totals and special-parameter view members.
    /// </summary>
    void ExpectCells(TaskRootCollectionsImage expected, TaskRootChildSchema child, int list, int position, List<CellEdit> edits, int questId, tasks.ATaskTempl draft, List<PrisarenFinding> findings) {
      foreach (CellEdit edit in edits) {
        expected.SetCell(child, questId, list, position, edit.Field.Column, edit.Physical);
        foreach (TaskRootLeaf twin in edit.Field.Twins) {
          string column = ColumnOfLeaf(child, list, twin);
          // A twin with no published column has no cell in the image to expect.
          if (column == null) continue;
          PrisarenValue[] row = expected.Find(child, questId, list, position);
          int index = child.Table.IndexOfColumn(column);
          // A twin cell that is not Int64 is treated as 0 before the on/off rule is applied.
          long was = row[index].Kind == PrisarenValueKind.Int64 ? row[index].AsInt64 : 0L;
          bool on = (bool)edit.Stored;
          expected.SetCell(child, questId, list, position, column, PrisarenValue.FromInt64(on ? (was == 0L ? 1L : was) : 0L));
        }
      }
      ExpectTotals(expected, child, list, questId, findings);
      // Passing null for rowsAfter leaves the parameter rows as they are and only re-derives the
      // view members.
      ExpectSpecialParameters(expected, child, questId, list, null);
    }

    /// <summary>
    /// Recomputes each total member of a list as the number of rows whose counted column equals the
    /// total's counted boolean. For example, three rows with two set to true give 2 when true is
    /// counted. A change adds a finding when findings is given.
    /// </summary>
    static void ExpectTotals(TaskRootCollectionsImage expected, TaskRootChildSchema child, int list, int questId, List<PrisarenFinding> findings) {
      foreach (TaskRootTotal total in child.Collection.Lists[list].Totals) {
        string column = null;
        foreach (TaskRootPublishedField field in child.Fields) {
          if (string.Equals(field.Scope, child.ScopeName(list), StringComparison.Ordinal) && string.Equals(field.Binding.Leaf.Path, total.Leaf, StringComparison.Ordinal)) column = field.Column;
        }
        // A total is skipped when its leaf has no published column in this scope or the image has
        // no such member.
        if (column == null || !expected.HasMember(questId, total.Member)) continue;
        PrisarenValue was = expected.Member(questId, total.Member);
        PrisarenValue now = PrisarenValue.FromInt64(expected.Count(child, questId, list, column, PrisarenValue.FromBool(total.Counted)));
        expected.SetMember(questId, total.Member, now);
        if (findings != null && !was.Equals(now)) {
          findings.Add(new PrisarenFinding(TotalsFinding, total.Member + " of quest " + questId.ToString(CultureInfo.InvariantCulture) + " goes from " + was.ToString() + " to " + now.ToString() + ": the editor derives it from the rows of " + child.Table.Name + " (" + total.Source + ").", null, null, null));
        }
      }
    }

    /// <summary>
    /// Returns the published column of this scope for a leaf, matching both the path and the
    /// element type, so equal paths in different arrays do not match. Returns null when the leaf is
    /// unpublished.
    /// </summary>
    static string ColumnOfLeaf(TaskRootChildSchema child, int list, TaskRootLeaf leaf) {
      foreach (TaskRootPublishedField field in child.Fields) {
        if (string.Equals(field.Scope, child.ScopeName(list), StringComparison.Ordinal) && string.Equals(field.Binding.Leaf.Path, leaf.Path, StringComparison.Ordinal) && field.Binding.Leaf.ElementType == leaf.ElementType) return field.Column;
      }
      return null;
    }

    /// <summary>
    /// Applies a prepared cell update to the live quest. The loaded position is mapped through the
    /// change set, the edit is verified on a draft, then applied live and checked; on a mismatch it
    /// is undone.
    /// </summary>
    TaskRootCollectionsApplyReceipt ApplyUpdate(TaskRootCollectionsChangeSet changeSet, tasks.ATaskTempl quest, TaskRootChildSchema child, PrisarenPreparedRecord record, long generation) {
      PrisarenRecordLocator locator = record.Locator;
      if (TaskAwardChangeSet.IsNewRow(locator)) throw PlanLocal(locator.Table, "changed");
      int list, index;
      ReadKey(quest, child, locator, out list, out index);
      int position = index;
      // When this change set has already inserted or removed rows in the list, the loaded index is
      // mapped to the row's current position.
      TaskAwardChangeSet.ListState moved = changeSet.Peek(TaskRootCollectionsChangeSet.Key(quest.m_ID, child.Table.Name, list));
      if (moved != null) {
        position = moved.PositionOfOriginal(index);
        if (position < 0) throw Stale(Moved(locator, "the row was removed earlier in the same change set"));
      }
      var values = new List<PrisarenFieldValue>(record.Writes.Count);
      // The record's physical new values are resolved again under the strict rules, as if they
      // were fresh input.
      foreach (PrisarenPreparedWrite write in record.Writes) values.Add(new PrisarenFieldValue(write.Column, write.PhysicalNewValue));
      List<CellEdit> edits = ResolveEdits(child, list, values, false);
      string table = child.Table.Name;
      // The verification runs against the live quest's current bytes at the mapped position.
      CellVerified verified = VerifyCells(SerializeLive(quest, table, "The write of " + table + " of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture)), child, list, position, edits, quest.m_ID, quest);
      // Arrays that hold twin leaves are saved whole before the edit, so a revert gives the twins
      // back the values they had.
      var arrays = new List<KeyValuePair<string, Array>>();
      foreach (CellEdit edit in edits) {
        // Only fields that have twins need their whole array saved, and each array path is saved
        // once.
        if (edit.Field.Twins.Length == 0 || arrays.Exists(a => string.Equals(a.Key, edit.Field.Binding.Declared.Path, StringComparison.Ordinal))) continue;
        arrays.Add(new KeyValuePair<string, Array>(edit.Field.Binding.Declared.Path, (Array)edit.Field.Binding.GetArray(quest).Clone()));
      }
      CellUndo undo = SetCells(quest, child, list, position, edits);
      // Live bytes that differ from the verified draft undo the cells and rethrow, leaving the
      // change set untouched.
      try { RequireLive(quest, table, verified.After, "The write of " + table + " row " + RowText(child, list, position)); }
      catch (Exception) { UndoCells(quest, child, list, position, undo); throw; }
      changeSet.Note(quest.m_ID, child, list, false);
      // The applied locator's keys are the quest id, the scope when the collection has one, and
      // the row's current position.
      var keys = new List<PrisarenValue> { PrisarenValue.FromInt64(quest.m_ID) };
      if (child.Collection.ScopeColumn != null) keys.Add(PrisarenValue.FromString(child.ScopeName(list)));
      keys.Add(PrisarenValue.FromInt64(position));
      PrisarenRecordLocator applied = TaskRootTables.ChildLocator(child, keys, generation);
      var undoWrites = new List<PrisarenPreparedWrite>();
      foreach (PrisarenPreparedWrite write in verified.Writes) {
        // Each undo write swaps old and new, and writes that changed nothing are dropped.
        if (!write.IsNoOp) undoWrites.Add(new PrisarenPreparedWrite(write.Column, write.PhysicalNewValue, write.OldValue, write.OldValue));
      }
      var members = new List<KeyValuePair<string, object>>();
      foreach (KeyValuePair<string, object> member in undo.Members) members.Add(member);
      // When every write was a no-op there is no inverse record. The receipt also returns the
      // follower members saved before the edit and the saved twin arrays.
      return new TaskRootCollectionsApplyReceipt(applied, PrisarenOperationKind.Update, true, undoWrites.Count == 0 ? new PrisarenPreparedRecord[0] : new PrisarenPreparedRecord[] { new PrisarenPreparedRecord(applied, PrisarenOperationKind.Update, undoWrites, false) }, members, new List<KeyValuePair<string, object>>(), arrays, verified.Findings);
    }

    /// <summary>
    /// Splits an INSERT's values into keys and cells. quest_id must match this quest, quest_name is
    /// ignored, the scope picks the list, and the index column picks the position; every other
    /// column is kept as a cell value.
    /// </summary>
    TaskRootOp InsertOp(tasks.ATaskTempl quest, TaskRootChildSchema child, IReadOnlyList<PrisarenFieldValue> values) {
      TaskRootCollection collection = child.Collection;
      string table = child.Table.Name;
      string scope = null;
      long? index = null;
      var rest = new List<PrisarenFieldValue>();
      foreach (PrisarenFieldValue value in values) {
        PrisarenColumn column = child.Table.FindColumn(value.Column);
        string name = column == null ? value.Column : column.Name;
        if (Is(name, "quest_id")) {
          // A NULL quest_id is accepted and means this quest.
          if (!value.Value.IsNull && RequireInt(table, name, value.Value) != quest.m_ID) throw Stale("The row is for quest " + value.Value.ToString() + ", but the record resolved for it is quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
        }
        else if (Is(name, "quest_name")) continue;
        else if (collection.ScopeColumn != null && Is(name, collection.ScopeColumn)) scope = RequireText(table, name, value.Value);
        else if (Is(name, collection.IndexColumn)) {
          // A NULL or missing index appends the row.
          if (!value.Value.IsNull) index = RequireInt(table, name, value.Value);
        }
        else rest.Add(value);
      }
      // In a collection with several lists, a new row has to name its list.
      if (collection.ScopeColumn != null && scope == null) throw Invalid(table, collection.ScopeColumn, "A new row of " + table + " names its stored list: " + collection.ScopeColumn + " is missing. " + Example(child));
      TaskRootOp op = new TaskRootOp(quest.m_ID, PrisarenOperationKind.Insert, child, ListIndex(child, scope));
      // A negative index, or one beyond int range, is refused here; the position itself is checked
      // against the list in Execute.
      op.RequestedIndex = index.HasValue ? CheckedIndex(table, index.Value) : (int?)null;
      op.Values = rest;
      return op;
    }

    TaskRootOp DeleteOp(tasks.ATaskTempl quest, TaskRootChildSchema child, PrisarenPrepareRequest request) {
      // A delete needs the locator of the row it removes.
      PrisarenRecordLocator target = request.Locator ?? throw Stale("A DELETE of " + child.Table.Name + " needs the row's locator.");
      // Rows inserted in the same plan have no loaded position to remove.
      if (request.TargetIsPlanLocal || TaskAwardChangeSet.IsNewRow(target)) throw PlanLocal(child.Table.Name, "removed");
      int list, index;
      ReadKey(quest, child, target, out list, out index);
      return new TaskRootOp(quest.m_ID, PrisarenOperationKind.Delete, child, list) { Index = index };
    }

    /// <summary>
    /// Rebuilds the op that a prepared insert or delete record describes. Insert records must carry
    /// the guard that their preparation produced, which encodes the anchor.
    /// </summary>
    TaskRootOp RecordOp(tasks.ATaskTempl quest, TaskRootChildSchema child, PrisarenPreparedRecord record) {
      PrisarenRecordLocator locator = record.Locator;
      int list, index;
      // Runs for both kinds, so even an insert record must carry the quest id, the scope and the
      // index in its key.
      ReadKey(quest, child, locator, out list, out index);
      if (record.Kind == PrisarenOperationKind.Delete) {
        if (TaskAwardChangeSet.IsNewRow(locator)) throw PlanLocal(child.Table.Name, "removed");
        return new TaskRootOp(quest.m_ID, PrisarenOperationKind.Delete, child, list) { Index = index };
      }
      int anchor;
      if (!TaskAwardChangeSet.TryReadGuard(locator.Guard, out anchor)) throw Stale("An INSERT record of " + child.Table.Name + " carries the guard its preparation gave it; this one has '" + (locator.Guard ?? "none") + "'.");
      var values = new List<PrisarenFieldValue>(record.Writes.Count);
      foreach (PrisarenPreparedWrite write in record.Writes) values.Add(new PrisarenFieldValue(write.Column, write.PhysicalNewValue));
      // Prepared marks the values as already verified, so ResolveEdits skips what it cannot place
      // and Require is bypassed.
      return new TaskRootOp(quest.m_ID, PrisarenOperationKind.Insert, child, list) { Index = index, Anchor = anchor, Guard = locator.Guard, Prepared = true, Values = values };
    }

    // The natural key of the row, checked against the record each write resolved.
    void ReadKey(tasks.ATaskTempl quest, TaskRootChildSchema child, PrisarenRecordLocator locator, out int list, out int index) {
      // Each key part has a checked type: quest_id and the index are integers, and the scope is
      // text.
      string table = child.Table.Name;
      long questId = RequireInt(table, "quest_id", KeyValue(table, locator, "quest_id"));
      if (questId != quest.m_ID) throw Stale("The row belongs to quest " + questId.ToString(CultureInfo.InvariantCulture) + ", but the record resolved for it is quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
      TaskRootCollection collection = child.Collection;
      // A collection without a scope column has exactly one list, at index 0.
      list = collection.ScopeColumn == null ? 0 : ListIndex(child, RequireText(table, collection.ScopeColumn, KeyValue(table, locator, collection.ScopeColumn)));
      index = CheckedIndex(table, RequireInt(table, collection.IndexColumn, KeyValue(table, locator, collection.IndexColumn)));
    }

    /// <summary>
    /// Executes one structural op on a record, which may be a draft or the live quest, and moves
    /// the positions in the given change set. The returned outcome holds the change for undo, the
    /// position used, the row count before, the gate state and the supplied cells.
    /// </summary>
    Outcome Execute(tasks.ATaskTempl record, TaskRootCollectionsChangeSet positions, TaskRootOp op) {
      TaskRootChildSchema child = op.Child;
      string table = child.Table.Name;
      tasks.ATaskTempl quest = FindQuest(record, op.QuestId);
      TaskRootListSchema lst = child.Lists[op.List];
      TaskRootListView view = new TaskRootListView(quest, lst);
      Outcome outcome = new Outcome { View = view };
      // A record whose count already disagrees with its arrays is refused before it is edited.
      string bad = view.Inconsistency();
      if (bad != null) throw TaskStructureRules.Unproven(Describe(op), "the record already holds " + bad + ", which no structural edit produces and no reader follows").ToException(table, null);
      outcome.RowsBefore = view.Rows;
      outcome.GateWas = view.GateSet();
      // Gets or starts the list's position state, seeded with the row count it has now.
      TaskAwardChangeSet.ListState moved = positions.Touched(TaskRootCollectionsChangeSet.Key(op.QuestId, table, op.List), view.Rows);

      if (op.Kind == PrisarenOperationKind.Delete) {
        // Maps the loaded index to a current position; a negative result means the row was removed
        // by an earlier statement or never existed.
        outcome.Position = moved.PositionOfOriginal(op.Index);
        if (outcome.Position < 0) throw Stale(table + " has no row at " + RowText(child, op.List, op.Index) + " in quest " + op.QuestId.ToString(CultureInfo.InvariantCulture) + (op.Index < moved.Original ? ": an earlier statement of the same plan removed it" : ": the list holds " + moved.Original.ToString(CultureInfo.InvariantCulture) + " row(s)") + ". Positions in one plan always name rows as the loaded document has them; they do not shift when an earlier statement inserts or removes a row.");
        outcome.Change = view.RemoveAt(outcome.Position);
        moved.RemoveAt(outcome.Position);
        return outcome;
      }

      // A null guard marks a fresh statement from Prepare. Prepared records arrive with their
      // anchor already decoded from the guard.
      if (op.Guard == null) {
        int length = moved.Original + moved.Appended;
        // Appending uses anchor -1; otherwise the index names the loaded row the new one goes
        // before. For example, with 3 loaded rows and 1 appended, the length is 4: no index or 4
        // appends, 0..2 inserts before that loaded row, and 3 is refused.
        if (op.RequestedIndex == null || op.RequestedIndex == length) op.Anchor = -1;
        else if (op.RequestedIndex >= 0 && op.RequestedIndex < moved.Original) op.Anchor = op.RequestedIndex.Value;
        else throw Invalid(table, child.Collection.IndexColumn, "A row of " + table + " is inserted before an existing row (0.." + Math.Max(0, moved.Original - 1).ToString(CultureInfo.InvariantCulture) + ") or appended (" + length.ToString(CultureInfo.InvariantCulture) + ", or no index); " + op.RequestedIndex.Value.ToString(CultureInfo.InvariantCulture) + " is neither. The list never has a hole, and a position always names a row as the loaded document has it" + (moved.Appended > 0 ? ": a row cannot be placed before one appended by the same plan." : "."));
      }
      TaskCollectionCapacity capacity = CapacityOf(child, op.List);
      // One more row must fit both the measured capacity and the fixed array.
      if (view.Rows + 1 > capacity.Limit || view.Rows + 1 > view.FixedCapacity) throw CapacityRefusal(capacity, child, op, view.Rows).ToException(table, null);

      // For non-dense lists, each stored value-type array is checked at the first slot past the
      // rows. That slot must hold the default value, or the new row would overwrite a value the
      // file still carries.
      for (int k = 0; !lst.Dense && k < lst.Declared.Arrays.Count; k++) {
        if (lst.Declared.Arrays[k].Kind == TaskRootArrayKind.Presence || !lst.Stored[k]) continue;
        Array array = view.ArrayAt(k);
        if (array.Length <= view.Rows) continue;
        Type element = array.GetType().GetElementType();
        if (!element.IsValueType) continue;
        object old = array.GetValue(view.Rows);
        if (old != null && !old.Equals(Activator.CreateInstance(element))) {
          throw TaskStructureRules.Unproven(Describe(op), lst.Declared.Arrays[k].Path + "[" + view.Rows.ToString(CultureInfo.InvariantCulture) + "] holds " + (old ?? null).ToString() + " past the stored count of " + view.Rows.ToString(CultureInfo.InvariantCulture) + " row(s): a new row would overwrite a value the file still carries").ToException(table, null);
        }
      }

      // Turns the anchor into the current insert position, taking earlier inserts and removals
      // into account.
      outcome.Position = moved.InsertPosition(op.Anchor);
      object[] row = NewValues(child, op.List, quest);
      foreach (CellEdit edit in ResolveEdits(child, op.List, op.Values, op.Prepared)) {
        SetValue(row, edit.Field, edit.Stored);
        // Supplied records the physical value of each given column. Require, NormalizeTwins and
        // ExpectedRow all read from it.
        outcome.Supplied[edit.Field.Column] = edit.Physical;
      }
      Require(op, outcome);
      // Twins left unset by the caller follow their gate's boolean.
      NormalizeTwins(child, op.List, row, outcome.Supplied.Keys);
      // Dense lists store only non-zero entries in their first array, so a zero there would read
      // as a gap rather than a row.
      if (lst.Dense && !TaskRootListSchema.NonZero(row[0])) throw Invalid(table, "task_id", "A new row of " + table + " (" + op.ScopeName + ") needs a non-zero task_id: on this layout the list holds only the non-zero ids; 0 would write a hole, not a row. " + Example(child));
      outcome.Values = row;
      outcome.Change = view.InsertAt(outcome.Position, row);
      // A prepared insert keeps its recorded index and guard, while a fresh one gets a new plan
      // index and guard from the list state.
      TaskAwardChangeSet.Entry entry = moved.Insert(op.Anchor, outcome.Position, op.Guard != null ? (int?)op.Index : null, op.Guard);
      op.Index = entry.PlanIndex;
      // The guard assigned here is what Preparation later writes into the insert's locator.
      op.Guard = entry.Guard;
      return outcome;
    }

    /// <summary>
    /// Builds one blank row of the list, with one value per parallel array. Each value starts blank
    /// and then takes the list's defaults, which are computed from the version and the quest.
    /// </summary>
    object[] NewValues(TaskRootChildSchema child, int list, tasks.ATaskTempl quest) {
      TaskRootList lst = child.Collection.Lists[list];
      object[] values = new object[lst.Arrays.Count];
      for (int i = 0; i < values.Length; i++) values[i] = TaskRootListView.Blank(child.Collection.ElementType(list, i));
      foreach (TaskRootDefault made in lst.Defaults) {
        for (int i = 0; i < values.Length; i++) {
          if (!string.Equals(lst.Arrays[i].Path, made.Array, StringComparison.Ordinal)) continue;
          Type element = child.Collection.ElementType(list, i);
          // A default with an empty leaf replaces the whole element; otherwise it sets one member
          // of that element.
          if (made.Leaf.Length == 0) values[i] = Convert.ChangeType(made.Value(Version, quest), element, CultureInfo.InvariantCulture);
          else {
            TaskRootLeaf leaf = TaskRootLeaf.Find(element, made.Leaf) ?? throw new InvalidOperationException(element.Name + " has no member " + made.Leaf + ".");
            leaf.SetIn(values[i], Convert.ChangeType(made.Value(Version, quest), leaf.Type, CultureInfo.InvariantCulture));
          }
        }
      }
      return values;
    }

    /// <summary>
    /// A scalar array takes the value as the element itself; a structured element has the field's
    /// member set inside it.
    /// </summary>
    static void SetValue(object[] values, TaskRootPublishedField field, object stored) {
      TaskRootBinding binding = field.Binding;
      if (binding.Leaf.IsScalarArray) { values[binding.ArrayIndex] = stored; return; }
      binding.Leaf.SetIn(values[binding.ArrayIndex], stored);
    }

    /// <summary>
    /// For each boolean gate field of the scope, sets its twins to 1 when on and 0 when off. Twins
    /// whose columns appear in supplied keep the caller's value; when supplied is null, every twin
    /// is set.
    /// </summary>
    static void NormalizeTwins(TaskRootChildSchema child, int list, object[] values, ICollection<string> supplied = null) {
      string scope = child.ScopeName(list);
      foreach (TaskRootPublishedField gate in child.Fields) {
        if (gate.Twins.Length == 0 || !string.Equals(gate.Scope, scope, StringComparison.Ordinal)) continue;
        object gateRow = values[gate.Binding.ArrayIndex];
        object onValue = gate.Binding.Leaf.GetIn(gateRow);
        if (!(onValue is bool)) continue;
        bool on = (bool)onValue;
        foreach (TaskRootLeaf twin in gate.Twins) {
          string column = ColumnOfLeaf(child, list, twin);
          if (column == null || supplied == null || !supplied.Contains(column)) twin.SetIn(gateRow, Convert.ChangeType(on ? 1 : 0, twin.Type, CultureInfo.InvariantCulture));
        }
      }
    }

    /// <summary>
    /// Refuses a fresh insert that leaves out a required field of the list. Only fields of the
    /// first array are checked, matched by leaf path or, for whole elements, by array path.
    /// </summary>
    void Require(TaskRootOp op, Outcome outcome) {
      // Prepared records were already checked when they were planned.
      if (op.Prepared) return;
      TaskRootChildSchema child = op.Child;
      string table = child.Table.Name;
      foreach (string required in child.Collection.Lists[op.List].Required) {
        string column = null;
        foreach (TaskRootPublishedField field in child.Fields) {
          string path = field.Binding.Leaf.Path.Length == 0 ? field.Binding.Declared.Path : field.Binding.Leaf.Path;
          if (field.Binding.ArrayIndex == 0 && string.Equals(field.Scope, op.ScopeName, StringComparison.Ordinal) && string.Equals(path, required, StringComparison.Ordinal)) column = field.Column;
        }
        if (column != null && !outcome.Supplied.ContainsKey(column)) throw Invalid(table, column, "A new row of " + table + " needs a value for '" + column + "' (" + required + "): it is what the entry is, and a row is never created without it. " + Example(child));
      }
    }

    // The verification must operate on a draft of the quest record produced by a
    // real serialization, so it never mutates what the server holds and a change
    // on either side invalidates it.
    Verified ExecuteVerified(tasks.ATaskTempl draft, TaskRootCollectionsChangeSet positions, TaskRootOp op, out Outcome outcome) {
      // The expected image is built from a clean re-read of the pre-edit bytes, and the real edit
      // is then checked against it.
      TaskRootChildSchema child = op.Child;
      string table = child.Table.Name;
      string what = Describe(op);
      tasks.ATaskTempl reference;
      byte[] reparsed;
      // The re-read reference is the pre-edit truth, and its bytes are the baseline for the final
      // undo check.
      try { var bytes = Serialize(draft, table); reference = Read(bytes, draft); reparsed = Serialize(reference, table); }
      catch (Exception exception) when (!(exception is PrisarenOperationException)) { throw TaskStructureRules.Unproven(what, "the quest record does not read back from its own serialization on " + TaskCatalogText.At(Version) + " (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }

      // The op runs on the draft; the reference stays unedited.
      outcome = Execute(draft, positions, op);
      // Before is kept for the findings and for the inverse of a delete.
      Verified result = new Verified { Before = TaskRootCollectionsImage.Capture(_tables, reference) };
      try { result.After = Serialize(draft, table); }
      catch (PrisarenOperationException exception) { throw TaskStructureRules.Unsafe(Version, what, "the writer rejects the edited record: " + exception.Error.Message).ToException(table, null); }
      catch (Exception exception) { throw TaskStructureRules.Unsafe(Version, what, "the writer rejects the edited record (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }

      tasks.ATaskTempl reread = Reparse(result.After, table, what, draft);
      if (!Same(Serialize(reread, table), result.After)) throw TaskStructureRules.Unsafe(Version, what, "the edited record does not serialize to the same bytes after a read").ToException(table, null);
      string inconsistency = new TaskRootListView(FindQuest(reread, op.QuestId), child.Lists[op.List]).Inconsistency();
      if (inconsistency != null) throw TaskStructureRules.Unsafe(Version, what, "the re-read record holds " + inconsistency + ": a count and its array disagree").ToException(table, null);
      TaskRootCollectionsImage expected = TaskRootCollectionsImage.Capture(_tables, reference);
      TaskRootListSchema lst = child.Lists[op.List];
      TaskRootList declared = lst.Declared;
      if (op.Kind == PrisarenOperationKind.Insert) {
        // The expected new row is built from defaults, supplied values and keys, not read from the
        // edited draft.
        expected.Insert(child, op.QuestId, op.List, outcome.Position, ExpectedRow(op, outcome, FindQuest(reference, op.QuestId)));
        int afterInsert = outcome.RowsBefore + 1;
        // The count member is expected only for non-dense lists, and the mirror member follows the
        // same count.
        if (lst.CountMember != null && !lst.Dense) SetNumber(expected, op.QuestId, lst.CountMember, afterInsert);
        if (declared.Mirror != null) SetNumber(expected, op.QuestId, declared.Mirror, afterInsert);
        // An insert always leaves the gate set; a delete below does not clear it.
        if (declared.Gate != null) expected.SetMember(op.QuestId, declared.Gate, PrisarenValue.FromBool(true));
        ExpectTotals(expected, child, op.List, op.QuestId, null);
        ExpectSpecialParameters(expected, child, op.QuestId, op.List, afterInsert);
      } else {
        expected.Delete(child, op.QuestId, op.List, outcome.Position);
        int after = outcome.RowsBefore - 1;
        if (lst.CountMember != null && !lst.Dense) SetNumber(expected, op.QuestId, lst.CountMember, after);
        if (declared.Mirror != null) SetNumber(expected, op.QuestId, declared.Mirror, after);
        ExpectTotals(expected, child, op.List, op.QuestId, null);
        ExpectSpecialParameters(expected, child, op.QuestId, op.List, after);
      }
      // When the list was empty before the edit or becomes empty after it, its section scalars are
      // expected back at false, 0.0 or 0 depending on their kind. For example, deleting the only
      // row takes RowsBefore from 1 to 0.
      if (outcome.RowsBefore == 0 || (op.Kind == PrisarenOperationKind.Insert ? outcome.RowsBefore + 1 : outcome.RowsBefore - 1) == 0) {
        foreach (string scalar in lst.SectionScalars) {
          PrisarenValue was = expected.Member(op.QuestId, scalar);
          expected.SetMember(op.QuestId, scalar, was.Kind == PrisarenValueKind.Boolean ? PrisarenValue.FromBool(false) : was.Kind == PrisarenValueKind.Double ? PrisarenValue.FromDouble(0.0) : PrisarenValue.FromInt64(0));
        }
      }
      // Image is the re-read after-state; Preparation reads the inserted row from it.
      result.Image = TaskRootCollectionsImage.Capture(_tables, reread);
      string differences = TaskRootCollectionsImage.Compare(expected, result.Image);
      if (differences != null) throw TaskStructureRules.Unsafe(Version, what, differences).ToException(table, null);

      // Inverting the change on the re-read record must give back the pre-edit bytes.
      new TaskRootListView(FindQuest(reread, op.QuestId), lst).Invert(outcome.Change);
      if (!Same(Serialize(reread, table), reparsed)) throw TaskStructureRules.Unsafe(Version, what, "undoing the edit on the re-read record does not give back its original bytes, so something outside the collection changed with it").ToException(table, null);
      return result;
    }

    /// <summary>
    /// Keeps a boolean member boolean, where any non-zero count becomes true; every other kind
    /// becomes Int64.
    /// </summary>
    static void SetNumber(TaskRootCollectionsImage image, int questId, string path, int value) {
      PrisarenValue was = image.Member(questId, path);
      image.SetMember(questId, path, was.Kind == PrisarenValueKind.Boolean ? PrisarenValue.FromBool(value != 0) : PrisarenValue.FromInt64(value));
    }

    /// <summary>
    /// Applies to the special-parameters table only. It keeps the expected parameter rows and the
    /// quest's per-type view members in step with a list whose count is stored as a parameter.
    /// </summary>
    static void ExpectSpecialParameters(TaskRootCollectionsImage expected, TaskRootChildSchema child, int questId, int list, int? rowsAfter) {
      if (!string.Equals(child.Table.Name, "task_special_parameters", StringComparison.Ordinal)) return;
      int parameters = -1;
      for (int i = 0; i < child.Lists.Count; i++) if (string.Equals(child.ScopeName(i), "parameters", StringComparison.Ordinal)) parameters = i;
      if (parameters < 0 || child.Collection.ScopeColumn == null) return;

      PrisarenTable table = child.Table;
      int idColumn = table.IndexOfColumn("quest_id");
      int nameColumn = table.IndexOfColumn("quest_name");
      int scopeColumn = table.IndexOfColumn(child.Collection.ScopeColumn);
      int indexColumn = table.IndexOfColumn(child.Collection.IndexColumn);
      int typeColumn = table.IndexOfColumn("parameter_type");
      int valueColumn = table.IndexOfColumn("parameter_value");

      var rows = new List<PrisarenValue[]>();
      PrisarenValue? fallbackName = null;
      // Collects this quest's rows in the parameters list, and the first quest name seen for use
      // in a new row.
      foreach (PrisarenValue[] row in expected.Rows(table.Name)) {
        if (row[idColumn].AsInt64 != questId) continue;
        if (fallbackName == null && nameColumn >= 0) fallbackName = row[nameColumn];
        if (string.Equals(row[scopeColumn].AsString, "parameters", StringComparison.Ordinal)) rows.Add(row);
      }

      // rowsAfter is given only for structural edits; cell updates just re-derive the view
      // members.
      if (rowsAfter != null) {
        int after = rowsAfter.Value;
        int? parameterType = child.Lists[list].Declared.CountParameter;
        if (parameterType != null) {
          int type = parameterType.Value;
          var existing = new List<PrisarenValue[]>();
          foreach (PrisarenValue[] row in rows) if (row[typeColumn].AsInt64 == type) existing.Add(row);
          // When no parameter of the count type exists yet, one is expected at the end of the
          // parameters list holding the new count, and SpecialParametersCount becomes that
          // position plus 1.
          if (existing.Count == 0) {
            int index = expected.RowCount(child, questId, parameters);
            var inserted = new PrisarenValue[table.Columns.Count];
            for (int i = 0; i < inserted.Length; i++) inserted[i] = PrisarenValue.Null;
            inserted[idColumn] = PrisarenValue.FromInt64(questId);
            if (nameColumn >= 0) inserted[nameColumn] = fallbackName ?? PrisarenValue.FromString(string.Empty);
            inserted[scopeColumn] = PrisarenValue.FromString("parameters");
            inserted[indexColumn] = PrisarenValue.FromInt64(index);
            inserted[typeColumn] = PrisarenValue.FromInt64(type);
            inserted[valueColumn] = PrisarenValue.FromInt64(after);
            int parent = table.IndexOfColumn("unk176");
            if (parent >= 0) inserted[parent] = PrisarenValue.FromInt64(0);
            expected.Insert(child, questId, parameters, index, inserted);
            if (expected.HasMember(questId, "SpecialParametersCount")) expected.SetMember(questId, "SpecialParametersCount", PrisarenValue.FromInt64(index + 1));
            rows.Add(inserted);
          } else {
            // Every existing parameter of the count type takes the new count.
            foreach (PrisarenValue[] row in existing) row[valueColumn] = PrisarenValue.FromInt64(after);
          }
        }
      }

      var portions = new Dictionary<int, int>();
      // When a type appears more than once, its last row decides the value.
      foreach (PrisarenValue[] row in rows) portions[(int)row[typeColumn].AsInt64] = (int)row[valueColumn].AsInt64;
      foreach ((int ParameterType, string Member) entry in TaskRootCollections.SpecialParameterViewMap) {
        string path = "SpecialParameters." + entry.Member;
        if (!expected.HasMember(questId, path)) continue;
        int portion;
        // Each mapped view member shows its type's value, or 0 when the quest has no parameter of
        // that type.
        expected.SetMember(questId, path, PrisarenValue.FromInt64(portions.TryGetValue(entry.ParameterType, out portion) ? portion : 0));
      }
    }

    /// <summary>
    /// Builds the row the image should hold after an insert. Keys come from the op, and each cell
    /// comes from the supplied physical value when there is one, otherwise from the default stored
    /// value.
    /// </summary>
    PrisarenValue[] ExpectedRow(TaskRootOp op, Outcome outcome, tasks.ATaskTempl quest) {
      TaskRootChildSchema child = op.Child;
      TaskRootCollection collection = child.Collection;
      PrisarenTable table = child.Table;
      PrisarenValue[] row = new PrisarenValue[table.Columns.Count];
      object[] stored = NewValues(child, op.List, quest);
      NormalizeTwins(child, op.List, stored);
      foreach (TaskRootPublishedField field in child.Fields) {
        PrisarenValue supplied;
        if (field.Twins.Length == 0 || !string.Equals(field.Scope, op.ScopeName, StringComparison.Ordinal) || !outcome.Supplied.TryGetValue(field.Column, out supplied) || supplied.Kind != PrisarenValueKind.Boolean) continue;
        // A supplied boolean gate sets its twins to 1 or 0 in the default values; a twin column
        // supplied explicitly still wins below.
        foreach (TaskRootLeaf twin in field.Twins) twin.SetIn(stored[field.Binding.ArrayIndex], Convert.ChangeType(supplied.AsBool ? 1 : 0, twin.Type, CultureInfo.InvariantCulture));
      }
      for (int i = 0; i < row.Length; i++) {
        string column = table.Columns[i].Name;
        row[i] = PrisarenValue.Null;
        if (Is(column, "quest_id")) row[i] = PrisarenValue.FromInt64(op.QuestId);
        else if (Is(column, "quest_name")) row[i] = PrisarenValue.FromString(quest.Name ?? string.Empty);
        else if (collection.ScopeColumn != null && Is(column, collection.ScopeColumn)) row[i] = PrisarenValue.FromString(op.ScopeName);
        else if (Is(column, collection.IndexColumn)) row[i] = PrisarenValue.FromInt64(outcome.Position);
        else {
          TaskRootColumn spanned;
          // Columns outside the catalog, other than the keys, stay NULL in the row.
          if (!child.CatalogColumns.TryGetValue(column, out spanned)) continue;
          TaskRootBinding binding = spanned.Bindings[op.List];
          // A column with no member in this list stays NULL.
          if (binding == null) continue;
          PrisarenValue caller;
          if (outcome.Supplied.TryGetValue(column, out caller)) row[i] = caller;
          else {
            // Leaf.Read reads from an array, so the default element is wrapped in a one-element
            // array of the list's element type.
            Array single = Array.CreateInstance(collection.ElementType(op.List, binding.ArrayIndex), 1);
            single.SetValue(stored[binding.ArrayIndex], 0);
            row[i] = binding.Leaf.Read(single, 0);
          }
        }
      }
      return row;
    }

    PrisarenPreparation Preparation(TaskRootOp op, Outcome outcome, Verified verified, long generation) {
      TaskRootChildSchema child = op.Child;
      var writes = new List<PrisarenPreparedWrite>();
      // An insert's locator carries the guard that Execute assigned; a delete uses a stable guard
      // derived from its keys.
      var locator = new PrisarenRecordLocator("tasks", child.Table.Name, child.KeyColumns, op.KeyValues(), generation, op.Guard ?? TaskRootTables.StableGuard(child.Table.Name, op.KeyValues()));
      if (op.Kind == PrisarenOperationKind.Insert) {
        // The inserted row's writes come from the verified re-read image, so they hold the values
        // the file actually stores.
        PrisarenValue[] inserted = verified.Image.Find(child, op.QuestId, op.List, outcome.Position) ?? throw new InvalidOperationException("The verified row is not in its own image.");
        writes.AddRange(RowWrites(child, inserted, op.KeyValues()));
      }
      return new PrisarenPreparation(locator, writes, null, Findings(op, outcome, verified), null);
    }

    /// <summary>
    /// Collects the findings of a structural op: the gate set by a first insert, changed totals,
    /// and section scalars that were reset.
    /// </summary>
    List<PrisarenFinding> Findings(TaskRootOp op, Outcome outcome, Verified verified) {
      var findings = new List<PrisarenFinding>();
      TaskRootChildSchema child = op.Child;
      TaskRootListSchema lst = child.Lists[op.List];
      TaskRootList declared = lst.Declared;
      string quest = "quest " + op.QuestId.ToString(CultureInfo.InvariantCulture);
      // Reported only when an insert finds the gate unset.
      if (declared.Gate != null && op.Kind == PrisarenOperationKind.Insert && !outcome.GateWas) {
        findings.Add(new PrisarenFinding(GateSetFinding, declared.Gate + " of " + quest + " is set with the first row of " + child.Table.Name + ": the writer stores the list only while it is set (" + declared.GateSource + ").", null, null, null));
      }
      // ExecuteVerified sets both images; the null check keeps this from failing on an outcome
      // that has neither.
      if (verified.Before != null && verified.Image != null) {
        foreach (TaskRootTotal total in declared.Totals) {
          if (!verified.Before.HasMember(op.QuestId, total.Member)) continue;
          PrisarenValue was = verified.Before.Member(op.QuestId, total.Member);
          PrisarenValue now = verified.Image.Member(op.QuestId, total.Member);
          if (!was.Equals(now)) findings.Add(new PrisarenFinding(TotalsFinding, total.Member + " of " + quest + " goes from " + was.ToString() + " to " + now.ToString() + ": the editor derives it from the rows of " + child.Table.Name + " (" + total.Source + ").", null, null, null));
        }
        foreach (string scalar in lst.SectionScalars) {
          PrisarenValue was = verified.Before.Member(op.QuestId, scalar);
          PrisarenValue now = verified.Image.Member(op.QuestId, scalar);
          if (!was.Equals(now)) findings.Add(new PrisarenFinding(SectionFinding, scalar + " of " + quest + " goes from " + was.ToString() + " to " + now.ToString() + ": the writer stores it only while " + child.Table.Name + " has rows.", null, null, null));
        }
      }
      return findings;
    }

    /// <summary>
    /// Builds the records that undo an applied op: a delete of the inserted row, or an insert of
    /// the removed row back where it was.
    /// </summary>
    IReadOnlyList<PrisarenPreparedRecord> Inverse(TaskRootOp op, Outcome outcome, Verified verified, long generation) {
      TaskRootChildSchema child = op.Child;
      var inverse = new List<PrisarenPreparedRecord>();
      IReadOnlyList<PrisarenValue> keys = op.Keys(outcome.Position);
      if (op.Kind == PrisarenOperationKind.Insert) {
        inverse.Add(new PrisarenPreparedRecord(TaskRootTables.ChildLocator(child, keys, generation), PrisarenOperationKind.Delete, new PrisarenPreparedWrite[] { }, false));
      } else {
        PrisarenValue[] removed = verified.Before.Find(child, op.QuestId, op.List, outcome.Position) ?? throw new InvalidOperationException("The removed row is not in the image taken before it went.");
        // The removed row goes back before the row that followed it, or is appended when it was
        // last. For example, with 5 rows, position 2 gives anchor 2 and position 4 gives -1.
        int anchor = outcome.Position < outcome.RowsBefore - 1 ? outcome.Position : -1;
        inverse.Add(new PrisarenPreparedRecord(new PrisarenRecordLocator("tasks", child.Table.Name, child.KeyColumns, keys, generation, TaskAwardChangeSet.Guard(anchor, 0)), PrisarenOperationKind.Insert, RowWrites(child, removed, keys), false));
      }
      return inverse;
    }

    /// <summary>
    /// One write per non-NULL cell, with no old value. Key cells take the given keys, so the row
    /// lands at the locator's position.
    /// </summary>
    static List<PrisarenPreparedWrite> RowWrites(TaskRootChildSchema child, PrisarenValue[] row, IReadOnlyList<PrisarenValue> keys) {
      PrisarenTable table = child.Table;
      var writes = new List<PrisarenPreparedWrite>();
      for (int i = 0; i < row.Length; i++) {
        PrisarenValue value = row[i];
        for (int k = 0; k < table.KeyColumns.Count; k++) if (Is(table.KeyColumns[k], table.Columns[i].Name)) value = keys[k];
        if (!value.IsNull) writes.Add(new PrisarenPreparedWrite(table.Columns[i].Name, PrisarenValue.Null, value, value));
      }
      return writes;
    }

    TaskRootChildSchema RequireChild(string table) {
      TaskRootChildSchema child = _tables.FindChild(table);
      if (child != null) return child;
      foreach (PrisarenAbsentTable absent in _tables.AbsentTables) {
        // A table known to be absent on this version is refused with its reason and reason code,
        // defaulting to TABLE_ABSENT.
        if (string.Equals(absent.Name, table, StringComparison.OrdinalIgnoreCase)) throw new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.UnknownTable, "'" + table + "' has no rows on " + TaskCatalogText.At(Version) + ": " + absent.Reason + ".", PlanDetails(table), plan: PrisarenEffects.None).WithReasonCode(absent.ReasonCode ?? "TABLE_ABSENT"));
      }
      throw new PrisarenOperationException(PrisarenErrorCode.UnknownTable, "'" + table + "' is not a quest collection table of " + TaskCatalogText.At(Version) + ".");
    }

    void RequireStructure(TaskRootChildSchema child, int list) {
      TaskRootListSchema lst = child.Lists[list];
      // A list with no stored form in this layout has no rows to add or remove.
      if (!lst.Present) throw new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.UnknownColumn, child.Table.Name + " has no stored list for " + child.Collection.ScopeColumn + " '" + lst.Scope + "' in the " + TaskCatalogText.At(Version) + " layout, so it has no rows to add or remove.").ToException(child.Table.Name, child.Collection.ScopeColumn);
      // The list's own refusal applies when its structure is not proven to round-trip.
      if (lst.StructureRefusal != null) throw lst.StructureRefusal.ToException(child.Table.Name, null);
    }

    void Gate(tasks.ATaskTempl quest, string table) {
      // Opaque records are not parsed into fields, so none of their collections can be written.
      if (quest.IsOpaqueRecord) throw TaskWriteRules.Opaque(quest.m_ID, table).ToException(table, null);
    }

    // The list an entry stores its rows in, found by its scope value. A value
    // the writer has no list for names the ones it does.
    int ListIndex(TaskRootChildSchema child, string scope) {
      // Returns a negative index when the scope names no list.
      int index = child.Collection.ListIndex(scope);
      if (index >= 0) return index;
      var known = new List<string>();
      foreach (TaskRootList list in child.Collection.Lists) known.Add(list.Scope);
      throw Stale(child.Table.Name + " has no " + child.Collection.ScopeColumn + " '" + (scope ?? "(none)") + "'. Its lists: " + string.Join(", ", known.ToArray()) + ".");
    }

    static tasks.ATaskTempl FindQuest(tasks.ATaskTempl record, int questId) {
      if (record.m_ID == questId) return record;
      // The target may be a quest nested inside the record, so the whole record tree is searched.
      foreach (tasks.ATaskTempl quest in TaskGraphInventory.Flatten(new tasks.ATaskTempl[] { record })) if (quest.m_ID == questId) return quest;
      throw Stale("The record of quest " + record.m_ID.ToString(CultureInfo.InvariantCulture) + " holds no quest " + questId.ToString(CultureInfo.InvariantCulture) + ".");
    }

    /// <summary>
    /// Explains an unknown column in three ways: a field absent from this layout, a withheld field
    /// (derived or unproven), or a plain unknown column.
    /// </summary>
    PrisarenOperationException Unknown(TaskRootChildSchema child, string column) {
      string table = child.Table.Name;
      PrisarenAbsentField absent = child.Table.FindAbsentField(column);
      if (absent != null) return new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.UnknownColumn, table + "." + absent.Name + " does not exist in the " + TaskCatalogText.At(Version) + " layout, so there is nothing to write. It " + absent.Reason + ". List the columns of the loaded version with prisaren_describe_schema(table='" + table + "').").ToException(table, absent.Name);
      foreach (TaskWithheldField withheld in child.Withheld) {
        if (string.Equals(withheld.Column, column, StringComparison.OrdinalIgnoreCase)) return new TaskWriteRefusal(withheld.State == TaskFieldState.Count ? "DERIVED_FIELD" : "FIELD_WRITE_UNPROVEN", PrisarenErrorCode.InconsistentState, table + "." + column + " is not published on " + TaskCatalogText.At(Version) + ": " + withheld.Reason).ToException(table, column);
      }
      return new PrisarenOperationException(PrisarenErrorCode.UnknownColumn, "Table '" + table + "' has no column '" + column + "' on " + TaskCatalogText.At(Version) + ". List its columns with prisaren_describe_schema(table='" + table + "').");
    }

    static TaskWriteRefusal CapacityRefusal(TaskCollectionCapacity capacity, TaskRootChildSchema child, TaskRootOp op, int length) {
      // The message states the measured limit, the scope and the current row count, and that
      // nothing changed.
      return new TaskWriteRefusal("CAPACITY_EXCEEDED", PrisarenErrorCode.CapacityExceeded, capacity.Table + " holds " + capacity.Describe() + " in " + (op.ScopeName == null ? "one quest" : "the '" + op.ScopeName + "' list of one quest") + ". Quest " + op.QuestId.ToString(CultureInfo.InvariantCulture) + " already holds " + length.ToString(CultureInfo.InvariantCulture) + ", so one more row is refused. Nothing was changed.");
    }

    static string RowText(TaskRootChildSchema child, int list, int index) {
      // For example, "x [3]" for scope x and index 3, or "[3]" when there is no scope.
      return (child.ScopeName(list) == null ? string.Empty : child.ScopeName(list) + " ") + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
    }

    static string Describe(TaskRootOp op) {
      return (op.Kind == PrisarenOperationKind.Insert ? "The insert into " : "The removal from ") + op.Child.Table.Name + (op.ScopeName == null ? string.Empty : " " + op.ScopeName) + " of quest " + op.QuestId.ToString(CultureInfo.InvariantCulture);
    }

    static string Moved(PrisarenRecordLocator locator, string why) {
      return "The row " + locator.IdentityKey + " cannot be written: " + why + ".";
    }

    /// <summary>
    /// All key and column names compare case-insensitively.
    /// </summary>
    static bool Is(string left, string right) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }

    static PrisarenValue KeyValue(string table, PrisarenRecordLocator locator, string column) {
      // Only the pairs present in both key lists are searched.
      for (int i = 0; i < locator.KeyColumns.Count && i < locator.KeyValues.Count; i++) {
        if (Is(locator.KeyColumns[i], column)) return locator.KeyValues[i];
      }
      throw Stale("A row of " + table + " is identified by '" + column + "', which the locator does not carry.");
    }

    static long RequireInt(string table, string column, PrisarenValue value) {
      if (value.Kind == PrisarenValueKind.Int64) return value.AsInt64;
      throw Invalid(table, column, "'" + column + "' of " + table + " is an integer; the value given is " + value.Kind.ToString() + ".");
    }

    static string RequireText(string table, string column, PrisarenValue value) {
      if (value.Kind == PrisarenValueKind.String) return value.AsString;
      throw Invalid(table, column, "'" + column + "' of " + table + " is text; the value given is " + value.Kind.ToString() + ".");
    }

    static int CheckedIndex(string table, long value) {
      // Accepts 0 through int.MaxValue, so the cast below cannot overflow.
      if (value < 0 || value > int.MaxValue) throw Invalid(table, null, "A position in " + table + " is a non-negative integer; " + value.ToString(CultureInfo.InvariantCulture) + " is not.");
      return (int)value;
    }

    /// <summary>
    /// Error details tagged with the plan phase and the table name.
    /// </summary>
    static Dictionary<string, string> PlanDetails(string table) { return new Dictionary<string, string>(StringComparer.Ordinal) { { "phase", "plan" }, { "table", table } }; }

    static PrisarenOperationException PlanLocal(string table, string verb) {
      return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.InconsistentState, "A row of " + table + " inserted earlier in the same plan cannot be " + verb + " by a later statement of that plan: it has no position in the loaded document yet. Give the row its final values in the insert, or commit the plan and address the row by the position it took.", PlanDetails(table), plan: PrisarenEffects.None));
    }

    /// <summary>
    /// Stale errors carry only the phase detail and report no effects.
    /// </summary>
    static PrisarenOperationException Stale(string message) { return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.StaleRecordGeneration, message, new Dictionary<string, string>(StringComparer.Ordinal) { { "phase", "plan" } }, plan: PrisarenEffects.None)); }
    internal static PrisarenOperationException Invalid(string table, string column, string message) {
      var details = PlanDetails(table);
      if (column != null) details["field"] = column;
      return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.InvalidValue, message, details, plan: PrisarenEffects.None));
    }

    /// <summary>
    /// Round-trips the live quest through a read before comparing, so it is measured the same way
    /// as the verified draft. A failed write or read yields empty bytes, which cannot match
    /// non-empty verified bytes.
    /// </summary>
    void RequireLive(tasks.ATaskTempl quest, string table, byte[] verifiedAfter, string what) {
      byte[] live;
      try { live = Serialize(Read(Serialize(quest, table)), table); }
      catch (Exception exception) when (!(exception is PrisarenOperationException)) { live = new byte[0]; }
      if (!Same(live, verifiedAfter)) throw TaskStructureRules.Unsafe(Version, what, "the live quest record did not change the way its verified draft did").ToException(table, null);
    }

    byte[] Serialize(tasks.ATaskTempl quest, string table) {
      // A serialization failure becomes an unsafe refusal; operation exceptions pass through.
      try { return Write(quest); }
      catch (Exception exception) when (!(exception is PrisarenOperationException)) { throw TaskStructureRules.Unsafe(Version, "The edit of " + table, "the quest record cannot be serialized (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }
    }

    byte[] Write(tasks.ATaskTempl quest) {
      using (var stream = new MemoryStream()) {
        // The writer leaves the stream open, so disposing the writer flushes it before ToArray
        // copies the bytes.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { quest.Write(Version, writer, true); }
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Parses one quest from bytes. With a seed, the read runs inside a realignment sequence begun
    /// for that seed, and the finally block ends it whether or not the read throws.
    /// </summary>
    tasks.ATaskTempl Read(byte[] bytes, tasks.ATaskTempl seed = null) {
      using (var stream = new MemoryStream(bytes, false))
      using (var reader = new BinaryReader(stream))
      {
        object pwstr = seed == null ? null : (object)tasks.ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
        try {
          return new tasks.ATaskTempl(Version, reader, 0, null, 0, pwstr);
        } finally {
          tasks.ATaskTempl.EndPwstrRealignmentSequence(pwstr);
        }
      }
    }

    byte[] SerializeLive(tasks.ATaskTempl quest, string table, string what) {
      // A failure here happens before any edit, so it is reported as unproven rather than unsafe.
      try { return Serialize(quest, table); }
      catch (Exception exception) when (!(exception is PrisarenOperationException)) { throw TaskStructureRules.Unproven(what, "the quest record cannot be serialized on " + TaskCatalogText.At(Version) + " (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }
    }

    tasks.ATaskTempl Draft(byte[] bytes, string table, string what, tasks.ATaskTempl seed = null) {
      // Reading the pre-edit bytes back is a precondition; failing it means the edit is unproven.
      try { return Read(bytes, seed); }
      catch (Exception exception) when (!(exception is PrisarenOperationException)) { throw TaskStructureRules.Unproven(what, "the quest record does not read back from its own serialization on " + TaskCatalogText.At(Version) + " (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }
    }

    tasks.ATaskTempl Reparse(byte[] bytes, string table, string what, tasks.ATaskTempl seed = null) {
      // Reading the edited bytes back is part of the proof; failing it means the edit is unsafe.
      try { return Read(bytes, seed); }
      catch (Exception exception) when (!(exception is PrisarenOperationException)) { throw TaskStructureRules.Unsafe(Version, what, "the edited record does not read back (" + exception.GetType().Name + ": " + exception.Message + ")").ToException(table, null); }
    }

    /// <summary>
    /// Plain byte equality, so length and every byte must match.
    /// </summary>
    static bool Same(byte[] a, byte[] b) {
      if (a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
      return true;
    }

    /// <summary>
    /// One resolved cell write: the field, the value in its runtime type, and the physical value
    /// used in images and writes.
    /// </summary>
    sealed class CellEdit {
      public CellEdit(TaskRootPublishedField field, object stored, PrisarenValue physical) { Field = field; Stored = stored; Physical = physical; }
      public TaskRootPublishedField Field { get; }
      public object Stored { get; }
      public PrisarenValue Physical { get; }
    }

    /// <summary>
    /// What a cell verification returns: the verified after-bytes, the per-column writes and the
    /// findings.
    /// </summary>
    sealed class CellVerified {
      public byte[] After = new byte[0];
      public List<PrisarenPreparedWrite> Writes = new List<PrisarenPreparedWrite>();
      public List<PrisarenFinding> Findings = new List<PrisarenFinding>();
    }

    /// <summary>
    /// Saved leaf values in the order they were set, plus follower member values from before the
    /// edit.
    /// </summary>
    sealed class CellUndo {
      public List<KeyValuePair<TaskRootLeaf, object>> Leaves = new List<KeyValuePair<TaskRootLeaf, object>>();
      public List<KeyValuePair<string, object>> Members = new List<KeyValuePair<string, object>>();
    }

    /// <summary>
    /// The effect of Execute on one record, shared by the verification, the live apply, the
    /// receipts and the findings.
    /// </summary>
    sealed class Outcome {
      public TaskRootListView View;
      public TaskRootListView.Change Change;
      public int Position, RowsBefore;
      public bool GateWas;
      public Dictionary<string, PrisarenValue> Supplied = new Dictionary<string, PrisarenValue>(StringComparer.OrdinalIgnoreCase);
      public object[] Values = new object[0];
    }

    /// <summary>
    /// The images before and after a structural op, and the after-bytes that the live record must
    /// match.
    /// </summary>
    sealed class Verified {
      public TaskRootCollectionsImage Before;
      public TaskRootCollectionsImage Image;
      public byte[] After = new byte[0];
    }
  }
}
