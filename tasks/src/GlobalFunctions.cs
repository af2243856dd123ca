namespace tasks
{
    /// <summary>
    /// The per-version limits of this codec's layout. The fixed arrays (premise, needed, occupations,
    /// timetable types) store exactly this many slots; the others are editor limits only.
    /// </summary>
    public static class GlobalFunctions
    {
        public static int GetMaxTaskRegion(int version) { return version < 80 ? 0 : version >= 176 ? 16 : 8; }

        public static int GetMaxMonsterWanted(int version) { return version >= 140 ? 5 : 3; }

        public static int GetMaxPremTaskCount(int version) { return version >= 146 ? 20 : 5; }

        public static int GetMaxNeededTaskCount(int version) { return version >= 219 ? 20 : 10; }

        /// <summary>One class per bit of the occupation mask: 10, 12 (v120), 14 (v147), 15 (v187).</summary>
        public static int GetMaxOccupations(int version) { return version >= 187 ? 15 : version >= 147 ? 14 : version >= 120 ? 12 : 10; }

        public static int GetMaxTeamMemWanted(int version) { return version >= 146 ? 8 : 4; }

        public static int GetMaxTimetableSize(int version) { return version >= 146 ? 24 : 12; }

        public static int GetMaxPlayerWanted(int version) { return 5; }

        public static int GetMaxAwardCandidates(int version) { return version >= 146 ? 12 : 8; }

        /// <summary>The size a fixed array is allocated at: the largest any version stores.</summary>
        internal const int MaxPremTaskCount = 20, MaxMutexTaskCount = 20, MaxNeededTaskCount = 20,
            MaxOccupations = 15, MaxTimetableSize = 24, MaxMonsterSummoned = 32;
    }
}
