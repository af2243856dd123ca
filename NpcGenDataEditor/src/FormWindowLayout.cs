/*
 * Sizes and positions a window to fit the screen it is on. ApplyInitialSize caps the preferred and
 * minimum sizes at the working area, sets the form's minimum and maximum sizes, and places it
 * through ComputeFittedBounds, which centers it. ClampToWorkingArea can later pull an open window
 * back inside the working area and refresh its maximum size. Both find the screen through
 * ScreenFrom.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
    static class FormWindowLayout
    {
        public const int PreferredWidth = 1400;
        public const int PreferredHeight = 900;
        public const int PreferredMinimumWidth = 960;
        public const int PreferredMinimumHeight = 620;
        /// <summary>
        /// Set to true once ApplyInitialSize has placed a form; nothing in this class resets it.
        /// </summary>
        internal static bool InitialSizeApplied;

        /// <summary>
        /// Example: a 1920x1040 area at the origin, preferred 1400x900 and minimum 960x620 give
        /// width 1400 and height 900, so x = (1920-1400)/2 = 260 and y = (1040-900)/2 = 70. On a
        /// 1280x800 area the same inputs give 1280x800 at 0,0.
        /// </summary>
        public static Rectangle ComputeFittedBounds(Rectangle workingArea,
            Size preferred, Size minimum)
        {
            // A zero or negative working area leaves nothing to fit or center into, so the
            // preferred size, at least 1x1, is returned at the origin.
            if (workingArea.Width <= 0 || workingArea.Height <= 0)
                return new Rectangle(0, 0, Math.Max(1, preferred.Width),
                    Math.Max(1, preferred.Height));

            // The minimum is shrunk to the working area so that a small screen cannot force a
            // window larger than the screen.
            int minWidth = Math.Max(1, Math.Min(minimum.Width, workingArea.Width));
            int minHeight = Math.Max(1, Math.Min(minimum.Height, workingArea.Height));
            int width = Math.Min(Math.Max(preferred.Width, minWidth), workingArea.Width);
            int height = Math.Min(Math.Max(preferred.Height, minHeight), workingArea.Height);
            width = Math.Max(minWidth, Math.Min(width, workingArea.Width));
            height = Math.Max(minHeight, Math.Min(height, workingArea.Height));
            // Leftover space is split evenly, and integer division puts any odd pixel on the right
            // or bottom side.
            int x = workingArea.X + Math.Max(0, (workingArea.Width - width) / 2);
            int y = workingArea.Y + Math.Max(0, (workingArea.Height - height) / 2);
            return new Rectangle(x, y, width, height);
        }

        public static void ApplyInitialSize(Form form)
        {
            if (form == null)
                return;

            // With AutoScaleMode.None, the pixel sizes set below are not rescaled afterwards by
            // font or DPI scaling.
            form.AutoScaleMode = AutoScaleMode.None;
            Rectangle area = ScreenFrom(form).WorkingArea;
            int minimumWidth = Math.Min(PreferredMinimumWidth, area.Width);
            int minimumHeight = Math.Min(PreferredMinimumHeight, area.Height);
            form.MinimumSize = new Size(Math.Max(1, minimumWidth),
                Math.Max(1, minimumHeight));
            // Capping the maximum size at the working area stops the user from resizing the window
            // past the screen.
            form.MaximumSize = area.Size;

            Size preferred = new Size(Math.Min(PreferredWidth, area.Width),
                Math.Min(PreferredHeight, area.Height));
            // Manual placement is needed so that Windows Forms uses the bounds set next instead of
            // its default start location.
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = ComputeFittedBounds(area, preferred, form.MinimumSize);
            InitialSizeApplied = true;
        }

        public static void ClampToWorkingArea(Form form)
        {
            if (form == null || form.WindowState == FormWindowState.Minimized)
                return;

            // Never move an open modal dialog when the main window resizes.
            if (form.OwnedForms.Length > 0)
                return;

            Rectangle area = ScreenFrom(form).WorkingArea;
            // The maximum size is refreshed even for maximized windows so that it follows a
            // changed working area. Only windows that are not maximized are then moved.
            form.MaximumSize = area.Size;
            if (form.WindowState == FormWindowState.Maximized)
                return;

            Rectangle bounds = form.Bounds;
            // The size is cut down to the area, then the position is clamped so the window ends
            // inside it. For example, on a 1920-wide area at X 0, a 400-wide window at X 1800
            // moves to X 1520.
            int width = Math.Min(bounds.Width, area.Width);
            int height = Math.Min(bounds.Height, area.Height);
            int x = Math.Min(Math.Max(bounds.X, area.X), area.Right - width);
            int y = Math.Min(Math.Max(bounds.Y, area.Y), area.Bottom - height);
            if (x < area.X)
                x = area.X;
            if (y < area.Y)
                y = area.Y;
            Rectangle clamped = new Rectangle(x, y, width, height);
            // Bounds are assigned only when something changed, which avoids a needless move or
            // resize.
            if (clamped != bounds)
                form.Bounds = clamped;
        }

        /// <summary>
        /// Uses the screen showing the form once the form has a window handle. Before that, it uses
        /// the primary screen, or the screen under the mouse cursor if there is no primary screen.
        /// </summary>
        static Screen ScreenFrom(Form form)
        {
            if (form.IsHandleCreated)
                return Screen.FromControl(form);
            return Screen.PrimaryScreen ?? Screen.FromPoint(Cursor.Position);
        }
    }
}
