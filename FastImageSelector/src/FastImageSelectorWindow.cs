/*
 * Shows a scrollable, virtualized grid of images as a dialog. Only one PictureBox exists per
 * visible cell, and scrolling reassigns images to those boxes through the config's ImageGetter.
 * The scrollbar value is the index of the top visible row, and a left column of labels shows row
 * numbers. A resize rebuilds the grid only when the column or row count changes, debounced by 100
 * ms, while a scroll refreshes the images, debounced by 20 ms. Window_Shown does the first sizing,
 * pool creation, layout and scroll to the current image. Clicking an image stores its index in
 * ResultImageIndex and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FastImageSelector
{
    public partial class FastImageSelectorWindow : Form
    {
        private readonly ImageSelectorConfig _config;
        /// <summary>
        /// The image to scroll near on first show, which GetImage also draws with the yellow
        /// overlay. Null means none.
        /// </summary>
        private readonly int? _currentImageIndex;

        /// <summary>
        /// Stays false until Window_Shown finishes, so the scroll and resize handlers ignore events
        /// raised during construction and first sizing.
        /// </summary>
        private bool _initialized;
        private readonly Debouncer _debouncedLayoutCreator;
        private readonly Debouncer _debouncedImagesLayoutUpdater;
        private readonly PictureBox _highlighter;

        /// <summary>
        /// Set while UpdateScrollbar changes Maximum and LargeChange, so that any ValueChanged
        /// raised then does not launch a refresh.
        /// </summary>
        private bool _ignoreScrollValueChanging;

        /// <summary>
        /// Boxes are kept across rebuilds and only added to, never removed, so a rebuild reuses
        /// existing boxes before creating new ones.
        /// </summary>
        private List<PictureBox> _pictureBoxPool;
        /// <summary>
        /// Counts the boxes handed out for the current layout. CreateLayout resets it to 0 so each
        /// rebuild starts from the front of the pool.
        /// </summary>
        private int _pictureBoxPoolIndex;

        /// <summary>
        /// Boxes of the current grid in row-major order. Cell i shows image FirstImageIndex + i.
        /// </summary>
        private List<PictureBox> _pictureBoxes = new();

        /// <summary>
        /// Grid shape at the last build. The starting value of -1 makes the first CreateLayout
        /// always build.
        /// </summary>
        private int _prevLayoutImageCount = -1;
        private int _prevHImageCount = -1;

        /// <summary>
        /// Stays -1 unless the user clicks an image.
        /// </summary>
        public int ResultImageIndex { get; private set; } = -1;

        public FastImageSelectorWindow(
            ImageSelectorConfig config,
            int? currentImageIndex
        )
        {
            _config            = config;
            _currentImageIndex = currentImageIndex;

            InitializeComponent();
            InitEvents();

            // With fixed counts, the client area is sized to fit them, plus one extra image width
            // for the row-number column. Program's 30×20 grid of 64-pixel images gives 1984×1280,
            // which Window_Shown then clamps to the screen.
            if (config.HImageCount != null || config.VImageCount != null)
            {
                int width = ClientSize.Width;

                if (config.HImageCount != null)
                    width = config.HImageCount.Value * config.ImageSize.Width + config.ImageSize.Width;

                int height = ClientSize.Height;

                if (config.VImageCount != null)
                    height = config.VImageCount.Value * config.ImageSize.Height;

                ClientSize = new Size(width, height);
            }

            // The row-number column is exactly one image wide, which matches the extra width added
            // above.
            panelLineIndex.Width = _config.ImageSize.Width;

            panelImageList.Left = panelLineIndex.Width;

            _highlighter = CreateHighlighter();

            // After a resize settles, a rebuild that actually happened scrolls to keep the
            // previous top-left image near the middle of the view.
            _debouncedLayoutCreator = new Debouncer(() =>
            {
                if (CreateLayout())
                    SetCurrentImageIndex(FirstImageIndex);
            }, 100);

            // Coalesces rapid scroll changes into one image refresh, run 20 ms after the last
            // change.
            _debouncedImagesLayoutUpdater = new Debouncer(() => UpdateImagesLayout(), 20);

            // The wait cursor stays until Window_Shown has built and filled the grid.
            this.Cursor = Cursors.WaitCursor;
        }


        /// <summary>
        /// Integer division drops partial cells. For example, a 1673-pixel panel with 64-pixel
        /// images holds 26 columns.
        /// </summary>
        public int HImageCount => panelImageList.Width / _config.ImageSize.Width;
        public int VImageCount => panelImageList.Height / _config.ImageSize.Height;
        public int LayoutImageCount => HImageCount * VImageCount;

        /// <summary>
        /// The scrollbar counts rows, not images.
        /// </summary>
        public int CurrentLineIndex => scrollBarImages.Value;
        /// <summary>
        /// Set only by UpdateImagesLayout, to CurrentLineIndex × HImageCount.
        /// </summary>
        public int FirstImageIndex { get; private set; }

        /// <summary>
        /// The layout is stale when the grid capacity differs from the number of picture boxes
        /// currently placed, or the same number of cells now comes in another shape.
        /// </summary>
        public bool IsLayoutOutdated => _pictureBoxes.Count != LayoutImageCount || HImageCount != _prevHImageCount;

        private void InitEvents()
        {
            panelImagesWidget.MouseWheel += OnMouseWheel;

            Shown += (_, _) => Window_Shown();
        }

        /// <summary>
        /// Each wheel event moves exactly one row, whatever the size of Delta. Wheeling up
        /// (positive Delta) moves toward row 0, and the new value is clamped to the scrollbar range
        /// before ValueChanged triggers the debounced refresh.
        /// </summary>
        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            int previous = scrollBarImages.Value;

            int delta = e.Delta > 0
                ? -1
                : 1;

            int value = previous + delta;

            if (value > scrollBarImages.Maximum)
                value = scrollBarImages.Maximum;

            if (value < scrollBarImages.Minimum)
                value = scrollBarImages.Minimum;

            scrollBarImages.Value = value;
        }

        /// <summary>
        /// Any dimension without a fixed count becomes the screen size divided by 1.7, for example
        /// 1129 pixels on a 1920-pixel-wide screen. Both dimensions are then clamped to the screen.
        /// Resizing happens before SuspendLayout, so the docked panels already have their final
        /// size when the grid counts are read. Because _initialized is still false, setting the
        /// scrollbar here launches nothing, and the explicit UpdateImagesLayout fills the cells.
        /// </summary>
        private void Window_Shown()
        {
            var screenBounds = Screen.FromControl(this).Bounds;

            if (_config.HImageCount == null)
                Width  = (int)(screenBounds.Width / 1.7);

            if (_config.VImageCount == null)
                Height = (int)(screenBounds.Height / 1.7);

            if (Width > screenBounds.Width)
                Width = screenBounds.Width;

            if (Height > screenBounds.Height)
                Height = screenBounds.Height;

            CenterToScreen();

            SuspendLayout();

            InitializePictureBoxPool();

            CreateLayout(false);

            if (_currentImageIndex != null)
                SetCurrentImageIndex(_currentImageIndex.Value);

            UpdateImagesLayout(false);

            this.Cursor = Cursors.Default;

            _initialized = true;

            ResumeLayout();
        }

        /// <summary>
        /// Finds the row of the image and subtracts half the visible rows to center it, stopping at
        /// row 0. For example, image 33 with 26 columns is in row 1, and with 14 visible rows that
        /// gives 1 − 7 = −6, which becomes 0. A changed row fires ValueChanged, which refreshes
        /// through the debouncer. An unchanged row fires nothing, so the refresh is called
        /// directly.
        /// </summary>
        private void SetCurrentImageIndex(int currentImageIndex)
        {
            int lineIndex = currentImageIndex / HImageCount;

            lineIndex -= VImageCount / 2;

            if (lineIndex < 0)
                lineIndex = 0;

            if (lineIndex != CurrentLineIndex)
            {
                SetCurrentLine(lineIndex);

                return;
            }

            UpdateImagesLayout(controlLayoutRedraw: true);
        }

        private void SetCurrentLine(int lineIndex)
        {
            // ScrollBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // lineIndex must lie within the range set by UpdateScrollbar.
            scrollBarImages.Value = lineIndex;
        }

        private void scrollBarImages_ValueChanged(object sender, EventArgs e)
        {
            if (!_initialized || _ignoreScrollValueChanging)
                return;

            _debouncedImagesLayoutUpdater.Launch();
        }

        /// <summary>
        /// Resizes made before initialization, including those in Window_Shown, are skipped because
        /// Window_Shown builds the layout itself.
        /// </summary>
        private void panelImageList_Resize(object sender, EventArgs e)
        {
            if (!_initialized)
                return;

            _debouncedLayoutCreator?.Launch();
        }

        /// <summary>
        /// Boxes start hidden and get their Tag and image from SetImage. Only visible boxes, which
        /// always hold an int Tag, can be clicked.
        /// </summary>
        private PictureBox CreatePictureBox()
        {
            var pb = new PictureBox
            {
                Size = _config.ImageSize,
                Visible = false,
                Cursor = Cursors.Hand,
            };

            pb.Click += (sender, _) =>
            {
                PickImage((int)((PictureBox)sender).Tag);
            };

            pb.MouseEnter += (sender, _) =>
            {
                HighlightImage((PictureBox)sender);
            };

            return pb;
        }

        private void InitializePictureBoxPool()
        {
            _pictureBoxPool = new(LayoutImageCount);

            for (int n = 0; n < LayoutImageCount; n++)
                _pictureBoxPool.Add(CreatePictureBox());

            _pictureBoxPoolIndex = 0;
        }

        /// <summary>
        /// Hands out pooled boxes in order and grows the pool when a layout needs more cells than
        /// it holds.
        /// </summary>
        private PictureBox GetPooledPictureBox()
        {
            if (_pictureBoxPoolIndex < _pictureBoxPool.Count)
                return _pictureBoxPool[_pictureBoxPoolIndex++];

            var pb = CreatePictureBox();

            _pictureBoxPool.Add(pb);
            _pictureBoxPoolIndex++;

            return pb;
        }

        /// <summary>
        /// Returns false when minimized or when the grid shape is unchanged. The pixels left over
        /// beyond whole cells are spread as gaps after each cell, rounded. For example, a 950-pixel
        /// height with 64-pixel images gives 14 rows, 54 spare pixels and a 4-pixel gap, so the
        /// rows sit 68 pixels apart. Labels and picture rows use the same top formula so that row
        /// numbers line up with their rows. A return of true tells the caller to scroll again.
        /// </summary>
        private bool CreateLayout(bool controlLayoutRedraw = true)
        {
            if (WindowState == FormWindowState.Minimized)
                return false;

            // Skips the rebuild when the column and row counts are unchanged, even if the panel
            // size changed.
            if (LayoutImageCount == _prevLayoutImageCount && HImageCount == _prevHImageCount)
                return false;

            _pictureBoxPoolIndex = 0;

            _highlighter.Visible = false;

            int hOffsetFull = panelImageList.Width - HImageCount * _config.ImageSize.Width;
            int vOffsetFull = panelImageList.Height - VImageCount * _config.ImageSize.Height;

            int hImageOffset = (int)Math.Round((double)hOffsetFull / HImageCount);
            int vImageOffset = (int)Math.Round((double)vOffsetFull / VImageCount);

            this.Cursor = Cursors.WaitCursor;

            BeginControlUpdate(this);

            UpdateLabels(VImageCount, layoutLineIndex =>
                layoutLineIndex * _config.ImageSize.Height +
                vImageOffset * layoutLineIndex
            );

            UpdatePictureBoxes(HImageCount, VImageCount, hImageOffset, layoutImageIndex =>
                layoutImageIndex * _config.ImageSize.Height +
                vImageOffset * layoutImageIndex
            );

            UpdateScrollbar(VImageCount, HImageCount);

            _prevLayoutImageCount = LayoutImageCount;
            _prevHImageCount = HImageCount;

            EndControlUpdate(this);

            this.Cursor = Cursors.Default;

            return true;
        }

        /// <summary>
        /// Builds a fresh set of labels on each rebuild, one per visible row, hidden until
        /// SetLineIndexText fills them. SetLineIndexText finds them by position, which relies on
        /// the order in which they are added.
        /// </summary>
        private void UpdateLabels(int vImageCount, Func<int, int> calculateTop)
        {
            BeginControlUpdate(panelLineIndex);

            var controls = new List<Control>();

            for (int i = 0; i < vImageCount; i++)
            {
                var label = new Label
                {
                    Left = 0,
                    Top = calculateTop(i),
                    Size = _config.ImageSize,

                    TextAlign   = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Visible     = false,
                };

                controls.Add(label);
            }

            panelLineIndex.Controls.Clear();
            panelLineIndex.Controls.AddRange(controls.ToArray());

            EndControlUpdate(panelLineIndex);
        }

        /// <summary>
        /// Clearing the panel also removes the highlighter, so it is appended again last. The boxes
        /// stay hidden until UpdateImagesLayout assigns images.
        /// </summary>
        private void UpdatePictureBoxes(int hImageCount, int vImageCount, int hImageOffset, Func<int, int> calculateTop)
        {
            BeginControlUpdate(panelImageList);

            panelImageList.Controls.Clear();

            _pictureBoxes = new(LayoutImageCount);

            for (int vIndex = 0; vIndex < vImageCount; vIndex++)
            {
                int top = calculateTop(vIndex);

                for (int hIndex = 0; hIndex < hImageCount; hIndex++)
                {
                    var pictureBox = GetPooledPictureBox();

                    pictureBox.Left = hIndex * _config.ImageSize.Width + hImageOffset * hIndex;
                    pictureBox.Top  = top;

                    pictureBox.Visible = false;

                    _pictureBoxes.Add(pictureBox);
                }
            }

            panelImageList.Controls.AddRange(_pictureBoxes.Cast<Control>().Append(_highlighter).ToArray());

            EndControlUpdate(panelImageList);
        }

        /// <summary>
        /// LargeChange equals the visible rows, so a page click moves one screen. Maximum is the
        /// last row index: 68131 images in 26 columns give 2620, and that row holds the remaining
        /// 11 images.
        /// </summary>
        private void UpdateScrollbar(int vImageCount, int hImageCount)
        {
            _ignoreScrollValueChanging = true;

            scrollBarImages.LargeChange = vImageCount;
            scrollBarImages.Maximum = _config.TotalImageCount / hImageCount;

            _ignoreScrollValueChanging = false;
        }

        private PictureBox CreateHighlighter()
        {
            // A white bar as wide as an image and a tenth of its height, for example 6 pixels for
            // a 64-pixel image.
            var size = new Size(_config.ImageSize.Width, (_config.ImageSize.Height / 10));

            return new PictureBox
            {
                Image  = CustomDrawer.CreateRectangle(size, Color.White),
                Size   = size,
                Cursor = Cursors.Hand,
                Visible = false,
            };
        }

        /// <summary>
        /// Places the bar along the bottom edge of the hovered box. BringToFront puts it above the
        /// box in z-order. It stays until another box is entered or a rebuild hides it.
        /// </summary>
        private void HighlightImage(PictureBox pictureBox)
        {
            _highlighter.Left = pictureBox.Left;
            _highlighter.Top = pictureBox.Top + pictureBox.Height - _highlighter.Height;
            _highlighter.Visible = true;
            _highlighter.BringToFront();
        }

        private void PickImage(int imageIndex)
        {
            // Callers read ResultImageIndex after the dialog returns OK.
            ResultImageIndex = imageIndex;

            DialogResult = DialogResult.OK;

            Close();
        }

        /// <summary>
        /// A stale grid, for example after a resize that the layout debouncer has not yet handled,
        /// is rebuilt at once and the pending rebuild is cancelled. The image refresh then happens
        /// through SetCurrentImageIndex. Otherwise each visible row gets its row number, and cell i
        /// gets image FirstImageIndex + i. Cells past the total are hidden; at row 2620 with 26
        /// columns, only cells 0 to 10 show images 68120 to 68130.
        /// </summary>
        private void UpdateImagesLayout(bool controlLayoutRedraw = true)
        {
            if (IsLayoutOutdated)
            {
                _debouncedLayoutCreator.CancelSchedule();

                CreateLayout();

                SetCurrentImageIndex(FirstImageIndex);

                return;
            }

            SuspendLayout();

            for (int i = 0; i < VImageCount; i++)
            {
                int index = CurrentLineIndex + i;

                SetLineIndexText(i, index);
            }

            BeginControlUpdate(panelImageList);

            FirstImageIndex = CurrentLineIndex * HImageCount;

            for (int i = 0; i < LayoutImageCount; i++)
            {
                int imageIndex = FirstImageIndex + i;

                SetImage(i, imageIndex, imageIndex < _config.TotalImageCount);
            }

            EndControlUpdate(panelImageList);

            ResumeLayout();
        }

        private void SetLineIndexText(int layoutLabelIndex, int lineIndex)
        {
            var label = (Label)panelLineIndex.Controls[layoutLabelIndex];

            // The font shrinks as digits are added. For 64-pixel images, "5" gets 21.3 / (2 / 3.5)
            // ≈ 37.3 points and "2620" gets 21.3 / (5 / 3.5) ≈ 14.9 points.
            float fontSize =
                _config.ImageSize.Height /
                3f /
                ((lineIndex.ToString().Length + 1) / 3.5f);

            label.Font = new Font("Segoe UI", fontSize);
            label.Text = lineIndex.ToString();
            label.Visible = true;
        }

        private void SetImage(int layoutImageIndex, int imageIndex, bool visible)
        {
            var pb = _pictureBoxes[layoutImageIndex];

            if (visible)
            {
                pb.Tag   = imageIndex;
                pb.Image = GetImage(imageIndex);

                pb.Visible = true;
            }
            else
            {
                // Clearing Tag together with hiding the box keeps the click handler's cast limited
                // to visible boxes.
                pb.Tag = null;
                pb.Visible = false;
            }
        }

        private Image GetImage(int index)
        {
            // The getter runs on every refresh. For the current index, HighlightImage returns a
            // new overlaid copy each time.
            var image = _config.ImageGetter(index);

            if (index == _currentImageIndex)
                image = CustomDrawer.HighlightImage(image);

            return image;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Escape also ends up here, because the form's CancelButton is this button.
            DialogResult = DialogResult.Cancel;

            Close();
        }

        /// <summary>
        /// The Win32 message that turns a window's redrawing off when wParam is 0 and on when it is
        /// 1.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;

        public static void BeginControlUpdate(Control control)
        {
            // Deliver a SetRedraw message to an edit windows's native (HWND) handle.

            Message msgSuspendSetRedraw = Message.Create(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            // Reading Handle creates the native window if it does not exist yet. Calls are not
            // counted: one End re-enables redrawing even if an outer Begin on a parent is still
            // active.
            NativeWindow window = NativeWindow.FromHandle(control.Handle);
            window.DefWndProc(ref msgSuspendSetRedraw);
        }

        public static void EndControlUpdate(Control control)
        {
            // Deliver a SetRedraw message to an edit windows's native (HWND) handle.

            var wparam = new IntPtr(1);

            // A wParam of 1 turns drawing back on.
            Message msgResumeSetRedraw = Message.Create(control.Handle, WM_SETREDRAW, wparam, IntPtr.Zero);
            NativeWindow window = NativeWindow.FromHandle(control.Handle);
            window.DefWndProc(ref msgResumeSetRedraw);

            // Repaint the control when each update is resumed.

            control.Invalidate();
            // Changes made while redrawing was off were never painted, so the repaint is forced
            // here instead of waiting for later paint messages.
            control.Refresh();
        }

        private void FastImageSelectorWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Bumps the debouncer version, so a refresh still scheduled does nothing after the
            // window closes.
            _debouncedImagesLayoutUpdater?.Dispose();
        }
    }
}
