/*
 * Plans and applies edits to the talks of a quest record: inserting or removing a window, and
 * appending or removing an option of a window. Each Plan method checks the request against the
 * quest, builds a TaskTalkPlan and passes it to Verify. Verify serializes the quest, parses two
 * detached copies and applies the plan to one of them. It then proves that the new byte image
 * differs from the old one only by the expected blob and fields, and that nothing outside the
 * changed talk or window moved. Apply verifies again, writes the change into the live talk, and
 * puts the old arrays back if the live bytes differ from the proven ones. Revert undoes a change
 * from the receipt that Apply returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Inserts and removes windows of a quest's talks, and appends and removes the options of a window.
    /// Every change is planned and verified on a detached copy of the quest before it is applied to the live record.
    /// </summary>
    public sealed class TaskTalkMutator
    {
        /// <summary>
        /// The most windows a talk, and options a window, may hold.
        /// </summary>
        public const int Capacity = 1024;

        /// <summary>
        /// One mutator per version, shared by every caller of For; an instance keeps only its
        /// version and what the constructor derives from it, so sharing carries no per-call state.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskTalkMutator> Cache = new ConcurrentDictionary<int, TaskTalkMutator>();

        private readonly TaskTextMutator _texts;

        private TaskTalkMutator(int version)
        {
            Version = version;
            _texts = TaskTextMutator.For(version);
        }

        public static TaskTalkMutator For(int version)
        {
            // GetOrAdd may run the factory more than once under contention, but only one instance
            // is stored and returned for a version.
            return Cache.GetOrAdd(version, v => new TaskTalkMutator(v));
        }

        public int Version { get; }

        // ----------------------------------------------------------------- planning

        /// <summary>
        /// A window of the talk of <paramref name="talkKind"/>, whose text is <paramref name="text"/>, inserted at <paramref name="index"/> (0 first, the count last).
        /// </summary>
        public TaskTalkPlan PlanInsertWindow(ATaskTempl quest, string talkKind, int index, string text)
        {
            // RequireTalk runs before the null check on text, so a null quest, an opaque or
            // realigned record, or an unknown talk kind is reported first.
            var talk = RequireTalk(quest, talkKind, "task_talk_windows");
            if (text == null) throw new ArgumentNullException(nameof(text));
            // Apply and Restore assign windows and num_window through the talk object this
            // returns, so those writes change the quest passed in.
            var talks = TaskTalkKinds.Get(quest, talk);
            // The valid range includes the count itself: with 3 windows, index 0 inserts at the
            // head, 1 and 2 insert between windows, and 3 appends.
            if (index < 0 || index > talks.windows.Length)
                throw Invalid("task_talk_windows", "window_index", "Column 'window_index' of task_talk_windows: " + index.ToString(CultureInfo.InvariantCulture) +
                    " is not a position of talk '" + talkKind + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " (" + talks.windows.Length.ToString(CultureInfo.InvariantCulture) +
                    " windows; 0 inserts at the head, the count appends). Nothing was changed.");
            // The check uses >=, so a talk holding exactly Capacity windows is refused and the
            // result never exceeds Capacity.
            if (talks.windows.Length >= Capacity)
                throw Capacity_(quest, "task_talk_windows", "talk '" + talkKind + "' already has " + Capacity + " windows (the parser's limit)");

            // The new id is one above the largest id in use, and never below 1: ids 1, 4 and 2
            // give 5, and an empty talk gives 1.
            var id = 1;
            foreach (var w in talks.windows) if (w.id >= id) id = w.id + 1;
            // The new window's id_parent is the id of the window just before the insertion point,
            // or -1 at the head. With ids [1, 4, 2] and index 2, it is 4.
            var idParent = index == 0 ? -1 : talks.windows[index - 1].id;
            // With every id below int.MaxValue, the computed id exceeds all existing ids, so this
            // guard only comes into play at that bound.
            foreach (var w in talks.windows) if (w.id == id) throw Refusal("WINDOW_ID_TAKEN", PrisarenErrorCode.FieldValueInvalid,
                "The next window id of talk '" + talkKind + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " would be " + id.ToString(CultureInfo.InvariantCulture) +
                " (the largest id in use + 1, as the editor gives it), but a window of the talk already has that id, so an option pointing at it would be ambiguous: a window's id is what options and id_parent refer to, so a used id is never assigned to another window. Nothing was changed.", "task_talk_windows");

            // The text is encoded with the quest id, which is also written as the window's
            // crypt_key in ApplyTo; Shape later decodes it back and compares it with the plan's
            // text.
            var stored = Encode(TaskTextKind.WindowText, quest, text, "Column 'text' of task_talk_windows");
            // The option slot is -1 because a window operation names no option, and param is 0
            // because windows carry none.
            var draft = new TaskTalkPlan(TaskTalkOperation.InsertWindow, quest.m_ID, talk, index, -1, id, idParent, 0, text, stored);
            // Verify throws unless the draft proves out on a detached copy. Its image is discarded
            // here because Apply runs Verify again on the quest as it is at that moment.
            Verify(quest, draft);
            return draft;
        }

        /// <summary>
        /// An option appended to the window at <paramref name="windowIndex"/>. A non-negative <paramref name="param"/> is the id of a window of the same talk; a negative one is a service code.
        /// </summary>
        public TaskTalkPlan PlanAppendOption(ATaskTempl quest, string talkKind, int windowIndex, int param, int? optionId, string text)
        {
            var talk = RequireTalk(quest, talkKind, "task_talk_options");
            var talks = TaskTalkKinds.Get(quest, talk);
            // RequireWindow refuses any index outside 0 to Length - 1, so the window exists before
            // the capacity and param checks read it.
            var window = RequireWindow(quest, talks, talkKind, windowIndex, "task_talk_options");
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (window.options.Length >= Capacity)
                throw Capacity_(quest, "task_talk_options", "window " + windowIndex + " already has " + Capacity + " options (the parser's limit)");

            // The kind of the param decides the id rule below: "quest_id" requires a positive
            // quest id, and every other kind requires 0.
            var service = TaskTalkServices.IdKind(param);
            if (param >= 0)
            {
                // A non-negative param must be the id of a window in the same talk, not a window
                // index. WindowIndexOf returns a negative value when no window carries that id.
                if (TaskTalkServices.WindowIndexOf(talks, param) < 0)
                    throw Invalid("task_talk_options", "param", "Column 'param' of task_talk_options: " + param.ToString(CultureInfo.InvariantCulture) + " is not the id of a window of talk '" + talkKind + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) +
                        ". A non-negative param opens the window with that id; use one of the talk's window ids, or a service code. Nothing was changed.");
            }
            else if (TaskTalkServices.NameOf(param) == null)
                throw Invalid("task_talk_options", "param", "Column 'param' of task_talk_options: " + param.ToString(CultureInfo.InvariantCulture) + " is not a known service code (GlobalData.SERVICE_TYPE, 0x80000000 to 0x80000020). Nothing was changed.");

            int id;
            if (service == "quest_id")
            {
                // A null optionId defaults to the quest's own id. An explicit value is still
                // checked for being positive, so 0 or -5 is refused.
                id = optionId ?? quest.m_ID;
                if (id <= 0) throw Invalid("task_talk_options", "id", "Column 'id' of task_talk_options: " + TaskTalkServices.NameOf(param) +
                    " names a quest, so id must be a quest id (> 0); got " + id.ToString(CultureInfo.InvariantCulture) + ". Nothing was changed.");
            }
            else
            {
                // For other params, a null optionId becomes 0, and any explicit value other than 0
                // is refused.
                id = optionId ?? 0;
                if (id != 0) throw Invalid("task_talk_options", "id", "Column 'id' of task_talk_options: an option with param " + param.ToString(CultureInfo.InvariantCulture) +
                    " stores id 0 on every measured option; got " + id.ToString(CultureInfo.InvariantCulture) + ". Nothing was changed.");
            }

            var stored = Encode(TaskTextKind.OptionText, quest, text, "Column 'text' of task_talk_options");
            // The option slot is the current option count, because an append always lands at the
            // end: a window with 3 options gets the new one at index 3.
            var draft = new TaskTalkPlan(TaskTalkOperation.AppendOption, quest.m_ID, talk, windowIndex, window.options.Length, id, 0, param, text, stored);
            Verify(quest, draft);
            return draft;
        }

        public TaskTalkPlan PlanRemoveOption(ATaskTempl quest, string talkKind, int windowIndex, int optionIndex)
        {
            var talk = RequireTalk(quest, talkKind, "task_talk_options");
            var talks = TaskTalkKinds.Get(quest, talk);
            var window = RequireWindow(quest, talks, talkKind, windowIndex, "task_talk_options");
            // Only indexes 0 to Length - 1 are valid, so a window with no options refuses every
            // removal.
            if (optionIndex < 0 || optionIndex >= window.options.Length)
                throw new PrisarenOperationException(PrisarenErrorCode.FieldValueMissing, "Window " + windowIndex + " of talk '" + talkKind + "' of quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " has no option " + optionIndex.ToString(CultureInfo.InvariantCulture) + ".");

            var option = window.options[optionIndex];
            // The plan stores the option's id and param. Blob reads the bytes to remove from the
            // reparsed copy by window and option index, not from these fields.
            var plan = new TaskTalkPlan(TaskTalkOperation.RemoveOption, quest.m_ID, talk, windowIndex, optionIndex, option.id, 0, option.param, null, null);
            Verify(quest, plan);
            return plan;
        }

        /// <summary>
        /// The window at <paramref name="windowIndex"/>, refused while an option of another window of the talk still opens it.
        /// Windows whose id_parent named the removed window take over its id_parent.
        /// </summary>
        public TaskTalkPlan PlanRemoveWindow(ATaskTempl quest, string talkKind, int windowIndex)
        {
            var talk = RequireTalk(quest, talkKind, "task_talk_windows");
            var talks = TaskTalkKinds.Get(quest, talk);
            var window = RequireWindow(quest, talks, talkKind, windowIndex, "task_talk_windows");
            // Only options of other windows are scanned. The removed window's own options leave
            // with it, so a window whose options point at itself can still be removed.
            for (var w = 0; w < talks.windows.Length; w++)
            {
                if (w == windowIndex) continue;
                var options = talks.windows[w].options;
                for (var o = 0; o < options.Length; o++)
                    if (options[o].param == window.id)
                        throw Refusal("STRUCTURE_NOT_SERVED", PrisarenErrorCode.FieldValueInvalid,
                            "Option " + o + " of window " + w.ToString(CultureInfo.InvariantCulture) + " of talk '" + talkKind + "' opens the window being removed (id " + window.id.ToString(CultureInfo.InvariantCulture) +
                            "): removing it leaves the option dangling. Remove that option first, or repoint it. Nothing was changed.", "task_talk_windows");
            }

            // The plan records the removed window's id and id_parent. ApplyTo uses them to give
            // that window's children the removed window's parent, so the parent chain skips the
            // gap.
            var plan = new TaskTalkPlan(TaskTalkOperation.RemoveWindow, quest.m_ID, talk, windowIndex, -1, window.id, window.id_parent, 0, null, null);
            Verify(quest, plan);
            return plan;
        }

        // ----------------------------------------------------------------- applying

        public TaskTalkReceipt Apply(ATaskTempl quest, TaskTalkPlan plan)
        {
            if (quest == null) throw new ArgumentNullException(nameof(quest));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // A plan made for another quest is refused before anything is serialized or changed.
            if (plan.QuestId != quest.m_ID) throw new PrisarenOperationException(PrisarenErrorCode.FieldValueMissing, "The plan belongs to quest " + plan.QuestId.ToString(CultureInfo.InvariantCulture) + ", not to quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ".");

            // The image before the change is kept only for its digest, which a later Revert must
            // reproduce exactly.
            var before = Serialize(quest);
            // Verify runs against the live quest as it is now, so a plan built before some other
            // change either proves against the current state or is refused. The proven image is
            // what the live record must serialize to afterwards.
            var proven = Verify(quest, plan);

            var talk = TaskTalkKinds.Get(quest, plan.Talk);
            // ApplyTo replaces the talk's window array, and for option changes the window's option
            // array, rather than editing them in place. Holding the old references and counts is
            // therefore enough to undo it.
            var oldWindows = talk.windows;
            var oldCount = talk.num_window;
            // Only option operations touch a window object. For them the window at plan.Window is
            // captured now, from the unchanged array.
            var window = plan.Operation == TaskTalkOperation.RemoveOption || plan.Operation == TaskTalkOperation.AppendOption ? talk.windows[plan.Window] : null;
            var oldOptions = window == null ? null : window.options;
            var oldOptionCount = window == null ? 0 : window.num_option;

            try
            {
                ApplyTo(quest, plan);
                // The live record has to serialize to the bytes the detached copy proved.
                var settled = Serialize(quest);
                if (!TaskTextVerification.SameBytes(proven, settled)) throw new InvalidOperationException("the live record does not serialize the way its verified draft does");
            }
            catch (Exception ex)
            {
                // Restore runs before rethrowing, so a failure during the write or the byte
                // comparison leaves the old arrays in place. PrisarenOperationExceptions pass
                // through unchanged, and any other failure is wrapped as a WRITER_UNSAFE refusal.
                Restore(quest, plan, oldWindows, oldCount, oldOptions, oldOptionCount);
                if (ex is PrisarenOperationException) throw;
                throw Refusal("WRITER_UNSAFE", PrisarenErrorCode.FieldValueInvalid, "The change (" + plan.Describe() + ") was applied to the live quest and did not verify (" + ex.Message + "). Nothing was changed.", "task_talk_windows");
            }

            // The receipt pairs the saved arrays with digests of the images before and after,
            // which Revert checks on both sides of its restore.
            return new TaskTalkReceipt(plan, oldWindows, oldCount, oldOptions, oldOptionCount, TaskTextMutator.Digest(before), TaskTextMutator.Digest(proven));
        }

        public void Revert(ATaskTempl quest, TaskTalkReceipt receipt)
        {
            if (quest == null) throw new ArgumentNullException(nameof(quest));
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            // Revert refuses unless the quest still digests to the state this change left behind,
            // so it cannot overwrite a later change by someone else.
            if (!TaskTextVerification.SameBytes(TaskTextMutator.Digest(Serialize(quest)), receipt.AfterDigest))
                throw new PrisarenOperationException(PrisarenErrorCode.FieldValueMissing, "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " does not hold the state " + receipt.Plan.Describe() + " left: something else changed it in between. The record was not touched.");
            Restore(quest, receipt.Plan, receipt.Windows, receipt.NumWindow, receipt.Options, receipt.NumOption);
            // The second check proves the restore reproduced the earlier bytes. If it did not, the
            // record has already been restored and is left that way, and the exception only
            // reports it.
            if (!TaskTextVerification.SameBytes(TaskTextMutator.Digest(Serialize(quest)), receipt.BeforeDigest))
                throw new PrisarenOperationException(PrisarenErrorCode.FieldValueMissing, "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " was restored for " + receipt.Plan.Describe() + ", but the record is not byte-identical to what it was: something else changed it in between.");
        }

        /// <summary>
        /// Window operations replace only the talk's array, because ApplyTo's relinks build new
        /// window objects, so putting back the old array and count is enough. Option operations
        /// also changed the window object itself, so its old options and count are written back
        /// into the window at plan.Window of the restored array.
        /// </summary>
        private static void Restore(ATaskTempl quest, TaskTalkPlan plan, window[] windows, int numWindow, option[] options, int numOption)
        {
            var talk = TaskTalkKinds.Get(quest, plan.Talk);
            talk.windows = windows;
            talk.num_window = numWindow;
            if (plan.Operation == TaskTalkOperation.RemoveOption || plan.Operation == TaskTalkOperation.AppendOption)
            {
                var window = windows[plan.Window];
                window.options = options;
                window.num_option = numOption;
            }
        }

        /// <summary>
        /// Writes the planned change into <paramref name="quest"/>'s talk.
        /// </summary>
        internal static void ApplyTo(ATaskTempl quest, TaskTalkPlan plan)
        {
            var talk = TaskTalkKinds.Get(quest, plan.Talk);
            switch (plan.Operation)
            {
                case TaskTalkOperation.InsertWindow:
                {
                    // The new window starts with no options and an empty option array; its text
                    // length is the length of the encoded units.
                    var inserted = new window { crypt_key = quest.m_ID, id = plan.Id, id_parent = plan.IdParent, talk_text = plan.Stored, talk_text_len = plan.Stored.Length, num_option = 0, options = new option[0] };
                    var old = talk.windows;
                    var next = new window[old.Length + 1];
                    // Windows before the insertion point are copied as they are, and the new
                    // window goes at plan.Window. Every later window moves up by one slot.
                    Array.Copy(old, next, plan.Window);
                    next[plan.Window] = inserted;
                    for (var i = plan.Window; i < old.Length; i++)
                        next[i + 1] = i == plan.Window ? Relinked(old[i], plan.Id) : old[i];
                    talk.windows = next;
                    talk.num_window = next.Length;
                    return;
                }
                case TaskTalkOperation.AppendOption:
                {
                    // Unlike the window cases, the existing window object is kept and its option
                    // array is replaced, which is why Apply saves the old option array and count.
                    var window = talk.windows[plan.Window];
                    var old = window.options;
                    var next = new option[old.Length + 1];
                    Array.Copy(old, next, old.Length);
                    next[next.Length - 1] = new option { crypt_key = quest.m_ID, param = plan.Param, id = plan.Id, text = plan.Stored };
                    window.options = next;
                    window.num_option = next.Length;
                    return;
                }
                case TaskTalkOperation.RemoveWindow:
                {
                    var old = talk.windows;
                    // RequireWindow guaranteed at least one window, so the new length is never
                    // negative.
                    var next = new window[old.Length - 1];
                    for (var i = 0; i < next.Length; i++)
                    {
                        // Indexes below the removed slot map to themselves and the rest map to i +
                        // 1, skipping the removed window.
                        var w = old[i < plan.Window ? i : i + 1];
                        // Children of the removed window take its id_parent. With [A(1, -1), B(2,
                        // 1), C(3, 2)] and B removed, the result is [A, C(3, 1)]. Relinked copies
                        // C rather than changing it, so the old array stays intact for Restore.
                        next[i] = w.id_parent == plan.Id ? Relinked(w, plan.IdParent) : w;
                    }
                    talk.windows = next;
                    talk.num_window = next.Length;
                    return;
                }
                default:
                {
                    // The default case is RemoveOption; RequireWindow and the option bounds check
                    // guarantee that the window has at least one option.
                    var window = talk.windows[plan.Window];
                    var old = window.options;
                    var next = new option[old.Length - 1];
                    var j = 0;
                    for (var i = 0; i < old.Length; i++)
                    {
                        if (i == plan.Option) continue;
                        next[j++] = old[i];
                    }
                    window.options = next;
                    window.num_option = next.Length;
                    return;
                }
            }
        }

        /// <summary>
        /// A copy of <paramref name="w"/> whose id_parent is <paramref name="idParent"/>.</summary>
        private static window Relinked(window w, int idParent)
        {
            // Every field except id_parent is carried over, and the option array is shared, not
            // copied.
            return new window { crypt_key = w.crypt_key, id = w.id, id_parent = idParent, talk_text_len = w.talk_text_len, talk_text = w.talk_text, num_option = w.num_option, options = w.options };
        }

        /// <summary>
        /// The integer fields that differ between the smaller and the larger image of a window insertion or removal: the talk's window count and the id_parent links that were retold.
        /// </summary>
        private static void WindowFields(ATaskTempl baseline, TaskTalkPlan plan, out List<int> smallValues, out List<int> largeValues)
        {
            // Read from the unedited baseline. Each index of the two lists forms a pair: the value
            // in the smaller image and the value in the larger one.
            var talk = TaskTalkKinds.Get(baseline, plan.Talk);
            smallValues = new List<int>();
            largeValues = new List<int>();
            // For an insert the original is the smaller image. The count goes from n to n + 1, and
            // the window at the insertion point, if any, has its id_parent changed to the new id.
            if (plan.Operation == TaskTalkOperation.InsertWindow)
            {
                smallValues.Add(talk.windows.Length);
                largeValues.Add(talk.windows.Length + 1);
                // No pair is added when the id_parent already equals the new id, because those
                // bytes do not differ between the images.
                if (plan.Window < talk.windows.Length && talk.windows[plan.Window].id_parent != plan.Id)
                {
                    smallValues.Add(talk.windows[plan.Window].id_parent);
                    largeValues.Add(plan.Id);
                }
                return;
            }

            // For a removal the edited record is the smaller image, so the count pairs as n - 1
            // against n. Each relinked child adds the pair (removed window's parent, removed
            // window's id), unless the two are equal.
            smallValues.Add(talk.windows.Length - 1);
            largeValues.Add(talk.windows.Length);
            for (var i = 0; i < talk.windows.Length; i++)
            {
                if (i == plan.Window) continue;
                var w = talk.windows[i];
                if (w.id_parent == plan.Id && w.id_parent != plan.IdParent)
                {
                    smallValues.Add(plan.IdParent);
                    largeValues.Add(plan.Id);
                }
            }
        }

        /// <summary>
        /// Applies the plan to a detached copy and proves that the serialized result differs from the original only by the planned blob.
        /// Returns the serialized image of the edited copy.</summary>
        private byte[] Verify(ATaskTempl quest, TaskTalkPlan plan)
        {
            // The live quest is serialized once; both copies parse from these bytes, with the
            // quest as seed for the realignment sequence.
            var settled = Serialize(quest);
            // Two separate copies are needed: reparsed stays unchanged as the baseline, and
            // mutated receives the plan.
            ATaskTempl reparsed, mutated;
            try
            {
                reparsed = Parse(settled, quest);
                mutated = Parse(settled, quest);
            }
            catch (Exception ex) when (!(ex is PrisarenOperationException))
            {
                throw Unproven(plan, "the quest record does not read back from its own serialization (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
            // The record must round-trip unchanged before any edit, so any later byte difference
            // can only come from the plan itself.
            if (!TaskTextVerification.SameBytes(settled, Serialize(reparsed)))
                throw Unproven(plan, "the quest record is not stable under read and write on " + TaskCatalogText.At(Version));

            // The baseline image comes from the unedited copy, before ApplyTo touches the other
            // copy.
            var baseline = TaskTextImage.Capture(reparsed, Version);
            ApplyTo(mutated, plan);
            var next = Serialize(mutated);
            ATaskTempl after;
            // The edited bytes are parsed again, so the checks below see what a reader of the
            // record would build, not the objects that were edited.
            try { after = Parse(next, mutated); }
            catch (Exception ex) when (!(ex is PrisarenOperationException)) { throw Unsafe(plan, "the edited record does not read back (" + ex.GetType().Name + ": " + ex.Message + ")"); }

            byte[] bytes;
            switch (plan.Operation)
            {
                case TaskTalkOperation.InsertWindow:
                case TaskTalkOperation.RemoveWindow:
                    // For a removal the blob holds the bytes of the window as it stands in the
                    // baseline, options included; for an insert it holds the planned new window.
                    bytes = Blob(plan, reparsed);
                    // The images passed first are the smaller ones; TaskTextVerification returns a
                    // finding string when the pair does not differ by the blob and these field
                    // pairs, and null when it does.
                    WindowFields(reparsed, plan, out var smallValues, out var largeValues);
                    // A removal shrinks the record, so the images are compared the other way round.
                    var finding = plan.Operation == TaskTalkOperation.RemoveWindow
                        ? TaskTextVerification.InsertionWithFields(next, settled, bytes, smallValues, largeValues)
                        : TaskTextVerification.InsertionWithFields(settled, next, bytes, smallValues, largeValues);
                    if (finding != null) throw Unsafe(plan, finding);
                    break;
                default:
                    // Option changes pass no field list; the Counter variant of the check is used
                    // instead, again with the smaller image first.
                    bytes = Blob(plan, reparsed);
                    var findingOption = plan.Operation == TaskTalkOperation.RemoveOption
                        ? TaskTextVerification.InsertionWithCounter(next, settled, bytes)
                        : TaskTextVerification.InsertionWithCounter(settled, next, bytes);
                    if (findingOption != null) throw Unsafe(plan, findingOption);
                    break;
            }

            var built = TaskTalkKinds.Get(after, plan.Talk);
            // The talk is compared structurally as well as byte-wise, as the parser built it after
            // the edit against the baseline talk.
            var finding2 = Shape(plan, built, TaskTalkKinds.Get(reparsed, plan.Talk));
            if (finding2 != null) throw Unsafe(plan, finding2);

            // Outside the changed talk (or, for an option, the changed window) nothing moved.
            var scope = "t" + plan.Talk.ToString(CultureInfo.InvariantCulture) + ".";
            // For talk 2 the allowed scope is "t2.", and for an option change in its window 5 it
            // is "t2.w5.", the narrower prefix.
            switch (plan.Operation)
            {
                case TaskTalkOperation.AppendOption:
                case TaskTalkOperation.RemoveOption:
                    scope += "w" + plan.Window.ToString(CultureInfo.InvariantCulture) + ".";
                    break;
            }
            var finding3 = TaskTextImage.CompareOutside(baseline, TaskTextImage.Capture(after, Version), scope);
            if (finding3 != null) throw Unsafe(plan, finding3);
            // The edited record must also reproduce its own bytes after a read and write, so the
            // image Apply later requires of the live quest is a stable one.
            if (!TaskTextVerification.SameBytes(next, Serialize(after))) throw Unsafe(plan, "the edited record is not stable under read and write");
            return next;
        }

        /// <summary>
        /// Whether the talk as the parser built it after the change has the planned shape, compared with the talk before it. Null when it does.
        /// </summary>
        private string Shape(TaskTalkPlan plan, talk_proc talk, talk_proc old)
        {
            switch (plan.Operation)
            {
                case TaskTalkOperation.InsertWindow:
                {
                    // Besides the length, num_window must match the array, because the two are
                    // stored separately.
                    if (talk.windows.Length != old.windows.Length + 1 || talk.num_window != talk.windows.Length)
                        return "the talk has " + talk.windows.Length.ToString() + " windows after the insert, expected " + (old.windows.Length + 1).ToString();
                    var inserted = talk.windows[plan.Window];
                    // The new window must carry the planned id, parent and empty options, and its
                    // text must decode, with its own crypt_key, back to exactly the planned
                    // string.
                    if (inserted.id != plan.Id || inserted.id_parent != plan.IdParent || inserted.num_option != 0 || inserted.options.Length != 0 || inserted.talk_text_len != inserted.talk_text.Length
                        || TaskTextCodec.Decode(TaskTextEncoding.Utf16Xor, inserted.crypt_key, inserted.talk_text, Version) != plan.Text)
                        return "the new window does not read back as planned";
                    // Old window i is expected at position i before the insertion point and at i +
                    // 1 from it on. Only the old window at plan.Window expects the new id as its
                    // parent; every other window keeps its parent.
                    for (var i = 0; i < old.windows.Length; i++)
                    {
                        var idParent = i == plan.Window ? plan.Id : old.windows[i].id_parent;
                        var position = i < plan.Window ? i : i + 1;
                        var difference = SameWindow(talk.windows[position], old.windows[i], idParent);
                        if (difference != null) return "window " + position.ToString(CultureInfo.InvariantCulture) + ": " + difference;
                    }
                    return null;
                }
                case TaskTalkOperation.AppendOption:
                {
                    var window = talk.windows[plan.Window];
                    var oldWindow = old.windows[plan.Window];
                    // Only the count and the appended option are checked here. The unchanged
                    // options fall inside the scope that CompareOutside skips, so only the byte
                    // comparison in Verify covers them.
                    if (window.options.Length != oldWindow.options.Length + 1 || window.num_option != window.options.Length)
                        return "the window has " + window.options.Length.ToString() + " options after the append, expected " + (oldWindow.options.Length + 1).ToString();
                    var appended = window.options[window.options.Length - 1];
                    if (appended.param != plan.Param || appended.id != plan.Id || TaskTextCodec.Decode(TaskTextEncoding.Utf16Xor, appended.crypt_key, appended.text, Version) != plan.Text)
                        return "the new option does not read back as planned";
                    return null;
                }
                case TaskTalkOperation.RemoveWindow:
                {
                    if (talk.windows.Length != old.windows.Length - 1 || talk.num_window != talk.windows.Length)
                        return "the talk has " + talk.windows.Length.ToString() + " windows after the removal, expected " + (old.windows.Length - 1).ToString();
                    for (var i = 0; i < talk.windows.Length; i++)
                    {
                        // This is the inverse of ApplyTo's mapping: new slot i reads old window i
                        // below the removed slot and i + 1 from it on. The expected parent is the
                        // removed window's parent wherever the old parent was the removed id.
                        var oldWindow = old.windows[i < plan.Window ? i : i + 1];
                        var idParent = oldWindow.id_parent == plan.Id ? plan.IdParent : oldWindow.id_parent;
                        var difference = SameWindow(talk.windows[i], oldWindow, idParent);
                        if (difference != null) return "window " + i.ToString(CultureInfo.InvariantCulture) + ": " + difference;
                    }
                    return null;
                }
                default:
                {
                    var window = talk.windows[plan.Window];
                    var oldWindow = old.windows[plan.Window];
                    // For a removed option only the counts are checked; which option went is
                    // covered by the blob comparison in Verify.
                    if (window.options.Length != oldWindow.options.Length - 1 || window.num_option != window.options.Length)
                        return "the window has " + window.options.Length.ToString() + " options after the removal, expected " + (oldWindow.options.Length - 1).ToString();
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the first difference found, or null. Everything except id_parent must equal the
        /// old window, and id_parent must equal the expected value passed in.
        /// </summary>
        private static string SameWindow(window actual, window old, int idParent)
        {
            if (actual.id != old.id) return "id changed";
            if (actual.id_parent != idParent)
                return "id_parent is " + actual.id_parent.ToString(CultureInfo.InvariantCulture) + ", expected " + idParent.ToString(CultureInfo.InvariantCulture);
            if (actual.talk_text_len != old.talk_text_len || !SameUnits(actual.talk_text, old.talk_text)) return "the window text changed";
            // Both checks are needed: num_option must agree with the array length and with the old
            // count before the options are compared pairwise.
            if (actual.num_option != actual.options.Length || actual.num_option != old.num_option) return "the option count changed";
            for (var i = 0; i < actual.options.Length; i++)
            {
                var option = actual.options[i];
                var oldOption = old.options[i];
                if (option.param != oldOption.param || option.id != oldOption.id || !SameUnits(option.text, oldOption.text))
                    return "option " + i.ToString(CultureInfo.InvariantCulture) + " changed";
            }
            return null;
        }

        /// <summary>
        /// Text is compared unit by unit in its stored form, not decoded, so any change in the
        /// stored units counts as a difference.
        /// </summary>
        private static bool SameUnits(short[] a, short[] b)
        {
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// The bytes the change inserts into, or removes from, the serialized record.
        /// </summary>
        private static byte[] Blob(TaskTalkPlan plan, ATaskTempl baseline)
        {
            // The blob is built in the order this method writes the fields, so it must stay in
            // step with how quest.Write lays out a window and an option.
            var bytes = new List<byte>();
            if (plan.Operation == TaskTalkOperation.InsertWindow)
            {
                Int(bytes, plan.Id);
                Int(bytes, plan.IdParent);
                Int(bytes, plan.Stored.Length);
                Units(bytes, plan.Stored);
                // The final 0 is the option count of a fresh window, which owns no option records.
                Int(bytes, 0);
                return bytes.ToArray();
            }
            if (plan.Operation == TaskTalkOperation.AppendOption)
            {
                // An option is written as its param, its text units with no length written before
                // them, and its id.
                Int(bytes, plan.Param);
                Units(bytes, plan.Stored);
                Int(bytes, plan.Id);
                return bytes.ToArray();
            }
            if (plan.Operation == TaskTalkOperation.RemoveWindow)
            {
                // For a removal, the window is read from the baseline, and its option records
                // follow in order after its count.
                var window = TaskTalkKinds.Get(baseline, plan.Talk).windows[plan.Window];
                Int(bytes, window.id);
                Int(bytes, window.id_parent);
                Int(bytes, window.talk_text_len);
                Units(bytes, window.talk_text);
                Int(bytes, window.num_option);
                for (var i = 0; i < window.num_option; i++)
                {
                    Int(bytes, window.options[i].param);
                    Units(bytes, window.options[i].text);
                    Int(bytes, window.options[i].id);
                }
                return bytes.ToArray();
            }
            var option = TaskTalkKinds.Get(baseline, plan.Talk).windows[plan.Window].options[plan.Option];
            Int(bytes, option.param);
            Units(bytes, option.text);
            Int(bytes, option.id);
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes the value as four little-endian bytes: 0x01020304 becomes 04 03 02 01, and -1
        /// becomes FF FF FF FF.
        /// </summary>
        private static void Int(List<byte> bytes, int value)
        {
            bytes.Add((byte)value);
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)(value >> 16));
            bytes.Add((byte)(value >> 24));
        }

        /// <summary>
        /// Each unit becomes two little-endian bytes, the low byte first.
        /// </summary>
        private static void Units(List<byte> bytes, short[] units)
        {
            foreach (var unit in units)
            {
                bytes.Add((byte)unit);
                bytes.Add((byte)(unit >> 8));
            }
        }

        private short[] Encode(TaskTextKind kind, ATaskTempl quest, string text, string subject)
        {
            // The member description decides the layout: fixed-width members get a padded field of
            // member.Width, and the others get a prefixed form, optionally followed by a zero.
            var member = TaskTextMembers.Of(kind);
            try
            {
                return member.IsFixedWidth
                    ? TaskTextCodec.EncodeFixed(member.Encoding, quest.m_ID, text, member.Width, member.MaxChars, Version, subject)
                    : TaskTextCodec.EncodePrefixed(quest.m_ID, text, member.AppendZero, member.MaxChars, Version, subject);
            }
            catch (PrisarenOperationException ex) when (ex.Error.Code == PrisarenErrorCode.UnknownEnumName)
            {
                // Encoding failures of this code are reissued as planning errors that name the
                // member's table and column; other errors pass through.
                throw Invalid(member.Table, member.Column, ex.Error.Message);
            }
        }

        private int RequireTalk(ATaskTempl quest, string talkKind, string table)
        {
            if (quest == null) throw new ArgumentNullException(nameof(quest));
            // Opaque records and records whose string layout was adjusted are refused before the
            // talk kind is even looked up.
            if (quest.IsOpaqueRecord) throw TaskWriteRules.Opaque(quest.m_ID, table).ToException(table, null);
            if (quest.HasAdjustedPwstrLayout) throw TaskWriteRules.Realigned(Version, quest.m_ID, table).ToException(table, null);
            // The kind name becomes the index used as plan.Talk; a negative result means the name
            // is not one of TaskTalkKinds.Names.
            var talk = TaskTalkKinds.IndexOf(talkKind);
            if (talk < 0)
                throw new PrisarenOperationException(PrisarenErrorCode.FieldValueMissing, "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " has no talk_kind '" + talkKind + "'; the kinds are " + string.Join(", ", TaskTalkKinds.Names) + ".");
            return talk;
        }

        private static window RequireWindow(ATaskTempl quest, talk_proc talk, string talkKind, int windowIndex, string table)
        {
            if (windowIndex < 0 || windowIndex >= talk.windows.Length)
                throw new PrisarenOperationException(PrisarenErrorCode.FieldValueMissing, "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + " talk '" + talkKind + "' has no window " + windowIndex.ToString(CultureInfo.InvariantCulture) + ".");
            return talk.windows[windowIndex];
        }

        internal byte[] Serialize(ATaskTempl quest)
        {
            using (var ms = new MemoryStream())
            {
                // The writer is disposed, which flushes it, before the stream's bytes are read;
                // leaveOpen keeps the stream usable for ToArray.
                using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                {
                    quest.Write(Version, bw, true);
                }
                return ms.ToArray();
            }
        }

        internal ATaskTempl Parse(byte[] bytes, ATaskTempl seed = null)
        {
            using (var ms = new MemoryStream(bytes, false))
            using (var br = new BinaryReader(ms))
            {
                // With a seed, a realignment sequence is begun for it. The finally block ends it
                // even when the constructor throws, so a failed parse does not leave it open.
                var sequence = seed == null ? null : ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
                try
                {
                    return new ATaskTempl(Version, br, 0, (ILogger)null, 0, sequence);
                }
                finally
                {
                    ATaskTempl.EndPwstrRealignmentSequence(sequence);
                }
            }
        }

        /// <summary>
        /// Used when the edited copy fails a check, as opposed to Unproven, which is used when the
        /// unedited record itself cannot be round-tripped.
        /// </summary>
        private PrisarenOperationException Unsafe(TaskTalkPlan plan, string finding)
        {
            return Refusal("WRITER_UNSAFE", PrisarenErrorCode.FieldValueInvalid,
                "The change (" + plan.Describe() + ") was applied to a detached copy of the quest and did not verify on " + TaskCatalogText.At(Version) + ": " + finding + ". Nothing was changed. Report it rather than retrying.",
                TableOf(plan));
        }

        private PrisarenOperationException Unproven(TaskTalkPlan plan, string finding)
        {
            return Refusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.FieldValueInvalid,
                "The change (" + plan.Describe() + ") cannot be verified: " + finding + ". Nothing was changed.",
                TableOf(plan));
        }

        /// <summary>
        /// The table the plan changes.
        /// </summary>
        private static string TableOf(TaskTalkPlan plan)
        {
            // Option operations report against task_talk_options, and both window operations
            // against task_talk_windows.
            return plan.Operation == TaskTalkOperation.AppendOption || plan.Operation == TaskTalkOperation.RemoveOption
                ? "task_talk_options" : "task_talk_windows";
        }

        private static PrisarenOperationException Refusal(string code, PrisarenErrorCode errorCode, string message, string table)
        {
            return new TaskWriteRefusal(code, errorCode, message).ToException(table);
        }

        private static PrisarenOperationException Capacity_(ATaskTempl quest, string table, string what)
        {
            return Refusal("CAPACITY_EXCEEDED", PrisarenErrorCode.FieldValueInvalid,
                "Quest " + quest.m_ID.ToString(CultureInfo.InvariantCulture) + ": " + what + ". Nothing was changed.", table);
        }

        private static PrisarenOperationException Invalid(string table, string column, string message)
        {
            // Planning errors carry phase "plan" and the table and field in their details, and
            // state that no effects took place.
            return new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.UnknownEnumName, message,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["phase"] = "plan", ["table"] = table, ["field"] = column }, null, PrisarenEffects.None));
        }
    }
}
