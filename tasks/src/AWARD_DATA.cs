using System.IO;

namespace tasks
{
    /// <summary>One candidate group of award items.</summary>
    public class AWARD_ITEMS_CAND : ITaskBlock
    {
        /// <summary>The most items one candidate group holds (GlobalData.MAX_ITEM_AWARD).</summary>
        public const int MaxItemAward = 64;

        public bool m_bRandChoose;
        public int m_ulAwardItems;
        public ITEM_WANTED[] m_AwardItems = new ITEM_WANTED[0];

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            m_bRandChoose = TaskIo.Bool(br);
            m_ulAwardItems = TaskIo.Count(br, MaxItemAward, "m_ulAwardItems");
            m_AwardItems = TaskIo.Blocks<ITEM_WANTED>(version, br, m_ulAwardItems);
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            TaskIo.Bool(bw, m_bRandChoose);
            bw.Write(m_ulAwardItems);
            TaskIo.Blocks(version, bw, m_AwardItems, m_ulAwardItems);
        }
    }

    /// <summary>A ranking band of a PQ award.</summary>
    public class RANKING_AWARD : ITaskBlock
    {
        public int m_ulAwardItemId;
        public bool m_bCommonItem;

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            m_ulAwardItemId = br.ReadInt32();
            m_bCommonItem = TaskIo.Bool(br);
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(m_ulAwardItemId);
            TaskIo.Bool(bw, m_bCommonItem);
        }
    }

    /// <summary>PQ ranking awards; m_ulRankingAwardNum mirrors the award block's count.</summary>
    public class AWARD_PQ_RANKING
    {
        public bool m_bAwardByProf;
        public int m_ulRankingAwardNum;
        public RANKING_AWARD[] m_RankingAward = new RANKING_AWARD[0];
    }

    /// <summary>A title an award grants.</summary>
    public class TITLE_AWARD : ITaskBlock
    {
        public int m_ulTitleID;

        void ITaskBlock.Read(int version, BinaryReader br) { m_ulTitleID = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write(m_ulTitleID); }
    }

    /// <summary>A guild target an award credits.</summary>
    public class FACTION_TARGET : ITaskBlock
    {
        public int FactionTargetId;

        void ITaskBlock.Read(int version, BinaryReader br) { FactionTargetId = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write(FactionTargetId); }
    }

    /// <summary>
    /// One award block. Every list is an Int32 count followed by its elements; the version gates are
    /// in <see cref="Read"/> and <see cref="Write"/>.
    /// </summary>
    public class AWARD_DATA : ITaskBlock
    {
        /// <summary>The most PQ ranking bands (GlobalData.MAX_AWARD_PQ_RANKING).</summary>
        public const int MaxPQRanking = 32;

        /// <summary>Units of one expression, display text or dialog line buffer.</summary>
        public const int TextWidth = 64;

        public int m_ulCandItems;
        public AWARD_ITEMS_CAND[] m_CandItems = new AWARD_ITEMS_CAND[0];

        /// <summary>Presence gate of m_SummonedMonsters (v80+): any non-zero value stores the block.</summary>
        public int m_ulSummonedMonsters;
        public AWARD_MONSTERS_SUMMONED m_SummonedMonsters = new AWARD_MONSTERS_SUMMONED();

        public int m_ulPQRankingAwardCnt;
        public AWARD_PQ_RANKING m_PQRankingAward = new AWARD_PQ_RANKING();

        public int m_ulTitleNum;
        public TITLE_AWARD[] m_pTitleAward = new TITLE_AWARD[0];

        public int AwardFactionTarget;
        public FACTION_TARGET[] AwardFactionTargetData = new FACTION_TARGET[0];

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

        public int NewChangeKeyCnt;
        public int[] NewChangeKey = new int[0];
        public int[] NewChangeKeyValue = new int[0];
        public int[] NewChangeKeyValue2 = new int[0];
        public bool[] NewChangeType = new bool[0];

        public int m_ulHistoryChangeCnt;
        public int[] m_plHistoryChangeKey = new int[0];
        public int[] m_plHistoryChangeKeyValue = new int[0];
        public int[] m_plHistoryChangeKeyValue2 = new int[0];
        public bool[] m_pbHistoryChangeType = new bool[0];

        public int m_ulDisplayKeyCnt;
        public int[] m_plDisplayKey = new int[0];

        public int m_ulExpCnt;
        public char[][] m_pszExp = new char[0][];

        public int m_ulTaskCharCnt;
        public short[][] m_pTaskChar = new short[0][];

        public int m_uiGroupNum;
        public int m_uiNumPerGroup;
        public short[][][] RandomDialogGroups = new short[0][][];

        internal void Read(int version, BinaryReader br)
        {
            m_ulCandItems = TaskIo.Count(br, int.MaxValue, "m_ulCandItems");
            m_CandItems = TaskIo.Blocks<AWARD_ITEMS_CAND>(version, br, m_ulCandItems);

            if (version >= 80)
            {
                m_ulSummonedMonsters = br.ReadInt32();
                m_SummonedMonsters = new AWARD_MONSTERS_SUMMONED();
                if (m_ulSummonedMonsters != 0)
                {
                    m_SummonedMonsters.m_ulMonsterNum = TaskIo.Count(br, int.MaxValue, "m_SummonedMonsters");
                    m_SummonedMonsters.m_Monsters = TaskIo.Blocks<MONSTERS_SUMMONED>(version, br, m_SummonedMonsters.m_ulMonsterNum);
                }
            }

            if (version >= 146)
            {
                m_ulPQRankingAwardCnt = TaskIo.Count(br, MaxPQRanking, "m_ulPQRankingAwardCnt");
                m_PQRankingAward = new AWARD_PQ_RANKING { m_bAwardByProf = TaskIo.Bool(br), m_ulRankingAwardNum = m_ulPQRankingAwardCnt };
                m_PQRankingAward.m_RankingAward = TaskIo.Blocks<RANKING_AWARD>(version, br, m_ulPQRankingAwardCnt);
            }

            if (version >= 153)
            {
                m_ulTitleNum = TaskIo.Count(br, int.MaxValue, "m_ulTitleNum");
                m_pTitleAward = TaskIo.Blocks<TITLE_AWARD>(version, br, m_ulTitleNum);
            }

            if (version >= 223)
            {
                AwardFactionTarget = TaskIo.Count(br, int.MaxValue, "AwardFactionTarget");
                AwardFactionTargetData = TaskIo.Blocks<FACTION_TARGET>(version, br, AwardFactionTarget);
            }

            m_ulChangeKeyCnt = ReadKeys(version, br, out m_plChangeKey, out m_plChangeKeyValue, out m_plChangeKeyValue2, out m_pbChangeType);
            if (version >= 176)
                PersonChangeKeyCnt = ReadKeys(version, br, out PersonChangeKey, out PersonChangeKeyValue, out PersonChangeKeyValue2, out PersonChangeType);
            if (version >= 242)
                NewChangeKeyCnt = ReadKeys(version, br, out NewChangeKey, out NewChangeKeyValue, out NewChangeKeyValue2, out NewChangeType);
            if (version >= 219)
                m_ulHistoryChangeCnt = ReadKeys(version, br, out m_plHistoryChangeKey, out m_plHistoryChangeKeyValue, out m_plHistoryChangeKeyValue2, out m_pbHistoryChangeType);

            if (version >= 153)
            {
                m_ulDisplayKeyCnt = TaskIo.Count(br, int.MaxValue, "m_ulDisplayKeyCnt");
                m_plDisplayKey = TaskIo.Ints(br, m_ulDisplayKeyCnt);
            }

            if (version >= 80)
            {
                m_ulExpCnt = TaskIo.Count(br, int.MaxValue, "m_ulExpCnt");
                m_pszExp = new char[m_ulExpCnt][];
                for (int i = 0; i < m_ulExpCnt; i++) m_pszExp[i] = TaskIo.Chars(br, TextWidth);
            }

            if (version >= 140)
            {
                m_ulTaskCharCnt = TaskIo.Count(br, int.MaxValue, "m_ulTaskCharCnt");
                m_pTaskChar = new short[m_ulTaskCharCnt][];
                for (int i = 0; i < m_ulTaskCharCnt; i++) m_pTaskChar[i] = TaskIo.Shorts(br, TextWidth);
            }

            if (version >= 247)
            {
                // The lines per group are stored only when there is a group.
                m_uiGroupNum = TaskIo.Count(br, int.MaxValue, "m_uiGroupNum");
                m_uiNumPerGroup = m_uiGroupNum != 0 ? TaskIo.Count(br, int.MaxValue, "m_uiNumPerGroup") : 0;
                RandomDialogGroups = new short[m_uiGroupNum][][];
                for (int g = 0; g < m_uiGroupNum; g++)
                {
                    RandomDialogGroups[g] = new short[m_uiNumPerGroup][];
                    for (int l = 0; l < m_uiNumPerGroup; l++) RandomDialogGroups[g][l] = TaskIo.Shorts(br, TextWidth);
                }
            }
        }

        internal void Write(int version, BinaryWriter bw)
        {
            bw.Write(m_ulCandItems);
            TaskIo.Blocks(version, bw, m_CandItems, m_ulCandItems);

            if (version >= 80)
            {
                bw.Write(m_ulSummonedMonsters);
                if (m_ulSummonedMonsters != 0)
                {
                    MONSTERS_SUMMONED[] monsters = m_SummonedMonsters == null ? null : m_SummonedMonsters.m_Monsters;
                    bw.Write(TaskIo.Length(monsters));
                    TaskIo.Blocks(version, bw, monsters, TaskIo.Length(monsters));
                }
            }

            if (version >= 146)
            {
                AWARD_PQ_RANKING pq = m_PQRankingAward ?? new AWARD_PQ_RANKING();
                bw.Write(m_ulPQRankingAwardCnt);
                TaskIo.Bool(bw, pq.m_bAwardByProf);
                TaskIo.Blocks(version, bw, pq.m_RankingAward, m_ulPQRankingAwardCnt);
            }

            if (version >= 153)
            {
                bw.Write(m_ulTitleNum);
                TaskIo.Blocks(version, bw, m_pTitleAward, m_ulTitleNum);
            }

            if (version >= 223)
            {
                bw.Write(AwardFactionTarget);
                TaskIo.Blocks(version, bw, AwardFactionTargetData, AwardFactionTarget);
            }

            WriteKeys(version, bw, m_ulChangeKeyCnt, m_plChangeKey, m_plChangeKeyValue, m_plChangeKeyValue2, m_pbChangeType);
            if (version >= 176)
                WriteKeys(version, bw, PersonChangeKeyCnt, PersonChangeKey, PersonChangeKeyValue, PersonChangeKeyValue2, PersonChangeType);
            if (version >= 242)
                WriteKeys(version, bw, NewChangeKeyCnt, NewChangeKey, NewChangeKeyValue, NewChangeKeyValue2, NewChangeType);
            if (version >= 219)
                WriteKeys(version, bw, m_ulHistoryChangeCnt, m_plHistoryChangeKey, m_plHistoryChangeKeyValue, m_plHistoryChangeKeyValue2, m_pbHistoryChangeType);

            if (version >= 153)
            {
                TaskIo.Fits(m_plDisplayKey, m_ulDisplayKeyCnt, "m_ulDisplayKeyCnt");
                bw.Write(m_ulDisplayKeyCnt);
                TaskIo.Ints(bw, m_plDisplayKey, m_ulDisplayKeyCnt);
            }

            if (version >= 80)
            {
                TaskIo.Fits(m_pszExp, m_ulExpCnt, "m_ulExpCnt");
                bw.Write(m_ulExpCnt);
                for (int i = 0; i < m_ulExpCnt; i++) TaskIo.Chars(bw, m_pszExp[i], TextWidth);
            }

            if (version >= 140)
            {
                TaskIo.Fits(m_pTaskChar, m_ulTaskCharCnt, "m_ulTaskCharCnt");
                bw.Write(m_ulTaskCharCnt);
                for (int i = 0; i < m_ulTaskCharCnt; i++) TaskIo.Shorts(bw, m_pTaskChar[i], TextWidth);
            }

            if (version >= 247)
            {
                TaskIo.Fits(RandomDialogGroups, m_uiGroupNum, "m_uiGroupNum");
                bw.Write(m_uiGroupNum);
                if (m_uiGroupNum != 0) bw.Write(m_uiNumPerGroup);
                for (int g = 0; g < m_uiGroupNum; g++)
                {
                    TaskIo.Fits(RandomDialogGroups[g], m_uiNumPerGroup, "m_uiNumPerGroup");
                    for (int l = 0; l < m_uiNumPerGroup; l++) TaskIo.Shorts(bw, RandomDialogGroups[g][l], TextWidth);
                }
            }
        }

        /// <summary>A change-key scope: count, keys, values, second values (v236+) and change types.</summary>
        internal static int ReadKeys(int version, BinaryReader br, out int[] keys, out int[] values, out int[] values2, out bool[] types)
        {
            return ReadKeys(version, br, TaskIo.Count(br, int.MaxValue, "change keys"), out keys, out values, out values2, out types);
        }

        /// <summary>The arrays of a change-key scope whose count was read before them.</summary>
        internal static int ReadKeys(int version, BinaryReader br, int count, out int[] keys, out int[] values, out int[] values2, out bool[] types)
        {
            keys = TaskIo.Ints(br, count);
            values = TaskIo.Ints(br, count);
            values2 = version >= 236 ? TaskIo.Ints(br, count) : new int[0];
            types = TaskIo.Bools(br, count);
            return count;
        }

        /// <summary>The count must fit the keys; the parallel arrays are padded with 0. Without withCount the count was written before.</summary>
        internal static void WriteKeys(int version, BinaryWriter bw, int count, int[] keys, int[] values, int[] values2, bool[] types, bool withCount = true)
        {
            TaskIo.Fits(keys, count, "change key count");
            if (withCount) bw.Write(count);
            TaskIo.Ints(bw, keys, count);
            TaskIo.Ints(bw, values, count);
            if (version >= 236) TaskIo.Ints(bw, values2, count);
            TaskIo.Bools(bw, types, count);
        }

        void ITaskBlock.Read(int version, BinaryReader br) { Read(version, br); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { Write(version, bw); }
    }

    /// <summary>Awards scaled by a ratio: a count, then the ratios, then the award blocks.</summary>
    public class AWARD_RATIO_SCALE
    {
        public AWARD_DATA[] m_Awards = new AWARD_DATA[0];
        public float[] m_Ratios = new float[0];

        internal void Read(int version, BinaryReader br)
        {
            int count = TaskIo.Count(br, int.MaxValue, "ratio scale");
            m_Ratios = TaskIo.Floats(br, count);
            m_Awards = TaskIo.Blocks<AWARD_DATA>(version, br, count);
        }

        internal void Write(int version, BinaryWriter bw)
        {
            int count = TaskIo.Length(m_Awards);
            bw.Write(count);
            TaskIo.Floats(bw, m_Ratios, count);
            TaskIo.Blocks(version, bw, m_Awards, count);
        }
    }

    /// <summary>Awards scaled by the count of one item: a count, the item id, the thresholds, the award blocks.</summary>
    public class AWARD_ITEMS_SCALE
    {
        public AWARD_DATA[] m_Awards = new AWARD_DATA[0];
        public int[] m_Counts = new int[0];
        public uint m_ulItemId;

        internal void Read(int version, BinaryReader br)
        {
            int count = TaskIo.Count(br, int.MaxValue, "items scale");
            m_ulItemId = br.ReadUInt32();
            m_Counts = TaskIo.Ints(br, count);
            m_Awards = TaskIo.Blocks<AWARD_DATA>(version, br, count);
        }

        internal void Write(int version, BinaryWriter bw)
        {
            int count = TaskIo.Length(m_Awards);
            bw.Write(count);
            bw.Write(m_ulItemId);
            TaskIo.Ints(bw, m_Counts, count);
            TaskIo.Blocks(version, bw, m_Awards, count);
        }
    }

    /// <summary>Awards scaled by the carrier's hit points: a count, the thresholds, the award blocks.</summary>
    public class AWARD_CARRIER_HP_SCALE
    {
        public AWARD_DATA[] m_Awards = new AWARD_DATA[0];
        public int[] AwardCarrierHp = new int[0];

        internal void Read(int version, BinaryReader br)
        {
            int count = TaskIo.Count(br, int.MaxValue, "carrier hp scale");
            AwardCarrierHp = TaskIo.Ints(br, count);
            m_Awards = TaskIo.Blocks<AWARD_DATA>(version, br, count);
        }

        internal void Write(int version, BinaryWriter bw)
        {
            int count = TaskIo.Length(m_Awards);
            bw.Write(count);
            TaskIo.Ints(bw, AwardCarrierHp, count);
            TaskIo.Blocks(version, bw, m_Awards, count);
        }
    }

    /// <summary>Awards chosen by a variable: a count, then the award blocks.</summary>
    public class AWARD_VAR_SCALE
    {
        public AWARD_DATA[] m_Awards = new AWARD_DATA[0];

        internal void Read(int version, BinaryReader br)
        {
            int count = TaskIo.Count(br, int.MaxValue, "variable scale");
            m_Awards = TaskIo.Blocks<AWARD_DATA>(version, br, count);
        }

        internal void Write(int version, BinaryWriter bw)
        {
            int count = TaskIo.Length(m_Awards);
            bw.Write(count);
            TaskIo.Blocks(version, bw, m_Awards, count);
        }
    }
}
