namespace NpcGenDataEditor
{
    /// <summary>
    /// Resolved names for the Add-window defaults.
    /// </summary>
    internal static class AddDefaultExtra
    {
        /// <summary>
        /// Default ids for the Add window; the names are looked up again on every call, never
        /// cached.
        /// </summary>
        public const int MobId = 16;
        public const int ResourceId = 3074;

        public static string MobName() => Elementsdata.GetMobName(MobId);
        public static string ResourceName() => Elementsdata.GetMineName(ResourceId);
    }
}
