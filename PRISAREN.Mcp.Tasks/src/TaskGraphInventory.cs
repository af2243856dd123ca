/*
 * Builds the task-side schema inventory from quest templates. It does two jobs. First, it flattens
 * quest trees and collects every award payload a quest carries into TaskAwardBlock entries, in a
 * fixed order by outcome, kind and array position. Second, it reflects over AWARD_DATA and its
 * nested members and compiles expression-tree readers that turn each scalar into a PrisarenValue.
 * AwardScalars covers only the top-level leaves, while AwardColumns also expands nested structs
 * and fixed-length arrays into dotted and indexed columns, reusing the AwardScalars objects at the
 * top level. TryMap is the one mapping from a CLR type to value kind, physical type and factory,
 * and the member, element and column readers all go through it. The three small classes at the end
 * only carry addresses, write plans and receipts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The task-table slice of the schema inventory: the persisted award payloads reachable from a
    /// quest, and every scalar column inside them -- generically discovered, never copied.
    /// </summary>
    public static class TaskGraphInventory
    {
        /// <summary>
        /// Owner name stamped on every award column, both in AwardScalars and in the expanded
        /// AwardColumns.
        /// </summary>
        public const string AwardOwner = nameof(AWARD_DATA);

        /// <summary>Every scalar reachable inside one award payload, in declaration order.</summary>
        public static IReadOnlyList<TaskScalarMember<AWARD_DATA>> AwardScalars { get { return AwardScalarMembers.Value; } }

        /// <summary>Every editable column of the row: <see cref="AwardScalars"/> plus the nested payloads.</summary>
        public static IReadOnlyList<TaskScalarMember<AWARD_DATA>> AwardColumns { get { return AwardColumnMembers.Value; } }

        /// <summary>
        /// The quest and every subquest beneath it, each once.
        /// </summary>
        public static List<ATaskTempl> Flatten(IEnumerable<ATaskTempl> roots)
        {
            if (roots == null) throw new ArgumentNullException("roots");

            // Walks depth-first and pre-order, so a parent always precedes its subquests.
            // Duplicates are found by m_ID alone, so the first quest met with an ID wins. For
            // example, roots A(1) with sub B(2), followed by a second root B(2), yield [A, B].
            List<ATaskTempl> flat = new List<ATaskTempl>();
            HashSet<int> seen = new HashSet<int>();
            foreach (ATaskTempl root in roots) AddRecursive(root, flat, seen);
            return flat;
        }

        /// <summary>
        /// Discovers every persisted award payload a quest carries, success outcome first, each kind
        /// in declaration order and each entry in array order.
        /// </summary>
        /// <remarks>
        /// An opaque quest record is skipped, never read.
        /// </remarks>
        public static void CollectAwardBlocks(ATaskTempl quest, List<TaskAwardBlock> blocks)
        {
            if (quest == null) throw new ArgumentNullException("quest");
            if (blocks == null) throw new ArgumentNullException("blocks");
            // Returns before any award member is read, so an opaque quest adds nothing to blocks.
            if (quest.IsOpaqueRecord) return;

            // NORMAL first, then the five scaled kinds.
            Outcome(quest, TaskAwardOutcome.Success, quest.m_Award_S, quest.m_AwByRatio_S, quest.m_AwByItems_S,
                quest.AwByTaskEventRatio_S, quest.AwByCarrierHp_S, quest.AwByVar_S, blocks);
            // Runs after the Success call, so every success block comes before any failure block
            // in the shared list.
            Outcome(quest, TaskAwardOutcome.Failure, quest.m_Award_F, quest.m_AwByRatio_F, quest.m_AwByItems_F,
                quest.AwByTaskEventRatio_F, quest.AwByCarrierHp_F, quest.AwByVar_F, blocks);
        }

        /// <summary>
        /// Appends blocks for one outcome in kind order Normal, Ratio, Items, TaskEvent, CarrierHp,
        /// Var. A null scale, or a null m_Awards array, contributes nothing.
        /// </summary>
        private static void Outcome(ATaskTempl quest, TaskAwardOutcome outcome, AWARD_DATA normal,
            AWARD_RATIO_SCALE ratio, AWARD_ITEMS_SCALE items, AWARD_RATIO_SCALE taskEvent,
            AWARD_CARRIER_HP_SCALE carrierHp, AWARD_VAR_SCALE variable, List<TaskAwardBlock> blocks)
        {
            // The normal award has no array position, so it is recorded as index 0 with no weight,
            // item id or scale object.
            if (normal != null) blocks.Add(new TaskAwardBlock(quest, outcome, TaskAwardScaleKind.Normal, 0, normal, null, null, null));

            RatioScale(quest, outcome, TaskAwardScaleKind.Ratio, ratio, blocks);

            if (items != null && items.m_Awards != null)
            {
                for (int index = 0; index < items.m_Awards.Length; index++)
                {
                    // A null slot is skipped, but later entries keep their real array index, so
                    // indices can have gaps. For example, awards [x, null, y] give blocks at
                    // indices 0 and 2.
                    if (items.m_Awards[index] == null) continue;
                    // The weight is the m_Counts value at the same index, widened to double. The
                    // item id and the whole scale object ride along with each entry.
                    blocks.Add(new TaskAwardBlock(quest, outcome, TaskAwardScaleKind.Items, index, items.m_Awards[index], Weight(items.m_Counts, index), items.m_ulItemId, items));
                }
            }

            RatioScale(quest, outcome, TaskAwardScaleKind.TaskEvent, taskEvent, blocks);

            if (carrierHp != null && carrierHp.m_Awards != null)
            {
                for (int index = 0; index < carrierHp.m_Awards.Length; index++)
                {
                    if (carrierHp.m_Awards[index] == null) continue;
                    // For carrier-HP scaling, the weight comes from AwardCarrierHp at the same
                    // index rather than from a counts array.
                    blocks.Add(new TaskAwardBlock(quest, outcome, TaskAwardScaleKind.CarrierHp, index, carrierHp.m_Awards[index], Weight(carrierHp.AwardCarrierHp, index), null, carrierHp));
                }
            }

            if (variable != null && variable.m_Awards != null)
            {
                for (int index = 0; index < variable.m_Awards.Length; index++)
                {
                    if (variable.m_Awards[index] == null) continue;
                    // Variable-scaled entries carry no weight and no item id, only the scale
                    // object.
                    blocks.Add(new TaskAwardBlock(quest, outcome, TaskAwardScaleKind.Var, index, variable.m_Awards[index], null, null, variable));
                }
            }
        }

        /// <summary>
        /// Shared by the Ratio and TaskEvent kinds, since both are stored as AWARD_RATIO_SCALE;
        /// only the kind tag differs.
        /// </summary>
        private static void RatioScale(ATaskTempl quest, TaskAwardOutcome outcome, TaskAwardScaleKind kind, AWARD_RATIO_SCALE scale, List<TaskAwardBlock> blocks)
        {
            if (scale == null || scale.m_Awards == null) return;

            for (int index = 0; index < scale.m_Awards.Length; index++)
            {
                if (scale.m_Awards[index] == null) continue;
                // A missing ratio array, or one shorter than m_Awards, gives a null ratio rather
                // than an exception. For example, 3 awards and 2 ratios leave the third block's
                // ratio null.
                double? ratio = (scale.m_Ratios != null && index < scale.m_Ratios.Length) ? (double?)scale.m_Ratios[index] : null;
                blocks.Add(new TaskAwardBlock(quest, outcome, kind, index, scale.m_Awards[index], ratio, null, scale));
            }
        }

        /// <summary>
        /// Same length guard as the ratio lookup. It returns null when the weight array is null or
        /// has no slot at index.
        /// </summary>
        private static double? Weight(int[] values, int index)
        {
            return values != null && index < values.Length ? (double?)values[index] : null;
        }

        private static void AddRecursive(ATaskTempl quest, List<ATaskTempl> list, HashSet<int> seen)
        {
            // A null quest is ignored. HashSet.Add returns false for an ID already seen, which
            // also ends recursion if pSub leads back to a visited quest.
            if (quest == null || !seen.Add(quest.m_ID)) return;

            list.Add(quest);
            if (quest.pSub == null) return;
            foreach (ATaskTempl sub in quest.pSub) AddRecursive(sub, list, seen);
        }

        // ---- Reflective inventory -------------------------------------------

        private static IReadOnlyList<TaskScalarMember<TOwner>> Scalars<TOwner>(string owner)
        {
            // Keeps only leaf members that TryMap can map; any other member is dropped silently.
            // Each reader is compiled once, on the first access to AwardScalars.
            var scalars = new List<TaskScalarMember<TOwner>>();
            foreach (ParserMember member in ParserMembers.Of(typeof(TOwner)))
            {
                if (!ParserMembers.IsLeafType(member.Type)) continue;

                PrisarenValueKind kind;
                PrisarenPhysicalType physical;
                MethodInfo factory;
                Type argument;
                if (!TryMap(member.Type, out kind, out physical, out factory, out argument)) continue;

                // The compiled lambda is instance => factory((argument)instance.member), with the
                // conversion inserted by Box only when the types differ.
                ParameterExpression instance = Expression.Parameter(typeof(TOwner), "instance");
                Func<TOwner, PrisarenValue> read = Expression.Lambda<Func<TOwner, PrisarenValue>>(
                    Box(Expression.MakeMemberAccess(instance, member.Info), factory, argument),
                    instance).Compile();

                scalars.Add(new TaskScalarMember<TOwner>(owner, member.Name, member.Type, kind, physical, read));
            }
            return scalars;
        }

        /// <summary>
        /// A fixed-length array member: its declared length on a freshly constructed owner. A
        /// non-array member, an array of non-leaves or a null value reports 0.
        /// </summary>
        internal static int FixedLength(Type owner, ParserMember member)
        {
            // Reads the array length from a default instance, so the length is whatever that
            // instance's own initialisation allocates. For example, a field set to new int[4]
            // gives 4. Activator.CreateInstance needs a parameterless constructor for a class
            // owner.
            if (!member.Type.IsArray || !ParserMembers.IsLeafType(member.Type.GetElementType())) return 0;

            object fresh = Activator.CreateInstance(owner);
            return member.Get(fresh) is Array array ? array.Length : 0;
        }

        internal static Func<object, PrisarenValue> MemberReader(Type owner, ParserMember member, out PrisarenValueKind kind, out PrisarenPhysicalType physical)
        {
            MethodInfo factory;
            Type argument;
            // Returns null for an unmappable type. TryMap still sets kind and physical in that
            // case, to Integer and Unknown.
            if (!TryMap(member.Type, out kind, out physical, out factory, out argument)) return null;

            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            // The instance arrives as object and is cast to owner inside the lambda. Passing an
            // object of another type therefore fails with a cast exception when the reader runs.
            return Expression.Lambda<Func<object, PrisarenValue>>(
                Box(Expression.MakeMemberAccess(Expression.Convert(instance, owner), member.Info), factory, argument),
                instance).Compile();
        }

        /// <summary>
        /// Builds an assigner for a member, or null when the member cannot be written at all.
        /// </summary>
        /// <remarks>
        /// A field always qualifies; a property needs a public setter.
        /// </remarks>
        internal static Action<object, object> MemberSetter(Type owner, ParserMember member)
        {
            PropertyInfo property = member.Info as PropertyInfo;
            bool writable = property != null
                ? property.SetMethod != null && property.SetMethod.IsPublic
                : member.Info is FieldInfo;
            if (!writable) return null;

            ParameterExpression instance = Expression.Parameter(typeof(object), "instance");
            ParameterExpression value = Expression.Parameter(typeof(object), "value");
            // The value is converted to the member's declared type when the setter runs. A value
            // of an incompatible type fails with a cast exception at that point, not here.
            Expression target = Expression.MakeMemberAccess(Expression.Convert(instance, owner), member.Info);
            return Expression.Lambda<Action<object, object>>(
                Expression.Assign(target, Expression.Convert(value, member.Type)),
                instance, value).Compile();
        }

        internal static Func<object, int, PrisarenValue> ElementReader(Type element, out PrisarenValueKind kind, out PrisarenPhysicalType physical)
        {
            MethodInfo factory;
            Type argument;
            if (!TryMap(element, out kind, out physical, out factory, out argument)) return null;

            ParameterExpression array = Expression.Parameter(typeof(object), "array");
            ParameterExpression index = Expression.Parameter(typeof(int), "index");
            // The array arrives as object and is cast to element[]. No bounds check happens here,
            // so callers must keep index below the array length, as the slot readers in AddColumns
            // do.
            return Expression.Lambda<Func<object, int, PrisarenValue>>(
                Box(Expression.ArrayIndex(Expression.Convert(array, element.MakeArrayType()), index), factory, argument),
                array, index).Compile();
        }

        private static Expression Box(Expression value, MethodInfo factory, Type argument)
        {
            // Widens the read value to the factory's parameter type, for example int to long for
            // FromInt64, or float to double for FromDouble.
            return Expression.Call(factory, value.Type == argument ? value : Expression.Convert(value, argument));
        }

        // ---- Generic column expansion ---------------------------------------

        private static IReadOnlyList<TaskScalarMember<AWARD_DATA>> BuildAwardColumns()
        {
            List<TaskScalarMember<AWARD_DATA>> columns = new List<TaskScalarMember<AWARD_DATA>>();
            // The root locator is the identity function, and name and path start empty, so
            // top-level members get undotted names.
            AddColumns(typeof(AWARD_DATA), string.Empty, string.Empty, award => award, columns, 0);
            return columns;
        }

        private static void AddColumns(Type type, string name, string path, Func<AWARD_DATA, object> locate, List<TaskScalarMember<AWARD_DATA>> columns, int depth)
        {
            // Depth 0 is AWARD_DATA itself. Struct nesting up to depth 4 is expanded, and anything
            // deeper throws instead of recursing further.
            if (depth > 4) throw new InvalidOperationException("Single structs nest deeper than expected at '" + path + "'.");

            foreach (ParserMember member in ParserMembers.Of(type))
            {
                // Name and path are built the same way and differ only at array slots. For
                // example, member Items of length 3 under Info gives names Info.Items[0] to
                // Info.Items[2], all with path Info.Items[*].
                string columnName = name.Length == 0 ? member.Name : name + "." + member.Name;
                string columnPath = path.Length == 0 ? member.Name : path + "." + member.Name;

                ParserMember frozen = member;
                if (ParserMembers.IsLeafType(member.Type))
                {
                    // At depth 0 the AWARD_DATA scalars already carry the declared names; a leaf
                    // nested under a single struct keeps its dotted path.
                    if (depth == 0)
                    {
                        // Reuses the matching AwardScalars objects, so top-level leaves in
                        // AwardColumns are the same instances. A leaf TryMap rejected has no match
                        // and produces no column. This also forces AwardScalars to build first.
                        foreach (TaskScalarMember<AWARD_DATA> scalar in AwardScalars)
                        {
                            if (string.Equals(scalar.Name, member.Name, StringComparison.Ordinal)) columns.Add(scalar);
                        }
                        continue;
                    }

                    PrisarenValueKind kind;
                    PrisarenPhysicalType physical;
                    // Builds the leaf reader against the nested owner type. The column lambda
                    // first walks locate down to that owner.
                    Func<object, PrisarenValue> leaf = MemberReader(type, member, out kind, out physical);
                    if (leaf == null) continue;

                    columns.Add(new TaskScalarMember<AWARD_DATA>(AwardOwner, columnName, columnPath, type.Name, member.Name,
                        member.Type, kind, physical,
                        award => { object owner = locate(award); return owner == null ? PrisarenValue.Null : leaf(owner); }));
                    continue;
                }

                // A fixed-length array of leaves: one column per declared slot.
                int length = FixedLength(type, member);
                if (length > 0)
                {
                    Type element = member.Type.GetElementType();
                    PrisarenValueKind kind;
                    PrisarenPhysicalType physical;
                    Func<object, int, PrisarenValue> at = ElementReader(element, out kind, out physical);
                    if (at == null) continue;

                    for (int slot = 0; slot < length; slot++)
                    {
                        // A for-loop variable is a single variable shared by all iterations, so
                        // this copy gives each column closure its own slot number.
                        int index = slot;
                        columns.Add(new TaskScalarMember<AWARD_DATA>(AwardOwner,
                            columnName + "[" + index.ToString(CultureInfo.InvariantCulture) + "]", columnPath + "[*]",
                            type.Name, member.Name, element, kind, physical,
                            award =>
                            {
                                object owner = locate(award);
                                // The array is fetched afresh on every read, so later replacement
                                // of the array on the owner is seen.
                                Array array = owner == null ? null : frozen.Get(owner) as Array;
                                // The live array may be shorter than the declared length. Missing
                                // slots read as PrisarenValue.Null.
                                return array != null && index < array.Length ? at(array, index) : PrisarenValue.Null;
                            }));
                    }
                    continue;
                }

                // Any other array is skipped; a nested struct contributes its own columns.
                if (member.Type.IsArray) continue;

                // Chains the locators. For AWARD_DATA, then A, then B, a leaf in B runs A's getter
                // and then B's getter, stopping at the first null.
                AddColumns(member.Type, columnName, columnPath, award =>
                {
                    object owner = locate(award);
                    return owner == null ? null : frozen.Get(owner);
                }, columns, depth + 1);
            }
        }

        internal static bool TryMap(Type type, out PrisarenValueKind kind, out PrisarenPhysicalType physical, out MethodInfo factory, out Type argument)
        {
            // Enums are classified by their underlying integer type, so an int-backed enum maps
            // like Int32.
            Type raw = type.IsEnum ? Enum.GetUnderlyingType(type) : type;

            // These defaults serve every signed or narrow integer case, all boxed through
            // FromInt64 as long. Each branch below only overrides what differs.
            kind = PrisarenValueKind.Integer;
            factory = typeof(PrisarenValue).GetMethod("FromInt64", new Type[] { typeof(long) });
            argument = typeof(long);

            switch (Type.GetTypeCode(raw))
            {
                case TypeCode.Boolean:
                    // Booleans are read through FromBool but recorded with a one-byte physical
                    // type.
                    kind = PrisarenValueKind.Boolean; physical = PrisarenPhysicalType.UInt8;
                    factory = typeof(PrisarenValue).GetMethod("FromBool", new Type[] { typeof(bool) });
                    argument = typeof(bool);
                    return true;
                case TypeCode.SByte: physical = PrisarenPhysicalType.Int8; return true;
                case TypeCode.Byte: physical = PrisarenPhysicalType.UInt8; return true;
                case TypeCode.Int16: physical = PrisarenPhysicalType.Int16; return true;
                case TypeCode.Char: case TypeCode.UInt16: physical = PrisarenPhysicalType.UInt16; return true;
                case TypeCode.Int32: physical = PrisarenPhysicalType.Int32; return true;
                case TypeCode.UInt32: physical = PrisarenPhysicalType.UInt32; return true;
                case TypeCode.Int64: physical = PrisarenPhysicalType.Int64; return true;
                case TypeCode.UInt64:
                    // UInt64 gets its own factory, because converting to long would wrap values
                    // above long.MaxValue into negatives.
                    kind = PrisarenValueKind.UnsignedInteger; physical = PrisarenPhysicalType.UInt64;
                    factory = typeof(PrisarenValue).GetMethod("FromUInt64", new Type[] { typeof(ulong) });
                    argument = typeof(ulong);
                    return true;
                case TypeCode.Single:
                    // Single is widened to double for FromDouble while still recording Float32 as
                    // its physical width.
                    kind = PrisarenValueKind.Float; physical = PrisarenPhysicalType.Float32;
                    factory = typeof(PrisarenValue).GetMethod("FromDouble", new Type[] { typeof(double) });
                    argument = typeof(double);
                    return true;
                case TypeCode.Double:
                    kind = PrisarenValueKind.Float; physical = PrisarenPhysicalType.Float64;
                    factory = typeof(PrisarenValue).GetMethod("FromDouble", new Type[] { typeof(double) });
                    argument = typeof(double);
                    return true;
            }

            // Any other type code, for example String, Decimal or DateTime, is rejected. In that
            // case physical is Unknown, factory and argument are null, and kind stays Integer.
            physical = PrisarenPhysicalType.Unknown;
            factory = null;
            argument = null;
            return false;
        }

        /// <summary>
        /// Lazy with the default mode builds each list once on first access, and concurrent first
        /// readers share that one result. Building the columns reads AwardScalars, so the scalar
        /// list is always built first.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<TaskScalarMember<AWARD_DATA>>> AwardScalarMembers =
            new Lazy<IReadOnlyList<TaskScalarMember<AWARD_DATA>>>(() => Scalars<AWARD_DATA>(AwardOwner));
        private static readonly Lazy<IReadOnlyList<TaskScalarMember<AWARD_DATA>>> AwardColumnMembers =
            new Lazy<IReadOnlyList<TaskScalarMember<AWARD_DATA>>>(BuildAwardColumns);

        /// <summary>
        /// Every persisted award surface <see cref="CollectAwardBlocks"/> can reach: the normal award
        /// and the five scaled kinds, for both outcomes.
        /// </summary>
        public static IReadOnlyList<string> AwardSources { get; } = new[]
        {
            nameof(ATaskTempl.m_Award_S), nameof(ATaskTempl.m_AwByRatio_S), nameof(ATaskTempl.m_AwByItems_S),
            nameof(ATaskTempl.AwByTaskEventRatio_S), nameof(ATaskTempl.AwByCarrierHp_S), nameof(ATaskTempl.AwByVar_S),
            nameof(ATaskTempl.m_Award_F), nameof(ATaskTempl.m_AwByRatio_F), nameof(ATaskTempl.m_AwByItems_F),
            nameof(ATaskTempl.AwByTaskEventRatio_F), nameof(ATaskTempl.AwByCarrierHp_F), nameof(ATaskTempl.AwByVar_F),
        };
    }

    /// <summary>
    /// The authored coordinates of one editable scalar, captured when a plan is built.
    /// </summary>
    public sealed class TaskFieldAddress
    {
        /// <summary>
        /// Stores the captured coordinates unchanged. Index0 and Index1 are nullable so an address
        /// can have zero, one or two indices.
        /// </summary>
        internal TaskFieldAddress(int questId, string table, string column, string awardPath, string scope, int? index0, int? index1, TaskPublishedField field, string concretePath, Type type, bool scaleEntry = false, bool shared = false)
        {
            QuestId = questId;
            Table = table;
            Column = column;
            AwardPath = awardPath;
            Scope = scope;
            Index0 = index0;
            Index1 = index1;
            Field = field;
            ConcretePath = concretePath;
            Type = type;
            ScaleEntry = scaleEntry;
            Shared = shared;
        }

        public int QuestId { get; }
        public string Table { get; }
        public string Column { get; }
        public string AwardPath { get; }
        public string Scope { get; }
        public int? Index0 { get; }
        public int? Index1 { get; }
        public TaskPublishedField Field { get; }
        public string ConcretePath { get; }
        public Type Type { get; }

        /// <summary>True when this identity belongs to a scaled award block's own entry array rather than to a scalar column.</summary>
        internal bool ScaleEntry { get; }

        /// <summary>True when the two entries of one scaled block reside at a single concrete location.</summary>
        internal bool Shared { get; }

        public override string ToString()
        {
            // Table and AwardPath are joined without a separator, and null parts are omitted. For
            // example, quest 12, table T, path /x, scope s, Index0 1 and no Index1 give "quest 12
            // T/x/s/1 c".
            return "quest " + QuestId.ToString(CultureInfo.InvariantCulture) + " " + Table + AwardPath + (Scope == null ? string.Empty : "/" + Scope)
                + (Index0 == null ? string.Empty : "/" + Index0.Value.ToString(CultureInfo.InvariantCulture))
                + (Index1 == null ? string.Empty : "/" + Index1.Value.ToString(CultureInfo.InvariantCulture)) + " " + Column;
        }
    }

    /// <summary>
    /// A complete, pre-validated award write for one quest record.
    /// </summary>
    public sealed class TaskAwardWritePlan
    {
        /// <summary>
        /// Only stores its arguments; the class itself does no validation or copying of the lists.
        /// </summary>
        internal TaskAwardWritePlan(int questId, string table, IReadOnlyList<PrisarenPreparedWrite> writes, IReadOnlyList<TaskFieldAddress> addresses)
        {
            QuestId = questId;
            Table = table;
            Writes = writes;
            Addresses = addresses;
        }

        public int QuestId { get; }
        public string Table { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Writes { get; }
        public IReadOnlyList<TaskFieldAddress> Addresses { get; }
    }

    /// <summary>
    /// Holds, for one quest and table, the list of applied writes and a separate Inverse list. Like
    /// the plan, it only stores what the constructor receives.
    /// </summary>
    public sealed class TaskAwardWriteReceipt
    {
        internal TaskAwardWriteReceipt(int questId, string table, IReadOnlyList<PrisarenPreparedWrite> applied, IReadOnlyList<PrisarenPreparedWrite> inverse)
        {
            QuestId = questId;
            Table = table;
            Applied = applied;
            Inverse = inverse;
        }

        public int QuestId { get; }
        public string Table { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Applied { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Inverse { get; }
    }
}
