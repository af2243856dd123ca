using System.IO;

namespace tasks
{
    /// <summary>An item a quest asks for, hands in, requires, gives or awards.</summary>
    public class ITEM_WANTED : ITaskBlock
    {
        public int m_ulItemTemplId;
        public bool m_bCommonItem;

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            m_ulItemTemplId = br.ReadInt32();
            m_bCommonItem = TaskIo.Bool(br);
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(m_ulItemTemplId);
            TaskIo.Bool(bw, m_bCommonItem);
        }
    }

    /// <summary>A monster a quest asks to kill, forbids, or counts as contribution.</summary>
    public class MONSTER_WANTED : ITaskBlock
    {
        public int m_ulMonsterTemplId;

        void ITaskBlock.Read(int version, BinaryReader br) { m_ulMonsterTemplId = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write(m_ulMonsterTemplId); }
    }

    /// <summary>The requirements of a wanted player.</summary>
    public class PLAYER_REQUIREMENTS
    {
        /// <summary>Occupation bit mask.</summary>
        public int m_ulOccupations;
    }

    /// <summary>A player a quest asks to kill.</summary>
    public class PLAYER_WANTED : ITaskBlock
    {
        public PLAYER_REQUIREMENTS m_Requirements = new PLAYER_REQUIREMENTS();

        void ITaskBlock.Read(int version, BinaryReader br) { m_Requirements.m_ulOccupations = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write((m_Requirements ?? new PLAYER_REQUIREMENTS()).m_ulOccupations); }
    }

    /// <summary>A team member rule of a team quest.</summary>
    public class TEAM_MEM_WANTED : ITaskBlock
    {
        public int m_ulOccupation;

        void ITaskBlock.Read(int version, BinaryReader br) { m_ulOccupation = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write(m_ulOccupation); }
    }

    /// <summary>Three coordinates.</summary>
    public class ZONE_VERT
    {
        public float[] v = new float[3];

        internal void Read(BinaryReader br) { v = TaskIo.Floats(br, 3); }

        internal void Write(BinaryWriter bw) { TaskIo.Floats(bw, v, 3); }
    }

    /// <summary>A box region on a map.</summary>
    public class Task_Region : ITaskBlock
    {
        public int MapID;
        public ZONE_VERT zvMin = new ZONE_VERT();
        public ZONE_VERT zvMax = new ZONE_VERT();

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            MapID = br.ReadInt32();
            zvMin.Read(br);
            zvMax.Read(br);
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(MapID);
            (zvMin ?? new ZONE_VERT()).Write(bw);
            (zvMax ?? new ZONE_VERT()).Write(bw);
        }
    }

    /// <summary>A moment of a quest's timetable.</summary>
    public class task_tm : ITaskBlock
    {
        public int year, month, day, hour, min, wday;

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            year = br.ReadInt32(); month = br.ReadInt32(); day = br.ReadInt32();
            hour = br.ReadInt32(); min = br.ReadInt32(); wday = br.ReadInt32();
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(year); bw.Write(month); bw.Write(day);
            bw.Write(hour); bw.Write(min); bw.Write(wday);
        }
    }

    /// <summary>One summoned monster: template, number and probability.</summary>
    public class MONSTERS_SUMMONED : ITaskBlock
    {
        public int m_ulMonsterTemplId;
        public int m_ulMonsterNum;
        public float m_fSummonProb;

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            m_ulMonsterTemplId = br.ReadInt32();
            m_ulMonsterNum = br.ReadInt32();
            m_fSummonProb = br.ReadSingle();
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(m_ulMonsterTemplId);
            bw.Write(m_ulMonsterNum);
            bw.Write(m_fSummonProb);
        }
    }

    /// <summary>A list of summoned monsters; m_ulMonsterNum mirrors the stored count.</summary>
    public class AWARD_MONSTERS_SUMMONED
    {
        public int m_ulMonsterNum;
        public MONSTERS_SUMMONED[] m_Monsters = new MONSTERS_SUMMONED[0];
    }

    /// <summary>A vague prompt circle.</summary>
    public class VAGUE_PROMPT_INFO : ITaskBlock
    {
        public int MapID;
        public ZONE_VERT zvCenter = new ZONE_VERT();
        public float m_fRadius;

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            MapID = br.ReadInt32();
            zvCenter.Read(br);
            m_fRadius = br.ReadSingle();
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(MapID);
            (zvCenter ?? new ZONE_VERT()).Write(bw);
            bw.Write(m_fRadius);
        }
    }

    /// <summary>An event target (monster, mine or quest) and how many are needed.</summary>
    public class TASK_EVENT_TARGET : ITaskBlock
    {
        public int m_ulTemplId;
        public int m_ulCount;

        void ITaskBlock.Read(int version, BinaryReader br) { m_ulTemplId = br.ReadInt32(); m_ulCount = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write(m_ulTemplId); bw.Write(m_ulCount); }
    }

    /// <summary>A record of four values (from v223).</summary>
    public class NEW_DATA16 : ITaskBlock
    {
        public int Value1, Value2, Value3, Value4;

        void ITaskBlock.Read(int version, BinaryReader br)
        {
            Value1 = br.ReadInt32(); Value2 = br.ReadInt32(); Value3 = br.ReadInt32(); Value4 = br.ReadInt32();
        }

        void ITaskBlock.Write(int version, BinaryWriter bw)
        {
            bw.Write(Value1); bw.Write(Value2); bw.Write(Value3); bw.Write(Value4);
        }
    }

    /// <summary>A record of two values (from v223).</summary>
    public class NEW_DATA8 : ITaskBlock
    {
        public int Value1, Value2;

        void ITaskBlock.Read(int version, BinaryReader br) { Value1 = br.ReadInt32(); Value2 = br.ReadInt32(); }

        void ITaskBlock.Write(int version, BinaryWriter bw) { bw.Write(Value1); bw.Write(Value2); }
    }
}
