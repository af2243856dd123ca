using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FastImageSelector;
using Xunit;

public class PickerTests
{
    // Opens the picker (64x64 cells, 10x5 grid asked, image 5 current, so line 0 is in view), lets the debounced layout run,
    // then hands the shown window to act.
    static (DialogResult, int) Pick(Action<FastImageSelectorWindow> act)
    {
        (DialogResult, int) result = default;
        Exception error = null;
        var thread = new Thread(() =>
        {
            var size = new Size(64, 64);
            var config = new ImageSelectorConfig(size, 500, 10, 5, i => new Bitmap(size.Width, size.Height));
            using (var window = new FastImageSelectorWindow(config, 5))
            {
                var timer = new System.Windows.Forms.Timer { Interval = 500 };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    try { act(window); }
                    catch (Exception e) { error = e; window.Close(); }
                };
                window.Shown += (_, _) => timer.Start();
                result = (window.ShowDialog(), window.ResultImageIndex);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "picker did not close");
        if (error != null) throw new Exception("in the picker", error);
        return result;
    }

    [Fact]
    public void FirstColumnIsReachable_ClickPicks_EscapeCancels()
    {
        var picked = Pick(window =>
        {
            var cell = window.Controls.Cast<Control>().Single().Controls.Cast<Control>()
                .SelectMany(c => c.Controls.OfType<PictureBox>())
                .Single(p => p.Visible && p.Tag is int i && i == 0);
            Assert.True(cell.Left < 64, "image 0 is not in the first column");
            // Hit-test from the form down, as a mouse click would: the cell must be on top.
            var point = cell.PointToScreen(new Point(cell.Width / 2, cell.Height / 2));
            Control hit = window, child;
            while ((child = hit.GetChildAtPoint(hit.PointToClient(point))) != null)
                hit = child;
            Assert.Same(cell, hit);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(hit, new object[] { EventArgs.Empty });
        });
        Assert.Equal((DialogResult.OK, 0), picked);

        var cancelled = Pick(window =>
        {
            // ESC as the message loop delivers it to the focused control.
            var message = Message.Create(window.ActiveControl.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            window.ActiveControl.PreProcessMessage(ref message);
        });
        Assert.Equal((DialogResult.Cancel, -1), cancelled);
    }

    [Fact]
    public void ResizeToSameCellCountOtherShape_RebuildsGrid()
    {
        Pick(window =>
        {
            // 3 columns by 2 rows, then 2 by 3: the same 6 cells in another shape (81 = line numbers + scrollbar).
            foreach (var (columns, rows) in new[] { (3, 2), (2, 3) })
            {
                window.ClientSize = new Size(columns * 64 + 81 + 8, rows * 64 + 8);
                for (int n = 0; n < 30; n++) { Application.DoEvents(); Thread.Sleep(20); }
            }
            var panels = window.Controls.Cast<Control>().Single().Controls.Cast<Control>().ToList();
            Assert.Equal((2, 3), (window.HImageCount, window.VImageCount));
            Assert.Equal(3, panels.Sum(p => p.Controls.OfType<Label>().Count()));
            var third = panels.SelectMany(p => p.Controls.OfType<PictureBox>())
                .Single(p => p.Visible && p.Tag is int i && i == window.FirstImageIndex + 2);
            Assert.True(third.Left < 64 && third.Top >= 64, "the third image is not at the start of the second line");
            window.Close();
        });
    }
}
