/*
 * Walks the ATaskTempl members by reflection to build four cached tables. These are a
 * classification of each root member, the flattened scalar columns with reader and writer
 * delegates, the leaf tree-edge columns, and the distinct nested element types. Root members are
 * sorted by name sets: award sources, exclusions, tree edges, texts, dialogues and counted
 * collections are kept out of the scalar columns and described only in the classification.
 * AddColumns recurses into single nested structs, building dotted names and a locate closure that
 * chains member getters from the quest down to the owning struct. Every table is built once, on
 * first access, through Lazy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks.Measurement;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Classifies every ATaskTempl member and builds the flattened scalar
    /// columns of the quest root, with readers and writers for each.
    /// </summary>
    public static class TaskRootInventory
    {
        public const string RootOwner = "ATaskTempl";
        public const string FixedOwner = "ATaskTemplFixedData";

        /// <summary>
        /// Each Lazy runs its builder on first read and caches the list. The default Lazy mode lets
        /// only one thread run the builder.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<TaskScalarMember<ATaskTempl>>> Columns =
            new Lazy<IReadOnlyList<TaskScalarMember<ATaskTempl>>>(BuildColumns);
        private static readonly Lazy<IReadOnlyList<TaskRootClassification>> Classes =
            new Lazy<IReadOnlyList<TaskRootClassification>>(BuildClassifications);
        private static readonly Lazy<IReadOnlyList<Type>> Elements = new Lazy<IReadOnlyList<Type>>(BuildElementTypes);
        private static readonly Lazy<IReadOnlyList<TaskScalarMember<ATaskTempl>>> Edges =
            new Lazy<IReadOnlyList<TaskScalarMember<ATaskTempl>>>(BuildTreeEdgeColumns);
        private static readonly Lazy<TaskScalarMember<ATaskTempl>> NeededCount =
            new Lazy<TaskScalarMember<ATaskTempl>>(BuildNeededTaskCount);

        /// <summary>
        /// Root members with these names never become RootColumns; BuildTreeEdgeColumns serves the
        /// leaf ones instead.
        /// </summary>
        private static readonly HashSet<string> TreeEdges = new HashSet<string>(StringComparer.Ordinal)
        {
            "m_ulParent", "m_ulFirstChild", "m_ulNextSibling", "m_ulPrevSibling",
            "m_ID", "ID", "IDSpace", "pSub", "m_ulPremise_Cotask", "PremiseCotaskSpace"
        };
        /// <summary>
        /// Display-text members: skipped as columns and classified as Text in package A5e.
        /// </summary>
        private static readonly HashSet<string> Texts = new HashSet<string>(StringComparer.Ordinal)
        {
            "Name", "Signature", "Descript", "OkText", "NoText", "Tribute", "Dialog", "TaskEventChar"
        };
        /// <summary>
        /// Dialogue members: skipped as columns and classified as Dialogue in package A5e.
        /// </summary>
        private static readonly HashSet<string> Dialogues = new HashSet<string>(StringComparer.Ordinal)
        {
            "m_DelvTaskTalk", "m_UnqualifiedTaskTalk", "m_DelvItemTalk", "m_ExeTalk", "m_AwardTalk"
        };
        /// <summary>
        /// At the root only these fixed-length arrays are split into one column per position. Below
        /// the root, every fixed-length array is split.
        /// </summary>
        private static readonly HashSet<string> FixedTuples = new HashSet<string>(StringComparer.Ordinal)
        {
            "m_lSkillLev", "m_iPremHistoryStageIndex"
        };
        /// <summary>
        /// Maps a root array member to its count member, child table group and package. A null
        /// group means no child table is named. Several arrays can share one count, e.g. the four
        /// m_plChangeKey* arrays all use m_ulChangeKeyCnt.
        /// </summary>
        private static readonly Dictionary<string, CollectionLink> Collections = new Dictionary<string, CollectionLink>(StringComparer.Ordinal)
        {
            { "m_tmStart", new CollectionLink("m_ulTimetable", "task_timetable", "A5b") },
            { "m_tmEnd", new CollectionLink("m_ulTimetable", "task_timetable", "A5b") },
            { "m_tmType", new CollectionLink("m_ulTimetable", "task_timetable", "A5b") },
            { "m_pDelvRegion", new CollectionLink("m_ulDelvRegionCnt", "task_regions", "A5b") },
            { "m_pEnterRegion", new CollectionLink("m_ulEnterRegionCnt", "task_regions", "A5b") },
            { "m_pLeaveRegion", new CollectionLink("m_ulLeaveRegionCnt", "task_regions", "A5b") },
            { "m_pReachSite", new CollectionLink("m_ulReachSiteCnt", "task_regions", "A5b") },
            { "m_pLeaveSite", new CollectionLink("m_ulLeaveSiteCnt", "task_regions", "A5b") },
            { "m_GivenDongluRegions", new CollectionLink("m_ulGivenDongluCmnCount/NewValue227_2", "task_regions", "A5b") },
            { "m_PremItems", new CollectionLink("m_ulPremItems", "task_premise_items", "A5b") },
            { "m_GivenItems", new CollectionLink("m_ulGivenItems", "task_given_items", "A5b") },
            { "m_GivenRelicItems", new CollectionLink("m_ulGivenRelicCount/NewValue227_1", "task_given_items", "A5b") },
            { "m_ItemsWanted", new CollectionLink("m_ulItemsWanted", "task_wanted_items", "A5b") },
            { "m_SubmitItemsWanted", new CollectionLink("m_ulSubmitItemsWanted", "task_wanted_items", "A5b") },
            { "m_MonsterWanted", new CollectionLink("m_ulMonsterWanted", "task_wanted_monsters", "A5b") },
            { "m_MonsterUnwanted", new CollectionLink("m_ulMonsterUnwanted", "task_unwanted_monsters", "A5b") },
            { "m_PlayerWanted", new CollectionLink("m_ulPlayerWanted", "task_wanted_players", "A5b") },
            { "m_MonstersContrib", new CollectionLink("m_ulMonsterContribCnt", "task_monster_contrib", "A5b") },
            { "m_TeamMemsWanted", new CollectionLink("m_ulTeamMemsWanted", "task_team_members", "A5b") },
            { "m_HomeItemsWanted", new CollectionLink("m_ulHomeItemsWanted", "task_home_items", "A5b") },
            { "TaskEventMonsterData", new CollectionLink("TaskEventMonsterCount", "task_event_targets", "A5b") },
            { "TaskEventMineData", new CollectionLink("TaskEventMineCount", "task_event_targets", "A5b") },
            { "TaskEventTaskData", new CollectionLink("TaskEventTaskCount", "task_event_targets", "A5b") },
            { "m_pVaguePromptInfos", new CollectionLink("m_ulVaguePromptNumbers", null, "A5b") },
            { "NewData16", new CollectionLink("NewValue223_6", null, "A5b") },
            { "NewData8", new CollectionLink("NewValue223_8", null, "A5b") },
            { "m_plChangeKey", new CollectionLink("m_ulChangeKeyCnt", "task_change_keys", "A5b") },
            { "m_plChangeKeyValue", new CollectionLink("m_ulChangeKeyCnt", "task_change_keys", "A5b") },
            { "m_plChangeKeyValue2", new CollectionLink("m_ulChangeKeyCnt", "task_change_keys", "A5b") },
            { "m_pbChangeType", new CollectionLink("m_ulChangeKeyCnt", "task_change_keys", "A5b") },
            { "PersonChangeKey", new CollectionLink("PersonChangeKeyCnt", "task_change_keys", "A5b") },
            { "PersonChangeKeyValue", new CollectionLink("PersonChangeKeyCnt", "task_change_keys", "A5b") },
            { "PersonChangeKeyValue2", new CollectionLink("PersonChangeKeyCnt", "task_change_keys", "A5b") },
            { "PersonChangeType", new CollectionLink("PersonChangeKeyCnt", "task_change_keys", "A5b") },
            { "HistoryChangeKey", new CollectionLink("HistoryChangeKeyCnt", "task_change_keys", "A5b") },
            { "HistoryChangeKeyValue", new CollectionLink("HistoryChangeKeyCnt", "task_change_keys", "A5b") },
            { "HistoryChangeKeyValue2", new CollectionLink("HistoryChangeKeyCnt", "task_change_keys", "A5b") },
            { "HistoryChangeType", new CollectionLink("HistoryChangeKeyCnt", "task_change_keys", "A5b") },
            { "m_pszExp", new CollectionLink("m_ulExpCnt", "task_expressions", "A5e") },
            { "PersonExp", new CollectionLink("PersonExpCnt", "task_expressions", "A5e") },
            { "HistoryExp", new CollectionLink("HistoryExpCnt", "task_expressions", "A5e") },
            { "m_pszPQExp", new CollectionLink("m_ulPQExpCnt", "task_expressions", "A5e") },
            { "m_pTaskChar", new CollectionLink("m_ulTaskCharCnt", "task_texts", "A5e") },
            { "PersonTaskChar", new CollectionLink("PersonTaskCharCnt", "task_texts", "A5e") },
            { "HistoryTaskChar", new CollectionLink("HistoryTaskCharCnt", "task_texts", "A5e") },
            { "m_PremTitles", new CollectionLink("m_iPremTitleNumTotal", "task_premise_titles", "A5b") },
            { "m_Occupations", new CollectionLink("m_ulOccupations", "task_occupations", "A5b") },
            { "m_ulPremise_Tasks", new CollectionLink("m_ulPremise_Task_Count", "task_quest_links", "A5b") },
            { "m_ulMutexTasks", new CollectionLink("m_ulMutexTaskCount", "task_quest_links", "A5b") },
            { "NeededTask", new CollectionLink("NeededTaskCount", "task_quest_links", "A5b") },
            { "PremiseTaskSpace", new CollectionLink("m_ulPremise_Task_Count", "task_quest_links", "A5b") },
            { "MutexTaskSpace", new CollectionLink("m_ulMutexTaskCount", "task_quest_links", "A5b") },
            { "NeededTaskSpace", new CollectionLink("NeededTaskCount", "task_quest_links", "A5b") },
            { "SpecialParameters", new CollectionLink("SpecialParametersCount", "task_special_parameters", "A5b") },
            { "PropMonsterSummoned", new CollectionLink("PropMonsterSummonedCnt", "task_summoned_monsters", "A5b") },
        };

        public static IReadOnlyList<TaskScalarMember<ATaskTempl>> RootColumns { get { return Columns.Value; } }
        public static IReadOnlyList<TaskScalarMember<ATaskTempl>> TreeEdgeColumns { get { return Edges.Value; } }
        public static TaskScalarMember<ATaskTempl> NeededTaskCountMember { get { return NeededCount.Value; } }

        /// <summary>
        /// Linear search with exact ordinal name match. Returns null for names not classified,
        /// which includes award sources because BuildClassifications skips them.
        /// </summary>
        public static TaskRootClassification Classify(string member)
        {
            if (member == null) throw new ArgumentNullException("member");
            foreach (TaskRootClassification candidate in Classes.Value)
            {
                if (candidate.Member == member) return candidate;
            }
            return null;
        }

        public static IReadOnlyList<TaskRootClassification> Classifications { get { return Classes.Value; } }
        public static IReadOnlyList<Type> ElementTypes { get { return Elements.Value; } }

        /// <summary>
        /// Award members are handled by TaskGraphInventory. Here they are dropped from columns,
        /// classifications and the element-type walk, but only at root level.
        /// </summary>
        internal static bool IsAwardSource(string member)
        {
            return TaskGraphInventory.AwardSources.Contains(member);
        }

        private static IReadOnlyList<TaskScalarMember<ATaskTempl>> BuildColumns()
        {
            List<TaskScalarMember<ATaskTempl>> columns = new List<TaskScalarMember<ATaskTempl>>();
            // Starts at depth 0 with empty name prefixes and an identity locator, so root members
            // are read directly from the quest.
            AddColumns(typeof(ATaskTempl), string.Empty, string.Empty, delegate(ATaskTempl quest) { return quest; }, columns, 0);
            return columns;
        }

        /// <summary>
        /// column and physical grow the same way, as dotted paths. They differ only for fixed-array
        /// positions, where column gets "[i]" and physical gets "[*]".
        /// </summary>
        private static void AddColumns(Type type, string name, string path, Func<ATaskTempl, object> locate, List<TaskScalarMember<ATaskTempl>> columns, int depth)
        {
            // The root is depth 0, so structs up to four levels below it are flattened. A fifth
            // level throws instead of recursing further.
            if (depth > 4) throw new InvalidOperationException("Single structs nest deeper than expected at '" + path + "'.");
            foreach (ParserMember member in ParserMembers.Of(type))
            {
                string column = name.Length == 0 ? member.Name : name + "." + member.Name;
                string physical = path.Length == 0 ? member.Name : path + "." + member.Name;
                string declaring = member.Info.DeclaringType != null ? member.Info.DeclaringType.Name : type.Name;
                // The name filters apply only at depth 0. A nested struct member that happens to
                // share one of these names still becomes a column.
                if (depth == 0 && (
                    IsAwardSource(member.Name)
                    || TaskFieldExclusions.IsExcluded(declaring, member.Name)
                    || TreeEdges.Contains(member.Name) || Texts.Contains(member.Name) || Dialogues.Contains(member.Name)
                    || Collections.ContainsKey(member.Name))) continue;
                // The closures below capture this member to read the array or struct from the
                // located owner.
                ParserMember current = member;
                if (ParserMembers.IsLeafType(member.Type))
                {
                    // A root leaf is a first-class column at its own name, with
                    // a write lambda when the transport carries one.
                    PrisarenValueKind directKind; PrisarenPhysicalType directPhysical; System.Reflection.MethodInfo directFactory; Type directArgument;
                    // A leaf type that TaskGraphInventory cannot map gets no column and no error.
                    if (!TaskGraphInventory.TryMap(member.Type, out directKind, out directPhysical, out directFactory, out directArgument)) continue;
                    // Root leaves use a compiled expression through DirectLeaf. Nested leaves use
                    // reflection-based readers composed with locate.
                    if (depth == 0)
                    {
                        columns.Add(DirectLeaf(member, declaring, directKind, directPhysical, directFactory, directArgument));
                        continue;
                    }
                    Action<object, object> leafWrite = TaskGraphInventory.MemberSetter(type, member);
                    PrisarenValueKind kind; PrisarenPhysicalType physical2;
                    Func<object, PrisarenValue> leaf = MemberReader(type, member, out kind, out physical2);
                    if (leaf == null) continue;
                    // The reader yields Null when any struct on the path is null, and the writer
                    // then does nothing. The writer is null when MemberSetter finds no setter.
                    columns.Add(new TaskScalarMember<ATaskTempl>(
                        RootOwner, column, physical, type.Name, member.Name, member.Type, kind, physical2,
                        quest => { object at = locate(quest); return at != null ? leaf(at) : PrisarenValue.Null; },
                        leafWrite == null ? null
                        : new Action<ATaskTempl, object>((quest, value) => { object at2 = locate(quest); if (at2 != null) leafWrite(at2, value); })));
                    continue;
                }
                int fixedLength = TaskGraphInventory.FixedLength(type, member);
                // E.g. m_lSkillLev with a fixed length of 3 becomes columns m_lSkillLev[0], [1]
                // and [2], each with physical path m_lSkillLev[*].
                if (fixedLength > 0 && (depth > 0 || FixedTuples.Contains(member.Name)))
                {
                    Type element = member.Type.GetElementType();
                    PrisarenValueKind elementKind; PrisarenPhysicalType elementPhysical;
                    Func<object, int, PrisarenValue> elementReader = TaskGraphInventory.ElementReader(element, out elementKind, out elementPhysical);
                    if (elementReader == null) continue;
                    for (int index = 0; index < fixedLength; index++)
                    {
                        // Copies the loop index so each column's closures keep their own position.
                        int captured = index;
                        columns.Add(new TaskScalarMember<ATaskTempl>(
                            RootOwner, column + "[" + captured.ToString(CultureInfo.InvariantCulture) + "]", physical + "[*]", type.Name, member.Name, element, elementKind, elementPhysical,
                            quest =>
                            {
                                object value = locate(quest);
                                Array array = value != null ? current.Get(value) as Array : null;
                                // An array shorter than the declared length reads Null at missing
                                // positions instead of throwing.
                                return array != null && captured < array.Length ? elementReader(array, captured) : PrisarenValue.Null;
                            },
                            delegate(ATaskTempl quest, object value)
                            {
                                object owner = locate(quest);
                                Array array = owner != null ? current.Get(owner) as Array : null;
                                // Writes the element in place through Array.SetValue. A null array
                                // or an out-of-range position is ignored.
                                if (array != null && captured < array.Length) array.SetValue(value, captured);
                            }));
                    }
                    continue;
                }
                if (member.Type.IsArray) continue; // counted collections become child tables, never columns
                // Neither leaf nor array, so this is a single struct. Recursing with a chained
                // locator means a column A.B.C reads quest, then A, then B, and its own leaf C
                // from B.
                AddColumns(member.Type, column, physical, delegate(ATaskTempl quest)
                {
                    object value = locate(quest);
                    return value != null ? current.Get(value) : null;
                }, columns, depth + 1);
            }
        }

        private static TaskScalarMember<ATaskTempl> BuildNeededTaskCount()
        {
            // Single throws unless exactly one ATaskTempl member is named NeededTaskCount.
            ParserMember member = ParserMembers.Of(typeof(ATaskTempl)).Single(delegate(ParserMember m) { return m.Name == "NeededTaskCount"; });
            PrisarenValueKind kind; PrisarenPhysicalType physical; System.Reflection.MethodInfo factory; Type argument;
            TaskGraphInventory.TryMap(member.Type, out kind, out physical, out factory, out argument);
            string declaring = member.Info.DeclaringType != null ? member.Info.DeclaringType.Name : RootOwner;
            return DirectLeaf(member, declaring, kind, physical, factory, argument);
        }

        /// <summary>
        /// Compiles instance =&gt; factory(instance.member) once. A conversion to the factory's
        /// argument type is added when needed, and both the column and physical names are the bare
        /// member name.
        /// </summary>
        private static TaskScalarMember<ATaskTempl> DirectLeaf(
            ParserMember member, string declaringOwner, PrisarenValueKind kind, PrisarenPhysicalType physical, System.Reflection.MethodInfo factory, Type argument)
        {
            System.Linq.Expressions.ParameterExpression instance = System.Linq.Expressions.Expression.Parameter(typeof(ATaskTempl), "instance");
            System.Linq.Expressions.Expression read = Box(System.Linq.Expressions.Expression.MakeMemberAccess(instance, member.Info), factory, argument);
            Func<ATaskTempl, PrisarenValue> reader = System.Linq.Expressions.Expression.Lambda<Func<ATaskTempl, PrisarenValue>>(read, instance).Compile();
            Action<object, object> rawWrite = TaskGraphInventory.MemberSetter(typeof(ATaskTempl), member);
            // Null when the member has no setter, which leaves the column read-only.
            Action<ATaskTempl, object> write = rawWrite == null ? null : (quest, value) => rawWrite(quest, value);
            return new TaskScalarMember<ATaskTempl>(
                RootOwner, member.Name, member.Name, declaringOwner, member.Name, member.Type, kind, physical, reader, write);
        }

        /// <summary>
        /// Only tree-edge members that are leaf types and map to a value kind get a column. Others,
        /// such as non-leaf edges, are left to record-level handling.
        /// </summary>
        private static IReadOnlyList<TaskScalarMember<ATaskTempl>> BuildTreeEdgeColumns()
        {
            List<TaskScalarMember<ATaskTempl>> result = new List<TaskScalarMember<ATaskTempl>>();
            foreach (ParserMember member in ParserMembers.Of(typeof(ATaskTempl)))
            {
                if (!TreeEdges.Contains(member.Name) || !ParserMembers.IsLeafType(member.Type)) continue;
                PrisarenValueKind kind; PrisarenPhysicalType physical; System.Reflection.MethodInfo factory; Type argument;
                if (!TaskGraphInventory.TryMap(member.Type, out kind, out physical, out factory, out argument)) continue;
                string declaring = member.Info.DeclaringType != null ? member.Info.DeclaringType.Name : RootOwner;
                result.Add(DirectLeaf(member, declaring, kind, physical, factory, argument));
            }
            return result;
        }

        /// <summary>
        /// Returns null when no reader exists; AddColumns then skips the member.
        /// </summary>
        private static Func<object, PrisarenValue> MemberReader(Type owner, ParserMember member, out PrisarenValueKind kind, out PrisarenPhysicalType physical)
        {
            return TaskGraphInventory.MemberReader(owner, member, out kind, out physical);
        }

        /// <summary>
        /// A Convert node is inserted only when the member type differs from the factory's
        /// parameter type; e.g. an int member passed to a factory taking long is widened first.
        /// </summary>
        private static System.Linq.Expressions.Expression Box(System.Linq.Expressions.Expression value, System.Reflection.MethodInfo factory, Type argument)
        {
            return System.Linq.Expressions.Expression.Call(
                factory, value.Type == argument ? value : System.Linq.Expressions.Expression.Convert(value, argument));
        }

        /// <summary>
        /// The order of checks sets precedence. A member listed both as an exclusion and in
        /// Collections is classified Excluded, and anything matching no set or shape falls through
        /// to FlattenedStruct.
        /// </summary>
        private static IReadOnlyList<TaskRootClassification> BuildClassifications()
        {
            List<TaskRootClassification> classes = new List<TaskRootClassification>();
            foreach (ParserMember member in ParserMembers.Of(typeof(ATaskTempl)))
            {
                if (IsAwardSource(member.Name)) continue;
                // Falls back to RootOwner when reflection gives no declaring type.
                string declaring = member.Info.DeclaringType != null ? member.Info.DeclaringType.Name : RootOwner;
                TaskFieldExclusion exclusion = TaskFieldExclusions.Find(declaring, member.Name);
                if (exclusion != null)
                {
                    classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.Excluded, null, null, null, null, exclusion.Kind + ": " + exclusion.Reason));
                    continue;
                }
                if (TreeEdges.Contains(member.Name))
                {
                    classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.TreeEdge, null, null, null, null,
                        member.Name == "pSub" ? "Child tree: record-level attach/detach/duplicate, never a collection row."
                        : member.Name == "m_ID" || member.Name == "ID" ? "Quest identity: served natively as quest_id."
                        : "Quest-to-quest link: record-level, read-only."));
                    continue;
                }
                if (Texts.Contains(member.Name)) { classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.Text, null, null, null, "A5e", "Display text: a text table in package A5e.")); continue; }
                if (Dialogues.Contains(member.Name)) { classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.Dialogue, null, null, null, "A5e", "Dialogue tree: dialogue tables in package A5e.")); continue; }
                CollectionLink link;
                if (Collections.TryGetValue(member.Name, out link))
                {
                    // Uses the array element type name, or the member's own type name when it is
                    // not an array.
                    string element = member.Type.IsArray && member.Type.GetElementType() != null ? member.Type.GetElementType().Name : member.Type.Name;
                    classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.Collection, link.Count, element, link.Group, link.Package,
                        link.Group == null ? "Counted collection with no child table yet: A5b names the table." : "Counted collection: rows of " + link.Group + " in package A5b."));
                    continue;
                }
                if (FixedTuples.Contains(member.Name))
                {
                    classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.FixedTuple, null, member.Type.GetElementType() != null ? member.Type.GetElementType().Name : null, null, null, "Fixed tuple: one column per position."));
                    continue;
                }
                if (ParserMembers.IsLeafType(member.Type))
                {
                    string note = member.Name == "m_bHasSign" ? "D-ROOT-1: the probe blocks on short signature arrays; reads are withheld until the writer is fixed." : null;
                    classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.ScalarColumn, null, null, null, null, note));
                    continue;
                }
                if (member.Type.IsArray)
                {
                    // An array absent from Collections is still a Collection, but with no count
                    // member or table group.
                    classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.Collection, null, member.Type.GetElementType() != null ? member.Type.GetElementType().Name : null, null, "A5b", "Array with no collection entry yet: A5b assigns the count member and the table."));
                    continue;
                }
                // Matches the recursion in AddColumns, which flattens such members into dotted
                // columns.
                classes.Add(new TaskRootClassification(declaring, member.Name, TaskRootMemberClass.FlattenedStruct, null, null, null, null, "Single nested struct: prefixed columns."));
            }
            return classes;
        }

        /// <summary>
        /// Breadth-first walk from ATaskTempl through every member type, unwrapping nested arrays
        /// down to their innermost element.
        /// </summary>
        private static IReadOnlyList<Type> BuildElementTypes()
        {
            List<Type> result = new List<Type>();
            Queue<Type> queue = new Queue<Type>();
            queue.Enqueue(typeof(ATaskTempl));
            HashSet<Type> seen = new HashSet<Type> { typeof(ATaskTempl) };
            while (queue.Count > 0)
            {
                Type type = queue.Dequeue();
                foreach (ParserMember member in ParserMembers.Of(type))
                {
                    if (type == typeof(ATaskTempl) && IsAwardSource(member.Name)) continue;
                    Type element = member.Type;
                    while (element.IsArray) element = element.GetElementType();
                    // Leaves, strings and types already seen are not queued again. Each struct
                    // type is listed once, in discovery order, and cyclic references still
                    // terminate.
                    if (ParserMembers.IsLeafType(element) || element == typeof(string) || !seen.Add(element)) continue;
                    result.Add(element);
                    queue.Enqueue(element);
                }
            }
            return result;
        }

        /// <summary>
        /// Immutable triple of count member name, child table group and package for one collection
        /// entry.
        /// </summary>
        private sealed class CollectionLink
        {
            public CollectionLink(string count, string group, string package) { Count = count; Group = group; Package = package; }
            public string Count { get; private set; }
            public string Group { get; private set; }
            public string Package { get; private set; }
        }
    }
}
