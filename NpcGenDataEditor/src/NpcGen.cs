using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NpcGenDataEditor
{
    /// <summary>
    /// An npcgen.data document: header (version, counts), mob groups, resource groups, dynamic
    /// objects and triggers. Triggers (and the trigger fields of the entries) exist only in
    /// versions after 6, trigger durations only after 7 (the same gates as NpcGenSaveGuard).
    /// </summary>
    public class NpcGen
    {
        public int Version;
        public List<ClassDefaultMonsters> NpcMobList = new List<ClassDefaultMonsters>();
        public List<ClassDefaultResources> ResourcesList = new List<ClassDefaultResources>();
        public List<ClassDynamicObject> DynamicsList = new List<ClassDynamicObject>();
        public List<ClassTrigger> TriggersList = new List<ClassTrigger>();

        /// <summary>Trigger names are fixed 128-byte GBK fields.</summary>
        internal static Encoding NameEncoding => Encoding.GetEncoding(936);

        public static NpcGen ReadNpcgen(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            return ReadNpcgen(reader);
        }

        public static NpcGen ReadNpcgen(BinaryReader br)
        {
            var npcgen = new NpcGen { Version = br.ReadInt32() };
            int version = npcgen.Version;
            int mobs = br.ReadInt32(), resources = br.ReadInt32(), dynamics = br.ReadInt32();
            int triggers = NpcGenSaveGuard.FileStoresTriggers(version) ? br.ReadInt32() : 0;
            for (int i = 0; i < mobs; i++) npcgen.NpcMobList.Add(ClassDefaultMonsters.Read(br, version));
            for (int i = 0; i < resources; i++) npcgen.ResourcesList.Add(ClassDefaultResources.Read(br, version));
            for (int i = 0; i < dynamics; i++)
            {
                var d = new ClassDynamicObject
                {
                    Id = br.ReadInt32(),
                    X_position = br.ReadSingle(), Y_position = br.ReadSingle(), Z_position = br.ReadSingle(),
                    InCline1 = br.ReadByte(), InCline2 = br.ReadByte(), Rotation = br.ReadByte(),
                };
                if (NpcGenSaveGuard.FileStoresTriggers(version)) d.TriggerId = br.ReadInt32();
                if (version >= 10) d.Scale = br.ReadByte();
                npcgen.DynamicsList.Add(d);
            }
            for (int i = 0; i < triggers; i++) npcgen.TriggersList.Add(ClassTrigger.Read(br, version));
            return npcgen;
        }

        /// <summary>
        /// The whole file for the target version. Counts come from the lists, so equal documents
        /// give equal bytes.
        /// </summary>
        public byte[] WriteNpcgenToBytes(int version)
        {
            using var stream = new MemoryStream();
            using (var bw = new BinaryWriter(stream))
            {
                bool triggers = NpcGenSaveGuard.FileStoresTriggers(version);
                bw.Write(version);
                bw.Write(NpcMobList.Count);
                bw.Write(ResourcesList.Count);
                bw.Write(DynamicsList.Count);
                if (triggers) bw.Write(TriggersList.Count);
                foreach (var mob in NpcMobList) mob.Write(bw, version);
                foreach (var resource in ResourcesList) resource.Write(bw, version);
                foreach (var d in DynamicsList)
                {
                    bw.Write(d.Id);
                    bw.Write(d.X_position); bw.Write(d.Y_position); bw.Write(d.Z_position);
                    bw.Write(d.InCline1); bw.Write(d.InCline2); bw.Write(d.Rotation);
                    if (triggers) bw.Write(d.TriggerId);
                    if (version >= 10) bw.Write(d.Scale);
                }
                if (triggers)
                    foreach (var trigger in TriggersList) trigger.Write(bw, version);
            }
            return stream.ToArray();
        }
    }

    /// <summary>A mob/NPC group: position, direction, scatter, flags and its members (MobDops).</summary>
    public class ClassDefaultMonsters
    {
        public int Location;
        public float X_position, Y_position, Z_position;
        public float X_direction, Y_direction, Z_direction;
        public float X_random, Y_random, Z_random;
        public int Type;
        public int iGroupType;
        public bool bInitGen, bAutoRevive, bValidOnce;
        public int dwGenId;
        public int Trigger_id;
        public int Life_time;
        public int MaxRespawnTime;
        public List<ClassExtraMonsters> MobDops = new List<ClassExtraMonsters>();

        internal static ClassDefaultMonsters Read(BinaryReader br, int version)
        {
            var g = new ClassDefaultMonsters { Location = br.ReadInt32() };
            int amount = br.ReadInt32();
            g.X_position = br.ReadSingle(); g.Y_position = br.ReadSingle(); g.Z_position = br.ReadSingle();
            g.X_direction = br.ReadSingle(); g.Y_direction = br.ReadSingle(); g.Z_direction = br.ReadSingle();
            g.X_random = br.ReadSingle(); g.Y_random = br.ReadSingle(); g.Z_random = br.ReadSingle();
            g.Type = br.ReadInt32();
            g.iGroupType = br.ReadInt32();
            g.bInitGen = br.ReadBoolean(); g.bAutoRevive = br.ReadBoolean(); g.bValidOnce = br.ReadBoolean();
            g.dwGenId = br.ReadInt32();
            if (NpcGenSaveGuard.FileStoresTriggers(version))
            {
                g.Trigger_id = br.ReadInt32(); g.Life_time = br.ReadInt32(); g.MaxRespawnTime = br.ReadInt32();
            }
            for (int i = 0; i < amount; i++) g.MobDops.Add(ClassExtraMonsters.Read(br, version));
            return g;
        }

        internal void Write(BinaryWriter bw, int version)
        {
            bw.Write(Location);
            bw.Write(MobDops.Count);
            bw.Write(X_position); bw.Write(Y_position); bw.Write(Z_position);
            bw.Write(X_direction); bw.Write(Y_direction); bw.Write(Z_direction);
            bw.Write(X_random); bw.Write(Y_random); bw.Write(Z_random);
            bw.Write(Type);
            bw.Write(iGroupType);
            bw.Write(bInitGen); bw.Write(bAutoRevive); bw.Write(bValidOnce);
            bw.Write(dwGenId);
            if (NpcGenSaveGuard.FileStoresTriggers(version))
            {
                bw.Write(Trigger_id); bw.Write(Life_time); bw.Write(MaxRespawnTime);
            }
            foreach (var member in MobDops) member.Write(bw, version);
        }

        public ClassDefaultMonsters CloneIndependent()
        {
            var copy = (ClassDefaultMonsters)MemberwiseClone();
            copy.MobDops = MobDops.Select(m => m.CloneIndependent()).ToList();
            return copy;
        }
    }

    /// <summary>One mob entry of a group.</summary>
    public class ClassExtraMonsters
    {
        public int Id, Amount, Respawn, Dead_amount, Agression;
        public float fOffsetWater, fOffsetTrn;
        public int dwFaction, dwFac_Helper, dwFac_Accept;
        public bool bNeedHelp, bFaction, bFac_Helper, bFac_Accept;
        public int Path, Path_type, Path_speed, Deadtime;
        /// <summary>Stored from version 11 on.</summary>
        public int RefreshLower;

        internal static ClassExtraMonsters Read(BinaryReader br, int version)
        {
            var m = new ClassExtraMonsters
            {
                Id = br.ReadInt32(), Amount = br.ReadInt32(), Respawn = br.ReadInt32(), Dead_amount = br.ReadInt32(), Agression = br.ReadInt32(),
                fOffsetWater = br.ReadSingle(), fOffsetTrn = br.ReadSingle(),
                dwFaction = br.ReadInt32(), dwFac_Helper = br.ReadInt32(), dwFac_Accept = br.ReadInt32(),
                bNeedHelp = br.ReadBoolean(), bFaction = br.ReadBoolean(), bFac_Helper = br.ReadBoolean(), bFac_Accept = br.ReadBoolean(),
                Path = br.ReadInt32(), Path_type = br.ReadInt32(), Path_speed = br.ReadInt32(), Deadtime = br.ReadInt32(),
            };
            if (version >= 11) m.RefreshLower = br.ReadInt32();
            return m;
        }

        internal void Write(BinaryWriter bw, int version)
        {
            bw.Write(Id); bw.Write(Amount); bw.Write(Respawn); bw.Write(Dead_amount); bw.Write(Agression);
            bw.Write(fOffsetWater); bw.Write(fOffsetTrn);
            bw.Write(dwFaction); bw.Write(dwFac_Helper); bw.Write(dwFac_Accept);
            bw.Write(bNeedHelp); bw.Write(bFaction); bw.Write(bFac_Helper); bw.Write(bFac_Accept);
            bw.Write(Path); bw.Write(Path_type); bw.Write(Path_speed); bw.Write(Deadtime);
            if (version >= 11) bw.Write(RefreshLower);
        }

        public ClassExtraMonsters CloneIndependent() => (ClassExtraMonsters)MemberwiseClone();
    }

    /// <summary>A resource (mine) group and its members (ResExtra).</summary>
    public class ClassDefaultResources
    {
        public float X_position, Y_position, Z_position, X_Random, Z_Random;
        public bool bInitGen, bAutoRevive, bValidOnce;
        public int dwGenID;
        public byte InCline1, InCline2, Rotation;
        public int TriggerID, IMaxNum;
        public List<ClassExtraResources> ResExtra = new List<ClassExtraResources>();

        internal static ClassDefaultResources Read(BinaryReader br, int version)
        {
            var r = new ClassDefaultResources
            {
                X_position = br.ReadSingle(), Y_position = br.ReadSingle(), Z_position = br.ReadSingle(),
                X_Random = br.ReadSingle(), Z_Random = br.ReadSingle(),
            };
            int amount = br.ReadInt32();
            r.bInitGen = br.ReadBoolean(); r.bAutoRevive = br.ReadBoolean(); r.bValidOnce = br.ReadBoolean();
            r.dwGenID = br.ReadInt32();
            r.InCline1 = br.ReadByte(); r.InCline2 = br.ReadByte(); r.Rotation = br.ReadByte();
            if (NpcGenSaveGuard.FileStoresTriggers(version))
            {
                r.TriggerID = br.ReadInt32(); r.IMaxNum = br.ReadInt32();
            }
            for (int i = 0; i < amount; i++)
                r.ResExtra.Add(new ClassExtraResources
                {
                    ResourceType = br.ReadInt32(), Id = br.ReadInt32(), Respawntime = br.ReadInt32(), Amount = br.ReadInt32(), fHeiOff = br.ReadSingle(),
                });
            return r;
        }

        internal void Write(BinaryWriter bw, int version)
        {
            bw.Write(X_position); bw.Write(Y_position); bw.Write(Z_position);
            bw.Write(X_Random); bw.Write(Z_Random);
            bw.Write(ResExtra.Count);
            bw.Write(bInitGen); bw.Write(bAutoRevive); bw.Write(bValidOnce);
            bw.Write(dwGenID);
            bw.Write(InCline1); bw.Write(InCline2); bw.Write(Rotation);
            if (NpcGenSaveGuard.FileStoresTriggers(version))
            {
                bw.Write(TriggerID); bw.Write(IMaxNum);
            }
            foreach (var e in ResExtra)
            {
                bw.Write(e.ResourceType); bw.Write(e.Id); bw.Write(e.Respawntime); bw.Write(e.Amount); bw.Write(e.fHeiOff);
            }
        }

        public ClassDefaultResources CloneIndependent()
        {
            var copy = (ClassDefaultResources)MemberwiseClone();
            copy.ResExtra = ResExtra.Select(e => e.CloneIndependent()).ToList();
            return copy;
        }
    }

    /// <summary>A trigger (versions after 6); Duration is stored after version 7, -1 meaning none.</summary>
    public class ClassTrigger
    {
        public int Id, GmID;
        public string TrigName = "";
        public bool AutoStart;
        public int WaitWhileStart, WaitWhileStop;
        /// <summary>The file stores the negation ("do not start/stop by schedule").</summary>
        public bool StartBySchedule, StopBySchedule;
        public int StartYear, StartMonth, StartWeekDay, StartDay, StartHour, StartMinute;
        public int StopYear, StopMonth, StopWeekDay, StopDay, StopHour, StopMinute;
        public int Duration = -1;

        internal static ClassTrigger Read(BinaryReader br, int version)
        {
            var t = new ClassTrigger { Id = br.ReadInt32(), GmID = br.ReadInt32() };
            t.TrigName = NpcGen.NameEncoding.GetString(br.ReadBytes(128)).TrimEnd('\0');
            t.AutoStart = br.ReadBoolean();
            t.WaitWhileStart = br.ReadInt32(); t.WaitWhileStop = br.ReadInt32();
            t.StartBySchedule = !br.ReadBoolean(); t.StopBySchedule = !br.ReadBoolean();
            t.StartYear = br.ReadInt32(); t.StartMonth = br.ReadInt32(); t.StartWeekDay = br.ReadInt32();
            t.StartDay = br.ReadInt32(); t.StartHour = br.ReadInt32(); t.StartMinute = br.ReadInt32();
            t.StopYear = br.ReadInt32(); t.StopMonth = br.ReadInt32(); t.StopWeekDay = br.ReadInt32();
            t.StopDay = br.ReadInt32(); t.StopHour = br.ReadInt32(); t.StopMinute = br.ReadInt32();
            if (NpcGenSaveGuard.FileStoresDuration(version)) t.Duration = br.ReadInt32();
            return t;
        }

        internal void Write(BinaryWriter bw, int version)
        {
            bw.Write(Id); bw.Write(GmID);
            var name = new byte[128];
            var encoded = NpcGen.NameEncoding.GetBytes(TrigName ?? "");
            System.Array.Copy(encoded, name, System.Math.Min(encoded.Length, 127));
            bw.Write(name);
            bw.Write(AutoStart);
            bw.Write(WaitWhileStart); bw.Write(WaitWhileStop);
            bw.Write(!StartBySchedule); bw.Write(!StopBySchedule);
            bw.Write(StartYear); bw.Write(StartMonth); bw.Write(StartWeekDay); bw.Write(StartDay); bw.Write(StartHour); bw.Write(StartMinute);
            bw.Write(StopYear); bw.Write(StopMonth); bw.Write(StopWeekDay); bw.Write(StopDay); bw.Write(StopHour); bw.Write(StopMinute);
            if (NpcGenSaveGuard.FileStoresDuration(version)) bw.Write(Duration);
        }

        public ClassTrigger CloneIndependent() => (ClassTrigger)MemberwiseClone();
    }
}
