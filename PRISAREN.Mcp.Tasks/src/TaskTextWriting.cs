using System;
using System.Collections.Generic;
using System.Globalization;
using tasks;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Every stored text and dialogue value of a quest under its own key, in a fixed order, so that two states of one quest can be
    /// compared value by value.
    /// </summary>
    internal sealed class TaskTextImage
    {
        private readonly List<string> _keys = new List<string>();
        private readonly List<long[]> _data = new List<long[]>();

        public static TaskTextImage Capture(ATaskTempl quest, int version)
        {
            var image = new TaskTextImage();
            image.Add("q.hassign", quest.m_bHasSign ? 1L : 0L);
            image.Add("q.name", quest.m_szName);
            image.Add("q.signature", quest.m_pszSignature);
            image.Add("q.description", quest.m_pwstrDescript);
            image.Add("q.ok_text", quest.m_pwstrOkText);
            image.Add("q.no_text", quest.m_pwstrNoText);
            image.Add("q.tribute", quest.m_pwstrTribute);
            // Dialog is stored only from format version 156 and the event character only from 140,
            // so older records produce fewer keys.
            if (version >= 156)
                image.Add("q.dialog", quest.Dialog);
            if (version >= 140)
                image.Add("q.event_char", quest.TaskEventChar);

            for (var t = 0; t < TaskTalkKinds.Count; t++)
            {
                var talk = TaskTalkKinds.Get(quest, t);
                var prefix = "t" + t.ToString(CultureInfo.InvariantCulture);
                image.Add(prefix + ".id_talk", (long)talk.id_talk);
                image.Add(prefix + ".crypt_key", (long)talk.crypt_key);
                image.Add(prefix + ".num_window", (long)talk.num_window);
                image.Add(prefix + ".text", talk.text);
                // A null window or option array is captured as empty, so it is compared the same
                // as an empty one.
                var windows = talk.windows ?? Array.Empty<window>();
                for (var w = 0; w < windows.Length; w++)
                {
                    var current = windows[w];
                    var windowKey = prefix + ".w" + w.ToString(CultureInfo.InvariantCulture);
                    image.Add(windowKey + ".id", (long)current.id);
                    image.Add(windowKey + ".id_parent", (long)current.id_parent);
                    image.Add(windowKey + ".len", (long)current.talk_text_len);
                    image.Add(windowKey + ".num_option", (long)current.num_option);
                    image.Add(windowKey + ".text", current.talk_text);
                    var options = current.options ?? Array.Empty<option>();
                    for (var o = 0; o < options.Length; o++)
                    {
                        var optionKey = windowKey + ".o" + o.ToString(CultureInfo.InvariantCulture);
                        image.Add(optionKey + ".param", (long)options[o].param);
                        image.Add(optionKey + ".id", (long)options[o].id);
                        image.Add(optionKey + ".text", options[o].text);
                    }
                }
            }
            return image;
        }

        private void Add(string key, long value)
        {
            _keys.Add(key);
            _data.Add(new[] { value });
        }

        private void Add(string key, short[] units)
        {
            _keys.Add(key);
            // A null text is captured as empty, so a null and an empty text compare equal.
            if (units == null)
            {
                _data.Add(Array.Empty<long>());
                return;
            }
            var values = new long[units.Length];
            for (var i = 0; i < values.Length; i++)
                values[i] = units[i];
            _data.Add(values);
        }

        private static bool SameValues(long[] a, long[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>Requires every value whose key does not start with <paramref name="prefix"/> to be unchanged and in the same order.</summary>
        public static string CompareOutside(TaskTextImage before, TaskTextImage after, string prefix)
        {
            var beforeAt = new List<int>();
            var afterAt = new List<int>();
            for (var i = 0; i < before._keys.Count; i++)
                if (!before._keys[i].StartsWith(prefix, StringComparison.Ordinal))
                    beforeAt.Add(i);
            for (var i = 0; i < after._keys.Count; i++)
                if (!after._keys[i].StartsWith(prefix, StringComparison.Ordinal))
                    afterAt.Add(i);
            // Keys inside the prefix may be added or removed, but the rest must keep their count
            // and order.
            if (beforeAt.Count != afterAt.Count)
                return "the number of stored values outside '" + prefix + "' changed";

            for (var i = 0; i < beforeAt.Count; i++)
            {
                var key = before._keys[beforeAt[i]];
                if (key != after._keys[afterAt[i]] || !SameValues(before._data[beforeAt[i]], after._data[afterAt[i]]))
                    return "'" + key + "' changed although it is outside the changed part";
            }
            return null;
        }

        /// <summary>Requires every value whose key is not in <paramref name="allowed"/> to be unchanged.</summary>
        public static string Compare(TaskTextImage before, TaskTextImage after, ICollection<string> allowed)
        {
            // The keys come from Capture in a fixed order, so a different count means the record's
            // layout changed, not only a value.
            if (before._keys.Count != after._keys.Count)
                return "the quest has " + after._keys.Count.ToString(CultureInfo.InvariantCulture) + " stored text and dialogue values after the write against " + before._keys.Count.ToString(CultureInfo.InvariantCulture) + " before";
            for (var i = 0; i < before._keys.Count; i++)
            {
                var key = before._keys[i];
                if (!string.Equals(key, after._keys[i], StringComparison.Ordinal))
                    return "the stored values no longer line up at '" + key + "'";
                if (!allowed.Contains(key) && !SameValues(before._data[i], after._data[i]))
                    return "'" + key + "' changed although it was not the addressed text";
            }
            return null;
        }
    }

    /// <summary>
    /// Proves that a write into the texts and dialogue values of a quest stores the addressed value and changes nothing else, by
    /// comparing the serialized records and the decoded values before and after the write.
    /// </summary>
    internal static class TaskTextVerification
    {
        public static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Stores <paramref name="edit"/> in <paramref name="quest"/>; for a signature also its gate, when the edit names one.
        /// </summary>
        public static void Assign(ATaskTempl quest, TaskTextMutator.Edit edit, int version)
        {
            var address = edit.Address;
            // A negative index leaves the level null; the address is expected to name every level
            // its member needs.
            var talk = address.Talk < 0 ? null : TaskTalkKinds.Get(quest, address.Talk);
            var window = address.Window < 0 ? null : talk.windows[address.Window];
            var option = address.Option < 0 ? null : window.options[address.Option];

            if (address.Param)
            {
                // A param edit always carries StoredInt; the id is rewritten only when the edit
                // names one.
                option.param = edit.StoredInt!.Value;
                if (edit.StoredId.HasValue)
                    option.id = edit.StoredId.Value;
                return;
            }

            TaskTextMembers.Store(address.Member.Kind, quest, talk, window, option, edit.Stored);
            if (address.Member.Kind == TaskTextKind.Signature && edit.HasSign.HasValue)
                quest.m_bHasSign = edit.HasSign.Value;
        }

        /// <summary>
        /// Serializes the edited quest, reads those bytes back, and decodes them to prove the value is stored and nothing else changed.
        /// Invariants are checked with an explicit throw rather than an assertion, so it applies to writes from the release build too.
        /// </summary>
        public static byte[] Verify(TaskTextMutator mutator, ATaskTempl quest, List<TaskTextMutator.Edit> edits)
        {
            var version = mutator.Version;
            var address = edits[0].Address;
            var before = mutator.Serialize(quest, address);

            ATaskTempl reading, again;
            try
            {
                // Two separate reads: reading stays unedited for the baseline image, and again
                // receives the edits one by one.
                reading = mutator.Parse(before, quest);
                again = mutator.Parse(before, quest);
            }
            catch (Exception cause) when (!(cause is PrisarenOperationException))
            {
                throw mutator.Unproven(address,
                    $"the quest record does not read back from its own serialization on {TaskCatalogText.At(version)} ({cause.GetType().Name}: {cause.Message}), so no edit of it can be verified");
            }

            // If the unedited record does not write back to the same bytes, no byte difference
            // could be attributed to the edit, so the whole check stops here.
            var reloaded = mutator.Serialize(reading, address);
            if (!SameBytes(before, reloaded))
                throw mutator.Unproven(address,
                    $"the quest record is not stable under read and write on {TaskCatalogText.At(version)} (reading its own serialization of {before.Length} bytes and writing it again gives {reloaded.Length} bytes that differ)");

            var image = TaskTextImage.Capture(reading, version);
            var targets = new HashSet<string>(StringComparer.Ordinal);
            // Each edit is confined against the bytes left by the previous edit, so every edit is
            // proven on its own step.
            var bytes = before;
            foreach (var edit in edits)
            {
                var at = edit.Address;
                var location = Locate(again, at);
                var old = !at.Param ? TaskTextMembers.Stored(at.Member.Kind, again, location.Talk, location.Window, location.Option) ?? Array.Empty<short>() : null;
                // A window text is preceded by its stored talk_text_len rather than its unit
                // count, so the old bytes are rebuilt with that value; any other text uses its own
                // length.
                var oldPrefix = !at.Param && at.Member.Kind == TaskTextKind.WindowText ? location.Window.talk_text_len : old?.Length ?? 0;
                var oldSign = again.m_bHasSign;
                var oldParam = at.Param ? location.Option.param : 0L;
                var oldId = at.Param ? location.Option.id : 0L;

                Assign(again, edit, version);
                var after = mutator.Serialize(again, at);
                var reason = !at.Param
                    ? Confine(bytes, after, edit, old!, oldPrefix, oldSign)
                    : ConfineParam(bytes, after, oldParam, edit.StoredInt!.Value, oldId, edit.StoredId);
                if (reason != null)
                    throw mutator.Unsafe(at, reason);
                bytes = after;
                // Only the addressed keys may differ in the final value-by-value comparison
                // against the unedited image.
                AddTargets(targets, at);
            }

            ATaskTempl stored;
            try { stored = mutator.Parse(bytes, again); }
            catch (Exception cause) when (!(cause is PrisarenOperationException))
            {
                throw mutator.Unsafe(address, $"the edited record does not read back ({cause.GetType().Name}: {cause.Message})");
            }

            foreach (var edit in edits)
            {
                var at = edit.Address;
                Cell location;
                try { location = Locate(stored, at); }
                catch (Exception cause) when (cause is IndexOutOfRangeException || cause is NullReferenceException)
                {
                    throw mutator.Unsafe(at, "the edited record no longer has the addressed cell after it was read again");
                }
                if (at.Param)
                {
                    if (location.Option.param != edit.StoredInt!.Value)
                        throw mutator.Unsafe(at, $"param reads back as {location.Option.param} instead of {edit.StoredInt.Value}");
                    if (edit.StoredId.HasValue && location.Option.id != edit.StoredId.Value)
                        throw mutator.Unsafe(at, $"the option's derived id reads back as {location.Option.id} instead of {edit.StoredId.Value}");
                }
                else
                {
                    if (at.Member.Kind == TaskTextKind.Signature)
                    {
                        // A signature edit without a gate keeps the gate the quest already has.
                        var wantSign = edit.HasSign ?? again.m_bHasSign;
                        if (stored.m_bHasSign != wantSign)
                            throw mutator.Unsafe(at, $"the quest's signature gate (m_bHasSign) reads back {(stored.m_bHasSign ? "set" : "clear")} on {TaskCatalogText.At(version)}, not {(wantSign ? "set" : "clear")}; the version does not store it as the editor expects");
                        // With the gate clear, the text is not compared, since no payload is then
                        // stored with it.
                        if (!wantSign)
                            continue;
                    }
                    var read = TaskTextMembers.Read(at.Member.Kind, stored, location.Talk, location.Window, location.Option, version);
                    if (!string.Equals(read, edit.Text, StringComparison.Ordinal))
                        throw mutator.Unsafe(at, $"the text reads back as '{Shown(read)}' instead of '{Shown(edit.Text ?? string.Empty)}': the encoding does not round-trip this value");
                }
            }

            // The value-by-value comparison also catches changes that the byte check could have
            // accepted, such as a text whose new bytes match by accident elsewhere.
            var reason2 = TaskTextImage.Compare(image, TaskTextImage.Capture(stored, version), targets);
            if (reason2 != null)
                throw mutator.Unsafe(address, reason2);

            // The edited record must also survive another read and write unchanged, or the stored
            // bytes would not be the ones read later.
            var again2 = mutator.Serialize(stored, address);
            if (!SameBytes(bytes, again2))
                throw mutator.Unsafe(address, $"the edited record is not stable under read and write ({bytes.Length} bytes become {again2.Length})");
            return bytes;
        }

        private static string Shown(string text) => text.Length <= 80 ? text : text.Substring(0, 80) + "...";

        /// <summary>The text addresses named by an edit, written as the report writes them, so the diff agrees with what was asked.</summary>
        private static void AddTargets(HashSet<string> targets, TaskTextAddress address)
        {
            // Quest-level addresses use the "q" prefix, matching the keys written by Capture.
            var prefix = address.Talk < 0 ? "q" : "t" + address.Talk.ToString(CultureInfo.InvariantCulture);
            var window = prefix + ".w" + address.Window.ToString(CultureInfo.InvariantCulture);
            var option = window + ".o" + address.Option.ToString(CultureInfo.InvariantCulture);
            if (address.Param)
            {
                targets.Add(option + ".param");
                targets.Add(option + ".id");
            }
            else
                switch (address.Member.Kind)
                {
                    case TaskTextKind.Signature:
                        targets.Add("q.signature"); targets.Add("q.hassign"); break;
                    case TaskTextKind.TalkText: targets.Add(prefix + ".text"); break;
                    case TaskTextKind.WindowText: targets.Add(window + ".text"); targets.Add(window + ".len"); break;
                    case TaskTextKind.OptionText: targets.Add(option + ".text"); break;
                    // Other quest-level members are keyed by their column name.
                    default: targets.Add("q." + address.Column); break;
                }
        }

        /// <summary>
        /// The live talk, window and option an address names in a quest that has just been read; the parts the address leaves out
        /// (a negative index) stay null.
        /// </summary>
        internal static Cell Locate(ATaskTempl quest, TaskTextAddress address)
        {
            var cell = default(Cell);
            if (address.Talk < 0)
                return cell;
            cell.Talk = TaskTalkKinds.Get(quest, address.Talk);
            if (address.Window < 0)
                return cell;
            cell.Window = cell.Talk.windows[address.Window];
            if (address.Option >= 0)
                cell.Option = cell.Window.options[address.Option];
            return cell;
        }

        internal struct Cell
        {
            public talk_proc Talk;
            public window Window;
            public option Option;
        }

        private static string ConfineInt(byte[] before, byte[] after, long oldValue, long newValue)
            => Window(before, after, BitConverter.GetBytes((int)oldValue), BitConverter.GetBytes((int)newValue));

        /// <summary>
        /// A param write may rewrite the option's derived 32-bit id in the same edit. When only one of the two words changes, that word
        /// alone may differ; when both change, the differing bytes must be exactly the param word and the id word after it.
        /// </summary>
        private static string ConfineParam(byte[] before, byte[] after, long oldParam, long newParam, long oldId, int? newId)
        {
            // The param word and the id word are compared as 32-bit little-endian values on this
            // platform, so a long param outside the int range is checked only by its low four
            // bytes.
            var desired = newId ?? (int)oldId;
            // When the id is not rewritten, only the param word may differ; this also covers an
            // edit that names the id it already has.
            if (desired == (int)oldId)
                return ConfineInt(before, after, oldParam, newParam);
            // When the param stays and only the id changes, the id word alone may differ.
            if (oldParam == newParam)
                return ConfineInt(before, after, oldId, desired);
            // Both words are fixed-width, so a write that changes both can never change the
            // record's length.
            if (before.Length != after.Length)
                return $"a param write changed the record's length by {after.Length - before.Length} bytes";

            // first and last bound the span of differing bytes; bytes equal at both ends are
            // excluded, so a word whose edge bytes did not change still starts or ends inside the
            // span.
            var first = 0;
            while (first < before.Length && before[first] == after[first])
                first++;
            var last = before.Length;
            while (last > first && before[last - 1] == after[last - 1])
                last--;

            var oldParamBytes = BitConverter.GetBytes((int)oldParam);
            var newParamBytes = BitConverter.GetBytes((int)newParam);
            var oldIdBytes = BitConverter.GetBytes((int)oldId);
            var newIdBytes = BitConverter.GetBytes(desired);
            var paramAt = -1;
            // The param word must cover the first differing byte, so it starts at most three bytes
            // before it. For a first difference at byte 10 the candidates are offsets 7 to 10.
            for (var i = Math.Max(0, first - 3); i <= first && i + 4 <= before.Length; i++)
                if (Matches(before, i, oldParamBytes) && Matches(after, i, newParamBytes))
                {
                    paramAt = i;
                    break;
                }
            var idAt = -1;
            // The id word must cover the last differing byte, so it starts at most four bytes
            // before the exclusive end.
            for (var i = Math.Max(0, last - 4); i < last && i + 4 <= before.Length; i++)
                if (Matches(before, i, oldIdBytes) && Matches(after, i, newIdBytes))
                {
                    idAt = i;
                    break;
                }
            // The param word comes before the id, so an id found before the end of the param word is no id at all.
            var ok = paramAt >= 0 && !(idAt < paramAt + 4);
            // Between the two words every byte must be unchanged; otherwise a third field changed
            // as well.
            if (ok)
                for (var i = paramAt + 4; i < idAt; i++)
                    if (before[i] != after[i])
                    {
                        ok = false;
                        break;
                    }
            return ok ? null : $"the bytes changed outside the addressed option's param and id words (first difference at byte {first})";
        }

        /// <summary>
        /// Proves that the two records differ in nothing but the addressed text and its own stored bytes, and that those bytes account
        /// for the change in length, by removing each record's text from the comparison and requiring what is left over to be identical.
        /// A signature whose gate changes adds or removes its payload bytes as well, so it is proven with the gate in one step.
        /// </summary>
        private static string Confine(byte[] before, byte[] after, TaskTextMutator.Edit edit, short[] oldStored, int oldPrefix, bool oldSign)
        {
            var kind = edit.Address.Member.Kind;
            // Only a gate that actually changes takes this path; an edit naming the gate it
            // already has is checked as a plain text change.
            if (kind == TaskTextKind.Signature && edit.HasSign.HasValue && edit.HasSign.Value != oldSign)
            {
                // The payload is the text stored in whichever record has the gate set, written
                // without a count.
                var withPayload = Units(edit.HasSign.Value ? edit.Stored : oldStored, null);
                return GateAndPayload(before, after, withPayload, edit.HasSign.Value);
            }
            // A fixed-width member is stored without a count; any other text is compared together
            // with the 32-bit count in front of it, so a change of count is part of the addressed
            // bytes.
            var oldBlob = edit.Address.Member.IsFixedWidth ? Units(oldStored) : Units(oldStored, oldPrefix);
            var newBlob = edit.Address.Member.IsFixedWidth ? Units(edit.Stored) : Units(edit.Stored, edit.Stored.Length);
            return Window(before, after, oldBlob, newBlob);
        }

        /// <summary>UTF-16 code units in the game's byte order: the word count the text pointer is written behind, then the units.</summary>
        private static byte[] Units(short[] units, int? prefix = null)
        {
            // The count is written little-endian, low byte first, like each UTF-16 unit after it.
            // A count of 258 becomes 02 01 00 00.
            var head = prefix.HasValue ? 4 : 0;
            var bytes = new byte[head + units.Length * 2];
            if (prefix.HasValue)
            {
                var count = prefix.Value;
                bytes[0] = (byte)count;
                bytes[1] = (byte)(count >> 8);
                bytes[2] = (byte)(count >> 16);
                bytes[3] = (byte)(count >> 24);
            }
            for (var i = 0; i < units.Length; i++)
            {
                bytes[head + i * 2] = (byte)units[i];
                bytes[head + i * 2 + 1] = (byte)(units[i] >> 8);
            }
            return bytes;
        }

        private static string Window(byte[] before, byte[] after, byte[] oldBlob, byte[] newBlob)
        {
            // The change in length must equal the change in the text's own stored size. Replacing
            // a 3-unit text with a 5-unit one, both with a 4-byte count, adds 4 bytes: 10 against
            // 14.
            if (after.Length - before.Length != newBlob.Length - oldBlob.Length)
                return $"the record changed length by {after.Length - before.Length} bytes where the addressed text accounts for {newBlob.Length - oldBlob.Length}";
            var first = 0;
            var limit = Math.Min(before.Length, after.Length);
            while (first < limit && before[first] == after[first])
                first++;
            // Identical records are accepted only when the edit stores the same bytes it replaces;
            // otherwise the new value did not reach the record.
            if (first == limit && before.Length == after.Length)
                return SameBlobs(oldBlob, newBlob) ? null : "the edit changed nothing in the record";

            // The common suffix is bounded by limit - first so that prefix and suffix never
            // overlap inside the shorter record.
            var suffix = 0;
            while (suffix < limit - first && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix])
                suffix++;
            var oldEnd = before.Length - suffix;
            // The old text must end at or after the start of the common suffix and begin at or
            // before the first difference, which bounds the offsets worth trying. A match needs
            // the old text in the old record, the new text in the new record at the same offset,
            // and identical tails after both.
            for (var at = Math.Max(0, oldEnd - oldBlob.Length); at <= first; at++)
                if (at + oldBlob.Length <= before.Length && at + newBlob.Length <= after.Length
                    && Matches(before, at, oldBlob) && Matches(after, at, newBlob)
                    && TailEqual(before, at + oldBlob.Length, after, at + newBlob.Length))
                    return null;
            return $"the bytes changed outside the addressed text's own {oldBlob.Length} stored bytes (first difference at byte {first})";
        }

        private static bool SameBlobs(byte[] a, byte[] b) => SameBytes(a, b);

        private static bool Matches(byte[] data, int offset, byte[] blob)
        {
            for (var i = 0; i < blob.Length; i++)
                if (data[offset + i] != blob[i])
                    return false;
            return true;
        }

        private static bool TailEqual(byte[] a, int aStart, byte[] b, int bStart)
        {
            var count = a.Length - aStart;
            if (count != b.Length - bStart)
                return false;
            for (var i = 0; i < count; i++)
                if (a[aStart + i] != b[bStart + i])
                    return false;
            return true;
        }

        /// <summary>
        /// Proves that <paramref name="large"/> is <paramref name="small"/> with exactly <paramref name="blob"/> inserted and nothing
        /// else changed but one counter: with the inserted bytes cut out, the two are identical except for a 32-bit value that stands
        /// one higher in the larger record.
        /// </summary>
        internal static string InsertionWithCounter(byte[] small, byte[] large, byte[] blob)
        {
            if (large.Length != small.Length + blob.Length)
                return $"the record changed length by {large.Length - small.Length} bytes where the window or option accounts for {blob.Length}";
            // Each offset where the blob appears in the larger record is tried, since the same
            // bytes can occur more than once.
            for (var at = 0; at + blob.Length <= large.Length; at++)
            {
                if (large[at] != blob[0] || !Matches(large, at, blob))
                    continue;
                int first = -1, last = -1;
                for (var i = 0; i < small.Length; i++)
                {
                    // A byte of the smaller record is compared with the byte at the same place in
                    // the larger one, skipping the inserted blob.
                    var shifted = i < at ? i : i + blob.Length;
                    if (large[shifted] != small[i])
                    {
                        if (first < 0)
                            first = i;
                        last = i;
                        if (last - first > 3)
                            break;
                    }
                }
                // A counter is a 32-bit integer, so the merged bytes disturb at most the four bytes around a word boundary. A wider
                // difference means the insertion did not stand where it was assumed to stand and the proof does not go through.
                if (first < 0 || last - first > 3 || first + 4 > small.Length)
                    continue;
                var before = BitConverter.ToInt32(small, first);
                var after = new byte[4];
                for (var i = 0; i < 4; i++)
                {
                    var pos = first + i;
                    after[i] = large[pos < at ? pos : pos + blob.Length];
                }
                // The differing bytes must read as one counter raised by exactly one, for example
                // a window count going from 3 to 4.
                if (BitConverter.ToInt32(after, 0) == before + 1)
                    return null;
            }
            return "the record is not the old one with exactly the window or option bytes and one count changed";
        }

        /// <summary>
        /// Proves that <paramref name="large"/> is <paramref name="small"/> with exactly <paramref name="blob"/> inserted, and that
        /// every other difference is one of the listed 32-bit fields, in order, going from its value in
        /// <paramref name="smallValues"/> to the paired value in <paramref name="largeValues"/>.
        /// </summary>
        internal static string InsertionWithFields(byte[] small, byte[] large, byte[] blob, IReadOnlyList<int> smallValues, IReadOnlyList<int> largeValues)
        {
            // Each listed field pairs its old value with its new value, so both lists must be the
            // same length.
            if (smallValues.Count != largeValues.Count)
                throw new ArgumentException("The field lists must pair up.", nameof(smallValues));
            if (large.Length != small.Length + blob.Length)
                return $"the record changed length by {large.Length - small.Length} bytes where the window or option accounts for {blob.Length}";
            for (var at = 0; at + blob.Length <= large.Length; at++)
            {
                if (large[at] != blob[0] || !Matches(large, at, blob))
                    continue;
                var field = 0;
                var i = 0;
                var ok = true;
                while (i < small.Length)
                {
                    if (large[i < at ? i : i + blob.Length] == small[i])
                    {
                        i++;
                        continue;
                    }
                    // A run of differing bytes longer than four cannot lie within one 32-bit
                    // field.
                    var end = i + 1;
                    while (end < small.Length && large[end < at ? end : end + blob.Length] != small[end])
                        end++;
                    if (field >= smallValues.Count || end - i > 4)
                    {
                        ok = false;
                        break;
                    }
                    var found = false;
                    // The field word must cover the whole differing run; a run ending at byte 12
                    // and starting at byte 10 allows words starting at 8 to 10.
                    for (var word = Math.Max(0, end - 4); word <= i && word + 4 <= small.Length; word++)
                    {
                        if (BitConverter.ToInt32(small, word) != smallValues[field])
                            continue;
                        var shifted = new byte[4];
                        for (var k = 0; k < 4; k++)
                        {
                            var pos = word + k;
                            shifted[k] = large[pos < at ? pos : pos + blob.Length];
                        }
                        if (BitConverter.ToInt32(shifted, 0) == largeValues[field])
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        ok = false;
                        break;
                    }
                    field++;
                    i = end;
                }
                // Every listed field must be accounted for, in order, not just some of them.
                if (ok && field == smallValues.Count)
                    return null;
            }
            return "the record is not the old one with exactly the window or option bytes and the listed field changes";
        }

        /// <summary>
        /// Proves that the record holding the signature payload is the other one with exactly <paramref name="blob"/> inserted and one
        /// bit (the signature gate) set; nothing else may differ.
        /// </summary>
        private static string GateAndPayload(byte[] before, byte[] after, byte[] blob, bool inserting)
        {
            var withPayload = inserting ? after : before;
            var withoutPayload = inserting ? before : after;
            if (withPayload.Length != withoutPayload.Length + blob.Length)
                return $"the record changed length by {after.Length - before.Length} bytes where a signature ({blob.Length} bytes) accounts for {(inserting ? blob.Length : -blob.Length)}";
            for (var at = 0; at + blob.Length <= withPayload.Length; at++)
            {
                if (withPayload[at] != blob[0] || !Matches(withPayload, at, blob))
                    continue;
                var bits = 0;
                var setWithPayload = true;
                // Counting stops after a second differing bit, since more than one bit rules this
                // offset out.
                for (var i = 0; i < withoutPayload.Length && bits <= 1; i++)
                {
                    var kept = withPayload[i < at ? i : i + blob.Length];
                    var diff = kept ^ withoutPayload[i];
                    if (diff == 0)
                        continue;
                    for (var bit = 0; bit < 8; bit++)
                        if ((diff & 1 << bit) != 0)
                        {
                            bits++;
                            // The one differing bit must be set in the record that holds the
                            // payload, since that bit is the gate.
                            if ((kept & 1 << bit) == 0)
                                setWithPayload = false;
                        }
                }
                if (bits == 1 && setWithPayload)
                    return null;
            }
            return "removing the signature payload does not leave the record identical to the other one except for exactly one bit (the signature gate): the version does not store the gate with the text";
        }
    }

    /// <summary>
    /// Why a write is refused: a reason code, the error code it is reported with, and a message; it can be shown as a blocked
    /// capability or thrown as an operation error.
    /// </summary>
    public sealed class TaskWriteRefusal
    {
        internal TaskWriteRefusal(string code, PrisarenErrorCode errorCode, string message)
        {
            Code = code;
            ErrorCode = errorCode;
            Message = message;
        }

        public string Code { get; }
        public PrisarenErrorCode ErrorCode { get; }
        public string Message { get; }

        internal PrisarenCapability ToCapability() => PrisarenCapability.Block(Message, Code);

        internal PrisarenOperationException ToException(string table, string? column = null)
        {
            var details = new Dictionary<string, string>(StringComparer.Ordinal) { ["phase"] = "plan", ["reason"] = Code, ["table"] = table };
            if (column != null)
                details["field"] = column;
            return new PrisarenOperationException(new PrisarenError(ErrorCode, Message, details, null, PrisarenEffects.None).WithReasonCode(Code));
        }
    }
}
