using System.Drawing;

namespace NpcGenDataEditor
{
    /// <summary>
    /// Light and dark colours read by ThemeManager; CurrentMode picks the set.
    /// </summary>
    public static class Theme
    {
        public static ThemeMode CurrentMode { get; set; } = ThemeMode.Light;

        static bool Dark => CurrentMode == ThemeMode.Dark;

        public static Color BackgroundPrimary => Dark ? Color.FromArgb(30, 30, 30) : Color.FromArgb(245, 245, 245);
        public static Color BackgroundSecondary => Dark ? Color.FromArgb(45, 45, 48) : Color.White;
        public static Color BackgroundHeader => Dark ? Color.FromArgb(55, 55, 60) : Color.FromArgb(225, 228, 232);
        public static Color BackgroundSpecial => Dark ? Color.FromArgb(62, 62, 90) : Color.FromArgb(232, 240, 254);
        public static Color TextPrimary => Dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(30, 30, 30);
        public static Color TextSecondary => Dark ? Color.FromArgb(200, 200, 200) : Color.FromArgb(50, 50, 50);
        public static Color TextSpecial => Dark ? Color.FromArgb(170, 200, 255) : Color.FromArgb(20, 60, 140);
        public static Color GridBackground => Dark ? Color.FromArgb(37, 37, 38) : Color.White;
        public static Color GridCellForeground => Dark ? Color.FromArgb(220, 220, 220) : Color.Black;
        public static Color GridLines => Dark ? Color.FromArgb(70, 70, 74) : Color.FromArgb(200, 200, 200);
        public static Color SelectionBackground => Dark ? Color.FromArgb(9, 71, 113) : Color.FromArgb(204, 228, 247);
        public static Color SelectionForeground => Dark ? Color.White : Color.Black;
        public static Color ToolStripBackground => Dark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(238, 238, 242);
        public static Color ToolStripForeground => Dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(30, 30, 30);
        public static Color HighlightGreen => Dark ? Color.FromArgb(120, 200, 120) : Color.FromArgb(200, 240, 200);
        public static Color FixedBlack => Color.Black;
        public static Color TintLightYellow => Dark ? Color.FromArgb(70, 66, 40) : Color.FromArgb(255, 252, 220);
    }
}
