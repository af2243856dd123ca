using System.Drawing;

namespace PRISAREN
{
    // An item as the elements editor sends it over the item bridge.
    public class ELEMENTS_ITEM
    {
        public int ID;
        public string Name;
        public Bitmap ItemIcon;
    }
}
