using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Hosts an ImageCombo with an ImageList and one item of each kind. With --auto it opens and
// closes the list by itself, prints what PopupItemSelectionChanged reported and exits
// (0 when the highlighted entry was reported as (index, true) and the close as (-1, false)).
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var images = new ImageList { ImageSize = new Size(16, 16) };
        foreach (var color in new[] { Color.Red, Color.Green, Color.Blue })
        {
            var bitmap = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(color);
            images.Images.Add(bitmap);
        }

        var combo = new ImageCombo { ImageList = images, DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Left = 10, Top = 10 };
        combo.Items.Add(new ImageComboItem { ItemText = "red image", ImageIndex = 0 });
        combo.Items.Add(new ImageComboItem { ItemText = "green image, bold", ImageIndex = 1, Indicate = true });
        combo.Items.Add(new ImageComboItem { ItemText = "blue image, magenta text", ImageIndex = 2, ForeColor = Color.Magenta });
        combo.Items.Add(new ImageComboItem { ItemText = "no image" });
        combo.Items.Add("plain string");
        combo.SelectedIndex = 2;

        var auto = args.Contains("--auto");
        var events = new List<string>();
        combo.PopupItemSelectionChanged += (sender, e) =>
        {
            events.Add(e.ItemIndex + "/" + e.IsSelected);
            if (!auto)
                Console.WriteLine("PopupItemSelectionChanged(" + e.ItemIndex + ", " + e.IsSelected + ")");
        };

        var form = new Form { Text = "ImageCombo example", ClientSize = new Size(280, 200) };
        form.Controls.Add(combo);

        int exitCode = 0;
        if (auto)
        {
            var step = 0;
            var timer = new Timer { Interval = 700 };
            timer.Tick += (sender, e) =>
            {
                switch (step++)
                {
                    case 0:
                        events.Clear();
                        combo.DroppedDown = true;
                        break;
                    case 1:
                        Console.WriteLine("open: SelectedIndexPopup=" + combo.SelectedIndexPopup + " events=" + string.Join(",", events));
                        if (!events.Contains(combo.SelectedIndex + "/True"))
                            exitCode = 1;
                        events.Clear();
                        combo.DroppedDown = false;
                        break;
                    default:
                        timer.Stop();
                        Console.WriteLine("closed: SelectedIndexPopup=" + combo.SelectedIndexPopup + " events=" + string.Join(",", events) + " Text=" + combo.Text);
                        if (events.FirstOrDefault() != "-1/False")
                            exitCode = 1;
                        form.Close();
                        break;
                }
            };
            form.Shown += (sender, e) => timer.Start();
        }

        Application.Run(form);
        return exitCode;
    }
}
