/*
 * Stops mouse-wheel messages from changing values in NumericUpDown controls and closed ComboBox
 * controls, and scrolls the nearest scrollable ancestor instead. PreFilterMessage checks three
 * candidates: the window the message was sent to, the window under the cursor and the focused
 * window. If any of them lies inside such an editor, the wheel is forwarded and the original
 * message is swallowed. An open dropdown list keeps its wheel. Forwarding either moves an
 * AutoScroll container's vertical scrollbar directly or resends WM_MOUSEWHEEL to a grid, list or
 * tree.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NpcGenDataEditor;

/// <summary>
/// Intercepts WM_MOUSEWHEEL for value editors (ComboBox / NumericUpDown family)
/// before the child control sees it, and forwards the wheel to the nearest
/// ancestor scroll host (DataGridView, scrollable panel, ListBox…).
/// </summary>
public sealed class WheelSafeScrollFilter : IMessageFilter
{
    public const int WmMouseWheel = 0x020A;
    /// <summary>
    /// Asks a native combo box whether its list is open; a nonzero result means it is.
    /// </summary>
    const int CbGetDroppedState = 0x0157;

    [DllImport("user32.dll")]
    static extern IntPtr WindowFromPoint(Point pt);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern bool IsWindowEnabled(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern IntPtr GetFocus();

    public bool PreFilterMessage(ref Message m)
    {
        // Returning false lets the message be dispatched normally.
        if (m.Msg != WmMouseWheel)
            return false;

        // The handle may belong to a native child window, such as a ComboBox's edit box, so
        // FromChildHandle maps it to the owning control.
        var directTarget = Control.FromHandle(m.HWnd) ?? Control.FromChildHandle(m.HWnd);
        var underCursor = ControlFromWheelPoint(m.LParam);
        var focused = Control.FromHandle(GetFocus()) ?? Control.FromChildHandle(GetFocus());

        bool directProtected = ShouldProtectValueControl(directTarget, out var directProt);
        bool cursorProtected = ShouldProtectValueControl(underCursor, out var cursorProt);
        bool focusProtected = ShouldProtectValueControl(focused, out var focusProt);

        // This is checked before protection, so an open list scrolls its own items.
        if (IsOpenComboWheelTarget(directTarget) || IsOpenComboWheelTarget(underCursor))
            return false;

        if (!directProtected && !cursorProtected && !focusProtected)
            return false;

        var prot = directProt ?? cursorProt ?? focusProt;
        // The control under the cursor is preferred, so whatever the user points at scrolls. If a
        // NumericUpDown has focus while the cursor is over a grid, focusProtected is true and the
        // grid scrolls.
        var scrollTarget = underCursor ?? directTarget ?? prot;

        if (!TryForwardWheelToScrollHost(scrollTarget, m))
        {
            // If nothing scrolls from the target's ancestors, the protected editor's own ancestors
            // are tried.
            if (!ReferenceEquals(scrollTarget, prot))
                TryForwardWheelToScrollHost(prot, m);
        }

        // The message is swallowed even when no host was found, so the editor's value never
        // changes from the wheel.
        return true;
    }

    /// <summary>Opened combo dropdown list must keep receiving the wheel.</summary>
    static bool IsOpenComboWheelTarget(Control? c)
    {
        if (c == null)
            return false;
        var combo = FindAncestor<ComboBox>(c);
        return combo != null && IsComboDroppedDown(combo);
    }

    /// <summary>
    /// True when the wheel belongs to ComboBox / NumericUpDown editing, not to
    /// an outer DataGridView / ListView / panel scroll.
    /// </summary>
    public static bool ShouldProtectValueControl(Control? underCursor, out Control? protectedControl)
    {
        protectedControl = null;
        if (underCursor == null)
            return false;

        var num = FindAncestor<NumericUpDown>(underCursor);
        if (num != null)
        {
            protectedControl = num;
            return true;
        }

        // Do not touch an open ComboBox drop-down (may belong to another form owner).
        var combo = FindAncestor<ComboBox>(underCursor);
        if (combo != null)
        {
            if (IsComboDroppedDown(combo))
                return false;
            protectedControl = combo;
            return true;
        }

        return false;
    }

    /// <summary>True when the wheel cursor is over a value editor (combo / numeric).</summary>
    public static bool IsWithinProtectedValueControl(Control? c)
    {
        return ShouldProtectValueControl(c, out _);
    }

    public static bool IsComboDroppedDown(ComboBox? combo)
    {
        if (combo == null || !combo.IsHandleCreated)
            return false;
        if (combo.DroppedDown)
            return true;
        // If the DroppedDown property is false, the native control is asked directly; either
        // answer being open counts.
        return SendMessage(combo.Handle, CbGetDroppedState, IntPtr.Zero, IntPtr.Zero) != IntPtr.Zero;
    }

    /// <summary>Prefer grids/lists, then ScrollableControl hosts (AutoScroll or scrolling panels).</summary>
    public static Control? FindScrollHost(Control? from)
    {
        // A panel under the cursor is not taken itself; only grids, lists and trees are, and the
        // search otherwise starts at the parent.
        if (from is DataGridView or ListBox or TreeView or ListView)
            return from;

        for (var p = from?.Parent; p != null; p = p.Parent)
        {
            // NumericUpDown derives from ScrollableControl, so editors are skipped to keep them
            // from being picked as the host.
            if (p is NumericUpDown or ComboBox)
                continue;

            if (p is DataGridView)
                return p;
            if (p is ListBox or TreeView or ListView)
                return p;
            if (p is ScrollableControl sc)
            {
                if (sc.AutoScroll || sc.VerticalScroll.Visible || sc.HorizontalScroll.Visible
                    || sc.VerticalScroll.Maximum > 0 || sc.HorizontalScroll.Maximum > 0)
                    return sc;
            }
        }
        return null;
    }

    /// <summary>Forward to grid/list or the nearest scrollable host.</summary>
    public static bool TryForwardWheelToScrollHost(Control? from, Message original)
    {
        var host = FindScrollHost(from);
        // Returning false lets PreFilterMessage try the fallback control.
        if (host == null || !host.IsHandleCreated || !IsWindowEnabled(host.Handle))
            return false;

        if (host is ScrollableControl sc && sc.AutoScroll)
        {
            int delta = WheelDelta(original.WParam);
            int lines = SystemInformation.MouseWheelScrollLines;
            if (lines <= 0)
                lines = 3;
            int step = Math.Max(1, sc.VerticalScroll.SmallChange) * lines;
            if (delta == 0)
                return true;

            // Positive delta scrolls up. With delta 120, three lines and SmallChange 10, the step
            // is 30 and Value drops by 30; delta -240 raises it by 60.
            int next = sc.VerticalScroll.Value - Math.Sign(delta) * step * Math.Max(1, Math.Abs(delta) / 120);
            // This is the largest Value at which a full page is still shown: Maximum 500 and
            // LargeChange 200 give 301.
            int max = sc.VerticalScroll.Maximum - sc.VerticalScroll.LargeChange + 1;
            if (max < sc.VerticalScroll.Minimum)
                max = sc.VerticalScroll.Minimum;
            if (next < sc.VerticalScroll.Minimum)
                next = sc.VerticalScroll.Minimum;
            if (next > max)
                next = max;
            if (next != sc.VerticalScroll.Value)
                sc.VerticalScroll.Value = next;
            // Re-lays out the container so that its children follow the new scroll position.
            sc.PerformLayout();
            return true;
        }

        // Grids, lists and trees get the original parameters and scroll using their own wheel
        // handling.
        SendMessage(host.Handle, WmMouseWheel, original.WParam, original.LParam);
        return true;
    }

    public static int WheelDelta(IntPtr wParam)
    {
        // The delta is the signed high word of wParam, so 0xFF88 becomes -120.
        return unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
    }

    static Control? ControlFromWheelPoint(IntPtr lParam)
    {
        // lParam holds screen coordinates, x in the low word and y in the high word, and both are
        // signed so that positions on monitors left of or above the primary one stay negative.
        int v = unchecked((int)lParam.ToInt64());
        short x = unchecked((short)(v & 0xFFFF));
        short y = unchecked((short)((v >> 16) & 0xFFFF));
        var hwnd = WindowFromPoint(new Point(x, y));
        if (hwnd == IntPtr.Zero)
            return null;
        return Control.FromHandle(hwnd) ?? Control.FromChildHandle(hwnd);
    }

    internal static T? FindAncestor<T>(Control? start) where T : Control
    {
        // The walk includes the start control itself.
        for (var c = start; c != null; c = c.Parent)
        {
            if (c is T hit)
                return hit;
        }
        return null;
    }
}
