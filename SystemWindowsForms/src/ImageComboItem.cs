using System.Drawing;

namespace System.Windows.Forms
{
    public class ImageComboItem
    {
        public string ItemText { get; set; }

        // Transparent means "inherit": ImageCombo then draws the text in the colour of the entry's state.
        public Color ForeColor { get; set; } = Color.FromKnownColor(KnownColor.Transparent);

        public bool Indicate { get; set; }

        // -1 draws no image.
        public int ImageIndex { get; set; } = -1;

        // ComboBox shows the item's ToString in its edit portion.
        public override string ToString()
        {
            return ItemText;
        }
    }
}
