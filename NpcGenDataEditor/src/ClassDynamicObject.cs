/*
 * Holds one dynamic object entry: an id, a float position, two incline bytes, a rotation byte, a
 * trigger id and a scale byte. CloneIndependent copies all nine fields into a new instance, and
 * since every field is a value type the copy shares no state with the original.
 */
namespace NpcGenDataEditor
{
    public class ClassDynamicObject
    {
        public int Id;
        public float X_position;
        public float Y_position;
        public float Z_position;
        public byte InCline1;
        public byte InCline2;
        public byte Rotation;
        public int TriggerId;
        public byte Scale;

        public ClassDynamicObject CloneIndependent()
        {
            return new ClassDynamicObject
            {
                Id = Id,
                X_position = X_position,
                Y_position = Y_position,
                Z_position = Z_position,
                InCline1 = InCline1,
                InCline2 = InCline2,
                Rotation = Rotation,
                TriggerId = TriggerId,
                Scale = Scale,
            };
        }
    }
}
