using System;
using System.Runtime.InteropServices;

namespace UdE
{
    internal static class Module1
    {
        // Re-entrancy guards of GetElementsWindowHandleSafe and TryShowTaskToolTip.
        internal static bool gh;
        internal static bool gq;

        // Window messages of the elements editor's bridge (WM_APP range); the editor side uses
        // the same values.
        internal const int cr = 0x8001;  // bridge probe
        internal const int fl = 0x8002;  // version probe
        internal const int fe = 0x8003;  // icon revision
        internal const int di = 0x8004;  // item name by type/id
        internal const int cz = 0x8005;  // item names, many ids
        internal const int gl = 0x8006;  // class name
        internal const int es = 0x8007;  // tooltip owner
        internal const int eh = 0x8008;  // tooltip by type/id
        internal const int cj = 0x8009;  // tooltip by list/index
        internal const int ch = 0x800A;  // hide tooltip
        internal const int TaskToolTipV2 = 0x800B;
        internal const int TaskToolTipLegacy = 0x800C;
        internal const int ez = 0x800D;  // select item by list/index
        internal const int bi = 0x800E;  // select item by type/id
        internal const int da = 0x800F;  // select item by list/index, synchronous
        internal const int dg = 0x8010;  // select field
        internal const int cb = 0x8011;  // copy octets to clipboard
        internal const int cd = 0x8012;  // octets
        internal const int bv = 0x8013;  // open file
        internal const int co = 0x8014;  // background message
        internal const int de = 0x8015;  // set setting
        internal const int ef = 0x8016;  // create select-item dialog
        internal const int bq = 0x8017;  // select-item dialog, single
        internal const int gb = 0x8018;  // select-item dialog, multi
        internal const int ej = 0x8019;  // destroy select-item dialog
        internal const int bn = 0x801A;  // item bridge header size
        internal const int fg = 0x801B;  // icon size
        internal const int fd = 0x801C;  // item, native transport
        internal const int fb = 0x801D;  // item, legacy transport
        internal const int du = 0x801E;  // GShop editor
        internal const int bl = 0x801F;  // NPCGen editor
        internal const int dx = 0x8020;  // pck protector
        internal const int cf = 0x8021;  // bring forward
        internal const int bj = 0x8022;  // export to table

        // Shared maps of the item bridge and the task tooltips.
        internal const string ItemNativeMapName = "PRISAREN_GetItemByID_Native";
        internal const string ItemLegacyMapName = "PRISAREN_GetItemByID";
        internal const string TaskToolTipV2MapName = "PRISAREN_TaskToolTip_V2";
        internal const string TaskToolTipLegacyMapName = "PRISAREN_TaskToolTip";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr OpenFileMapping(int dwDesiredAccess, int bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, int dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        internal static extern void Sleep(uint dwMilliseconds);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32.dll")]
        internal static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam, int fuFlags, int uTimeout, ref IntPtr lpdwResult);

        [DllImport("shell32.dll")]
        internal static extern bool IsUserAnAdmin();

        [DllImport("shell32.dll")]
        internal static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
