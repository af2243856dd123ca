/*
 * Shows rows from caller-supplied delegates in a virtual details ListView. Bind stores a row-count
 * function and a per-row value function, and RetrieveItem builds a ListViewItem only when the
 * control asks for a row, keeping just the last one built. RefreshCount, RefreshRow and ClearItems
 * drop that single cached item before the control asks again, so old text, colour or image is not
 * shown for changed data. WndProc answers the UI Automation root request with zero and draws
 * EmptyMessage over an empty list.
 */
#nullable enable
#pragma warning disable CS8618

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NpcGenDataEditor;

/// <summary>
/// Fast fixed-schema virtual ListView; row data comes from bound delegates.
/// The AccessibleObject is compact so Win32 can retain its fast non-UIA
/// ListView implementation.
/// </summary>
public sealed class NpcgenListView : ListView {
    const int WM_PAINT = 0x000F;
    const int WM_GETOBJECT = 0x003D;
    const int UiaRootObjectId = -25;

    /// <summary>
    /// Single-entry cache, valid only for _cachedIndex; anything that changes row data must call
    /// ResetCachedItem first or the old item is handed back.
    /// </summary>
    ListViewItem? _cachedItem;
    internal Func<int, Color>? RowColor;
    internal Func<int, int>? RowImage;
    internal string? EmptyMessage;
    Func<int> _count = () => 0;
    Func<int, object[]> _values = _ => Array.Empty<object>();

    public NpcgenListView() {
        View = View.Details;
        VirtualMode = true;
        FullRowSelect = true;
        HideSelection = false;
        HeaderStyle = ColumnHeaderStyle.Nonclickable;
        DoubleBuffered = true;
        RetrieveVirtualItem += RetrieveItem;
        // A cache hint from the control only clears the single cached item; no range of rows is
        // built ahead of time.
        CacheVirtualItems += (_, _) => ResetCachedItem();
    }

    internal void Bind(Func<int> rowCount, Func<int, object[]> rowValues) {
        _count = rowCount ?? throw new ArgumentNullException(nameof(rowCount));
        _values = rowValues ?? throw new ArgumentNullException(nameof(rowValues));
        // Sets VirtualListSize from the new count right away, so binding alone makes the rows
        // appear.
        RefreshCount();
    }

    /// <summary>
    /// Calls the value delegate again instead of using the cached item; a column past the end of
    /// the array throws.
    /// </summary>
    public object ValueAt(int row, int column) => _values(row)[column];

    public void RefreshCount() {
        ResetCachedItem();
        VirtualListSize = _count();
        // Focus moves to row 0 only when the handle exists, rows exist and nothing is focused,
        // e.g. going from 0 to 5 rows with no focus selects row 0.
        if (IsHandleCreated && VirtualListSize > 0 && CurrentIndex < 0) {
            FocusRow(0);
        }
        Invalidate();
    }

    public void ClearItems() {
        ResetCachedItem();
        VirtualListSize = 0;
    }

    public void RefreshRow(int index) {
        ResetCachedItem();
        if (index >= 0 && index < VirtualListSize) RedrawItems(index, index, true);
    }

    /// <summary>Selects and focuses a single row and scrolls it into view.</summary>
    public void FocusRow(int index) {
        if (index < 0 || index >= VirtualListSize) return;
        // Clearing first leaves exactly one selected row even when several were selected before.
        SelectedIndices.Clear();
        Items[index].Focused = true;
        Items[index].Selected = true;
        EnsureVisible(index);
    }

    public int CurrentIndex => FocusedItem?.Index ?? -1;

    void ResetCachedItem() {
        _cachedIndex = -1;
        _cachedItem = null;
    }

    int _cachedIndex = -1;

    void RetrieveItem(object? sender, RetrieveVirtualItemEventArgs e) {
        // The live count can be smaller than VirtualListSize until RefreshCount runs; those rows
        // get a blank item and the value delegate is not called.
        if (e.ItemIndex < 0 || e.ItemIndex >= _count()) { e.Item = new ListViewItem(""); return; }
        if (_cachedIndex != e.ItemIndex) {
            // Convert.ToString gives an empty string for null values; columns follow the order of
            // the delegate's array.
            _cachedItem = new ListViewItem(_values(e.ItemIndex).Select(v => Convert.ToString(v)).ToArray());
            // Colour and image come from optional delegates; when unset the item keeps the
            // ListViewItem defaults.
            if (RowColor != null) {
                _cachedItem.ForeColor = RowColor(e.ItemIndex);
            }
            if (RowImage != null) {
                _cachedItem.ImageIndex = RowImage(e.ItemIndex);
            }
            _cachedIndex = e.ItemIndex;
        }
        e.Item = _cachedItem;
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new CompactAccessibleObject(this);

    sealed class CompactAccessibleObject : ControlAccessibleObject {
        public CompactAccessibleObject(Control owner) : base(owner) { }
        /// <summary>
        /// Reporting no children stops accessibility clients from walking every virtual row.
        /// </summary>
        public override int GetChildCount() => 0;
        public override AccessibleObject? GetChild(int index) => null;
    }

    /// <summary>
    /// Declines the UI Automation root-object request so Win32 keeps its fast
    /// non-UIA ListView implementation, and paints EmptyMessage when the list is empty.
    /// </summary>
    protected override void WndProc(ref Message m) {
        // Only handled in virtual mode; a zero result tells Windows that no UI Automation provider
        // is offered.
        if (VirtualMode && m.Msg == WM_GETOBJECT && m.LParam == (IntPtr)UiaRootObjectId) {
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        // An empty list shows its message centred below the header area.
        if (m.Msg == WM_PAINT && VirtualListSize == 0 && !string.IsNullOrEmpty(EmptyMessage)) {
            using var g = Graphics.FromHwnd(Handle);
            // The text starts at least 32 px down, or a font height plus 16 for larger fonts: a 15
            // px font gives 32, a 20 px font gives 36.
            int topInset = Math.Max(32, Font.Height + 16);
            // Both sizes are clamped at zero so a very small client area gives an empty rectangle
            // rather than a negative one.
            var area = new Rectangle(8, topInset, Math.Max(0, ClientSize.Width - 16),
                Math.Max(0, ClientSize.Height - topInset));
            TextRenderer.DrawText(g, EmptyMessage, Font, area, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
