/*
 * Declares the fixed catalogue of quest root collections. Each entry names its table, its index
 * column, an optional scope column and the lists it spans, with their arrays, count members and
 * editor row limits. Build assembles the catalogue through the Structs, Links, DenseLinks, Keys
 * and Region helpers, All exposes it, and Find looks a table up by name. The special parameters
 * list hands SpecialParameterViews in as its resync step, so the view members follow the stored
 * entries. TaskRootCollectionsChangeSet holds what one writer pass shares: the operations it
 * staged, the quest tables it touched and the positional state of each list it rewrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    // The declarative shapes of the quest root collections the typed staging classes write one row at a
    // time: wanted and given items and monsters, premise, mutex and needed quests, regions, occupations,
    // team members and timetable windows.
    //
    // Each list names the ATaskTempl arrays it spans and the member that stores its count. The needed
    // quests are the exception: on v219+ layouts their rows are the non-zero ids rather than the
    // positions below a stored count.

    public static class TaskRootCollections
    {
        // The tables the shapes are bound to, named after the member each one writes.
        public const string WantedItems      = "task_wanted_items";
        /// <summary>
        /// Find and the change set's Touches match table names case-insensitively, and Key
        /// lowercases them, so the casing of these names carries no meaning.
        /// </summary>
        public const string WantedMonsters   = "task_wanted_monsters";
        public const string PremiseItems     = "task_premise_items";
        public const string GivenItems       = "task_given_items";
        public const string QuestLinks       = "task_quest_links";
        public const string Occupations      = "task_occupations";
        public const string TeamMembers      = "task_team_members";
        public const string Regions          = "task_regions";
        public const string Timetable        = "task_timetable";
        public const string WantedPlayers    = "task_wanted_players";
        public const string UnwantedMonsters = "task_unwanted_monsters";
        public const string MonsterContrib   = "task_monster_contrib";
        public const string HomeItems        = "task_home_items";
        public const string EventTargets     = "task_event_targets";
        public const string ChangeKeys       = "task_change_keys";
        public const string PremiseTitles    = "task_premise_titles";
        public const string SummonedMonsters = "task_summoned_monsters";
        public const string VaguePrompts     = "task_vague_prompts";
        public const string NewData16        = "task_new_data_16b";
        public const string NewData8         = "task_new_data_8b";
        public const string SpecialParameters = "task_special_parameters";

        /// <summary>
        /// Prefix that is joined to a handler reference to form the source notes of the totals,
        /// gates and defaults below.
        /// </summary>
        private const string Editor = "sTASKedit MainWindow.cs ";

        /// <summary>
        /// Built once, when the class is first used. The order of Build's array is the order in
        /// which Find walks the collections.
        /// </summary>
        public static IReadOnlyList<TaskRootCollection> All { get; } = Build();

        // The collections no shape serves, each with its reason.
        public static IReadOnlyList<KeyValuePair<string, string>> Withheld { get; } = new KeyValuePair<string, string>[0];

        /// <summary>
        /// Linear, case-insensitive search over All. For example, "TASK_REGIONS" finds the Regions
        /// collection.
        /// </summary>
        public static TaskRootCollection Find(string table)
        {
            foreach (TaskRootCollection collection in All)
            {
                if (string.Equals(collection.Table, table, StringComparison.OrdinalIgnoreCase))
                    return collection;
            }
            // An unknown table name, or a null one, falls through to here, so callers must handle
            // a null result.
            return null;
        }

        private static TaskRootCollection[] Build()
        {
            // Editor limits map a layout version to the most rows a list may hold. Max10 and
            // Max255 ignore the version.
            Func<int, int?> Max10 = version => 10;
            // Below version 80, region lists get a limit of 0, so no region row is admitted. For
            // example, version 79 gives 0, while version 80 gives GetMaxTaskRegion(80).
            Func<int, int?> RegionLimit = version => version >= 80 ? GlobalFunctions.GetMaxTaskRegion(version) : 0;
            Func<int, int?> Max255 = version => 255;

            // Sized to the 21 slots filled below. Adding a collection means growing this array,
            // because a slot left null would make Find dereference null.
            var collections = new TaskRootCollection[21];

            // Two lists share one table and are told apart by the item_list scope column. Only the
            // wanted list carries an editor limit, and both lists require an item template id.
            collections[0] = new TaskRootCollection(
                WantedItems,
                "Items a quest asks the player to collect (ATaskTempl.m_ItemsWanted) or to hand in"
                    + " (m_SubmitItemsWanted): one row per item. item_list names the stored list: wanted or submit.",
                "item_index", "item_list",
                new TaskRootList("wanted", Structs("m_ItemsWanted"), "m_ulItemsWanted")
                {
                    EditorLimit = Max10, EditorLimitSource = "sTASKedit: GlobalData.MAX_ITEM_WANTED",
                    Required = new[] { "m_ulItemTemplId" },
                },
                new TaskRootList("submit", Structs("m_SubmitItemsWanted"), "m_ulSubmitItemsWanted")
                {
                    Required = new[] { "m_ulItemTemplId" },
                });

            // The monster limit depends on the layout version, so it is computed on each call
            // rather than fixed.
            collections[1] = new TaskRootCollection(
                WantedMonsters,
                "Monsters a quest asks the player to kill (ATaskTempl.m_MonsterWanted): one row per monster.",
                "monster_index", null,
                new TaskRootList("monsters", Structs("m_MonsterWanted"), "m_ulMonsterWanted")
                {
                    EditorLimit = version => GlobalFunctions.GetMaxMonsterWanted(version),
                    EditorLimitSource = "sTASKedit: GlobalFunctions.GetMaxMonsterWanted(version)",
                    Required = new[] { "m_ulMonsterTemplId" },
                });

            collections[2] = new TaskRootCollection(
                PremiseItems,
                "Items a player must hold to take a quest (ATaskTempl.m_PremItems): one row per item.",
                "item_index", null,
                new TaskRootList("premise", Structs("m_PremItems"), "m_ulPremItems")
                {
                    EditorLimit = Max10, EditorLimitSource = "sTASKedit: GlobalData.MAX_ITEM_WANTED",
                    Required = new[] { "m_ulItemTemplId" },
                });

            // The two totals are re-derived from the given rows after every insert or remove. For
            // example, m_bCommonItem flags of true, false and true make the common count 2 and the
            // task count 1. Relic rows carry no totals and no limit.
            collections[3] = new TaskRootCollection(
                GivenItems,
                "Items a quest gives the player when it is taken (ATaskTempl.m_GivenItems) and its relic items"
                    + " (m_GivenRelicItems): one row per item. item_list names the stored list: given or relic.",
                "item_index", "item_list",
                new TaskRootList("given", Structs("m_GivenItems"), "m_ulGivenItems")
                {
                    EditorLimit = Max10, EditorLimitSource = "sTASKedit: GlobalData.MAX_ITEM_WANTED",
                    Required = new[] { "m_ulItemTemplId" },
                    Totals = new[]
                    {
                        new TaskRootTotal("m_ulGivenCmnCount", "m_bCommonItem", counted: true, Editor + ":14060 Count_m_ulGivenCmnCount_m_ulGivenTskCount"),
                        new TaskRootTotal("m_ulGivenTskCount", "m_bCommonItem", counted: false, Editor + ":14060 Count_m_ulGivenCmnCount_m_ulGivenTskCount"),
                    },
                },
                new TaskRootList("relic", Structs("m_GivenRelicItems"), "m_ulGivenRelicCount", "NewValue227_1")
                {
                    Required = new[] { "m_ulItemTemplId" },
                });

            // Premise and mutex links are positional lists under a stored count. The needed list
            // is built by DenseLinks, so from version 219 its rows become the non-zero ids.
            collections[4] = new TaskRootCollection(
                QuestLinks,
                "Quests a quest refers to: one row per link. link_kind names the stored list: premise (quests that"
                    + " must be finished first, m_ulPremise_Tasks), mutex (quests that exclude it, m_ulMutexTasks) or"
                    + " needed (NeededTask). The rows are the positions below the stored count; the needed member is not"
                    + " a count on v219+ layouts - there the rows are the non-zero ids. task_id 0 is a row.",
                "link_index", "link_kind",
                Links("premise", "m_ulPremise_Tasks", "PremiseTaskSpace", "m_ulPremise_Task_Count",
                    version => GlobalFunctions.GetMaxPremTaskCount(version),
                    "sTASKedit: GlobalFunctions.GetMaxPremTaskCount(version)"),
                Links("mutex", "m_ulMutexTasks", "MutexTaskSpace", "m_ulMutexTaskCount",
                    version => 20, "sTASKedit: GlobalData.MAX_MUTEX_TASK_COUNT"),
                DenseLinks("needed", "NeededTask", "NeededTaskSpace", "NeededTaskCount",
                    version => GlobalFunctions.GetMaxNeededTaskCount(version),
                    "sTASKedit: GlobalFunctions.GetMaxNeededTaskCount(version)"));

            // m_Occupations is a Fixed array: inserts and removes shift entries inside its
            // allocated length instead of reallocating it, so that length caps the rows.
            collections[5] = new TaskRootCollection(
                Occupations,
                "Classes that may take a quest (ATaskTempl.m_Occupations): one row per class id. The rows are the"
                    + " positions below the stored count (m_ulOccupations); class id 0 is a class, not an empty slot.",
                "occupation_index", null,
                new TaskRootList("occupations",
                        new[] { new TaskRootArray("m_Occupations", TaskRootArrayKind.Fixed) }, "m_ulOccupations")
                {
                    EditorLimit = version => GlobalFunctions.GetMaxOccupations(version),
                    EditorLimitSource = "sTASKedit: GlobalFunctions.GetMaxOccupations(version)",
                });

            // The list is gated on m_bTeamwork. Inserting a member row sets the flag when it is
            // clear. A list that has rows while the flag is clear is reported as inconsistent.
            collections[6] = new TaskRootCollection(
                TeamMembers,
                "Team members a team quest requires (ATaskTempl.m_TeamMemsWanted): one row per member rule. The writer"
                    + " stores the rows only while the quest's teamwork flag is set.",
                "member_index", null,
                new TaskRootList("members", Structs("m_TeamMemsWanted"), "m_ulTeamMemsWanted")
                {
                    Gate = "m_bTeamwork",
                    GateSource = Editor + ":3897 add_m_TeamMemsWanted (checkBox_m_bTeamwork.Checked = true); :7027 remove_m_TeamMemsWanted leaves the flag",
                    EditorLimit = version => GlobalFunctions.GetMaxTeamMemWanted(version),
                    EditorLimitSource = "sTASKedit: GlobalFunctions.GetMaxTeamMemWanted(version)",
                });

            // Five of the six lists come from Region and get inserted-row defaults and the
            // version-based limit. The donglu list is declared directly, with no defaults and no
            // limit.
            collections[7] = new TaskRootCollection(
                Regions,
                "Regions of a quest: one row per box. region_kind names the stored list: delv (where the quest is given,"
                    + " m_pDelvRegion), enter (m_pEnterRegion), leave (m_pLeaveRegion), reach_site (m_pReachSite), leave_site"
                    + " (m_pLeaveSite) or donglu (m_GivenDongluRegions).",
                "region_index", "region_kind",
                Region("delv", "m_pDelvRegion", "m_ulDelvRegionCnt", "m_ulDelvWorld", ":3532 add_m_pDelvRegion",
                    RegionLimit, "sTASKedit: GlobalFunctions.GetMaxTaskRegion(version), no region rows below v80"),
                Region("enter", "m_pEnterRegion", "m_ulEnterRegionCnt", "m_ulEnterRegionWorld", ":3561 add_m_pEnterRegion",
                    RegionLimit, "sTASKedit: GlobalFunctions.GetMaxTaskRegion(version), no region rows below v80"),
                Region("leave", "m_pLeaveRegion", "m_ulLeaveRegionCnt", "m_ulLeaveRegionWorld", ":3590 add_m_pLeaveRegion",
                    RegionLimit, "sTASKedit: GlobalFunctions.GetMaxTaskRegion(version), no region rows below v80"),
                Region("reach_site", "m_pReachSite", "m_ulReachSiteCnt", "m_ulReachSiteId", ":4043 add_m_pReachSite",
                    RegionLimit, "sTASKedit: GlobalFunctions.GetMaxTaskRegion(version), no region rows below v80"),
                Region("leave_site", "m_pLeaveSite", "m_ulLeaveSiteCnt", "m_ulLeaveSiteId", ":4072 add_m_pLeaveSite",
                    RegionLimit, "sTASKedit: GlobalFunctions.GetMaxTaskRegion(version), no region rows below v80"),
                new TaskRootList("donglu", Structs("m_GivenDongluRegions"), "m_ulGivenDongluCmnCount", "NewValue227_2"));

            // The type array is Fixed and shifts in place. The start and end arrays are Counted:
            // an insert reallocates them to exactly rows + 1 entries, while a remove shifts them
            // in place and blanks the freed slot.
            collections[8] = new TaskRootCollection(
                Timetable,
                "Time windows in which a quest can be taken (ATaskTempl.m_tmType, m_tmStart, m_tmEnd): one row per"
                    + " window, its type and its start and end moments.",
                "time_index", null,
                new TaskRootList("timetable",
                        new[]
                        {
                            new TaskRootArray("m_tmType", TaskRootArrayKind.Fixed),
                            new TaskRootArray("m_tmStart", TaskRootArrayKind.Counted, "start"),
                            new TaskRootArray("m_tmEnd", TaskRootArrayKind.Counted, "end"),
                        },
                        "m_ulTimetable")
                {
                    EditorLimit = version => GlobalFunctions.GetMaxTimetableSize(version),
                    EditorLimitSource = "sTASKedit: GlobalFunctions.GetMaxTimetableSize(version)",
                });

            // The inserted row's occupation requirement defaults by version: 187 and up gives
            // 32767, 147 to 186 gives 16383, 120 to 146 gives 4095, and anything lower gives 1023.
            // For example, version 150 yields 16383.
            collections[9] = new TaskRootCollection(
                WantedPlayers,
                "Players a quest asks the player to kill (ATaskTempl.m_PlayerWanted): one row per rule.",
                "player_index", null,
                new TaskRootList("players", Structs("m_PlayerWanted"), "m_ulPlayerWanted")
                {
                    EditorLimit = version => GlobalFunctions.GetMaxPlayerWanted(version),
                    EditorLimitSource = "sTASKedit: GlobalFunctions.GetMaxPlayerWanted(version)",
                    Defaults = new[]
                    {
                        new TaskRootDefault("m_PlayerWanted", "m_Requirements.m_ulOccupations",
                            (version, quest) => version >= 187 ? 32767 : version >= 147 ? 16383 : version >= 120 ? 4095 : 1023,
                            Editor + ":3943 add_m_PlayerWanted"),
                    },
                });

            // Declared without an editor limit, so nothing here caps the row count.
            collections[10] = new TaskRootCollection(
                UnwantedMonsters,
                "Monsters a quest forbids the player to kill (ATaskTempl.m_MonsterUnwanted): one row per monster.",
                "monster_index", null,
                new TaskRootList("monsters", Structs("m_MonsterUnwanted"), "m_ulMonsterUnwanted"));

            collections[11] = new TaskRootCollection(
                MonsterContrib,
                "Monster contributions of a quest (ATaskTempl.m_MonstersContrib): one row per monster.",
                "monster_index", null,
                new TaskRootList("monsters", Structs("m_MonstersContrib"), "m_ulMonsterContribCnt")
                {
                    EditorLimit = version => 100, EditorLimitSource = "sTASKedit: GlobalData.MAX_CONTRIB_MONSTERS",
                });

            collections[12] = new TaskRootCollection(
                HomeItems,
                "Home items a quest asks for (ATaskTempl.m_HomeItemsWanted): one row per item.",
                "item_index", null,
                new TaskRootList("items", Structs("m_HomeItemsWanted"), "m_ulHomeItemsWanted")
                {
                    EditorLimit = Max10, EditorLimitSource = "sTASKedit: GlobalData.MAX_ITEM_WANTED",
                });

            // Three lists share one table under target_kind; none of them has an editor limit or
            // defaults.
            collections[13] = new TaskRootCollection(
                EventTargets,
                "Event targets of a quest: one row per target. target_kind names the stored list: monster"
                    + " (TaskEventMonsterData), mine (TaskEventMineData) or task (TaskEventTaskData).",
                "target_index", "target_kind",
                new TaskRootList("monster", Structs("TaskEventMonsterData"), "TaskEventMonsterCount"),
                new TaskRootList("mine", Structs("TaskEventMineData"), "TaskEventMineCount"),
                new TaskRootList("task", Structs("TaskEventTaskData"), "TaskEventTaskCount"));

            // Each scope is built by Keys as four parallel Counted arrays, one cell of each per
            // row, under the scope's own count member. All three scopes are capped at 255 rows.
            collections[14] = new TaskRootCollection(
                ChangeKeys,
                "Variable changes a quest applies when it is taken: one row per change. key_scope names the stored"
                    + " list: global (m_plChangeKey), person (PersonChangeKey) or history (HistoryChangeKey).",
                "key_index", "key_scope",
                Keys("global", "m_plChangeKey", "m_plChangeKeyValue", "m_plChangeKeyValue2", "m_pbChangeType",
                    "m_ulChangeKeyCnt", Max255, "sTASKedit: GlobalData.TASK_AWARD_MAX_CHANGE_VALUE"),
                Keys("person", "PersonChangeKey", "PersonChangeKeyValue", "PersonChangeKeyValue2", "PersonChangeType",
                    "PersonChangeKeyCnt", Max255, "sTASKedit: GlobalData.TASK_AWARD_MAX_CHANGE_VALUE"),
                Keys("history", "HistoryChangeKey", "HistoryChangeKeyValue", "HistoryChangeKeyValue2", "HistoryChangeType",
                    "HistoryChangeKeyCnt", Max255, "sTASKedit: GlobalData.TASK_AWARD_MAX_CHANGE_VALUE"));

            // The titles are a Counted array of ids, so an insert reallocates m_PremTitles to the
            // new row count.
            collections[15] = new TaskRootCollection(
                PremiseTitles,
                "Titles a player must hold to take a quest (ATaskTempl.m_PremTitles): one row per title id.",
                "title_index", null,
                new TaskRootList("titles",
                        new[] { new TaskRootArray("m_PremTitles", TaskRootArrayKind.Counted) }, "m_iPremTitleNumTotal")
                {
                    EditorLimit = version => 10, EditorLimitSource = "sTASKedit: GlobalData.MAX_TITLE_NUM",
                });

            // m_Monsters is Padded. An insert shifts entries in place while the array has spare
            // length, and reallocates once it is full. A remove shrinks the array only when its
            // length equals the row count.
            collections[16] = new TaskRootCollection(
                SummonedMonsters,
                "Monsters a quest summons when it is taken (ATaskTempl.PropMonsterSummoned.m_Monsters): one row per"
                    + " entry. The rows are the positions below the stored count (PropMonsterSummonedCnt).",
                "monster_index", null,
                new TaskRootList("monsters",
                        new[] { new TaskRootArray("PropMonsterSummoned.m_Monsters", TaskRootArrayKind.Padded) }, "PropMonsterSummonedCnt")
                {
                    // The count is written both to PropMonsterSummonedCnt and to this mirror. Each
                    // inserted entry starts with one monster at a summon probability of 1.
                    Mirror = "PropMonsterSummoned.m_ulMonsterNum",
                    EditorLimit = version => 32,
                    EditorLimitSource = "sTASKedit: GlobalData.MAX_MONSTER_SUMMONED",
                    Defaults = new[]
                    {
                        new TaskRootDefault("PropMonsterSummoned.m_Monsters", "m_ulMonsterNum", (version, quest) => 1,
                            Editor + ":3755 add_PropMonsterSummoned_m_Monsters"),
                        new TaskRootDefault("PropMonsterSummoned.m_Monsters", "m_fSummonProb", (version, quest) => 1f,
                            Editor + ":3755 add_PropMonsterSummoned_m_Monsters"),
                    },
                });

            collections[17] = new TaskRootCollection(
                VaguePrompts,
                "Vague prompt circles of a quest (ATaskTempl.m_pVaguePromptInfos): one row per circle.",
                "prompt_index", null,
                new TaskRootList("prompts", Structs("m_pVaguePromptInfos"), "m_ulVaguePromptNumbers"));

            // Declared with only a count member: no limit, no required cells and no defaults, as
            // with the NewData8 list that follows.
            collections[18] = new TaskRootCollection(
                NewData16,
                "Records of four values whose purpose is not established (ATaskTempl.NewData16, from tasks v223):"
                    + " one row per record.",
                "record_index", null,
                new TaskRootList("records", Structs("NewData16"), "NewValue223_6"));

            collections[19] = new TaskRootCollection(
                NewData8,
                "Records of two values whose purpose is not established (ATaskTempl.NewData8, from tasks v223):"
                    + " one row per record.",
                "record_index", null,
                new TaskRootList("records", Structs("NewData8"), "NewValue223_8"));

            // Special parameters: the tagged entries and the two id lists they count; the view members
            // are refreshed from the stored entries (SpecialParameterViews).
            collections[20] = new TaskRootCollection(
                SpecialParameters,
                "Special parameters of a quest (ATaskTempl.SpecialParameters, tasks v146+): one row per tagged"
                    + " parameter entry and per id of the two lists the entries describe. entry_list names the"
                    + " stored list: parameters (the tagged entries; the type-3 entry's value counts use_items,"
                    + " the type-6 entry's counts complete_tasks), use_items or complete_tasks.",
                "entry_index", "entry_list",
                new TaskRootList("parameters",
                        new[]
                        {
                            new TaskRootArray("SpecialParameters.ParameterTypes", TaskRootArrayKind.Counted, null, "parameter_type"),
                            new TaskRootArray("SpecialParameters.ParameterValues", TaskRootArrayKind.Counted, null, "parameter_value"),
                            new TaskRootArray("SpecialParameters.unk176", TaskRootArrayKind.Counted, null, "unk176"),
                        },
                        "SpecialParametersCount")
                {
                    // Resync runs at the start of every Recount, so each insert or remove of a
                    // tagged entry refreshes the view members through SpecialParameterViews.
                    Required = new[] { "SpecialParameters.ParameterTypes" },
                    EditorLimit = version => 64,
                    EditorLimitSource = "sTASKedit: SpecialParametersCount is capped at 64 (SPECIAL_PARAMETERS.Read)",
                    Resync = SpecialParameterViews,
                },
                new TaskRootList("use_items",
                        new[] { new TaskRootArray("SpecialParameters.UseItemIDs", TaskRootArrayKind.Counted, null, "item_id") },
                        "SpecialParameters.UseItemCount")
                {
                    // CountParameter 3 ties this list to the tagged entry of type 3. Each new row
                    // count is written into that entry's value, and the entry is appended when the
                    // record lacks it. For example, removing one of 4 item ids sets the type-3
                    // value to 3.
                    CountParameter = 3,
                    EditorLimit = version => 1024,
                    EditorLimitSource = "sTASKedit: UseItemCount is capped at 1024 (SPECIAL_PARAMETERS.Read)",
                },
                new TaskRootList("complete_tasks",
                        new[]
                        {
                            new TaskRootArray("SpecialParameters.CompleteTaskIDs", TaskRootArrayKind.Counted, null, "task_id"),
                            new TaskRootArray("SpecialParameters.CompleteTaskIDsSpace", TaskRootArrayKind.Counted, null, "task_space"),
                        },
                        "SpecialParameters.CompleteTaskCount")
                {
                    // The same tie as use_items, here to the entry of type 6. The ids and their
                    // spaces are two parallel Counted arrays.
                    CountParameter = 6,
                    EditorLimit = version => 1024,
                    EditorLimitSource = "sTASKedit: CompleteTaskCount is capped at 1024 (SPECIAL_PARAMETERS.Read)",
                });

            return collections;
        }

        /// <summary>
        /// The common shape: one Counted array of row structs, whose rows are the positions below
        /// the count member.
        /// </summary>
        private static TaskRootArray[] Structs(string member)
        {
            return new[] { new TaskRootArray(member, TaskRootArrayKind.Counted) };
        }

        /// <summary>
        /// Ids and their spaces are two Fixed arrays that share positions. Link rows therefore
        /// shift inside the allocated arrays, and the shorter array caps the rows.
        /// </summary>
        private static TaskRootList Links(string scope, string ids, string spaces, string count,
            Func<int, int?> limit, string source)
        {
            return new TaskRootList(scope,
                    new[]
                    {
                        new TaskRootArray(ids, TaskRootArrayKind.Fixed, null, "task_id", "ATaskTempl.m_ulPremise_Tasks[*]"),
                        new TaskRootArray(spaces, TaskRootArrayKind.Fixed, null, "task_space", "ATaskTempl.PremiseTaskSpace[*]"),
                    },
                    count)
            { EditorLimit = limit, EditorLimitSource = source };
        }

        private static TaskRootList DenseLinks(string scope, string ids, string spaces, string count,
            Func<int, int?> limit, string source)
        {
            TaskRootList list = Links(scope, ids, spaces, count, limit, source);
            // From version 219 the rows are the non-zero ids; below that version the list stays
            // positional.
            list.DenseIds = version => version >= 219;
            // Only the id array is required; the space array is carried along without being
            // required.
            list.Required = new[] { ids };
            return list;
        }

        /// <summary>
        /// Builds a change-key scope as four Counted arrays kept in lockstep: key, value, second
        /// value and change type, all under one count member.
        /// </summary>
        private static TaskRootList Keys(string scope, string key, string value, string value2, string type,
            string count, Func<int, int?> limit, string source)
        {
            return new TaskRootList(scope,
                    new[]
                    {
                        new TaskRootArray(key, TaskRootArrayKind.Counted, null, "change_key", "ATaskTempl.m_plChangeKey[*]"),
                        new TaskRootArray(value, TaskRootArrayKind.Counted, null, "change_key_value", "ATaskTempl.m_plChangeKeyValue[*]"),
                        new TaskRootArray(value2, TaskRootArrayKind.Counted, null, "change_key_value2", "ATaskTempl.m_plChangeKeyValue2[*]"),
                        new TaskRootArray(type, TaskRootArrayKind.Counted, null, "change_type", "ATaskTempl.m_pbChangeType[*]"),
                    },
                    count)
            { EditorLimit = limit, EditorLimitSource = source };
        }

        // A region's inserted row gets the editor's defaults: its world's id as MapID (where it has one)
        // and -9999/9999 for each of the three minimum and maximum coordinates.
        private static TaskRootList Region(string scope, string member, string count, string world,
            string handler, Func<int, int?> limit, string source)
        {
            // Defaults are appended in order: MapID first when a world member is given, then the
            // minimum and maximum of each coordinate.
            var defaults = new List<TaskRootDefault>();
            string editor = Editor + handler;
            // The world member is read from the quest when the row is inserted. When that read
            // yields null, MapID falls back to 0.
            if (world != null)
                defaults.Add(new TaskRootDefault(member, "MapID", (version, quest) => TaskGraphPath.Get(quest, world) ?? 0, editor + " (MapID = " + world + ")"));
            for (int i = 0; i < 3; i++)
            {
                // Invariant culture keeps the index text as [0], [1] and [2] whatever the current
                // culture, so the member paths stay the same.
                string index = "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                defaults.Add(new TaskRootDefault(member, "zvMin.v" + index, (version, quest) => -9999f, editor));
                defaults.Add(new TaskRootDefault(member, "zvMax.v" + index, (version, quest) => 9999f, editor));
            }
            return new TaskRootList(scope, Structs(member), count)
            { EditorLimit = limit, EditorLimitSource = source, Defaults = defaults.ToArray() };
        }

        // The view the tagged parameters are split into: each entry type and the member of
        // SpecialParameters that shows its value.
        internal static readonly (int Type, string Member)[] SpecialParameterViewMap =
        {
            (0, "FailWhenGetOffCarrier"),
            (1, "TimeWhenRideCarrier"),
            (2, "UseItemTimes"),
            (3, "UseItemCount"),
            (4, "UseItemIDsPointer"),
            (5, "CompleteTaskTimes"),
            (6, "CompleteTaskCount"),
            (7, "CompleteTaskIDsPointer"),
            (8, "ByCompleteTask"),
            (9, "Parameter9"),
            (10, "GetOffCarrierID"),
            (11, "RideCarrierID"),
            (12, "need_story_book_collection"),
            (13, "story_book_collection_count"),
            (14, "CompleteTaskIDsSpacePointer"),
        };

        // Derives the view from the stored entries: each mapped member gets the value of the entry of
        // its type, or zero when the quest holds no such entry.
        private static void SpecialParameterViews(ATaskTempl quest)
        {
            // The quest is read through its ATaskTemplFixedData view to reach SpecialParameters.
            SPECIAL_PARAMETERS parameters = ((ATaskTemplFixedData)quest).SpecialParameters;
            var values = new System.Collections.Generic.Dictionary<int, int>();
            int[] types = parameters.ParameterTypes;
            int[] stored = parameters.ParameterValues;
            // Types and values pair by position, up to the shorter array. A type listed twice
            // keeps its last value: types 3, 6, 3 with values 4, 2, 5 give type 3 the value 5.
            for (int i = 0; i < types.Length && i < stored.Length; i++)
                values[types[i]] = stored[i];
            // Every mapped member is written on each call. A view member whose entry was removed
            // therefore drops back to zero instead of keeping its old value.
            foreach ((int type, string member) in SpecialParameterViewMap)
            {
                int value;
                TaskGraphPath.Set(quest, "SpecialParameters." + member, values.TryGetValue(type, out value) ? value : 0);
            }
        }
    }

    // The coherence state one writer pass shares across its staging operations: which lists a pass has
    // rewritten and what they contain afterwards (the positions a row's cells are checked against), and
    // which table of which quest the pass has changed.
    public sealed class TaskRootCollectionsChangeSet
    {
        /// <summary>
        /// Positional state per list, keyed by Key(quest, table, list). Ordinal comparison is
        /// enough here because Key lowercases the table name.
        /// </summary>
        private readonly Dictionary<string, TaskAwardChangeSet.ListState> _lists =
            new Dictionary<string, TaskAwardChangeSet.ListState>(StringComparer.Ordinal);

        /// <summary>
        /// Operations in the order they were staged; Discard takes out the ones a failed write
        /// left.
        /// </summary>
        private readonly List<TaskRootOp> _staged = new List<TaskRootOp>();
        /// <summary>
        /// One entry per noted change, duplicates included. Touches only asks whether any entry
        /// matches.
        /// </summary>
        private readonly List<Touch> _touched = new List<Touch>();

        public int StagedCount { get { return _staged.Count; } }

        // Removes what a write that failed after staging left behind, so the caller's change set never
        // claims a change the files do not hold.
        public void Discard(PrisarenPreparedRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // Every staged operation whose kind, table, guard and key cells match the record is
            // removed. The touched entries stay, so Touches still reports the quest.
            _staged.RemoveAll(op => op.Matches(record.Locator, record.Kind));
        }

        // Whether a pass has changed any of the quest's root tables.
        public bool Touches(int questId)
        {
            foreach (Touch touch in _touched)
            {
                if (touch.QuestId == questId)
                    return true;
            }
            return false;
        }

        // Whether a pass has changed the named table of the quest.
        public bool Touches(int questId, string table)
        {
            foreach (Touch touch in _touched)
            {
                if (touch.QuestId == questId && string.Equals(touch.Table, table, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // The staged operations the typed staging classes verify after applying a pass.
        internal IReadOnlyList<TaskRootOp> Staged { get { return _staged; } }

        /// <summary>
        /// Staging always counts as a touch of the operation's table for its quest.
        /// </summary>
        internal void Stage(TaskRootOp op)
        {
            _staged.Add(op);
            Note(op.QuestId, op.Child, op.List, structural: true);
        }

        // Records the change a staging method made: the table it touched for the quest.
        internal void Note(int questId, TaskRootChildSchema child, int list, bool structural)
        {
            // Each call appends, so a quest table noted twice is listed twice.
            _touched.Add(new Touch { QuestId = questId, Table = child.Table.Name });
        }

        /// <summary>
        /// Snapshots only the list states, cloning each one, so work on the copy leaves this set's
        /// states unchanged. Staged operations and touches are not copied.
        /// </summary>
        internal TaskRootCollectionsChangeSet CopyPositions()
        {
            var clone = new TaskRootCollectionsChangeSet();
            foreach (KeyValuePair<string, TaskAwardChangeSet.ListState> pair in _lists)
                clone._lists[pair.Key] = pair.Value.Clone();
            return clone;
        }

        /// <summary>
        /// Replaces every list state with the other set's state objects, taken by reference, so
        /// both sets share them afterwards. Staged operations and touches stay as they are.
        /// </summary>
        internal void Adopt(TaskRootCollectionsChangeSet positions)
        {
            _lists.Clear();
            foreach (KeyValuePair<string, TaskAwardChangeSet.ListState> pair in positions._lists)
                _lists[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Returns the state without creating one. Null means no staging has rewritten that list in
        /// this pass.
        /// </summary>
        internal TaskAwardChangeSet.ListState Peek(string key)
        {
            TaskAwardChangeSet.ListState state;
            return _lists.TryGetValue(key, out state) ? state : null;
        }

        /// <summary>
        /// Creates the state from length on the first call for a key. Later calls return the stored
        /// state and ignore length.
        /// </summary>
        internal TaskAwardChangeSet.ListState Touched(string key, int length)
        {
            TaskAwardChangeSet.ListState state;
            if (!_lists.TryGetValue(key, out state))
            {
                state = new TaskAwardChangeSet.ListState(length);
                _lists[key] = state;
            }
            return state;
        }

        /// <summary>
        /// For example, quest 42, table Task_Regions and list 2 give 42|task_regions|2, so
        /// differences in table casing never split one list into two keys.
        /// </summary>
        internal static string Key(int questId, string table, int list)
        {
            return questId.ToString(CultureInfo.InvariantCulture) + "|" + table.ToLowerInvariant() + "|" + list.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One touched quest table, as Note records it.
        /// </summary>
        private sealed class Touch
        {
            public int QuestId;
            public string Table = string.Empty;
        }
    }
}
