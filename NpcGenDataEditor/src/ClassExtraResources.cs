/*
 * Holds one extra resource entry with a type, id, respawn time, amount and the fHeiOff float.
 * CloneIndependent copies all five value fields into a new, unshared instance.
 */
namespace NpcGenDataEditor
{
    public class ClassExtraResources
    {
        public int ResourceType;
        public int Id;
        public int Respawntime;
        public int Amount;
        public float fHeiOff;

        public ClassExtraResources CloneIndependent()
        {
            return new ClassExtraResources
            {
                ResourceType = ResourceType,
                Id = Id,
                Respawntime = Respawntime,
                Amount = Amount,
                fHeiOff = fHeiOff,
            };
        }
    }
}
