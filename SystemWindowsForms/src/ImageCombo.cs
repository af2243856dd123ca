/*
 * An owner-drawn combo box that paints each entry as an optional image from its image list
 * followed by text, and reports which entry the dropdown draws as selected. Every item paint
 * raises PopupItemSelectionChanged with the drawn index and whether it is drawn selected, and the
 * selected index is kept in SelectedIndexPopup. Closing the dropdown resets that index to -1 and
 * raises the event with -1. The dropdown list's window handle is taken from the color message that
 * list sends to the combo.
 */
using System.Drawing;

namespace System.Windows.Forms
{
    public class PopupItemSelectionChangedEventArgs
    {
        public int ItemIndex { get; private set; }
        public bool IsSelected { get; private set; }

        public PopupItemSelectionChangedEventArgs(int ItemIndex, bool IsSelected)
        {
            this.ItemIndex = ItemIndex;
            this.IsSelected = IsSelected;
        }
    }

    public class ImageCombo : ComboBox
    {
        public delegate void PopupItemSelectionChangedHandler(object sender, PopupItemSelectionChangedEventArgs e);

        public event PopupItemSelectionChangedHandler PopupItemSelectionChanged;

        protected virtual void OnPopupItemSelectionChanged(int ItemIndex, bool IsSelected)
        {
            this.PopupItemSelectionChanged?.Invoke(this, new PopupItemSelectionChangedEventArgs(ItemIndex, IsSelected));
        }

        public IntPtr ListBoxHandle { get; private set; }

        private ImageList lstImages = new ImageList();

        /// <summary>
        /// -1 means no entry has been drawn selected since the dropdown last closed.
        /// </summary>
        public int SelectedIndexPopup { get; set; } = -1;

        private const int WM_CTLCOLORLISTBOX = 308;

        public ImageCombo()
        {
            // Owner-draw fixed makes the base class call OnDrawItem for each entry at one uniform
            // height; without it none of the custom painting runs.
            base.DrawMode = DrawMode.OwnerDrawFixed;
        }

        public ImageList ImageList
        {
            get
            {
                return lstImages;
            }

            set
            {
                lstImages = value;
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            e.DrawFocusRectangle();
            using (var brush = new SolidBrush(e.ForeColor))
            {
                // A negative index is drawn with no item, so the control's Text is painted
                // instead, shifted one image width so it lines up with item text.
                if (e.Index < 0)
                    e.Graphics.DrawString(Text, e.Font, brush, e.Bounds.Left + lstImages.ImageSize.Width, e.Bounds.Top);
                else if (Items[e.Index].GetType() == typeof(ImageComboItem))
                {
                    var item = (ImageComboItem)Items[e.Index];
                    // A Transparent item color means no color of its own, so the default
                    // foreground from the draw arguments is used.
                    var itemColor = item.ForeColor != Color.FromKnownColor(KnownColor.Transparent) ? item.ForeColor : e.ForeColor;
                    var itemFont = item.Indicate ? new Font(e.Font, FontStyle.Bold) : e.Font;
                    using (var itemBrush = new SolidBrush(itemColor))
                    {
                        // With ImageIndex -1 no image is drawn, but the text still starts one
                        // image width in, so all rows align.
                        if (item.ImageIndex != -1)
                        {
                            ImageList.Draw(e.Graphics, e.Bounds.Left, e.Bounds.Top, item.ImageIndex);
                            e.Graphics.DrawString(item.ItemText, itemFont, itemBrush, e.Bounds.Left + lstImages.ImageSize.Width, e.Bounds.Top);
                        }
                        else
                            e.Graphics.DrawString(item.ItemText, itemFont, itemBrush, e.Bounds.Left + lstImages.ImageSize.Width, e.Bounds.Top);
                    }
                }
                else
                    e.Graphics.DrawString(Items[e.Index].ToString(), e.Font, brush, e.Bounds.Left + lstImages.ImageSize.Width, e.Bounds.Top);
                // Selection is read from the draw state, so the event fires on every repaint, not
                // only on a change, and also for index -1.
                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                {
                    OnPopupItemSelectionChanged(e.Index, true);
                    SelectedIndexPopup = e.Index;
                }
                else
                    OnPopupItemSelectionChanged(e.Index, false);
            }

            base.OnDrawItem(e);
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            // Resets the popup selection so a stale index does not outlive the dropdown.
            SelectedIndexPopup = -1;
            OnPopupItemSelectionChanged(-1, false);
            base.OnDropDownClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // The lParam of this message is the handle of the list box being colored, which is the
            // dropdown list.
            if (m.Msg == WM_CTLCOLORLISTBOX)
                ListBoxHandle = m.LParam;

            base.WndProc(ref m);
        }
    }
}
