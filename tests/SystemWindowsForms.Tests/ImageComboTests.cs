using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ImageComboTests
{
    [Fact]
    public void OpenListReportsHighlightedEntry_CloseReportsNone()
    {
        List<string> opened = null, closed = null;
        var thread = new Thread(() =>
        {
            var images = new ImageList { ImageSize = new Size(16, 16) };
            images.Images.Add(new Bitmap(16, 16));
            var combo = new ImageCombo { ImageList = images, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.Add(new ImageComboItem { ItemText = "image", ImageIndex = 0 });
            combo.Items.Add(new ImageComboItem { ItemText = "no image", Indicate = true });
            combo.Items.Add("plain");
            combo.SelectedIndex = 1;
            var events = new List<string>();
            combo.PopupItemSelectionChanged += (_, e) => events.Add(e.ItemIndex + "/" + e.IsSelected);
            using (var form = new Form())
            {
                form.Controls.Add(combo);
                var step = 0;
                var timer = new System.Windows.Forms.Timer { Interval = 300 };
                timer.Tick += (_, _) =>
                {
                    switch (step++)
                    {
                        case 0: events.Clear(); combo.DroppedDown = true; break;
                        case 1: opened = new List<string>(events); events.Clear(); combo.DroppedDown = false; break;
                        default: timer.Stop(); closed = new List<string>(events); form.Close(); break;
                    }
                };
                form.Shown += (_, _) => timer.Start();
                Application.Run(form);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "form did not close");
        Assert.Contains("1/True", opened);
        Assert.DoesNotContain("0/True", opened);
        Assert.Equal("-1/False", closed[0]);
    }
}
