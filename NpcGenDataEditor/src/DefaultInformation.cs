/*
 * Plain data holder pairing an integer Id with a Name; the constructor sets neither.
 */
namespace NpcGenDataEditor
{
    public class DefaultInformation
    {
        public int Id;
        public string Name;


        public DefaultInformation()
        {
        }
    }
}
