using System.IO;

namespace tasks
{
    /// <summary>
    /// The fixed part of a quest record: id, name, flags, links, lists, special parameters and the
    /// award blocks. <see cref="Read"/> and <see cref="Write"/> define its layout per version.
    /// </summary>
    public class ATaskTemplFixedData
    {
        public const int MaxTaskNameLen = 30;
        public const int MaxDialogLen = 20;

        public int m_ID;
        public short[] m_szName = new short[MaxTaskNameLen];
        public bool m_bHasSign;
        public short[] m_pszSignature = new short[MaxTaskNameLen];
        public bool m_bTeamwork;
        public bool DiscardedTask;
        public short[] TaskEventChar = new short[MaxTaskNameLen];
        public short[] Dialog = new short[MaxDialogLen];

        public int m_ulPremise_Task_Count;
        public int[] m_ulPremise_Tasks = new int[GlobalFunctions.MaxPremTaskCount];
        public int[] PremiseTaskSpace = new int[GlobalFunctions.MaxPremTaskCount];
        public int m_ulMutexTaskCount;
        public int[] m_ulMutexTasks = new int[GlobalFunctions.MaxMutexTaskCount];
        public int[] MutexTaskSpace = new int[GlobalFunctions.MaxMutexTaskCount];
        /// <summary>Below v219 the count of NeededTask; from v219 a plain value (the ids are the non-zero slots).</summary>
        public int NeededTaskCount;
        public int[] NeededTask = new int[GlobalFunctions.MaxNeededTaskCount];
        public int[] NeededTaskSpace = new int[GlobalFunctions.MaxNeededTaskCount];

        public int m_ulOccupations;
        public int[] m_Occupations = new int[GlobalFunctions.MaxOccupations];

        public int m_ulTimetable;
        public int[] m_tmType = new int[GlobalFunctions.MaxTimetableSize];
        public task_tm[] m_tmStart = new task_tm[0];
        public task_tm[] m_tmEnd = new task_tm[0];

        public int m_ulItemsWanted;
        public ITEM_WANTED[] m_ItemsWanted = new ITEM_WANTED[0];
        public int m_ulSubmitItemsWanted;
        public ITEM_WANTED[] m_SubmitItemsWanted = new ITEM_WANTED[0];
        public int m_ulPremItems;
        public ITEM_WANTED[] m_PremItems = new ITEM_WANTED[0];
        public int m_ulGivenItems;
        public ITEM_WANTED[] m_GivenItems = new ITEM_WANTED[0];
        public int m_ulGivenCmnCount;
        public int m_ulGivenTskCount;

        public int m_ulMonsterWanted;
        public MONSTER_WANTED[] m_MonsterWanted = new MONSTER_WANTED[0];
        public int m_ulMonsterUnwanted;
        public MONSTER_WANTED[] m_MonsterUnwanted = new MONSTER_WANTED[0];
        public int m_ulMonsterContribCnt;
        public MONSTER_WANTED[] m_MonstersContrib = new MONSTER_WANTED[0];
        public int m_ulPlayerWanted;
        public PLAYER_WANTED[] m_PlayerWanted = new PLAYER_WANTED[0];
        public int m_ulTeamMemsWanted;
        public TEAM_MEM_WANTED[] m_TeamMemsWanted = new TEAM_MEM_WANTED[0];

        public int m_ulDelvWorld, m_ulDelvRegionCnt;
        public Task_Region[] m_pDelvRegion = new Task_Region[0];
        public int m_ulEnterRegionWorld, m_ulEnterRegionCnt;
        public Task_Region[] m_pEnterRegion = new Task_Region[0];
        public int m_ulLeaveRegionWorld, m_ulLeaveRegionCnt;
        public Task_Region[] m_pLeaveRegion = new Task_Region[0];
        public int m_ulReachSiteId, m_ulReachSiteCnt;
        public Task_Region[] m_pReachSite = new Task_Region[0];
        public int m_ulLeaveSiteId, m_ulLeaveSiteCnt;
        public Task_Region[] m_pLeaveSite = new Task_Region[0];

        public int m_iPremTitleNumTotal;
        public int[] m_PremTitles = new int[0];
        /// <summary>Counts the used slots of PropMonsterSummoned.m_Monsters, which always holds 32.</summary>
        public int PropMonsterSummonedCnt;
        public AWARD_MONSTERS_SUMMONED PropMonsterSummoned = NewPropMonsterSummoned();
        public int m_ulVaguePromptNumbers;
        public VAGUE_PROMPT_INFO[] m_pVaguePromptInfos = new VAGUE_PROMPT_INFO[0];
        public int m_ulHomeItemsWanted;
        public ITEM_WANTED[] m_HomeItemsWanted = new ITEM_WANTED[0];

        public int TaskEventMonsterCount;
        public TASK_EVENT_TARGET[] TaskEventMonsterData = new TASK_EVENT_TARGET[0];
        public int TaskEventMineCount;
        public TASK_EVENT_TARGET[] TaskEventMineData = new TASK_EVENT_TARGET[0];
        public int TaskEventTaskCount;
        public TASK_EVENT_TARGET[] TaskEventTaskData = new TASK_EVENT_TARGET[0];

        public int m_ulChangeKeyCnt;
        public int[] m_plChangeKey = new int[0];
        public int[] m_plChangeKeyValue = new int[0];
        public int[] m_plChangeKeyValue2 = new int[0];
        public bool[] m_pbChangeType = new bool[0];
        public int PersonChangeKeyCnt;
        public int[] PersonChangeKey = new int[0];
        public int[] PersonChangeKeyValue = new int[0];
        public int[] PersonChangeKeyValue2 = new int[0];
        public bool[] PersonChangeType = new bool[0];
        public int HistoryChangeKeyCnt;
        public int[] HistoryChangeKey = new int[0];
        public int[] HistoryChangeKeyValue = new int[0];
        public int[] HistoryChangeKeyValue2 = new int[0];
        public bool[] HistoryChangeType = new bool[0];

        /// <summary>Copy of SpecialParameters.ParameterTypes' length that the reader fills; the writer ignores it.</summary>
        public int SpecialParametersCount;
        public SPECIAL_PARAMETERS SpecialParameters = new SPECIAL_PARAMETERS();

        public int NewValue223_6;
        public NEW_DATA16[] NewData16 = new NEW_DATA16[0];
        public int NewValue223_8;
        public NEW_DATA8[] NewData8 = new NEW_DATA8[0];

        /// <summary>v227-241 a plain value; from v242 the count of m_GivenRelicItems.</summary>
        public int NewValue227_1;
        /// <summary>v227-241 the count of m_GivenRelicItems; from v242 the reader's copy of NewValue227_1.</summary>
        public int m_ulGivenRelicCount;
        public ITEM_WANTED[] m_GivenRelicItems = new ITEM_WANTED[0];
        /// <summary>v227-241 a plain value; from v242 the count of m_GivenDongluRegions.</summary>
        public int NewValue227_2;
        /// <summary>v227-241 the count of m_GivenDongluRegions; from v242 the reader's copy of NewValue227_2.</summary>
        public int m_ulGivenDongluCmnCount;
        public Task_Region[] m_GivenDongluRegions = new Task_Region[0];

        public int UnknownCompletion247_1;
        /// <summary>UnknownCompletion247_1 records of 20 bytes, kept as stored.</summary>
        public byte[] UnknownCompletion247Records = new byte[0];

        /// <summary>Which award family the quest pays on success and on failure (0 normal, 1 each, 2 ratio, 3 items, ...).</summary>
        public int m_ulAwardType_S, m_ulAwardType_F;
        public AWARD_DATA m_Award_S = new AWARD_DATA();
        public AWARD_DATA m_Award_F = new AWARD_DATA();
        public AWARD_RATIO_SCALE m_AwByRatio_S = new AWARD_RATIO_SCALE();
        public AWARD_RATIO_SCALE m_AwByRatio_F = new AWARD_RATIO_SCALE();
        public AWARD_ITEMS_SCALE m_AwByItems_S = new AWARD_ITEMS_SCALE();
        public AWARD_ITEMS_SCALE m_AwByItems_F = new AWARD_ITEMS_SCALE();
        public AWARD_RATIO_SCALE AwByTaskEventRatio_S = new AWARD_RATIO_SCALE();
        public AWARD_RATIO_SCALE AwByTaskEventRatio_F = new AWARD_RATIO_SCALE();
        public AWARD_CARRIER_HP_SCALE AwByCarrierHp_S = new AWARD_CARRIER_HP_SCALE();
        public AWARD_CARRIER_HP_SCALE AwByCarrierHp_F = new AWARD_CARRIER_HP_SCALE();
        public AWARD_VAR_SCALE AwByVar_S = new AWARD_VAR_SCALE();
        public AWARD_VAR_SCALE AwByVar_F = new AWARD_VAR_SCALE();

        /// <summary>The version this record was read at; -1 for a record built in memory.</summary>
        private int _readVersion = -1;

        /// <summary>The key of the quest's texts: the id, or 0 (clear text) for a record read below v52.</summary>
        private int TextKey { get { return _readVersion >= 0 && _readVersion < TasksConverter.XorFromVersion ? 0 : m_ID; } }

        /// <summary>The name in clear: m_szName XOR-ed with the quest id (stored in clear below v52).</summary>
        public string Name
        {
            get { return TasksConverter.decrypt(TextKey, m_szName); }
            set { m_szName = TasksConverter.encrypt(TextKey, value, MaxTaskNameLen, false); }
        }

        private static AWARD_MONSTERS_SUMMONED NewPropMonsterSummoned()
        {
            var summoned = new AWARD_MONSTERS_SUMMONED { m_Monsters = new MONSTERS_SUMMONED[GlobalFunctions.MaxMonsterSummoned] };
            for (int i = 0; i < summoned.m_Monsters.Length; i++) summoned.m_Monsters[i] = new MONSTERS_SUMMONED();
            return summoned;
        }

        private static int[] Fixed(BinaryReader br, int allocated, int stored)
        {
            int[] values = new int[allocated];
            for (int i = 0; i < stored; i++) values[i] = br.ReadInt32();
            return values;
        }

        /// <summary>
        /// ReadATaskTemplFixedData: the fixed part at a version. First the fixed block (every scalar,
        /// fixed-size array and count, and the special parameters, in member order), then the award blocks, then the lists in the
        /// order of their counts, and last the signature while m_bHasSign is set. A list thus never moves
        /// a member of the fixed block, and a count alone decides its list's length.
        /// </summary>
        internal void Read(int version, BinaryReader br)
        {
            _readVersion = version;
            m_ID = br.ReadInt32();
            m_szName = TaskIo.Shorts(br, MaxTaskNameLen);
            m_bHasSign = TaskIo.Bool(br);
            m_bTeamwork = TaskIo.Bool(br);
            if (version >= 80) DiscardedTask = TaskIo.Bool(br);
            if (version >= 140) TaskEventChar = TaskIo.Shorts(br, MaxTaskNameLen);
            if (version >= 156) Dialog = TaskIo.Shorts(br, MaxDialogLen);

            int premise = GlobalFunctions.GetMaxPremTaskCount(version);
            m_ulPremise_Task_Count = br.ReadInt32();
            m_ulPremise_Tasks = Fixed(br, GlobalFunctions.MaxPremTaskCount, premise);
            if (version >= 153) PremiseTaskSpace = Fixed(br, GlobalFunctions.MaxPremTaskCount, premise);
            m_ulMutexTaskCount = br.ReadInt32();
            m_ulMutexTasks = Fixed(br, GlobalFunctions.MaxMutexTaskCount, GlobalFunctions.MaxMutexTaskCount);
            if (version >= 153) MutexTaskSpace = Fixed(br, GlobalFunctions.MaxMutexTaskCount, GlobalFunctions.MaxMutexTaskCount);
            if (version >= 80)
            {
                int needed = GlobalFunctions.GetMaxNeededTaskCount(version);
                NeededTaskCount = br.ReadInt32();
                NeededTask = Fixed(br, GlobalFunctions.MaxNeededTaskCount, needed);
                if (version >= 153) NeededTaskSpace = Fixed(br, GlobalFunctions.MaxNeededTaskCount, needed);
            }
            m_ulOccupations = br.ReadInt32();
            m_Occupations = Fixed(br, GlobalFunctions.MaxOccupations, GlobalFunctions.GetMaxOccupations(version));

            int slots = GlobalFunctions.GetMaxTimetableSize(version);
            m_ulTimetable = TaskIo.Count(br, slots, "m_ulTimetable");
            m_tmType = Fixed(br, GlobalFunctions.MaxTimetableSize, slots);

            m_ulItemsWanted = Count(br, "m_ulItemsWanted");
            if (version >= 140) m_ulSubmitItemsWanted = Count(br, "m_ulSubmitItemsWanted");
            m_ulPremItems = Count(br, "m_ulPremItems");
            m_ulGivenItems = Count(br, "m_ulGivenItems");
            m_ulGivenCmnCount = br.ReadInt32();
            m_ulGivenTskCount = br.ReadInt32();

            m_ulMonsterWanted = Count(br, "m_ulMonsterWanted");
            if (version >= 176) m_ulMonsterUnwanted = Count(br, "m_ulMonsterUnwanted");
            if (version >= 146) m_ulMonsterContribCnt = Count(br, "m_ulMonsterContribCnt");
            if (version >= 80) m_ulPlayerWanted = Count(br, "m_ulPlayerWanted");
            m_ulTeamMemsWanted = Count(br, "m_ulTeamMemsWanted");

            if (version >= 80)
            {
                m_ulDelvWorld = br.ReadInt32();
                m_ulDelvRegionCnt = Count(br, "m_ulDelvRegionCnt");
                m_ulEnterRegionWorld = br.ReadInt32();
                m_ulEnterRegionCnt = Count(br, "m_ulEnterRegionCnt");
                m_ulLeaveRegionWorld = br.ReadInt32();
                m_ulLeaveRegionCnt = Count(br, "m_ulLeaveRegionCnt");
                m_ulReachSiteId = br.ReadInt32();
                m_ulReachSiteCnt = Count(br, "m_ulReachSiteCnt");
                m_ulLeaveSiteId = br.ReadInt32();
                m_ulLeaveSiteCnt = Count(br, "m_ulLeaveSiteCnt");
            }

            if (version >= 146) m_iPremTitleNumTotal = Count(br, "m_iPremTitleNumTotal");
            if (version >= 153)
            {
                PropMonsterSummonedCnt = TaskIo.Count(br, GlobalFunctions.MaxMonsterSummoned, "PropMonsterSummonedCnt");
                PropMonsterSummoned = new AWARD_MONSTERS_SUMMONED
                {
                    m_ulMonsterNum = PropMonsterSummonedCnt,
                    m_Monsters = TaskIo.Blocks<MONSTERS_SUMMONED>(version, br, GlobalFunctions.MaxMonsterSummoned),
                };
            }
            if (version >= 176) m_ulVaguePromptNumbers = Count(br, "m_ulVaguePromptNumbers");
            if (version >= 146) m_ulHomeItemsWanted = Count(br, "m_ulHomeItemsWanted");
            if (version >= 140)
            {
                TaskEventMonsterCount = Count(br, "TaskEventMonsterCount");
                TaskEventMineCount = Count(br, "TaskEventMineCount");
                TaskEventTaskCount = Count(br, "TaskEventTaskCount");
            }

            m_ulChangeKeyCnt = Count(br, "m_ulChangeKeyCnt");
            if (version >= 176) PersonChangeKeyCnt = Count(br, "PersonChangeKeyCnt");
            if (version >= 219) HistoryChangeKeyCnt = Count(br, "HistoryChangeKeyCnt");

            if (version >= 146)
            {
                SpecialParameters = new SPECIAL_PARAMETERS();
                SpecialParametersCount = SpecialParameters.Read(version, br);
            }

            if (version >= 223)
            {
                NewValue223_6 = Count(br, "NewValue223_6");
                NewValue223_8 = Count(br, "NewValue223_8");
            }

            if (version >= 242)
            {
                m_ulGivenRelicCount = NewValue227_1 = Count(br, "NewValue227_1");
                m_ulGivenDongluCmnCount = NewValue227_2 = Count(br, "NewValue227_2");
            }
            else if (version >= 227)
            {
                NewValue227_1 = br.ReadInt32();
                m_ulGivenRelicCount = Count(br, "m_ulGivenRelicCount");
                NewValue227_2 = br.ReadInt32();
                m_ulGivenDongluCmnCount = Count(br, "m_ulGivenDongluCmnCount");
            }

            if (version >= 247) UnknownCompletion247_1 = TaskIo.Count(br, int.MaxValue / 20, "UnknownCompletion247_1");

            m_ulAwardType_S = br.ReadInt32(); m_ulAwardType_F = br.ReadInt32();
            m_Award_S = new AWARD_DATA(); m_Award_S.Read(version, br);
            m_Award_F = new AWARD_DATA(); m_Award_F.Read(version, br);
            m_AwByRatio_S = new AWARD_RATIO_SCALE(); m_AwByRatio_S.Read(version, br);
            m_AwByRatio_F = new AWARD_RATIO_SCALE(); m_AwByRatio_F.Read(version, br);
            m_AwByItems_S = new AWARD_ITEMS_SCALE(); m_AwByItems_S.Read(version, br);
            m_AwByItems_F = new AWARD_ITEMS_SCALE(); m_AwByItems_F.Read(version, br);
            if (version >= 140)
            {
                AwByTaskEventRatio_S = new AWARD_RATIO_SCALE(); AwByTaskEventRatio_S.Read(version, br);
                AwByTaskEventRatio_F = new AWARD_RATIO_SCALE(); AwByTaskEventRatio_F.Read(version, br);
            }
            if (version >= 219)
            {
                AwByCarrierHp_S = new AWARD_CARRIER_HP_SCALE(); AwByCarrierHp_S.Read(version, br);
                AwByCarrierHp_F = new AWARD_CARRIER_HP_SCALE(); AwByCarrierHp_F.Read(version, br);
            }
            if (version >= 223)
            {
                AwByVar_S = new AWARD_VAR_SCALE(); AwByVar_S.Read(version, br);
                AwByVar_F = new AWARD_VAR_SCALE(); AwByVar_F.Read(version, br);
            }

            m_tmStart = TaskIo.Blocks<task_tm>(version, br, m_ulTimetable);
            m_tmEnd = TaskIo.Blocks<task_tm>(version, br, m_ulTimetable);
            m_ItemsWanted = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulItemsWanted);
            if (version >= 140) m_SubmitItemsWanted = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulSubmitItemsWanted);
            m_PremItems = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulPremItems);
            m_GivenItems = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulGivenItems);
            m_MonsterWanted = TaskIo.Blocks<MONSTER_WANTED>(version, br, m_ulMonsterWanted);
            if (version >= 176) m_MonsterUnwanted = TaskIo.Blocks<MONSTER_WANTED>(version, br, m_ulMonsterUnwanted);
            if (version >= 146) m_MonstersContrib = TaskIo.Blocks<MONSTER_WANTED>(version, br, m_ulMonsterContribCnt);
            if (version >= 80) m_PlayerWanted = TaskIo.Blocks<PLAYER_WANTED>(version, br, m_ulPlayerWanted);
            m_TeamMemsWanted = TaskIo.Blocks<TEAM_MEM_WANTED>(version, br, m_ulTeamMemsWanted);
            if (version >= 80)
            {
                m_pDelvRegion = TaskIo.Blocks<Task_Region>(version, br, m_ulDelvRegionCnt);
                m_pEnterRegion = TaskIo.Blocks<Task_Region>(version, br, m_ulEnterRegionCnt);
                m_pLeaveRegion = TaskIo.Blocks<Task_Region>(version, br, m_ulLeaveRegionCnt);
                m_pReachSite = TaskIo.Blocks<Task_Region>(version, br, m_ulReachSiteCnt);
                m_pLeaveSite = TaskIo.Blocks<Task_Region>(version, br, m_ulLeaveSiteCnt);
            }
            if (version >= 146) m_PremTitles = TaskIo.Ints(br, m_iPremTitleNumTotal);
            if (version >= 176) m_pVaguePromptInfos = TaskIo.Blocks<VAGUE_PROMPT_INFO>(version, br, m_ulVaguePromptNumbers);
            if (version >= 146) m_HomeItemsWanted = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulHomeItemsWanted);
            if (version >= 140)
            {
                TaskEventMonsterData = TaskIo.Blocks<TASK_EVENT_TARGET>(version, br, TaskEventMonsterCount);
                TaskEventMineData = TaskIo.Blocks<TASK_EVENT_TARGET>(version, br, TaskEventMineCount);
                TaskEventTaskData = TaskIo.Blocks<TASK_EVENT_TARGET>(version, br, TaskEventTaskCount);
            }

            AWARD_DATA.ReadKeys(version, br, m_ulChangeKeyCnt, out m_plChangeKey, out m_plChangeKeyValue, out m_plChangeKeyValue2, out m_pbChangeType);
            if (version >= 176)
                AWARD_DATA.ReadKeys(version, br, PersonChangeKeyCnt, out PersonChangeKey, out PersonChangeKeyValue, out PersonChangeKeyValue2, out PersonChangeType);
            if (version >= 219)
                AWARD_DATA.ReadKeys(version, br, HistoryChangeKeyCnt, out HistoryChangeKey, out HistoryChangeKeyValue, out HistoryChangeKeyValue2, out HistoryChangeType);

            if (version >= 223)
            {
                NewData16 = TaskIo.Blocks<NEW_DATA16>(version, br, NewValue223_6);
                NewData8 = TaskIo.Blocks<NEW_DATA8>(version, br, NewValue223_8);
            }
            if (version >= 227)
            {
                m_GivenRelicItems = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulGivenRelicCount);
                m_GivenDongluRegions = TaskIo.Blocks<Task_Region>(version, br, m_ulGivenDongluCmnCount);
            }
            if (version >= 247)
            {
                UnknownCompletion247Records = br.ReadBytes(20 * UnknownCompletion247_1);
                if (UnknownCompletion247Records.Length != 20 * UnknownCompletion247_1) throw new EndOfStreamException();
            }

            m_pszSignature = m_bHasSign ? TaskIo.Shorts(br, MaxTaskNameLen) : new short[MaxTaskNameLen];
        }

        /// <summary>
        /// WriteATaskTemplFixedData: the mirror of <see cref="Read"/>. The team rows are stored only while
        /// m_bTeamwork is set; without it their count is stored as 0.
        /// </summary>
        internal void Write(int version, BinaryWriter bw)
        {
            bw.Write(m_ID);
            TaskIo.Shorts(bw, m_szName, MaxTaskNameLen);
            TaskIo.Bool(bw, m_bHasSign);
            TaskIo.Bool(bw, m_bTeamwork);
            if (version >= 80) TaskIo.Bool(bw, DiscardedTask);
            if (version >= 140) TaskIo.Shorts(bw, TaskEventChar, MaxTaskNameLen);
            if (version >= 156) TaskIo.Shorts(bw, Dialog, MaxDialogLen);

            int premise = GlobalFunctions.GetMaxPremTaskCount(version);
            bw.Write(m_ulPremise_Task_Count);
            TaskIo.Ints(bw, m_ulPremise_Tasks, premise);
            if (version >= 153) TaskIo.Ints(bw, PremiseTaskSpace, premise);
            bw.Write(m_ulMutexTaskCount);
            TaskIo.Ints(bw, m_ulMutexTasks, GlobalFunctions.MaxMutexTaskCount);
            if (version >= 153) TaskIo.Ints(bw, MutexTaskSpace, GlobalFunctions.MaxMutexTaskCount);
            if (version >= 80)
            {
                int needed = GlobalFunctions.GetMaxNeededTaskCount(version);
                bw.Write(NeededTaskCount);
                TaskIo.Ints(bw, NeededTask, needed);
                if (version >= 153) TaskIo.Ints(bw, NeededTaskSpace, needed);
            }
            bw.Write(m_ulOccupations);
            TaskIo.Ints(bw, m_Occupations, GlobalFunctions.GetMaxOccupations(version));

            bw.Write(m_ulTimetable);
            TaskIo.Ints(bw, m_tmType, GlobalFunctions.GetMaxTimetableSize(version));

            bw.Write(m_ulItemsWanted);
            if (version >= 140) bw.Write(m_ulSubmitItemsWanted);
            bw.Write(m_ulPremItems);
            bw.Write(m_ulGivenItems);
            bw.Write(m_ulGivenCmnCount);
            bw.Write(m_ulGivenTskCount);

            bw.Write(m_ulMonsterWanted);
            if (version >= 176) bw.Write(m_ulMonsterUnwanted);
            if (version >= 146) bw.Write(m_ulMonsterContribCnt);
            if (version >= 80) bw.Write(m_ulPlayerWanted);
            int team = m_bTeamwork ? m_ulTeamMemsWanted : 0;
            bw.Write(team);

            if (version >= 80)
            {
                bw.Write(m_ulDelvWorld);
                bw.Write(m_ulDelvRegionCnt);
                bw.Write(m_ulEnterRegionWorld);
                bw.Write(m_ulEnterRegionCnt);
                bw.Write(m_ulLeaveRegionWorld);
                bw.Write(m_ulLeaveRegionCnt);
                bw.Write(m_ulReachSiteId);
                bw.Write(m_ulReachSiteCnt);
                bw.Write(m_ulLeaveSiteId);
                bw.Write(m_ulLeaveSiteCnt);
            }

            if (version >= 146) bw.Write(m_iPremTitleNumTotal);
            if (version >= 153)
            {
                bw.Write(PropMonsterSummonedCnt);
                // All 32 slots are stored whatever the count; a slot the array lacks is written empty.
                MONSTERS_SUMMONED[] slots = PropMonsterSummoned == null ? null : PropMonsterSummoned.m_Monsters;
                for (int i = 0; i < GlobalFunctions.MaxMonsterSummoned; i++)
                    ((ITaskBlock)(slots != null && i < slots.Length && slots[i] != null ? slots[i] : new MONSTERS_SUMMONED())).Write(version, bw);
            }
            if (version >= 176) bw.Write(m_ulVaguePromptNumbers);
            if (version >= 146) bw.Write(m_ulHomeItemsWanted);
            if (version >= 140)
            {
                bw.Write(TaskEventMonsterCount);
                bw.Write(TaskEventMineCount);
                bw.Write(TaskEventTaskCount);
            }

            bw.Write(m_ulChangeKeyCnt);
            if (version >= 176) bw.Write(PersonChangeKeyCnt);
            if (version >= 219) bw.Write(HistoryChangeKeyCnt);

            if (version >= 146) (SpecialParameters ?? new SPECIAL_PARAMETERS()).Write(version, bw);

            if (version >= 223)
            {
                bw.Write(NewValue223_6);
                bw.Write(NewValue223_8);
            }

            int relics = version >= 242 ? NewValue227_1 : m_ulGivenRelicCount;
            int donglu = version >= 242 ? NewValue227_2 : m_ulGivenDongluCmnCount;
            if (version >= 227)
            {
                if (version < 242) bw.Write(NewValue227_1);
                bw.Write(relics);
                if (version < 242) bw.Write(NewValue227_2);
                bw.Write(donglu);
            }

            if (version >= 247)
            {
                TaskIo.Fits(UnknownCompletion247Records, 20L * UnknownCompletion247_1 > int.MaxValue ? -1 : 20 * UnknownCompletion247_1, "UnknownCompletion247_1 records");
                bw.Write(UnknownCompletion247_1);
            }

            bw.Write(m_ulAwardType_S); bw.Write(m_ulAwardType_F);
            (m_Award_S ?? new AWARD_DATA()).Write(version, bw);
            (m_Award_F ?? new AWARD_DATA()).Write(version, bw);
            (m_AwByRatio_S ?? new AWARD_RATIO_SCALE()).Write(version, bw);
            (m_AwByRatio_F ?? new AWARD_RATIO_SCALE()).Write(version, bw);
            (m_AwByItems_S ?? new AWARD_ITEMS_SCALE()).Write(version, bw);
            (m_AwByItems_F ?? new AWARD_ITEMS_SCALE()).Write(version, bw);
            if (version >= 140)
            {
                (AwByTaskEventRatio_S ?? new AWARD_RATIO_SCALE()).Write(version, bw);
                (AwByTaskEventRatio_F ?? new AWARD_RATIO_SCALE()).Write(version, bw);
            }
            if (version >= 219)
            {
                (AwByCarrierHp_S ?? new AWARD_CARRIER_HP_SCALE()).Write(version, bw);
                (AwByCarrierHp_F ?? new AWARD_CARRIER_HP_SCALE()).Write(version, bw);
            }
            if (version >= 223)
            {
                (AwByVar_S ?? new AWARD_VAR_SCALE()).Write(version, bw);
                (AwByVar_F ?? new AWARD_VAR_SCALE()).Write(version, bw);
            }

            TaskIo.Blocks(version, bw, m_tmStart, m_ulTimetable);
            TaskIo.Blocks(version, bw, m_tmEnd, m_ulTimetable);
            TaskIo.Blocks(version, bw, m_ItemsWanted, m_ulItemsWanted);
            if (version >= 140) TaskIo.Blocks(version, bw, m_SubmitItemsWanted, m_ulSubmitItemsWanted);
            TaskIo.Blocks(version, bw, m_PremItems, m_ulPremItems);
            TaskIo.Blocks(version, bw, m_GivenItems, m_ulGivenItems);
            TaskIo.Blocks(version, bw, m_MonsterWanted, m_ulMonsterWanted);
            if (version >= 176) TaskIo.Blocks(version, bw, m_MonsterUnwanted, m_ulMonsterUnwanted);
            if (version >= 146) TaskIo.Blocks(version, bw, m_MonstersContrib, m_ulMonsterContribCnt);
            if (version >= 80) TaskIo.Blocks(version, bw, m_PlayerWanted, m_ulPlayerWanted);
            TaskIo.Blocks(version, bw, m_TeamMemsWanted, team);
            if (version >= 80)
            {
                TaskIo.Blocks(version, bw, m_pDelvRegion, m_ulDelvRegionCnt);
                TaskIo.Blocks(version, bw, m_pEnterRegion, m_ulEnterRegionCnt);
                TaskIo.Blocks(version, bw, m_pLeaveRegion, m_ulLeaveRegionCnt);
                TaskIo.Blocks(version, bw, m_pReachSite, m_ulReachSiteCnt);
                TaskIo.Blocks(version, bw, m_pLeaveSite, m_ulLeaveSiteCnt);
            }
            if (version >= 146)
            {
                TaskIo.Fits(m_PremTitles, m_iPremTitleNumTotal, "m_iPremTitleNumTotal");
                TaskIo.Ints(bw, m_PremTitles, m_iPremTitleNumTotal);
            }
            if (version >= 176) TaskIo.Blocks(version, bw, m_pVaguePromptInfos, m_ulVaguePromptNumbers);
            if (version >= 146) TaskIo.Blocks(version, bw, m_HomeItemsWanted, m_ulHomeItemsWanted);
            if (version >= 140)
            {
                TaskIo.Blocks(version, bw, TaskEventMonsterData, TaskEventMonsterCount);
                TaskIo.Blocks(version, bw, TaskEventMineData, TaskEventMineCount);
                TaskIo.Blocks(version, bw, TaskEventTaskData, TaskEventTaskCount);
            }

            AWARD_DATA.WriteKeys(version, bw, m_ulChangeKeyCnt, m_plChangeKey, m_plChangeKeyValue, m_plChangeKeyValue2, m_pbChangeType, false);
            if (version >= 176)
                AWARD_DATA.WriteKeys(version, bw, PersonChangeKeyCnt, PersonChangeKey, PersonChangeKeyValue, PersonChangeKeyValue2, PersonChangeType, false);
            if (version >= 219)
                AWARD_DATA.WriteKeys(version, bw, HistoryChangeKeyCnt, HistoryChangeKey, HistoryChangeKeyValue, HistoryChangeKeyValue2, HistoryChangeType, false);

            if (version >= 223)
            {
                TaskIo.Blocks(version, bw, NewData16, NewValue223_6);
                TaskIo.Blocks(version, bw, NewData8, NewValue223_8);
            }
            if (version >= 227)
            {
                TaskIo.Blocks(version, bw, m_GivenRelicItems, relics);
                TaskIo.Blocks(version, bw, m_GivenDongluRegions, donglu);
            }
            if (version >= 247) bw.Write(UnknownCompletion247Records, 0, 20 * UnknownCompletion247_1);

            if (m_bHasSign) TaskIo.Shorts(bw, m_pszSignature, MaxTaskNameLen);
        }

        private static int Count(BinaryReader br, string what)
        {
            return TaskIo.Count(br, int.MaxValue, what);
        }
    }
}
