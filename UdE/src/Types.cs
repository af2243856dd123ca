using System.Runtime.InteropServices;

namespace UdE
{
    // Item category sent as wParam; All (0) searches every list.
    public enum ItemType
    {
        All = 0,
        Item = 1,
        Monster = 2,
        NPC = 3,
        Mine = 4
    }

    public enum BridgeStatus
    {
        Ready,
        NotRunning,
        AccessDenied,
        Timeout,
        NoElements,
        Busy,
        Incompatible
    }

    // Game id the editor writes into its PRISAREN_API_WINDOW slot.
    public enum GAMES_ENUM
    {
        PW = 1
    }

    // Setting ids of the editor's message "de"; the values are the editor's own.
    public enum UDE_SETTING_ID
    {
    }

    internal struct ITEMOCTETS
    {
    }

    public struct IdAndNameManaged
    {
        public int item_id;
        // 64 bytes: the name as UTF-16, NUL-padded.
        public byte[] name;
    }

    // View of the editor's "PRISAREN_API_CONFIGURATION" map: a header, then ten 20-byte slots.
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct PRISAREN_API_CONFIGURATION
    {
        public int Header;
        public fixed byte Windows[10 * 20];
    }

    // One slot: the window handle (32 bits), the game id, 1 when the editor has its data loaded,
    // state flags (bit 0 set while busy), and four unused bytes.
    [StructLayout(LayoutKind.Sequential)]
    internal struct PRISAREN_API_WINDOW
    {
        public int hWnd;
        public int Game;
        public int Loaded;
        public int State;
        public int Reserved;
    }

    internal enum PrisarenItemPayloadTransport
    {
        None,
        Native128,
        Legacy68
    }

    // The editor answers "bn" with the header size of the item records it writes: 128 for the
    // native layout, 68 for the legacy one.
    //   native (map ItemNativeMapName): int32 id @0, int32 icon byte count @4, zero @8..63,
    //     name as 32 UTF-16 chars NUL-padded @64, the icon as an image file @128
    //   legacy (map ItemLegacyMapName): int32 id @0, name @4..67, int32 icon byte count @68, icon @72
    internal static class PrisarenItemBridgeProtocol
    {
        internal const int NativeHeaderSize = 128;
        internal const int LegacyHeaderSize = 68;
        internal const int MaxIconSize = 256;

        internal static bool IsValidIconSize(int width, int height)
        {
            return width > 0 && height > 0 && width <= MaxIconSize && height <= MaxIconSize;
        }

        internal static PrisarenItemPayloadTransport SelectPayloadTransport(int size)
        {
            switch (size)
            {
                case NativeHeaderSize:
                    return PrisarenItemPayloadTransport.Native128;
                case LegacyHeaderSize:
                    return PrisarenItemPayloadTransport.Legacy68;
                default:
                    return PrisarenItemPayloadTransport.None;
            }
        }
    }
}
