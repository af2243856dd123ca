using System.IO;

namespace tasks
{
    /// <summary>
    /// Tagged special parameters (v146+): a count, then per entry its type, its value and from v176 an
    /// unk176 value. The value of the type-3 entry counts UseItemIDs and that of the type-6 entry counts
    /// CompleteTaskIDs (and from v153 CompleteTaskIDsSpace); those id lists follow the entries. The view
    /// members are filled by the reader from the entries; the writer does not read them.
    /// </summary>
    public class SPECIAL_PARAMETERS
    {
        public const int MaxParameters = 64;
        public const int MaxIds = 1024;

        public int[] ParameterTypes = new int[0];
        public int[] ParameterValues = new int[0];
        public int[] unk176 = new int[0];

        public int[] UseItemIDs = new int[0];
        public int[] CompleteTaskIDs = new int[0];
        public int[] CompleteTaskIDsSpace = new int[0];

        public int FailWhenGetOffCarrier;
        public int TimeWhenRideCarrier;
        public int UseItemTimes;
        public int UseItemCount;
        public int UseItemIDsPointer;
        public int CompleteTaskTimes;
        public int CompleteTaskCount;
        public int CompleteTaskIDsPointer;
        public int ByCompleteTask;
        public int Parameter9;
        public int GetOffCarrierID;
        public int RideCarrierID;
        public int need_story_book_collection;
        public int story_book_collection_count;
        public int CompleteTaskIDsSpacePointer;

        /// <summary>
        /// Whether a version stores an entry of this type: 0-8 from v146, 14 from v153, 9-11 from v176,
        /// 12-13 from v223.
        /// </summary>
        public static bool CheckParameter(int version, int type)
        {
            if (version < 146 || type < 0) return false;
            if (type <= 8) return true;
            if (type == 14) return version >= 153;
            if (type <= 11) return version >= 176;
            if (type <= 13) return version >= 223;
            return false;
        }

        internal int Read(int version, BinaryReader br)
        {
            int count = TaskIo.Count(br, MaxParameters, "SpecialParametersCount");
            ParameterTypes = new int[count];
            ParameterValues = new int[count];
            unk176 = new int[version >= 176 ? count : 0];
            int[] view = new int[15];
            for (int i = 0; i < count; i++)
            {
                int type = br.ReadInt32();
                if (!CheckParameter(version, type))
                    throw new InvalidDataException("Special parameter type " + type + " is not stored by version " + version + ".");
                ParameterTypes[i] = type;
                ParameterValues[i] = br.ReadInt32();
                if (version >= 176) unk176[i] = br.ReadInt32();
                view[type] = ParameterValues[i];
            }
            FailWhenGetOffCarrier = view[0]; TimeWhenRideCarrier = view[1]; UseItemTimes = view[2];
            UseItemCount = view[3]; UseItemIDsPointer = view[4]; CompleteTaskTimes = view[5];
            CompleteTaskCount = view[6]; CompleteTaskIDsPointer = view[7]; ByCompleteTask = view[8];
            Parameter9 = view[9]; GetOffCarrierID = view[10]; RideCarrierID = view[11];
            need_story_book_collection = view[12]; story_book_collection_count = view[13];
            CompleteTaskIDsSpacePointer = view[14];

            if (UseItemCount < 0 || UseItemCount > MaxIds || CompleteTaskCount < 0 || CompleteTaskCount > MaxIds)
                throw new InvalidDataException("UseItemCount/CompleteTaskCount outside 0.." + MaxIds + ".");
            UseItemIDs = TaskIo.Ints(br, UseItemCount);
            CompleteTaskIDs = TaskIo.Ints(br, CompleteTaskCount);
            CompleteTaskIDsSpace = TaskIo.Ints(br, version >= 153 ? CompleteTaskCount : 0);
            return count;
        }

        /// <summary>
        /// Writes ParameterTypes.Length entries. The type-3 and type-6 entries carry UseItemCount and
        /// CompleteTaskCount, the counters the writer keeps the id lists' lengths in.
        /// </summary>
        internal void Write(int version, BinaryWriter bw)
        {
            int count = TaskIo.Length(ParameterTypes);
            bool useItems = false, completeTasks = false;
            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                int type = ParameterTypes[i];
                if (!CheckParameter(version, type))
                    throw new InvalidDataException("Special parameter type " + type + " is not stored by version " + version + ".");
                bw.Write(type);
                int value = ParameterValues != null && i < ParameterValues.Length ? ParameterValues[i] : 0;
                if (type == 3) { value = UseItemCount; useItems = true; }
                if (type == 6) { value = CompleteTaskCount; completeTasks = true; }
                bw.Write(value);
                if (version >= 176) bw.Write(unk176 != null && i < unk176.Length ? unk176[i] : 0);
            }
            if (useItems) TaskIo.Fits(UseItemIDs, UseItemCount, "UseItemCount");
            if (completeTasks) TaskIo.Fits(CompleteTaskIDs, CompleteTaskCount, "CompleteTaskCount");
            TaskIo.Ints(bw, UseItemIDs, useItems ? UseItemCount : 0);
            TaskIo.Ints(bw, CompleteTaskIDs, completeTasks ? CompleteTaskCount : 0);
            if (version >= 153) TaskIo.Ints(bw, CompleteTaskIDsSpace, completeTasks ? CompleteTaskCount : 0);
        }
    }
}
