/*
 * Declares the user32 and kernel32 functions for installing, chaining and removing Windows hooks,
 * the callback delegate a hook calls, and the hook-type codes passed to SetWindowsHookEx.
 */
using System;
using System.Runtime.InteropServices;

namespace NpcGenDataEditor;

internal static class API
{
    // https://www.pinvoke.net/default.aspx/user32/SetWindowsHookEx.html
    public delegate IntPtr HookProc(int nCode, IntPtr wParam, [In] IntPtr lParam);

    /// <summary>
    /// A hook callback normally returns this call's result so that hooks installed later still
    /// receive the event.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, [In] IntPtr lParam);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(HookType hookType, HookProc lpfn, IntPtr hMod, int dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);
    /// <summary>
    /// Passing null returns the handle of the executable that started the process.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr GetModuleHandle(string lpModuleName);

    /// <summary>
    /// The values match the WH_* constants that SetWindowsHookEx expects.
    /// </summary>
    public enum HookType
    {
        WH_JOURNALRECORD = 0,
        WH_JOURNALPLAYBACK = 1,
        WH_KEYBOARD = 2,
        WH_GETMESSAGE = 3,
        WH_CALLWNDPROC = 4,
        WH_CBT = 5,
        WH_SYSMSGFILTER = 6,
        WH_MOUSE = 7,
        WH_HARDWARE = 8,
        WH_DEBUG = 9,
        WH_SHELL = 10,
        WH_FOREGROUNDIDLE = 11,
        WH_CALLWNDPROCRET = 12,
        WH_KEYBOARD_LL = 13,
        WH_MOUSE_LL = 14
    }
}
