using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// Path navigation over a parsed model graph. Paths use the rendered leaf
    /// notation (<c>member.member[i]</c>, <c>#len</c>). Scalars can be written,
    /// arrays truncated or released, and arrays grown along a path.
    /// </summary>
    internal static class GraphNavigate
    {
        /// <summary>Writes <paramref name="value"/> at <paramref name="path"/>.</summary>
        public static bool SetScalar(object graph, string path, object value)
        {
            // Every failure along the way, including a bad index string or a value of the wrong
            // type, is reported as false rather than thrown.
            try
            {
                object owner = graph;
                // Segments are split on '.', so a member name containing a dot cannot be
                // addressed. Example: "A.B[2].C" gives "A", "B[2]" and "C".
                string[] parts = path.Split('.');
                // Only the intermediate segments are walked here; the last one names the member
                // that is written.
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    owner = Step(owner, parts[i]);
                    if (owner == null) return false;
                }
                (object target, string name, int index) = SplitIndex(owner, parts[parts.Length - 1]);
                ParserMember member = ParserMembers.Of(target.GetType()).FirstOrDefault(m => m.Name == name);
                if (member == null) return false;
                // An indexed last segment writes one element in place. The array keeps its length,
                // so an index past the end fails instead of growing it.
                if (index >= 0)
                {
                    Array array = member.Get(target) as Array;
                    if (array == null || index >= array.Length) return false;
                    array.SetValue(value, index);
                    return true;
                }
                member.Set(target, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Truncates the array at <paramref name="arrayPath"/> to
        /// <paramref name="newLength"/> elements, or, with <c>newLength = -1</c>,
        /// sets it to null. An array that already has the requested length is
        /// left as it is and reported as unchanged.
        /// </summary>
        public static bool Truncate(object graph, string arrayPath, int newLength)
        {
            // Failures are reported as false, as in SetScalar.
            try
            {
                object owner = graph;
                string[] parts = arrayPath.Split('.');
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    owner = Step(owner, parts[i]);
                    if (owner == null) return false;
                }
                (object target, string name, int index) = SplitIndex(owner, parts[parts.Length - 1]);
                // An indexed last segment names an element, not an array, so it cannot be
                // truncated.
                if (index >= 0) return false;
                ParserMember member = ParserMembers.Of(target.GetType()).FirstOrDefault(m => m.Name == name);
                if (member == null || !member.Type.IsArray) return false;

                // Any negative length, not only -1, sets the member to null.
                if (newLength < 0)
                {
                    member.Set(target, null);
                    return true;
                }

                Array current = (Array)member.Get(target);
                // A null array, or one already at the requested length, reports true only in one
                // case: the array is null and the requested length is 0. Example: an array of 3
                // truncated to 3 returns false and is left as it is.
                if (current == null || current.Length == newLength) return current == null && newLength == 0;
                // A longer newLength also passes through here. The array is then widened and its
                // new slots keep the element type's default value.
                Array trunc = Array.CreateInstance(member.Type.GetElementType(), newLength);
                Array.Copy(current, trunc, Math.Min(current.Length, newLength));
                member.Set(target, trunc);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Grows the array behind a <c>#len</c> path to at least
        /// <paramref name="minLength"/> elements (never fewer than one),
        /// creating missing intermediate objects and array elements on the way.
        /// An indexed last segment grows the inner array held in that element.
        /// </summary>
        public static bool GrowArray(object graph, string lenPath, int minLength)
        {
            try
            {
                // Only "#len" paths are accepted. The suffix is stripped before the path is split.
                // Example: "A.B#len" gives "A" and "B".
                if (!lenPath.EndsWith(ParserMembers.LengthSuffix, StringComparison.Ordinal)) return false;
                string[] parts = lenPath.Substring(0, lenPath.Length - ParserMembers.LengthSuffix.Length)
                                        .Split('.');

                object current = graph;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    // Unlike SetScalar, the walk builds missing objects and elements on the way.
                    object owner = EnsureStep(current, parts[i]);
                    if (owner == null) return false;
                    current = owner;
                }

                (object target, string name, int index) = SplitIndex(current, parts[parts.Length - 1]);
                ParserMember member = ParserMembers.Of(target.GetType()).FirstOrDefault(m => m.Name == name);
                if (member == null) return false;

                if (index >= 0)
                {
                    if (!member.Type.IsArray) return false;
                    Array owner = (Array)member.Get(target);
                    if (owner == null || index >= owner.Length) return false;
                    Array elements = owner.GetValue(index) as Array;
                    if (elements == null) return false;
                    // A minLength of 0 or less still yields at least one element. An array that is
                    // already long enough is returned as it is.
                    Array grown = EnsureLength(elements, Math.Max(minLength, 1));
                    // The grown array is a new instance when it had to grow, so it must be stored
                    // back into its slot.
                    owner.SetValue(grown, index);
                    return true;
                }

                if (!member.Type.IsArray) return false;
                // A null array is treated as empty, so it is always grown to at least one element.
                Array existing = (Array)member.Get(target)
                                 ?? Array.CreateInstance(member.Type.GetElementType(), 0);
                member.Set(target, EnsureLength(existing, Math.Max(minLength, 1)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Descends one path segment, creating what is missing: an array too
        /// short for the index is grown, a null element is created, and a null
        /// object member is built by parameterless construction. Null arrays,
        /// value types and strings are not created.
        /// </summary>
        private static object EnsureStep(object owner, string segment)
        {
            (object target, string name, int index) = SplitIndex(owner, segment);
            ParserMember member = ParserMembers.Of(target.GetType()).FirstOrDefault(m => m.Name == name);
            if (member == null) return null;

            // A missing element is created after the array is grown. A null array is not created,
            // so the walk stops there.
            if (index >= 0)
            {
                if (!member.Type.IsArray) return null;
                Array array = (Array)member.Get(target);
                if (array == null) return null;
                if (index >= array.Length)
                {
                    // EnsureLength returns a copy when it grows the array, so the member must be
                    // set to the new array.
                    array = EnsureLength(array, index + 1);
                    member.Set(target, array);
                }
                object element = array.GetValue(index);
                if (element == null)
                {
                    element = CreateElement(member.Type.GetElementType());
                    if (element == null) return null;
                    array.SetValue(element, index);
                }
                return element;
            }

            object value = member.Get(target);
            if (value == null)
            {
                // Arrays, value types and strings cannot be built here. Value-type members are
                // never null, so this guard only blocks arrays and strings.
                if (member.Type.IsArray || member.Type.IsValueType || member.Type == typeof(string)) return null;
                value = Activator.CreateInstance(member.Type);
                if (value == null) return null;
                member.Set(target, value);
            }
            return value;
        }

        /// <summary>
        /// The array is returned unchanged when it is already long enough. Otherwise a copy is made
        /// and its new slots are filled by CreateElement.
        /// </summary>
        private static Array EnsureLength(Array array, int minLength)
        {
            if (array.Length >= minLength) return array;
            Type element = array.GetType().GetElementType();
            Array grown = Array.CreateInstance(element, minLength);
            Array.Copy(array, grown, array.Length);
            for (int i = array.Length; i < minLength; i++) grown.SetValue(CreateElement(element), i);
            return grown;
        }

        /// <summary>
        /// An element that is itself an array becomes an empty inner array. Any other type needs a
        /// parameterless constructor, or CreateInstance throws.
        /// </summary>
        private static object CreateElement(Type element)
        {
            return element.IsArray
                ? (object)Array.CreateInstance(element.GetElementType(), 0)
                : Activator.CreateInstance(element);
        }

        /// <summary>
        /// First-seen rendered path whose normalized shape is <paramref name="norm"/>.
        /// </summary>
        public static string FirstPath(IReadOnlyList<Leaf> leaves, string norm)
        {
            // Only the first match is used. Later paths with the same shape, such as other
            // indices, are ignored.
            foreach (Leaf leaf in leaves)
                if (leaf.Norm == norm) return leaf.Path;
            return null;
        }

        /// <summary>
        /// Read-only descent: a missing member, a null array or an out-of-range index ends the walk
        /// with null.
        /// </summary>
        private static object Step(object owner, string segment)
        {
            (object target, string name, int index) = SplitIndex(owner, segment);
            ParserMember member = ParserMembers.Of(target.GetType()).FirstOrDefault(m => m.Name == name);
            if (member == null) return null;
            object value = member.Get(target);
            if (index >= 0)
            {
                Array values = value as Array;
                return values == null || index >= values.Length ? null : values.GetValue(index);
            }
            return value;
        }

        private static (object owner, string name, int index) SplitIndex(object target, string segment)
        {
            // Only the first bracket pair is read, so "a[1][2]" yields index 1. A missing ']'
            // makes close -1 and Substring throw.
            int bracket = segment.IndexOf('[');
            if (bracket < 0) return (target, segment, -1);
            int close = segment.IndexOf(']', bracket);
            // The index is parsed with the invariant culture so the result does not depend on the
            // machine's locale.
            return (target, segment.Substring(0, bracket),
                int.Parse(segment.Substring(bracket + 1, close - bracket - 1),
                          System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A serialized member of a parsed model graph: a public instance
    /// property or field. Reference types get compiled accessors; value types
    /// go through reflection.
    /// </summary>
    internal sealed class ParserMember
    {
        public ParserMember(string name, Type type, Func<object, object> get, Action<object, object> set,
                            System.Reflection.MemberInfo info)
        {
            Name = name;
            Type = type;
            Get = get;
            Set = set;
            Info = info;
        }

        public string Name { get; }
        public Type Type { get; }
        public Func<object, object> Get { get; }
        public Action<object, object> Set { get; }
        public System.Reflection.MemberInfo Info { get; }
    }
}
