namespace NpcGenDataEditor
{
    /// <summary>
    /// Names of mobs/NPCs and mines from the PRISAREN elements editor; asked on every call.
    /// </summary>
    internal static class Elementsdata
    {
        /// <summary>A mob group member is a monster or an NPC; the editor keeps them in two lists.</summary>
        public static string GetMobName(int id)
        {
            string name = UdE.API.GetItemNameByID(UdE.ItemType.Monster, id);
            return name == "NOT FOUND!" ? UdE.API.GetItemNameByID(UdE.ItemType.NPC, id) : name;
        }

        public static string GetMineName(int id) => UdE.API.GetItemNameByID(UdE.ItemType.Mine, id);
    }
}
