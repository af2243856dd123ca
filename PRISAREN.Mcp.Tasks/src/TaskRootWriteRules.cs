/*
 * Supplies measurement and write-policy helpers for quest root fields. TaskRootImage compares two
 * parsed quest object graphs by reflection and reports differing leaves with exact and
 * index-collapsed paths. TaskRootBytes compares two byte images and counts differing bytes and
 * flipped bits. TaskRootWriteRules holds fixed refusal texts for columns that must not be written
 * as scalars, a parser that turns a measurement detail sentence into an integer range, and
 * factories that build a typed TaskWriteRefusal for each refusal case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using tasks;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;

namespace PRISAREN.Mcp.Tasks
{
    internal static class TaskRootImage
    {
        /// <summary>
        /// Bounds recursion; a deeper graph aborts the whole diff with an exception instead of
        /// returning a partial list.
        /// </summary>
        const int MaxDepth = 64;

        /// <summary>
        /// Every leaf under the two graphs whose value differs, up to <paramref name="limit"/>.
        /// Each difference carries its full path and a path with array positions collapsed.
        /// </summary>
        public static List<TaskRootImageDifference> Diff(object before, object after, int limit, out long leaves)
        {
            // Both roots must be non-null, since Object calls GetType on each. leaves counts the
            // leaf values compared, and it stops growing once limit differences are found.
            var walk = new Walk(limit);
            walk.Object(before, after, 0);
            leaves = walk.Leaves;
            return walk.Found;
        }

        /// <summary>
        /// Keeps the current path as a stack of segments, with a parallel flag per segment marking
        /// array indexes. Every Push is matched by a Pop, so Report always sees the path of the
        /// value being compared.
        /// </summary>
        sealed class Walk
        {
            readonly int _limit;
            readonly List<string> _segments = new List<string>();
            readonly List<bool> _indexed = new List<bool>();

            public List<TaskRootImageDifference> Found { get; } = new List<TaskRootImageDifference>();

            public Walk(int limit) { _limit = limit; }

            public long Leaves { get; private set; }

            /// <summary>
            /// With a limit of zero or less the walk stops before its first member, though a root
            /// type mismatch is still reported.
            /// </summary>
            bool Full { get { return Found.Count >= _limit; } }

            public void Object(object a, object b, int depth)
            {
                if (depth > MaxDepth)
                    throw new InvalidOperationException("The quest graph nests deeper than " + MaxDepth
                        + " at '" + Path(false) + "'.");
                Type type = a.GetType();
                // Different runtime types become one difference carrying the two type names, and
                // nothing beneath them is compared.
                if (b.GetType() != type)
                {
                    Report(a.GetType().Name, b.GetType().Name);
                    return;
                }
                // Members whose type is not walkable are skipped and are not counted as leaves.
                foreach (var member in ParserMembers.Of(type))
                {
                    if (Full) return;
                    Type kind = member.Type;
                    if (!Walkable(kind)) continue;
                    Push(member.Name, false);
                    Value(kind, member.Get(a), member.Get(b), depth);
                    Pop();
                }
            }

            void Value(Type declared, object a, object b, int depth)
            {
                // Leaves compare with object.Equals, so boxed values compare by value and two
                // nulls are equal.
                if (ParserMembers.IsLeafType(declared))
                {
                    Leaves++;
                    if (!object.Equals(a, b)) Report(a, b);
                    return;
                }
                // A null on one side is reported as null against "present"; two nulls are no
                // difference.
                if (a == null || b == null)
                {
                    if (a != b) Report(a == null ? null : "present", b == null ? null : "present");
                    return;
                }
                if (declared.IsArray)
                {
                    var left = (Array)a;
                    var right = (Array)b;
                    // A length change is reported once under a Length segment, for example
                    // Items.Length from 3 to 4, and the elements are not compared, so one resize
                    // yields one difference.
                    if (left.Length != right.Length)
                    {
                        Push("Length", false);
                        Report(left.Length, right.Length);
                        Pop();
                        return;
                    }
                    var element = declared.GetElementType();
                    if (!Walkable(element)) return;
                    // Each element pushes its index as an indexed segment, and depth grows with
                    // each nesting level, so nested arrays count toward MaxDepth.
                    for (int i = 0; i < left.Length && !Full; i++)
                    {
                        Push(i.ToString(CultureInfo.InvariantCulture), true);
                        Value(element, left.GetValue(i), right.GetValue(i), depth + 1);
                        Pop();
                    }
                    return;
                }
                Object(a, b, depth + 1);
            }

            /// <summary>
            /// Walks leaf types, arrays of walkable elements, and non-delegate types from the
            /// ATaskTempl assembly; anything else is skipped.
            /// </summary>
            static bool Walkable(Type type)
            {
                if (ParserMembers.IsLeafType(type)) return true;
                if (type.IsArray) return Walkable(type.GetElementType());
                // A delegate is code, not serialized data, so it is not compared.
                if (typeof(Delegate).IsAssignableFrom(type)) return false;
                return type.Assembly == typeof(ATaskTempl).Assembly;
            }

            void Push(string segment, bool index)
            {
                _segments.Add(segment);
                _indexed.Add(index);
            }

            void Pop()
            {
                _segments.RemoveAt(_segments.Count - 1);
                _indexed.RemoveAt(_indexed.Count - 1);
            }

            void Report(object before, object after)
            {
                Found.Add(new TaskRootImageDifference(Path(false), Path(true), before, after));
            }

            /// <summary>
            /// Example: segments Steps, 2 (an index) and Award give Steps[2].Award, or
            /// Steps[*].Award when collapsed, so differences at every position of one array share a
            /// Norm.
            /// </summary>
            string Path(bool collapsed)
            {
                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < _segments.Count; i++)
                {
                    if (_indexed[i])
                        builder.Append('[').Append(collapsed ? "*" : _segments[i]).Append(']');
                    else
                    {
                        if (builder.Length > 0) builder.Append('.');
                        builder.Append(_segments[i]);
                    }
                }
                return builder.ToString();
            }
        }
    }

    internal sealed class TaskRootImageDifference
    {
        public TaskRootImageDifference(string path, string norm, object before, object after)
        {
            Path = path;
            Norm = norm;
            Before = before;
            After = after;
        }

        public string Path { get; }
        public string Norm { get; }
        public object Before { get; }
        public object After { get; }

        public override string ToString()
        {
            return Path + " changed from " + Show(Before) + " to " + Show(After);
        }

        /// <summary>
        /// Strings are quoted, so an empty string shows as '' and stays distinct from null, which
        /// shows as nothing. Other values are formatted with the invariant culture.
        /// </summary>
        internal static string Show(object value)
        {
            if (value == null) return "nothing";
            string text = value as string;
            if (text != null) return "'" + text + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    /// <summary>
    /// What changed between two saves, at the byte level.
    /// </summary>
    internal static class TaskRootBytes
    {
        /// <summary>
        /// Only the shared prefix is compared; bytes beyond the shorter array are not counted.
        /// Example: 0x0F against 0x03 xors to 0x0C, which is one differing byte and two flipped
        /// bits.
        /// </summary>
        public static int DifferingBytes(byte[] before, byte[] after, out int flippedBits)
        {
            flippedBits = 0;
            int count = 0;
            int shared = Math.Min(before.Length, after.Length);
            for (int i = 0; i < shared; i++)
            {
                int diff = before[i] ^ after[i];
                if (diff == 0) continue;
                count++;
                flippedBits += PopCount(diff);
            }
            return count;
        }

        public static int PopCount(int value)
        {
            int bits = 0;
            // The mask limits the count to the low eight bits, which is all that a xor of two
            // bytes can set.
            value &= 0xFF;
            while (value != 0) { bits += value & 1; value >>= 1; }
            return bits;
        }

        public static int StoredWidth(Type type)
        {
            // Booleans count as one stored byte here; every other type goes to the verifier's
            // width rule.
            if (Type.GetTypeCode(type.IsEnum ? Enum.GetUnderlyingType(type) : type) == TypeCode.Boolean)
                return 1;
            return TaskWriteVerification.StoredWidth(type);
        }
    }

    /// <summary>
    /// Pairs a route kind with its column; Reason is null unless the caller supplies one.
    /// </summary>
    public sealed class TaskRootWriteRoute
    {
        internal TaskRootWriteRoute(TaskRootWriteRouteKind kind, string column, string reason = null)
        {
            Kind = kind;
            Column = column;
            Reason = reason;
        }

        public TaskRootWriteRouteKind Kind { get; }
        public string Column { get; }
        public string Reason { get; }
    }

    public static class TaskRootWriteRules
    {
        /// <summary>The native executor owns acceptance: the stored flag inverts, inserts take a native default, and v153 gates it.</summary>
        public static IReadOnlyDictionary<string, string> LegacyOwned { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["can_accept"] =
                    "The stored DiscardedTask flag inverted, with a native default on INSERT and its own version gate (v153); the native handler and disable_acceptance own that policy.",
            };

        /// <summary>Why <paramref name="member"/> is not a scalar write, or null when no such reason is known.</summary>
        public static string NeverWritableReason(string member)
        {
            // The lookup is ordinal and case-sensitive, unlike LegacyOwned, so member names must
            // match exactly; a null member gives null.
            string reason;
            return member != null && NeverScalar.TryGetValue(member, out reason) ? reason : null;
        }

        /// <summary>
        /// Keyed by member name. Each entry is a gate or a count that moves only with the data it
        /// describes.
        /// </summary>
        static readonly Dictionary<string, string> NeverScalar = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["m_bHasSign"] = "It says whether the record stores a signature block (the reader and the writer branch on it), so it changes only together with the signature text, never as a flag on its own.",
            ["m_bTeamwork"] = "It says whether the record stores the team section (the reader and the writer branch on it), so it changes only together with the team member rows, never as a flag on its own.",
            ["m_ulGivenCmnCount"] = "It counts the common entries of the given-item list; it follows that collection and is never set on its own.",
            ["m_ulGivenTskCount"] = "It counts the task entries of the given-item list; it follows that collection and is never set on its own.",
        };

        /// <summary>
        /// The smallest and largest of the integers a stored width can hold, taken from the words
        /// of the detail text. Nothing is emitted where the text names no width.
        /// </summary>
        internal static bool TryNarrowRange(string detail, out long minimum, out long maximum, out string stored)
        {
            // On failure all three outputs stay at zero, zero and the empty string. Matching is
            // ordinal, so the words must appear with exactly this case.
            minimum = 0L;
            maximum = 0L;
            stored = string.Empty;
            if (string.IsNullOrEmpty(detail)) return false;
            // Int16 is tested before UInt16 because "UInt16" contains "Int16". A detail naming
            // UInt16 enters this branch and gets 0 to 65535; any other detail in it gets -32768 to
            // 32767.
            if (Names(detail, "Int16"))
            {
                if (Names(detail, "UInt16"))
                    return Range(0L, 65535L, "an unsigned 16-bit integer", out minimum, out maximum, out stored);
                return Range(-32768L, 32767L, "a signed 16-bit integer", out minimum, out maximum, out stored);
            }
            if (Names(detail, "SByte"))
                return Range(-128L, 127L, "a signed 8-bit integer", out minimum, out maximum, out stored);
            // Example: a detail saying the value must fit in one byte gives 0 to 255, stored as
            // "one unsigned byte".
            if (Names(detail, "for an unsigned byte") || Names(detail, "for a Byte") || Names(detail, "fit in one byte"))
                return Range(0L, 255L, "one unsigned byte", out minimum, out maximum, out stored);
            return false;
        }

        static bool Names(string detail, string word)
        {
            return detail.IndexOf(word, StringComparison.Ordinal) >= 0;
        }

        static bool Range(long low, long high, string what, out long minimum, out long maximum, out string stored)
        {
            minimum = low;
            maximum = high;
            stored = what;
            return true;
        }

        /// <summary>
        /// Every refusal here uses InvalidArgument. DERIVED_FIELD marks columns that can never be
        /// scalar writes, while WRITER_UNSAFE, used below, marks writes blocked only by the shape
        /// of one quest's record.
        /// </summary>
        internal static TaskWriteRefusal Identity(string column)
        {
            return new TaskWriteRefusal(
                "DERIVED_FIELD",
                PrisarenErrorCode.InvalidArgument,
                "tasks." + column + " is the quest id. It keys the quest's encrypted name, description and dialogue, its children and every link to it; changing it is a re-key operation of the whole quest, not a scalar write.");
        }

        internal static TaskWriteRefusal TreeLink(string column, string member)
        {
            return new TaskWriteRefusal(
                "DERIVED_FIELD",
                PrisarenErrorCode.InvalidArgument,
                "tasks." + column + " (" + member + ") is a link of the quest tree or the id space of one. "
                + "It changes only by a tree operation (attach, detach, duplicate, re-key) that keeps both ends in step, never as a number on its own.");
        }

        internal static TaskWriteRefusal Never(string column, string member, string reason)
        {
            return new TaskWriteRefusal(
                "DERIVED_FIELD",
                PrisarenErrorCode.InvalidArgument,
                "tasks." + column + " (" + member + ") is not a scalar write. " + reason);
        }

        /// <summary>
        /// Derived gets the derived message with the measurement detail; every other state passed
        /// in is treated as a count or presence gate.
        /// </summary>
        internal static TaskWriteRefusal ByState(int version, string column, TaskRootFieldEvidence measured)
        {
            string at = "tasks." + column + " (" + measured.Norm + ") on " + TaskCatalogText.At(version);
            if (measured.State == TaskFieldState.Derived)
                return new TaskWriteRefusal(
                    "DERIVED_FIELD",
                    PrisarenErrorCode.InvalidArgument,
                    at + " is filled by the reader from other bytes and the writer does not take it from this member ("
                    + Sentence(measured.Detail) + "). Change the value it is derived from.");
            return new TaskWriteRefusal(
                "DERIVED_FIELD",
                PrisarenErrorCode.InvalidArgument,
                at + " is a count or presence gate: it changes only together with its collection, by a structural edit, never as a number on its own.");
        }

        /// <summary>
        /// Used when this quest's record holds no block for the member.
        /// </summary>
        internal static TaskWriteRefusal NotInRecord(int questId, string column, string member)
        {
            return new TaskWriteRefusal(
                "WRITER_UNSAFE",
                PrisarenErrorCode.InvalidArgument,
                "tasks." + column + " (" + member + ") has no stored position in quest "
                + questId.ToString(CultureInfo.InvariantCulture)
                + ": the record holds no such block, so there is nothing to write. Nothing was changed.");
        }

        /// <summary>
        /// A null gate falls back to a generic description of the gate.
        /// </summary>
        internal static TaskWriteRefusal GateClosed(int version, int questId, string column, string member, string gate)
        {
            return new TaskWriteRefusal(
                "WRITER_UNSAFE",
                PrisarenErrorCode.InvalidArgument,
                "tasks." + column + " (" + member + ") is stored on " + TaskCatalogText.At(version)
                + " only while its gate is set (" + (gate ?? "a count or presence flag of the quest")
                + "). Quest " + questId.ToString(CultureInfo.InvariantCulture)
                + " has the gate closed, so the writer drops the value and the column reads its default there."
                + " Nothing was changed. Open the gate first (add the entry or the section it heads), then write this column.");
        }

        /// <summary>
        /// Trims trailing periods and spaces, so "read from flags. " becomes "read from flags" and
        /// can sit inside parentheses mid-sentence. A null or empty detail gives a fixed phrase.
        /// </summary>
        internal static string Sentence(string detail)
        {
            return string.IsNullOrEmpty(detail) ? "no detail was recorded" : detail.TrimEnd('.', ' ');
        }
    }
}
