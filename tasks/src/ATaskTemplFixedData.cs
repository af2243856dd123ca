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

        /// <summary>ReadATaskTemplFixedData: the fixed part at a version.</summary>
        internal void Read(int version, BinaryReader br)
        {
            _readVersion = version;
            m_ID = br.ReadInt32();
            m_szName = TaskIo.Shorts(br, MaxTaskNameLen);
            m_bHasSign = TaskIo.Bool(br);
            m_pszSignature = m_bHasSign ? TaskIo.Shorts(br, MaxTaskNameLen) : new short[MaxTaskNameLen];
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
            m_tmStart = TaskIo.Blocks<task_tm>(version, br, m_ulTimetable);
            m_tmEnd = TaskIo.Blocks<task_tm>(version, br, m_ulTimetable);

            m_ItemsWanted = List<ITEM_WANTED>(version, br, out m_ulItemsWanted, "m_ulItemsWanted");
            if (version >= 140) m_SubmitItemsWanted = List<ITEM_WANTED>(version, br, out m_ulSubmitItemsWanted, "m_ulSubmitItemsWanted");
            m_PremItems = List<ITEM_WANTED>(version, br, out m_ulPremItems, "m_ulPremItems");
            m_GivenItems = List<ITEM_WANTED>(version, br, out m_ulGivenItems, "m_ulGivenItems");
            m_ulGivenCmnCount = br.ReadInt32();
            m_ulGivenTskCount = br.ReadInt32();

            m_MonsterWanted = List<MONSTER_WANTED>(version, br, out m_ulMonsterWanted, "m_ulMonsterWanted");
            if (version >= 176) m_MonsterUnwanted = List<MONSTER_WANTED>(version, br, out m_ulMonsterUnwanted, "m_ulMonsterUnwanted");
            if (version >= 146) m_MonstersContrib = List<MONSTER_WANTED>(version, br, out m_ulMonsterContribCnt, "m_ulMonsterContribCnt");
            if (version >= 80) m_PlayerWanted = List<PLAYER_WANTED>(version, br, out m_ulPlayerWanted, "m_ulPlayerWanted");
            // The team rules are stored only while the teamwork flag is set.
            if (m_bTeamwork) m_TeamMemsWanted = List<TEAM_MEM_WANTED>(version, br, out m_ulTeamMemsWanted, "m_ulTeamMemsWanted");

            if (version >= 80)
            {
                m_ulDelvWorld = br.ReadInt32();
                m_pDelvRegion = List<Task_Region>(version, br, out m_ulDelvRegionCnt, "m_ulDelvRegionCnt");
                m_ulEnterRegionWorld = br.ReadInt32();
                m_pEnterRegion = List<Task_Region>(version, br, out m_ulEnterRegionCnt, "m_ulEnterRegionCnt");
                m_ulLeaveRegionWorld = br.ReadInt32();
                m_pLeaveRegion = List<Task_Region>(version, br, out m_ulLeaveRegionCnt, "m_ulLeaveRegionCnt");
                m_ulReachSiteId = br.ReadInt32();
                m_pReachSite = List<Task_Region>(version, br, out m_ulReachSiteCnt, "m_ulReachSiteCnt");
                m_ulLeaveSiteId = br.ReadInt32();
                m_pLeaveSite = List<Task_Region>(version, br, out m_ulLeaveSiteCnt, "m_ulLeaveSiteCnt");
            }

            if (version >= 146)
            {
                m_iPremTitleNumTotal = TaskIo.Count(br, int.MaxValue, "m_iPremTitleNumTotal");
                m_PremTitles = TaskIo.Ints(br, m_iPremTitleNumTotal);
            }
            if (version >= 153)
            {
                PropMonsterSummonedCnt = TaskIo.Count(br, GlobalFunctions.MaxMonsterSummoned, "PropMonsterSummonedCnt");
                PropMonsterSummoned = new AWARD_MONSTERS_SUMMONED
                {
                    m_ulMonsterNum = PropMonsterSummonedCnt,
                    m_Monsters = TaskIo.Blocks<MONSTERS_SUMMONED>(version, br, GlobalFunctions.MaxMonsterSummoned),
                };
            }
            if (version >= 176) m_pVaguePromptInfos = List<VAGUE_PROMPT_INFO>(version, br, out m_ulVaguePromptNumbers, "m_ulVaguePromptNumbers");
            if (version >= 146) m_HomeItemsWanted = List<ITEM_WANTED>(version, br, out m_ulHomeItemsWanted, "m_ulHomeItemsWanted");
            if (version >= 140)
            {
                TaskEventMonsterData = List<TASK_EVENT_TARGET>(version, br, out TaskEventMonsterCount, "TaskEventMonsterCount");
                TaskEventMineData = List<TASK_EVENT_TARGET>(version, br, out TaskEventMineCount, "TaskEventMineCount");
                TaskEventTaskData = List<TASK_EVENT_TARGET>(version, br, out TaskEventTaskCount, "TaskEventTaskCount");
            }

            m_ulChangeKeyCnt = AWARD_DATA.ReadKeys(version, br, out m_plChangeKey, out m_plChangeKeyValue, out m_plChangeKeyValue2, out m_pbChangeType);
            if (version >= 176)
                PersonChangeKeyCnt = AWARD_DATA.ReadKeys(version, br, out PersonChangeKey, out PersonChangeKeyValue, out PersonChangeKeyValue2, out PersonChangeType);
            if (version >= 219)
                HistoryChangeKeyCnt = AWARD_DATA.ReadKeys(version, br, out HistoryChangeKey, out HistoryChangeKeyValue, out HistoryChangeKeyValue2, out HistoryChangeType);

            if (version >= 146)
            {
                SpecialParameters = new SPECIAL_PARAMETERS();
                SpecialParametersCount = SpecialParameters.Read(version, br);
            }

            if (version >= 223)
            {
                NewData16 = List<NEW_DATA16>(version, br, out NewValue223_6, "NewValue223_6");
                NewData8 = List<NEW_DATA8>(version, br, out NewValue223_8, "NewValue223_8");
            }

            if (version >= 242)
            {
                m_GivenRelicItems = List<ITEM_WANTED>(version, br, out NewValue227_1, "NewValue227_1");
                m_ulGivenRelicCount = NewValue227_1;
                m_GivenDongluRegions = List<Task_Region>(version, br, out NewValue227_2, "NewValue227_2");
                m_ulGivenDongluCmnCount = NewValue227_2;
            }
            else if (version >= 227)
            {
                NewValue227_1 = br.ReadInt32();
                m_GivenRelicItems = List<ITEM_WANTED>(version, br, out m_ulGivenRelicCount, "m_ulGivenRelicCount");
                NewValue227_2 = br.ReadInt32();
                m_GivenDongluRegions = List<Task_Region>(version, br, out m_ulGivenDongluCmnCount, "m_ulGivenDongluCmnCount");
            }

            if (version >= 247)
            {
                UnknownCompletion247_1 = TaskIo.Count(br, int.MaxValue / 20, "UnknownCompletion247_1");
                UnknownCompletion247Records = br.ReadBytes(20 * UnknownCompletion247_1);
                if (UnknownCompletion247Records.Length != 20 * UnknownCompletion247_1) throw new EndOfStreamException();
            }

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
        }

        /// <summary>WriteATaskTemplFixedData: the mirror of <see cref="Read"/>.</summary>
        internal void Write(int version, BinaryWriter bw)
        {
            bw.Write(m_ID);
            TaskIo.Shorts(bw, m_szName, MaxTaskNameLen);
            TaskIo.Bool(bw, m_bHasSign);
            if (m_bHasSign) TaskIo.Shorts(bw, m_pszSignature, MaxTaskNameLen);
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
            TaskIo.Blocks(version, bw, m_tmStart, m_ulTimetable);
            TaskIo.Blocks(version, bw, m_tmEnd, m_ulTimetable);

            List(version, bw, m_ItemsWanted, m_ulItemsWanted);
            if (version >= 140) List(version, bw, m_SubmitItemsWanted, m_ulSubmitItemsWanted);
            List(version, bw, m_PremItems, m_ulPremItems);
            List(version, bw, m_GivenItems, m_ulGivenItems);
            bw.Write(m_ulGivenCmnCount);
            bw.Write(m_ulGivenTskCount);

            List(version, bw, m_MonsterWanted, m_ulMonsterWanted);
            if (version >= 176) List(version, bw, m_MonsterUnwanted, m_ulMonsterUnwanted);
            if (version >= 146) List(version, bw, m_MonstersContrib, m_ulMonsterContribCnt);
            if (version >= 80) List(version, bw, m_PlayerWanted, m_ulPlayerWanted);
            if (m_bTeamwork) List(version, bw, m_TeamMemsWanted, m_ulTeamMemsWanted);

            if (version >= 80)
            {
                bw.Write(m_ulDelvWorld);
                List(version, bw, m_pDelvRegion, m_ulDelvRegionCnt);
                bw.Write(m_ulEnterRegionWorld);
                List(version, bw, m_pEnterRegion, m_ulEnterRegionCnt);
                bw.Write(m_ulLeaveRegionWorld);
                List(version, bw, m_pLeaveRegion, m_ulLeaveRegionCnt);
                bw.Write(m_ulReachSiteId);
                List(version, bw, m_pReachSite, m_ulReachSiteCnt);
                bw.Write(m_ulLeaveSiteId);
                List(version, bw, m_pLeaveSite, m_ulLeaveSiteCnt);
            }

            if (version >= 146)
            {
                TaskIo.Fits(m_PremTitles, m_iPremTitleNumTotal, "m_iPremTitleNumTotal");
                bw.Write(m_iPremTitleNumTotal);
                TaskIo.Ints(bw, m_PremTitles, m_iPremTitleNumTotal);
            }
            if (version >= 153)
            {
                bw.Write(PropMonsterSummonedCnt);
                // All 32 slots are stored whatever the count; a slot the array lacks is written empty.
                MONSTERS_SUMMONED[] slots = PropMonsterSummoned == null ? null : PropMonsterSummoned.m_Monsters;
                for (int i = 0; i < GlobalFunctions.MaxMonsterSummoned; i++)
                    ((ITaskBlock)(slots != null && i < slots.Length && slots[i] != null ? slots[i] : new MONSTERS_SUMMONED())).Write(version, bw);
            }
            if (version >= 176) List(version, bw, m_pVaguePromptInfos, m_ulVaguePromptNumbers);
            if (version >= 146) List(version, bw, m_HomeItemsWanted, m_ulHomeItemsWanted);
            if (version >= 140)
            {
                List(version, bw, TaskEventMonsterData, TaskEventMonsterCount);
                List(version, bw, TaskEventMineData, TaskEventMineCount);
                List(version, bw, TaskEventTaskData, TaskEventTaskCount);
            }

            AWARD_DATA.WriteKeys(version, bw, m_ulChangeKeyCnt, m_plChangeKey, m_plChangeKeyValue, m_plChangeKeyValue2, m_pbChangeType);
            if (version >= 176)
                AWARD_DATA.WriteKeys(version, bw, PersonChangeKeyCnt, PersonChangeKey, PersonChangeKeyValue, PersonChangeKeyValue2, PersonChangeType);
            if (version >= 219)
                AWARD_DATA.WriteKeys(version, bw, HistoryChangeKeyCnt, HistoryChangeKey, HistoryChangeKeyValue, HistoryChangeKeyValue2, HistoryChangeType);

            if (version >= 146) (SpecialParameters ?? new SPECIAL_PARAMETERS()).Write(version, bw);

            if (version >= 223)
            {
                List(version, bw, NewData16, NewValue223_6);
                List(version, bw, NewData8, NewValue223_8);
            }

            if (version >= 242)
            {
                List(version, bw, m_GivenRelicItems, NewValue227_1);
                List(version, bw, m_GivenDongluRegions, NewValue227_2);
            }
            else if (version >= 227)
            {
                bw.Write(NewValue227_1);
                List(version, bw, m_GivenRelicItems, m_ulGivenRelicCount);
                bw.Write(NewValue227_2);
                List(version, bw, m_GivenDongluRegions, m_ulGivenDongluCmnCount);
            }

            if (version >= 247)
            {
                TaskIo.Fits(UnknownCompletion247Records, 20L * UnknownCompletion247_1 > int.MaxValue ? -1 : 20 * UnknownCompletion247_1, "UnknownCompletion247_1 records");
                bw.Write(UnknownCompletion247_1);
                bw.Write(UnknownCompletion247Records, 0, 20 * UnknownCompletion247_1);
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
        }

        private static T[] List<T>(int version, BinaryReader br, out int count, string what) where T : ITaskBlock, new()
        {
            count = TaskIo.Count(br, int.MaxValue, what);
            return TaskIo.Blocks<T>(version, br, count);
        }

        private static void List<T>(int version, BinaryWriter bw, T[] items, int count) where T : class, ITaskBlock, new()
        {
            bw.Write(count);
            TaskIo.Blocks(version, bw, items, count);
        }
    }
}
