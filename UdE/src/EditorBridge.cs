using System;
using System.Runtime.InteropServices;

namespace UdE
{
    internal static class EditorBridge
    {
        // Re-entrancy guards of GetElementsWindowHandleSafe and TryShowTaskToolTip.
        internal static bool GettingElementsWindowHandle;
        internal static bool ShowingTaskToolTip;

        // Window messages of the elements editor's bridge (WM_APP range); the editor side uses
        // the same values.
        internal const int BridgeProbe = 0x8001;
        internal const int VersionProbe = 0x8002;
        internal const int IconRevision = 0x8003;
        internal const int ItemName = 0x8004;  // item name by type/id
        internal const int ItemNames = 0x8005;  // item names, many ids
        internal const int ClassName = 0x8006;
        internal const int ToolTipOwner = 0x8007;
        internal const int ToolTipById = 0x8008;  // tooltip by type/id
        internal const int ToolTipByIndex = 0x8009;  // tooltip by list/index
        internal const int HideToolTip = 0x800A;
        internal const int TaskToolTipV2 = 0x800B;
        internal const int TaskToolTipLegacy = 0x800C;
        internal const int SelectByIndex = 0x800D;  // select item by list/index
        internal const int SelectById = 0x800E;  // select item by type/id
        internal const int SelectByIndexSync = 0x800F;  // select item by list/index, synchronous
        internal const int SelectField = 0x8010;
        internal const int CopyOctetsToClipboard = 0x8011;
        internal const int Octets = 0x8012;
        internal const int OpenFile = 0x8013;
        internal const int BackgroundMessage = 0x8014;
        internal const int SetSetting = 0x8015;
        internal const int CreateSelectItemDialog = 0x8016;
        internal const int SelectItemDialogSingle = 0x8017;
        internal const int SelectItemDialogMulti = 0x8018;
        internal const int DestroySelectItemDialog = 0x8019;
        internal const int ItemHeaderSize = 0x801A;  // item bridge header size
        internal const int IconSize = 0x801B;
        internal const int ItemNative = 0x801C;  // item, native transport
        internal const int ItemLegacy = 0x801D;  // item, legacy transport
        internal const int GShopEditor = 0x801E;
        internal const int NpcGenEditor = 0x801F;
        internal const int PckProtector = 0x8020;
        internal const int BringForward = 0x8021;
        internal const int ExportToTable = 0x8022;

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
