/*
 * Turns row-level UPDATE, INSERT and DELETE requests against the dialogue window and option tables
 * into edits of one quest's talk data, in two phases. Prepare validates a request and lowers it to
 * column writes. To do that it replays the operations the plan has already staged onto a reparsed
 * copy of the quest, so each statement is checked against the document as the plan has shaped it
 * so far. ApplyRecord later repeats the edit on the live quest from the prepared record. Both
 * phases stage every handled operation on a shared change set, whose position model maps
 * loaded-document positions to current ones after earlier inserts and removals. Cell updates go
 * through the text mutator, and structural inserts and removals go through the talk mutator, whose
 * receipts Revert hands back to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Updates, inserts and deletes of <c>task_talk_windows</c> and <c>task_talk_options</c>.
    /// A window names its talk as <c>talk_kind</c>; an option names both its talk and its
    /// window, because position is the only identity the save gives it.
    /// </summary>
    public sealed class TaskTalkSqlMutator
    {
        /// <summary>
        /// Holds one instance per version, shared by all callers of For. GetOrAdd stores only one
        /// result for a version and returns that same instance to every caller.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskTalkSqlMutator> Cache =
            new ConcurrentDictionary<int, TaskTalkSqlMutator>();

        /// <summary>
        /// Plans and applies writes to cells of rows that already exist. It is looked up for the
        /// same version as this instance.
        /// </summary>
        private readonly TaskTextMutator _texts;
        /// <summary>
        /// Plans, applies and reverts structural changes: window inserts and removals, option
        /// appends and option removals.
        /// </summary>
        private readonly TaskTalkMutator _talks;

        private TaskTalkSqlMutator(int version)
        {
            Version = version;
            _texts = TaskTextMutator.For(version);
            _talks = TaskTalkMutator.For(version);
        }

        public static TaskTalkSqlMutator For(int version)
        {
            // The static lambda captures nothing, so the version reaches the constructor only
            // through GetOrAdd's key argument.
            return Cache.GetOrAdd(version, static v => new TaskTalkSqlMutator(v));
        }

        public int Version { get; }

        /// <summary>`task_talk_windows` and `task_talk_options`.</summary>
        public bool Handles(string table)
        {
            // Prepare and ApplyRecord both call this first, so a row of any other table is refused
            // with TableNotFound before any key is decoded or any position is looked up.
            return TaskTextTables.IsStructuralTable(table);
        }

        /// <summary>
        /// Entry point of the planning phase. It checks its arguments and the table, then
        /// dispatches on the request kind. The generation is passed through so that the locators
        /// built for new rows carry it.
        /// </summary>
        public PrisarenPreparation Prepare(
            TaskTalkChangeSet plan,
            ATaskTempl quest,
            PrisarenPrepareRequest request,
            long generation)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }

            if (quest == null)
            {
                throw new ArgumentNullException("quest");
            }

            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var table = request.Table;
            if (!Handles(table))
            {
                throw new PrisarenOperationException(
                    PrisarenErrorCode.TableNotFound,
                    "'" + table + "' is not a dialogue structure table of " + TaskCatalogText.At(Version) + ".");
            }

            switch (request.Kind)
            {
                case PrisarenOperationKind.UpdateField:
                    return PrepareUpdate(plan, quest, request, generation);
                case PrisarenOperationKind.Insert:
                    return PrepareInsert(plan, quest, request, generation);
                case PrisarenOperationKind.Delete:
                    return PrepareDelete(plan, quest, request, generation);
                default:
                    // Every kind other than update, insert and delete is refused with no effects
                    // recorded. Duplicate gets its own reason; any other kind gets the table's
                    // structural reason. Both carry the plan details for the table.
                    throw new PrisarenOperationException(new PrisarenError(
                        PrisarenErrorCode.UnsupportedOperation,
                        request.Kind == PrisarenOperationKind.Duplicate
                            ? TaskTextTables.DuplicateReason(table)
                            : TaskTextTables.StructureReason(table),
                        PlanDetails(table),
                        null,
                        PrisarenEffects.None));
            }
        }

        /// <summary>
        /// Apply phase for a record that Prepare produced. It repeats the table check against the
        /// record's locator and dispatches on the record kind. The apply methods keep staging on
        /// changeSet as records are applied, so each record's positions are mapped with the earlier
        /// records already counted.
        /// </summary>
        public TaskTalkApplyReceipt ApplyRecord(
            TaskTalkChangeSet changeSet,
            ATaskTempl quest,
            PrisarenPreparedRecord record,
            long generation)
        {
            if (changeSet == null)
            {
                throw new ArgumentNullException("changeSet");
            }

            if (quest == null)
            {
                throw new ArgumentNullException("quest");
            }

            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            var table = record.Locator.Table;
            if (!Handles(table))
            {
                throw new PrisarenOperationException(
                    PrisarenErrorCode.TableNotFound,
                    "'" + table + "' is not a dialogue structure table of " + TaskCatalogText.At(Version) + ".");
            }

            switch (record.Kind)
            {
                case PrisarenOperationKind.UpdateField:
                    return ApplyUpdate(changeSet, quest, record, generation);
                case PrisarenOperationKind.Insert:
                    return ApplyInsert(changeSet, quest, record, generation);
                case PrisarenOperationKind.Delete:
                    return ApplyDelete(changeSet, quest, record, generation);
                default:
                    // Only the three kinds that Prepare lowers are applied. Anything else is
                    // refused as not writable, and the message points the caller to restore images
                    // for putting deleted rows back.
                    throw new PrisarenOperationException(
                        PrisarenErrorCode.FieldNotWritable,
                        "A " + record.Kind + " record of " + table + " is not applied here: put a deleted row back from its restore image.");
            }
        }

        /// <summary>
        /// Undoes a structural change by handing its receipt to the talk mutator for this version.
        /// </summary>
        public void Revert(ATaskTempl quest, TaskTalkReceipt receipt)
        {
            _talks.Revert(quest, receipt);
        }

        // ------------------------------------------------------------------
        // Lowering.
        // ------------------------------------------------------------------

        private PrisarenPreparation PrepareUpdate(TaskTalkChangeSet plan, ATaskTempl quest, PrisarenPrepareRequest request, long generation)
        {
            // A missing locator is reported as a stale revision rather than as an argument error.
            var locator = request.Locator ?? throw Stale(
                "An UPDATE of " + request.Table + " needs the row's locator.");

            // A row the same plan inserted has no position yet.
            if (request.TargetIsPlanLocal || IsNewRow(locator))
            {
                throw PlanLocal(request.Table, "changed");
            }

            // Decodes talk_kind, window_index and, for option rows, option_index from the locator.
            // An unknown kind, or an index that is negative or larger than int, fails here.
            var address = KeyOf(request.Table, locator);

            // Draft replays the ops staged so far onto a copy of the quest. positions receives the
            // model that this replay built, and the window lookup below relies on it.
            var draft = Draft(quest, plan, out var positions);

            // Maps the window position the caller named back to its position in the loaded
            // document, which is the numbering the text mutator addresses. A negative result means
            // an earlier statement removed that window.
            var window = positions.OriginalWindowPosition(quest.m_ID, address.Talk, address.Window);
            if (window < 0)
            {
                throw Stale(Moved(locator, "an earlier statement of the same plan removed the window"));
            }

            // The key values are copied, so the locator's own list stays as it came and the copy
            // can carry the remapped positions.
            var keys = new List<PrisarenValue>(locator.KeyValues);
            SetKey(keys, locator.KeyColumns, "window_index", window);

            // Both branches give the text mutator the draft, the table, the locator's key columns,
            // the remapped keys, and the request's new and current values. Only the option branch
            // remaps option_index first.
            TaskTextWritePlan lowering;
            if (IsOptions(request.Table))
            {
                // The option's position inside its window is resolved through plan. A negative
                // result means an earlier statement removed the option.
                var option = plan.OptionPosition(quest.m_ID, address.Talk, address.Window, address.Option);
                if (option < 0)
                {
                    throw Stale(Moved(locator, "an earlier statement of the same plan removed the option"));
                }

                SetKey(keys, locator.KeyColumns, "option_index", option);
                lowering = _texts.Plan(
                    draft,
                    request.Table,
                    locator.KeyColumns,
                    keys,
                    request.Values,
                    request.CurrentValues);
            }
            else
            {
                lowering = _texts.Plan(
                    draft,
                    request.Table,
                    locator.KeyColumns,
                    keys,
                    request.Values,
                    request.CurrentValues);
            }

            // `param` is the one cell here that control flow reads as well as editors read.
            // The inserts of the same plan were reserved expecting the stored value, so the
            // change has to be visible while the rest of the plan is being checked.
            if (IsOptions(request.Table))
            {
                // Only the first write to param is staged. Its physical new value is cast to int,
                // and the op keeps the caller's address, so Draft can resolve it again through the
                // position model on a later replay.
                foreach (var write in lowering.Writes)
                {
                    if (Is(write.Column, "param"))
                    {
                        // An update op carries no Plan. Draft recognises it by its kind and
                        // StagedParam and writes the value straight onto the draft option.
                        plan.Stage(new TaskTalkOp(quest.m_ID, request.Table, PrisarenOperationKind.UpdateField, address.Talk, address.Window, address.Option)
                        {
                            StagedParam = (int)write.PhysicalNewValue.AsInt64,
                            KeyValues = locator.KeyValues,
                            Guard = locator.Guard
                        });
                        break;
                    }
                }
            }

            // The preparation keeps the caller's original locator, not the remapped keys.
            // ApplyUpdate maps the positions again from the change set when the record is applied.
            return new PrisarenPreparation(locator, lowering.Writes);
        }

        /// <summary>
        /// Repeats PrepareUpdate's window and option remapping, this time against the change set at
        /// apply time. It then applies the prepared writes through the text mutator and returns a
        /// locator built from the remapped keys, so that locator names the row by its
        /// loaded-document position.
        /// </summary>
        private TaskTalkApplyReceipt ApplyUpdate(
            TaskTalkChangeSet changeSet,
            ATaskTempl quest,
            PrisarenPreparedRecord record,
            long generation)
        {
            var locator = record.Locator;
            var keys = new List<PrisarenValue>(locator.KeyValues);

            var address = KeyOf(locator.Table, locator);
            var window = changeSet.OriginalWindowPosition(quest.m_ID, address.Talk, address.Window);
            if (window < 0)
            {
                // Window rows stop after the window remap. Option rows also need their option
                // index resolved through the change set before the writes can be addressed.
                throw Stale(Moved(locator, "an earlier record of the same change set removed the window"));
            }

            SetKey(keys, locator.KeyColumns, "window_index", window);
            if (IsOptions(locator.Table))
            {
                var option = changeSet.OptionPosition(quest.m_ID, address.Talk, address.Window, address.Option);
                if (option < 0)
                {
                    throw Stale(Moved(locator, "an earlier record of the same change set removed the option"));
                }

                SetKey(keys, locator.KeyColumns, "option_index", option);
            }

            var receipt = _texts.Apply(quest, locator.Table, locator.KeyColumns, keys, record.Writes);

            // The text mutator's receipt goes in the last slot and the structural receipt slot
            // stays null. ApplyInsert and ApplyDelete fill these the other way round.
            return new TaskTalkApplyReceipt(StableLocator(locator.Table, keys, generation), record.Kind, true, null, receipt);
        }

        // ------------------------------------------------------------------
        // Inserts.
        // ------------------------------------------------------------------

        private PrisarenPreparation PrepareInsert(TaskTalkChangeSet plan, ATaskTempl quest, PrisarenPrepareRequest request, long generation)
        {
            // Collects the new row's values by column name, case-insensitively. quest_id is
            // checked and then dropped. window_index, option_index and param stay null when absent
            // or given as NULL. Integers are kept as long so their range checks can run after the
            // loop. Any other column, including option-only columns on the windows table, is
            // refused with a hint listing the accepted columns.
            var table = request.Table;
            string kindText = null;
            string text = null;
            long? window = null;
            long? option = null;
            long? param = null;

            foreach (var field in request.Values)
            {
                if (Is(field.Column, "quest_id"))
                {
                    // A row is for the quest it says it is for. Writing a value that names a
                    // different one is refused rather than writing a row of another quest
                    // through a mutator that only knows this one.
                    if (!field.Value.IsNull && RequireInt(table, "quest_id", field.Value) != quest.m_ID)
                    {
                        throw Stale(
                            "The row is for quest " + field.Value + ", but the record resolved for it is quest " +
                            quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");
                    }

                    continue;
                }

                if (Is(field.Column, "talk_kind"))
                {
                    // talk_kind and text must be text values. An explicit NULL fails RequireText
                    // here, whereas a NULL integer column is only skipped.
                    kindText = RequireText(table, "talk_kind", field.Value);
                    continue;
                }

                if (Is(field.Column, "text"))
                {
                    text = RequireText(table, "text", field.Value);
                    continue;
                }

                if (Is(field.Column, "window_index"))
                {
                    if (!field.Value.IsNull)
                    {
                        window = RequireInt(table, "window_index", field.Value);
                    }

                    continue;
                }

                if (IsOptions(table) && Is(field.Column, "option_index"))
                {
                    if (!field.Value.IsNull)
                    {
                        option = RequireInt(table, "option_index", field.Value);
                    }

                    continue;
                }

                if (IsOptions(table) && Is(field.Column, "param"))
                {
                    if (!field.Value.IsNull)
                    {
                        param = RequireInt(table, "param", field.Value);
                    }

                    continue;
                }

                throw Invalid(table, field.Column, "'" + field.Column + "' of " + table + " is not a value of a new row: " + StructureHint(table));
            }

            // Every insert makes three checks, in this order: talk_kind is present, talk_kind is
            // one of the known kinds, and text is present. An empty string counts as a given text.
            if (kindText == null)
            {
                throw Invalid(table, "talk_kind", "A new row of " + table + " names its talk: 'talk_kind' is missing (" + string.Join(", ", TaskTalkKinds.Names) + ").");
            }

            // The index into TaskTalkKinds.Names. The same index selects the talk on a quest
            // through TaskTalkKinds.Get.
            var kind = TaskTalkKinds.IndexOf(kindText);
            if (kind < 0)
            {
                throw Invalid(table, "talk_kind", "'" + kindText + "' is no talk_kind of " + table + "; the kinds are " + string.Join(", ", TaskTalkKinds.Names) + ".");
            }

            if (text == null)
            {
                throw Invalid(table, "text", "A new row of " + table + " needs its 'text'; supply it, '' for an empty one.");
            }

            // The mutators validate the input against the document as loaded, so in a plan
            // they validate it against that document as the plan has shaped it so far.
            var draft = Draft(quest, plan, out var positions);

            if (IsWindows(table))
            {
                // Original counts the talk's windows as loaded and Appended counts the windows
                // this plan has appended, so their sum is the position the next append takes.
                var state = positions.TouchWindows(quest.m_ID, kind, TaskTalkKinds.Get(draft, kind).windows.Length);
                var length = state.Original + state.Appended;

                int requested;
                // Example with 3 loaded windows and 1 appended earlier: length is 4. No
                // window_index, or 4, appends (requested -1). Values 0 to 2 insert before that
                // loaded window. A value of 3, or anything else, is refused.
                if (window == null || window.Value == length)
                {
                    requested = -1;
                }
                else if (window.Value >= 0 && window.Value < state.Original)
                {
                    requested = (int)window.Value;
                }
                else
                {
                    throw Invalid(
                        table,
                        "window_index",
                        "A row of " + table + " is inserted before an existing window (0.." + Math.Max(0, state.Original - 1).ToString(CultureInfo.InvariantCulture) +
                        ") or appended (" + length.ToString(CultureInfo.InvariantCulture) +
                        ", or no window_index); " + window.Value.ToString(CultureInfo.InvariantCulture) +
                        " is neither. Positions in one plan always name windows as the loaded document has them" +
                        (state.Appended > 0 ? ": a window cannot be placed before one appended by the same plan." : "."));
                }

                // Turns the requested loaded position, or -1 for an append, into the draft
                // position where the window goes, with the inserts and removals the plan made so
                // far counted in.
                var at = state.InsertPosition(requested);
                // Plans the insert against the draft. The resulting plan supplies the id, parent
                // id and text that WindowWrites reports.
                var plan1 = _talks.PlanInsertWindow(draft, kindText, at, text);
                // Records the insert in the list state. The returned entry supplies the plan
                // index, which becomes the new row's window_index key, and the guard that marks
                // the row as new.
                var entry = state.Insert(requested, at, null, null);

                var keys = new[] { PrisarenValue.FromInt64(quest.m_ID), PrisarenValue.FromString(TaskTalkKinds.Names[kind]), PrisarenValue.FromInt64(entry.PlanIndex) };
                // The op is staged with the plan index rather than the draft position. On replay
                // Draft decodes the guard to put the window back in the same place.
                plan.Stage(new TaskTalkOp(quest.m_ID, table, PrisarenOperationKind.Insert, kind, entry.PlanIndex, -1)
                {
                    Plan = plan1,
                    KeyValues = keys,
                    Guard = entry.Guard
                });

                // The returned locator carries the guard, so a later statement of the plan that
                // targets this row is recognised as plan-local and refused.
                return new PrisarenPreparation(LocatorOf(table, keys, generation, entry.Guard), WindowWrites(quest, draft, kind, plan1, Version));
            }

            // Option rows need both param and window_index. option_index may be left out.
            if (param == null)
            {
                throw Invalid(table, "param", "A new row of " + table + " names what the option does: 'param' is missing. Give a window id of the talk (>= 0) to open it, or an action code (0x80000000 to 0x80000020 as a signed integer).");
            }

            if (window == null)
            {
                throw Invalid(table, "window_index", "A new row of " + table + " names its window: 'window_index' is missing.");
            }

            // param is collected as long so that out-of-range values are refused instead of
            // wrapping. For example, 4294967296 fails, while 0x80000000 given as -2147483648
            // passes.
            if (param.Value < int.MinValue || param.Value > int.MaxValue)
            {
                throw Invalid(table, "param", "'param' of " + table + " is a stored 32-bit integer; " + param.Value.ToString() + " is out of range.");
            }

            // window_index names a loaded-document window, and WindowPosition maps it into the
            // draft. When the result is negative, a null PeekWindows selects the "no such window"
            // message and a non-null one selects the "removed earlier" message.
            var windows = CheckedIndex(table, window.Value);
            var parent = positions.WindowPosition(quest.m_ID, kind, windows);
            if (parent < 0)
            {
                throw Invalid(
                    table,
                    "window_index",
                    positions.PeekWindows(quest.m_ID, kind) == null
                        ? "Talk '" + kindText + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " has no window " + window.Value.ToString(CultureInfo.InvariantCulture) + ". Nothing was changed."
                        : "Window " + window.Value.ToString(CultureInfo.InvariantCulture) + " of talk '" + kindText + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " is no longer there: an earlier statement of the same plan removed it. Nothing was changed.");
            }

            // Checks the mapped position against the draft's window array and returns the window
            // the new option will join. Its current option count is the only accepted
            // option_index.
            var w = RequireWindow(draft, kind, kindText, parent);

            // An option is appended, and `option_index` may only name that append position.
            // Every option after it inherits its index, so a middle insert renumbers the
            // choices rendered below it.
            if (option != null && option.Value != w.options.Length)
            {
                throw AppendOnly(
                    table,
                    "option_index",
                    "option_index " + option.Value + " is not the append position of window " + window.Value + " of talk '" + kindText + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) +
                    ": options are appended only, so the new option goes at " + w.options.Length + ". " +
                    "Only the tail position appends; naming a position would renumber the options after it. Leave option_index out to append.");
            }

            // Appends to the draft window at the mapped position. plan2.Option is the index the
            // new option takes in that window.
            var plan2 = _talks.PlanAppendOption(draft, kindText, parent, (int)param.Value, null, text);
            // The key keeps window_index exactly as the caller named it, so the row is addressed
            // in the loaded document's window numbering.
            var keys2 = new[]
            {
                PrisarenValue.FromInt64(quest.m_ID),
                PrisarenValue.FromString(TaskTalkKinds.Names[kind]),
                PrisarenValue.FromInt64(window.Value),
                PrisarenValue.FromInt64(plan2.Option)
            };
            // Options keep no list state here, so the guard comes straight from the plan.
            var guard = plan.NextGuard();
            plan.Stage(new TaskTalkOp(quest.m_ID, table, PrisarenOperationKind.Insert, kind, windows, plan2.Option)
            {
                Plan = plan2,
                KeyValues = keys2,
                Guard = guard
            });

            return new PrisarenPreparation(LocatorOf(table, keys2, generation, guard), OptionWrites(quest, draft, kind, plan2, Version));
        }

        private TaskTalkApplyReceipt ApplyInsert(
            TaskTalkChangeSet changeSet,
            ATaskTempl quest,
            PrisarenPreparedRecord record,
            long generation)
        {
            // An insert record must still carry its new-row guard. Without it, the record cannot
            // be tied to the position its preparation reserved.
            var locator = record.Locator;
            var table = locator.Table;
            if (!IsNewRow(locator))
            {
                throw Stale(
                    "An INSERT record of " + table + " carries the guard its preparation gave it; this one has '" +
                    (locator.Guard ?? "none") + "'.");
            }

            // The kind is read from the locator key and the text from the prepared writes, which
            // PrepareInsert filled from WindowWrites or OptionWrites.
            var kindText = KeyText(locator, "talk_kind");
            var text = WriteText(record, "text");
            var kind = TaskTalkKinds.IndexOf(kindText);
            if (kind < 0)
            {
                throw Stale(table + " has no talk_kind '" + kindText + "'.");
            }

            TaskTalkPlan plan;
            int window;
            int appendedAt = -1;
            int guardedAt = -1;
            TaskAwardChangeSet.ListState touched = null;

            if (IsWindows(table))
            {
                // For a window, the slot decoded from the guard plays the part that requested
                // played at preparation. InsertPosition turns it into a live quest position, with
                // the records already applied counted in.
                if (!TaskAwardChangeSet.TryReadGuard(locator.Guard, out var slot))
                {
                    throw Stale(
                        "An INSERT record of " + table + " carries the guard its preparation gave it; this one has '" +
                        (locator.Guard ?? "none") + "'.");
                }

                // Here the list state is opened with the live quest's window count, because the
                // apply phase edits the quest itself rather than a draft.
                touched = changeSet.TouchWindows(quest.m_ID, kind, TaskTalkKinds.Get(quest, kind).windows.Length);
                appendedAt = slot;
                guardedAt = touched.InsertPosition(slot);
                plan = _talks.PlanInsertWindow(quest, kindText, guardedAt, text);
                // window is the plan index from the locator key. It is staged below so that later
                // records of the change set can find this window.
                window = CheckedIndex(table, KeyInt(locator, "window_index"));
            }
            else
            {
                window = CheckedIndex(table, KeyInt(locator, "window_index"));
                var parent = changeSet.WindowPosition(quest.m_ID, kind, window);
                if (parent < 0)
                {
                    throw Stale(
                        "An INSERT record of " + table + " names window " + window.ToString(CultureInfo.InvariantCulture) +
                        " of talk '" + kindText + "', which an earlier record of the same change set removed.");
                }

                // An option record carries param among its writes, not its keys. It is
                // range-checked again before being cast to int.
                var externalParam = KeyInt(record, "param");
                if (externalParam < int.MinValue || externalParam > int.MaxValue)
                {
                    throw Invalid(table, "param", "'param' of " + table + " is a stored 32-bit integer; " + externalParam.ToString(CultureInfo.InvariantCulture) + " is out of range.");
                }

                var typed = (int)externalParam;
                plan = _talks.PlanAppendOption(quest, kindText, parent, typed, null, text);
            }

            // Applies the planned change to the live quest. The receipt it returns is what Revert
            // later takes back.
            var receipt = _talks.Apply(quest, plan);

            // Only a save that verified the change stands in the plan's position model.
            if (touched != null)
            {
                // Recorded only after Apply has returned, so an apply that fails leaves the
                // position model as it was. Option inserts record nothing here.
                touched.Insert(appendedAt, guardedAt, window, locator.Guard);
            }

            // The keys are built from the plan, so the returned locator names the row at the
            // position it actually took in the quest.
            var keys = IsWindows(table)
                ? new[] { PrisarenValue.FromInt64(quest.m_ID), PrisarenValue.FromString(TaskTalkKinds.Names[plan.Talk]), PrisarenValue.FromInt64(plan.Window) }
                : new[]
                {
                    PrisarenValue.FromInt64(quest.m_ID),
                    PrisarenValue.FromString(TaskTalkKinds.Names[plan.Talk]),
                    PrisarenValue.FromInt64(plan.Window),
                    PrisarenValue.FromInt64(plan.Option)
                };

            // Staged for later records of the same change set. The op carries only the address and
            // the guard, with no Plan and no key values.
            changeSet.Stage(new TaskTalkOp(quest.m_ID, table, record.Kind, plan.Talk, window, plan.Option)
            {
                Guard = locator.Guard
            });

            return new TaskTalkApplyReceipt(StableLocator(table, keys, generation), record.Kind, true, receipt, null);
        }

        // ------------------------------------------------------------------
        // Deletes.
        // ------------------------------------------------------------------

        private PrisarenPreparation PrepareDelete(TaskTalkChangeSet plan, ATaskTempl quest, PrisarenPrepareRequest request, long generation)
        {
            // Plan-phase delete: it maps the row into the draft, plans the removal there and
            // stages it. No column writes are returned, because the whole row goes.
            var table = request.Table;
            var locator = request.Locator ?? throw Stale("A DELETE of " + table + " needs the row's locator.");
            if (request.TargetIsPlanLocal || IsNewRow(locator))
            {
                throw PlanLocal(table, "removed");
            }

            var address = KeyOf(table, locator);
            var draft = Draft(quest, plan, out var positions);

            if (IsWindows(table))
            {
                // A negative result is explained as an earlier removal when the index lies inside
                // the loaded count, and as a missing window otherwise. For example, with 5 loaded
                // windows, a removed index 2 gives the first message and index 7 gives the second.
                var window = positions.OriginalWindowPosition(quest.m_ID, address.Talk, address.Window);
                if (window < 0)
                {
                    var list = positions.PeekWindows(quest.m_ID, address.Talk);
                    throw Stale(Moved(
                        locator,
                        list != null && address.Window < list.Original
                            ? "an earlier statement of the same plan removed the window"
                            : "talk '" + TaskTalkKinds.Names[address.Talk] + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) +
                              " has no window " + address.Window.ToString(CultureInfo.InvariantCulture)));
                }

                // Planned against the draft at the mapped position. The staged op keeps the
                // caller's loaded index, so Draft can find the current position again on replay.
                var xref = _talks.PlanRemoveWindow(draft, TaskTalkKinds.Names[address.Talk], window);
                plan.Stage(new TaskTalkOp(quest.m_ID, table, PrisarenOperationKind.Delete, address.Talk, address.Window, -1)
                {
                    Plan = xref,
                    KeyValues = locator.KeyValues,
                    Guard = locator.Guard
                });

                return new PrisarenPreparation(locator, new PrisarenPreparedWrite[0]);
            }

            // For option rows, the window is resolved through the replayed positions and the
            // option inside it through the plan. A failure of either is reported as stale.
            var windowAt = positions.WindowPosition(quest.m_ID, address.Talk, address.Window);
            if (windowAt < 0)
            {
                throw Stale(Moved(locator, positions.PeekWindows(quest.m_ID, address.Talk) == null ? "the window does not exist in the loaded document" : "an earlier statement of the same plan removed the window"));
            }

            var optionAt = plan.OptionPosition(quest.m_ID, address.Talk, address.Window, address.Option);
            if (optionAt < 0)
            {
                throw Stale(Moved(locator, "an earlier statement of the same plan removed the option"));
            }

            // Removes the option from the draft window at the resolved pair of positions. The
            // staged op keeps the caller's window and option indices.
            var plan2 = _talks.PlanRemoveOption(draft, TaskTalkKinds.Names[address.Talk], windowAt, optionAt);
            plan.Stage(new TaskTalkOp(quest.m_ID, table, PrisarenOperationKind.Delete, address.Talk, address.Window, address.Option)
            {
                Plan = plan2,
                KeyValues = locator.KeyValues,
                Guard = locator.Guard
            });

            return new PrisarenPreparation(locator, new PrisarenPreparedWrite[0]);
        }

        private TaskTalkApplyReceipt ApplyDelete(TaskTalkChangeSet changeSet, ATaskTempl quest, PrisarenPreparedRecord record, long generation)
        {
            // Apply-phase delete on the live quest. It resolves the row's current position from
            // the change set, removes the row through the talk mutator, and then updates the
            // position model and stages the op for later records.
            var locator = record.Locator;

            if (IsWindows(locator.Table))
            {
                var address = KeyOf(locator.Table, locator);
                var state = changeSet.TouchWindows(quest.m_ID, address.Talk, TaskTalkKinds.Get(quest, address.Talk).windows.Length);

                // Another row the change set inserted has no position in the save: its
                // place in the talk is the plan position its own guard read back.
                int window;
                // GuardPosition scans the list state's order for this exact guard. Only a locator
                // that still carries a new-row guard is looked up this way, and a miss falls back
                // to the plan index.
                if (TaskAwardChangeSet.IsNewRow(locator) && GuardPosition(state, locator.Guard) is { } guarded && guarded >= 0)
                {
                    window = guarded;
                }
                else
                {
                    // Maps the locator's window_index, read as a plan index, to its live position
                    // after the earlier records.
                    window = state.PositionOfPlanIndex(address.Window);
                }

                if (window < 0)
                {
                    throw Stale(Moved(locator, address.Window < state.Original ? "an earlier record of the same change set removed the window" : "talk '" + TaskTalkKinds.Names[address.Talk] + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " has no window " + address.Window.ToString(CultureInfo.InvariantCulture)));
                }

                var plan = _talks.PlanRemoveWindow(quest, TaskTalkKinds.Names[address.Talk], window);

                var receipt = _talks.Apply(quest, plan);
                // The list state is updated only after the removal has applied, which keeps it in
                // step with the quest.
                state.RemoveAt(window);
                changeSet.Stage(new TaskTalkOp(quest.m_ID, locator.Table, record.Kind, address.Talk, address.Window, -1));

                return new TaskTalkApplyReceipt(locator, record.Kind, true, receipt, null);
            }

            var optionAddress = KeyOf(locator.Table, locator);
            // Options follow the same pattern as windows, resolving the window first and then the
            // option, but they keep no list state of their own.
            var windowAt = changeSet.WindowPosition(quest.m_ID, optionAddress.Talk, optionAddress.Window);
            if (windowAt < 0)
            {
                throw Stale(Moved(locator, "an earlier record of the same change set removed the window"));
            }

            var index = changeSet.OptionPosition(quest.m_ID, optionAddress.Talk, optionAddress.Window, optionAddress.Option);
            if (index < 0)
            {
                throw Stale(Moved(locator, "an earlier record of the same change set removed the option"));
            }

            var removal = _talks.PlanRemoveOption(quest, TaskTalkKinds.Names[optionAddress.Talk], windowAt, index);
            // The removal receipt goes in the structural slot, as it does for window deletes and
            // inserts.
            var removed = _talks.Apply(quest, removal);
            changeSet.Stage(new TaskTalkOp(quest.m_ID, locator.Table, record.Kind, optionAddress.Talk, optionAddress.Window, optionAddress.Option));

            return new TaskTalkApplyReceipt(locator, record.Kind, true, removed, null);
        }

        // ------------------------------------------------------------------
        // Shared pieces.
        // ------------------------------------------------------------------

        /// <summary>
        /// The starting document for a row's writes, with the position model the plan has
        /// shaped so far alongside it. Staged operations are replayed in staging order.
        /// </summary>
        private ATaskTempl Draft(ATaskTempl quest, TaskTalkChangeSet plan, out TaskTalkChangeSet positions)
        {
            // The deltas are replayed through the save's own mutator.
            positions = new TaskTalkChangeSet();
            // Staged ops are looked up by quest id, so ops a plan made on other quests are not
            // replayed here.
            var staged = plan.Of(quest.m_ID);
            if (staged.Count == 0)
            {
                // With nothing staged, the loaded quest itself serves as the draft, and positions
                // stays an empty model.
                return quest;
            }

            ATaskTempl draft;
            try
            {
                // The draft is the quest reparsed from the talk mutator's own serialization. The
                // replay below edits that parsed result.
                draft = _talks.Parse(_talks.Serialize(quest), quest);
            }
            catch (Exception ex) when (ex is not PrisarenOperationException)
            {
                throw new TaskWriteRefusal(
                        "FIELD_WRITE_UNPROVEN",
                        PrisarenErrorCode.FieldNotWritable,
                        "The change on " + TaskCatalogText.At(Version) + " cannot be verified: the quest record does not read back from its own serialization (" +
                        ex.GetType().Name + ": " + ex.Message + "). Nothing was changed.")
                    .ToException("task_talk_windows", null);
            }

            // Replays in staging order, applying each op to the draft and only then staging it on
            // positions. Every position lookup inside the loop therefore sees exactly the ops that
            // came before it.
            foreach (var previous in staged)
            {
                if (previous.Kind == PrisarenOperationKind.UpdateField)
                {
                    // Same-key stacking: an option whose `param` was changed earlier in the
                    // plan must arrive here carrying that value.
                    if (previous.StagedParam is { } stagedParam)
                    {
                        var windowAt = positions.WindowPosition(previous.QuestId, previous.Talk, previous.Window);
                        var optionAt = positions.OptionPosition(previous.QuestId, previous.Talk, previous.Window, previous.Option);
                        if (windowAt >= 0 && optionAt >= 0)
                        {
                            // The staged param is written directly onto the draft option. When
                            // either position no longer resolves, the value is skipped.
                            TaskTalkKinds.Get(draft, previous.Talk).windows[windowAt].options[optionAt].param = stagedParam;
                        }
                    }
                }
                else if (previous.Plan != null)
                {
                    var change = previous.Plan;

                    if (change.Operation == TaskTalkOperation.RemoveOption)
                    {
                        // The removal is planned again at positions resolved from the op's caller
                        // address through the model replayed so far, because earlier ops may have
                        // shifted them.
                        var windowAt = positions.WindowPosition(previous.QuestId, previous.Talk, previous.Window);
                        var optionAt = positions.OptionPosition(previous.QuestId, previous.Talk, previous.Window, previous.Option);
                        change = new TaskTalkPlan(TaskTalkOperation.RemoveOption, change.QuestId, change.Talk, windowAt, optionAt, change.Id, 0, change.Param, null, null);
                    }

                    if (change.Operation == TaskTalkOperation.InsertWindow)
                    {
                        // The list state is opened with the draft's window count before the change
                        // is applied. The guard's slot is then recorded with the op's plan index,
                        // mirroring state.Insert in PrepareInsert.
                        var touched = positions.TouchWindows(previous.QuestId, previous.Talk, TaskTalkKinds.Get(draft, previous.Talk).windows.Length);
                        TaskTalkMutator.ApplyTo(draft, change);
                        TaskAwardChangeSet.TryReadGuard(previous.Guard, out var guarded);
                        touched.Insert(guarded, change.Window, previous.Window, previous.Guard);
                    }
                    else if (change.Operation == TaskTalkOperation.RemoveWindow)
                    {
                        var touched = positions.TouchWindows(previous.QuestId, previous.Talk, TaskTalkKinds.Get(draft, previous.Talk).windows.Length);
                        TaskTalkMutator.ApplyTo(draft, change);
                        // PositionOfOriginal maps the op's loaded index to the current list
                        // position, which is the entry then removed.
                        touched.RemoveAt(touched.PositionOfOriginal(previous.Window));
                    }
                    else
                    {
                        TaskTalkMutator.ApplyTo(draft, change);
                    }
                }

                // Every op, including updates and ops without a Plan, is staged on positions so
                // later lookups count it.
                positions.Stage(previous);
            }

            return draft;
        }

        /// <summary>
        /// The writes of an appended window: its own id and text, its option count, and —
        /// where it branches from another window — that window's index.
        /// </summary>
        private static List<PrisarenPreparedWrite> WindowWrites(ATaskTempl quest, ATaskTempl draft, int talk, TaskTalkPlan plan, int version)
        {
            // Each write has a null old value, since a new row had none before, and passes the
            // same new value in both value slots. option_count is written as 0.
            var writes = new List<PrisarenPreparedWrite>
            {
                new PrisarenPreparedWrite("quest_name", PrisarenValue.Null, PrisarenValue.FromString(Name(quest, version)), PrisarenValue.FromString(Name(quest, version))),
                new PrisarenPreparedWrite("id", PrisarenValue.Null, PrisarenValue.FromInt64(plan.Id), PrisarenValue.FromInt64(plan.Id)),
                new PrisarenPreparedWrite("id_parent", PrisarenValue.Null, PrisarenValue.FromInt64(plan.IdParent), PrisarenValue.FromInt64(plan.IdParent)),
                new PrisarenPreparedWrite("text", PrisarenValue.Null, PrisarenValue.FromString(plan.Text), PrisarenValue.FromString(plan.Text)),
                new PrisarenPreparedWrite("option_count", PrisarenValue.Null, PrisarenValue.FromInt64(0), PrisarenValue.FromInt64(0))
            };

            // parent_window_index appears only when the parent id resolves to a window of the
            // draft's talk, and it goes in before text. For example, a parent at index 2 yields
            // quest_name, id, id_parent, parent_window_index 2, text, option_count.
            var index = TaskTalkServices.WindowIndexOf(TaskTalkKinds.Get(draft, talk), plan.IdParent);
            if (index >= 0)
            {
                writes.Insert(3, new PrisarenPreparedWrite(
                    "parent_window_index", PrisarenValue.Null, PrisarenValue.FromInt64(index), PrisarenValue.FromInt64(index)));
            }

            return writes;
        }

        /// <summary>
        /// The writes of an appended option: its own phrase, reference and parameter, the
        /// kinds derived from them, and the derived name or target of the parameter where
        /// there is one.
        /// </summary>
        private static List<PrisarenPreparedWrite> OptionWrites(ATaskTempl quest, ATaskTempl draft, int talk, TaskTalkPlan plan, int version)
        {
            // The talk is taken from the draft, so the param lookups below also see windows the
            // plan has added.
            var talk1 = TaskTalkKinds.Get(draft, talk);
            var writes = new List<PrisarenPreparedWrite>
            {
                new PrisarenPreparedWrite("quest_name", PrisarenValue.Null, PrisarenValue.FromString(Name(quest, version)), PrisarenValue.FromString(Name(quest, version))),
                new PrisarenPreparedWrite("text", PrisarenValue.Null, PrisarenValue.FromString(plan.Text), PrisarenValue.FromString(plan.Text)),
                new PrisarenPreparedWrite("param", PrisarenValue.Null, PrisarenValue.FromInt64(plan.Param), PrisarenValue.FromInt64(plan.Param)),
                new PrisarenPreparedWrite("param_kind", PrisarenValue.Null, PrisarenValue.FromString(TaskTalkServices.ParamKind(talk1, plan.Param)), PrisarenValue.FromString(TaskTalkServices.ParamKind(talk1, plan.Param))),
                new PrisarenPreparedWrite("id", PrisarenValue.Null, PrisarenValue.FromInt64(plan.Id), PrisarenValue.FromInt64(plan.Id)),
                new PrisarenPreparedWrite("id_kind", PrisarenValue.Null, PrisarenValue.FromString(TaskTalkServices.IdKind(plan.Param)), PrisarenValue.FromString(TaskTalkServices.IdKind(plan.Param)))
            };

            // With both a name and a target, the writes run quest_name, text, param, param_kind,
            // param_name, target_window_index, id, id_kind. With only a target,
            // target_window_index takes index 4, right after param_kind.
            var name = TaskTalkServices.NameOf(plan.Param);
            if (name != null)
            {
                writes.Insert(4, new PrisarenPreparedWrite("param_name", PrisarenValue.Null, PrisarenValue.FromString(name), PrisarenValue.FromString(name)));
            }

            var target = TaskTalkServices.WindowIndexOf(talk1, plan.Param);
            if (target >= 0)
            {
                writes.Insert(name == null ? 4 : 5, new PrisarenPreparedWrite(
                    "target_window_index", PrisarenValue.Null, PrisarenValue.FromInt64(target), PrisarenValue.FromInt64(target)));
            }

            return writes;
        }

        /// <summary>The quest's name as the record stores it in this build.</summary>
        private static string Name(ATaskTempl quest, int version)
        {
            // Read through the shared text members for this version, with no window or option
            // context.
            return TaskTextMembers.Read(TaskTextKind.Name, quest, null, null, null, version);
        }

        /// <summary>
        /// Decodes a row's address from its locator keys. An unknown kind is stale, and an
        /// out-of-range index fails in CheckedIndex.
        /// </summary>
        private Address KeyOf(string table, PrisarenRecordLocator locator)
        {
            var kind = KeyText(locator, "talk_kind");
            var talk = TaskTalkKinds.IndexOf(kind);
            if (talk < 0)
            {
                throw Stale(table + " has no talk_kind '" + kind + "'.");
            }

            var windows = KeyInt(locator, "window_index");
            var address = new Address
            {
                Talk = talk,
                Window = CheckedIndex(table, windows),
                Option = -1
            };

            if (IsOptions(table))
            {
                address.Option = CheckedIndex(table, KeyInt(locator, "option_index"));
            }

            return address;
        }

        /// <summary>
        /// A null windows array counts as having no window, the same as an index outside the array.
        /// </summary>
        private static tasks.window RequireWindow(ATaskTempl quest, int talk, string kind, int windowIndex)
        {
            var value = TaskTalkKinds.Get(quest, talk);
            if (value.windows == null || windowIndex < 0 || windowIndex >= value.windows.Length)
            {
                throw Stale("Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " talk '" + kind + "' has no window " + windowIndex.ToString(CultureInfo.InvariantCulture) + ".");
            }

            return value.windows[windowIndex];
        }

        private static bool IsWindows(string table) => string.Equals(table, "task_talk_windows", StringComparison.OrdinalIgnoreCase);

        private static bool IsOptions(string table) => string.Equals(table, "task_talk_options", StringComparison.OrdinalIgnoreCase);

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool IsNewRow(PrisarenRecordLocator locator)
        {
            return TaskAwardChangeSet.IsNewRow(locator);
        }

        private static string KeyText(PrisarenRecordLocator locator, string column)
        {
            var value = KeyValue(locator, column);
            // A kind mismatch in a locator key is reported as a stale revision. The same mismatch
            // in a supplied value (RequireInt, RequireText) is reported as a type mismatch.
            return value.Kind == PrisarenValueKind.Text ? value.AsString : throw Stale("Key column '" + column + "' of " + locator.Table + " is text; the locator carries " + value.Kind + ".");
        }

        private static long KeyInt(PrisarenRecordLocator locator, string column)
        {
            var value = KeyValue(locator, column);
            return value.Kind == PrisarenValueKind.Integer ? value.AsInt64 : throw Stale("Key column '" + column + "' of " + locator.Table + " is an integer; the locator carries " + value.Kind + ".");
        }

        /// <summary>
        /// Used for param, which an option insert record carries as a write rather than as a key.
        /// </summary>
        private static long KeyInt(PrisarenPreparedRecord record, string column)
        {
            foreach (var write in record.Writes)
            {
                if (Is(write.Column, column))
                {
                    var value = write.PhysicalNewValue;
                    return value.Kind == PrisarenValueKind.Integer ? value.AsInt64 : throw Stale("'" + column + "' of the insert record is an integer; it carries " + value.Kind + ".");
                }
            }

            throw Stale("The insert record of " + record.Locator.Table + " does not carry '" + column + "'.");
        }

        private static string WriteText(PrisarenPreparedRecord record, string column)
        {
            foreach (var write in record.Writes)
            {
                if (Is(write.Column, column))
                {
                    var value = write.PhysicalNewValue;
                    return value.Kind == PrisarenValueKind.Text ? value.AsString : throw Stale("'" + column + "' of the insert record is text; it carries " + value.Kind + ".");
                }
            }

            throw Stale("The insert record of " + record.Locator.Table + " does not carry '" + column + "'.");
        }

        /// <summary>
        /// Columns and values are matched by position. The scan stops at the shorter of the two
        /// lists, and a column not found is reported as stale.
        /// </summary>
        private static PrisarenValue KeyValue(PrisarenRecordLocator locator, string column)
        {
            for (var i = 0; i < locator.KeyColumns.Count && i < locator.KeyValues.Count; i++)
            {
                if (Is(locator.KeyColumns[i], column))
                {
                    return locator.KeyValues[i];
                }
            }

            throw Stale("A row of " + locator.Table + " is identified by '" + column + "', which the locator does not carry.");
        }

        /// <summary>
        /// Compares guards ordinally and returns the index within Order, or -1 when no entry
        /// matches.
        /// </summary>
        private static int GuardPosition(TaskAwardChangeSet.ListState state, string guard)
        {
            for (var i = 0; i < state.Order.Count; i++)
            {
                if (string.Equals(state.Order[i].Guard, guard, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Replaces the first key whose column matches, in place. The callers pass a copied list so
        /// that the locator keeps its original values.
        /// </summary>
        private static void SetKey(List<PrisarenValue> keys, IReadOnlyList<string> columns, string column, long value)
        {
            for (var i = 0; i < columns.Count && i < keys.Count; i++)
            {
                if (Is(columns[i], column))
                {
                    keys[i] = PrisarenValue.FromInt64(value);
                    return;
                }
            }

            throw Stale("A row locator does not carry '" + column + "'.");
        }

        private static PrisarenRecordLocator LocatorOf(string table, IReadOnlyList<PrisarenValue> keyValues, long generation, string guard)
        {
            // The column order matches the key arrays PrepareInsert builds: quest_id, talk_kind,
            // window_index, and option_index for options. The guard goes into the locator.
            var columns = new List<string> { "quest_id", "talk_kind", "window_index" };
            if (IsOptions(table))
            {
                columns.Add("option_index");
            }

            return new PrisarenRecordLocator("tasks", table, columns, keyValues, generation, guard);
        }

        /// <summary>
        /// Copies the keys into a fresh array and builds the locator from the table definition the
        /// text mutator holds. No guard is passed.
        /// </summary>
        private PrisarenRecordLocator StableLocator(string table, IReadOnlyList<PrisarenValue> keyValues, long generation)
        {
            var keys = new PrisarenValue[keyValues.Count];
            for (var i = 0; i < keys.Length; i++)
            {
                keys[i] = keyValues[i];
            }

            return TaskTextTables.MakeLocator(_texts.Tables.Find(table), keys, generation);
        }

        private static long RequireInt(string table, string column, PrisarenValue value)
        {
            if (value.Kind == PrisarenValueKind.Integer)
            {
                return value.AsInt64;
            }

            throw Invalid(table, column, "'" + column + "' of " + table + " is an integer; the value given is " + value.Kind + ".");
        }

        private static string RequireText(string table, string column, PrisarenValue value)
        {
            if (value.Kind == PrisarenValueKind.Text)
            {
                return value.AsString;
            }

            throw Invalid(table, column, "'" + column + "' of " + table + " is text; the value given is " + value.Kind + ".");
        }

        /// <summary>
        /// For example, -1 and 2147483648 are refused, while 0 to 2147483647 pass and are cast to
        /// int. The error carries no field.
        /// </summary>
        private static int CheckedIndex(string table, long value)
        {
            if (value < 0 || value > int.MaxValue)
            {
                throw Invalid(table, null, "A position in " + table + " is a non-negative integer; " + value.ToString(CultureInfo.InvariantCulture) + " is not.");
            }

            return (int)value;
        }

        private static string StructureHint(string table)
        {
            return IsWindows(table)
                ? "give quest_id, talk_kind, text and optionally window_index."
                : "give quest_id, talk_kind, window_index, text, param and optionally option_index.";
        }

        private static string Moved(PrisarenRecordLocator locator, string why) =>
            "The row " + locator.IdentityKey + " cannot be written: " + why + ".";

        /// <summary>
        /// A refusal coded STRUCTURE_NOT_SERVED. It is raised for an option_index other than the
        /// tail position.
        /// </summary>
        private static PrisarenOperationException AppendOnly(string table, string column, string message) =>
            new TaskWriteRefusal("STRUCTURE_NOT_SERVED", PrisarenErrorCode.FieldNotWritable, message)
                .ToException(table, column);

        /// <summary>A barrier with no save position, phrased for a plan.</summary>
        private static PrisarenOperationException PlanLocal(string table, string verb)
        {
            var message =
                "A row of " + table + " inserted earlier in the same plan cannot be " + verb +
                " by a later statement of that plan: it has no position in the loaded document yet. Give the row its " +
                "final values in the insert, or commit the plan and address the row by the position it took.";

            return new PrisarenOperationException(new PrisarenError(
                PrisarenErrorCode.FieldNotWritable,
                message,
                PlanDetails(table),
                null,
                PrisarenEffects.None));
        }

        /// <summary>The details every planning error of a table carries.</summary>
        private static Dictionary<string, string> PlanDetails(string table)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["phase"] = "plan",
                ["table"] = table
            };
        }

        /// <summary>
        /// The details of a stale error carry only phase=plan, without the table, whichever method
        /// raises it.
        /// </summary>
        private static PrisarenOperationException Stale(string message)
        {
            return new PrisarenOperationException(new PrisarenError(
                PrisarenErrorCode.StaleRevision,
                message,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["phase"] = "plan" },
                null,
                PrisarenEffects.None));
        }

        /// <summary>
        /// A type-mismatch error carries the plan details and, when a column is known, that column
        /// as its field.
        /// </summary>
        private static PrisarenOperationException Invalid(string table, string column, string message)
        {
            var details = PlanDetails(table);
            if (column != null)
            {
                details["field"] = column;
            }

            return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.TypeMismatch, message, details, null, PrisarenEffects.None));
        }

        /// <summary>
        /// Talk is the TaskTalkKinds index. Window and Option are indices as the locator addresses
        /// them, with Option set to -1 for window rows.
        /// </summary>
        private sealed class Address
        {
            public int Talk;
            public int Window;
            public int Option;
        }
    }
}
