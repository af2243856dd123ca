using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// Readable and writable public instance members of parser model types,
    /// cached per type.
    /// </summary>
    internal static class ParserMembers
    {
        /// <summary>Rendered as <c>&lt;path&gt;#len</c>; never a real member.</summary>
        public const string LengthSuffix = "#len";

        private static readonly Dictionary<Type, ParserMember[]> Cache =
            new Dictionary<Type, ParserMember[]>();

        /// <summary>
        /// Leaf scalar types. Arrays recurse into elements; objects recurse into
        /// public instance members. Enums stay leaves, [Flags] enums included.
        /// </summary>
        public static bool IsLeafType(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
        }

        /// <summary>Cached public instance members: properties first, then fields.</summary>
        public static IReadOnlyList<ParserMember> Of(Type type)
        {
            // The cache is a plain Dictionary shared by every caller, so reads and inserts both
            // take the lock.
            lock (Cache)
            {
                ParserMember[] members;
                if (!Cache.TryGetValue(type, out members))
                {
                    members = Build(type);
                    Cache[type] = members;
                }
                return members;
            }
        }

        private static ParserMember[] Build(Type type)
        {
            var list = new List<ParserMember>();
            foreach (System.Reflection.PropertyInfo property in type.GetProperties(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Only members that can be both read and written are listed, so every node is
                // settable. Indexers are excluded.
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0) continue;
                // A struct's accessor must mutate the caller's boxed copy, never
                // a throwaway one — SetValue on the boxed instance is the only
                // way that actually lands on the graph.
                list.Add(type.IsValueType
                    ? new ParserMember(property.Name, property.PropertyType,
                        property.GetValue, property.SetValue, property)
                    : new ParserMember(property.Name, property.PropertyType,
                        Getter(type, property), Setter(type, property, property.PropertyType), property));
            }
            foreach (System.Reflection.FieldInfo field in type.GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Readonly and const fields are skipped for the same reason.
                if (field.IsInitOnly || field.IsLiteral) continue;
                list.Add(type.IsValueType
                    ? new ParserMember(field.Name, field.FieldType,
                        field.GetValue, field.SetValue, field)
                    : new ParserMember(field.Name, field.FieldType,
                        Getter(type, field), Setter(type, field, field.FieldType), field));
            }
            return list.ToArray();
        }

        private static Func<object, object> Getter(Type owner, System.Reflection.MemberInfo member)
        {
            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            // Expression.Convert to object boxes a value-typed member, so callers always receive
            // object.
            return Expression.Lambda<Func<object, object>>(
                Expression.Convert(
                    Expression.MakeMemberAccess(Expression.Convert(instance, owner), member),
                    typeof(object)),
                instance).Compile();
        }

        private static Action<object, object> Setter(Type owner, System.Reflection.MemberInfo member, Type memberType)
        {
            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            ParameterExpression value = Expression.Parameter(typeof(object), "value");
            // The value is unboxed or cast to the member type, so a mismatched value throws
            // InvalidCastException.
            return Expression.Lambda<Action<object, object>>(
                Expression.Assign(
                    Expression.MakeMemberAccess(Expression.Convert(instance, owner), member),
                    Expression.Convert(value, memberType)),
                instance, value).Compile();
        }
    }
}
