using System;
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace UdE
{
    public partial class API
    {
        private static PRISAREN.ELEMENTS_ITEM ReadNativePrisarenItemBridgeResponse(int responseSize, int itemId, int width, int height)
        {
            byte[] data = API.ReadPrisarenItemBridgeResponse(EditorBridge.ItemNativeMapName, responseSize);
            int headerSize = PrisarenItemBridgeProtocol.NativeHeaderSize;
            if (data == null || data.Length < headerSize)
            {
                return null;
            }
            PRISAREN.ELEMENTS_ITEM item = API.ReadPrisarenItem(data, BitConverter.ToInt32(data, 0), 64, 4, headerSize);
            return API.AcceptPrisarenItem(item, itemId, width, height, false);
        }

        private static PRISAREN.ELEMENTS_ITEM ReadLegacyPrisarenItemBridgeResponse(int responseSize, int itemId, int width, int height)
        {
            byte[] data = API.ReadPrisarenItemBridgeResponse(EditorBridge.ItemLegacyMapName, responseSize);
            int headerSize = PrisarenItemBridgeProtocol.LegacyHeaderSize;
            if (data == null || data.Length < headerSize + 4)
            {
                return null;
            }
            PRISAREN.ELEMENTS_ITEM item = API.ReadPrisarenItem(data, BitConverter.ToInt32(data, 0), 4, headerSize, headerSize + 4);
            return API.AcceptPrisarenItem(item, itemId, width, height, true);
        }

        // The name is 64 bytes of UTF-16 at nameOffset; the icon byte count is an int32 at
        // countOffset and the icon (an image file) follows at iconOffset.
        private static PRISAREN.ELEMENTS_ITEM ReadPrisarenItem(byte[] data, int id, int nameOffset, int countOffset, int iconOffset)
        {
            int iconLength = BitConverter.ToInt32(data, countOffset);
            if (iconLength < 0 || iconLength > data.Length - iconOffset)
            {
                return null;
            }

            PRISAREN.ELEMENTS_ITEM item = new PRISAREN.ELEMENTS_ITEM();
            item.ID = id;
            string name = Encoding.Unicode.GetString(data, nameOffset, 64);
            int end = name.IndexOf('\0');
            item.Name = end < 0 ? name : name.Substring(0, end);
            if (iconLength > 0)
            {
                byte[] icon = new byte[iconLength];
                Buffer.BlockCopy(data, iconOffset, icon, 0, iconLength);
                try
                {
                    item.ItemIcon = API.LoadImageW(icon);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
            return item;
        }

        private static PRISAREN.ELEMENTS_ITEM AcceptPrisarenItem(PRISAREN.ELEMENTS_ITEM item, int itemId, int width, int height, bool allowLegacySquareIcon)
        {
            if (API.PrisarenItemBridgeResponseMatchesRequest(item, itemId, width, height, allowLegacySquareIcon))
            {
                return item;
            }
            API.DisposeRejectedPrisarenItemBridgeResponse(item);
            return null;
        }

        // The request goes into map TaskToolTipV2MapName: int32 request id @0, task version @4,
        // task id @8, id space @12, owner handle @16, caller handle @20, byte count @24, the task
        // bytes @32. The message carries the request id and the byte count, so the editor can tell
        // a stale map from this request.
        private static bool TryShowTaskToolTipV2(byte[] taskBytes, int taskVersion, int taskId, int idSpace, int senderHandle, int callerHandle, ref int result)
        {
            result = 0;
            API.TaskToolTipRequestId++;
            int requestId = API.TaskToolTipRequestId;
            using (MemoryMappedFile map = MemoryMappedFile.CreateOrOpen(EditorBridge.TaskToolTipV2MapName, 32L + taskBytes.Length))
            {
                using (MemoryMappedViewAccessor accessor = map.CreateViewAccessor())
                {
                    accessor.Write(0L, requestId);
                    accessor.Write(4L, taskVersion);
                    accessor.Write(8L, taskId);
                    accessor.Write(12L, idSpace);
                    accessor.Write(16L, senderHandle);
                    accessor.Write(20L, callerHandle);
                    accessor.Write(24L, taskBytes.Length);
                    accessor.WriteArray(32L, taskBytes, 0, taskBytes.Length);
                }
                return API.TrySendTaskToolTipMessage(EditorBridge.TaskToolTipV2, requestId, taskBytes.Length, ref result);
            }
        }

        // Older editors take task versions up to TaskToolTipLegacyMaxVersion, one request at a
        // time: map TaskToolTipLegacyMapName holds int32 version @0, byte count @4, the bytes @8;
        // the message carries the owner handle and the byte count; 1 means shown.
        private static bool TryShowTaskToolTipLegacy(byte[] taskBytes, int taskVersion, int senderHandle)
        {
            if (taskVersion > API.TaskToolTipLegacyMaxVersion)
            {
                return false;
            }

            bool lockTaken = false;
            Mutex mutex = new Mutex(false, API.TaskToolTipLegacyMutexName);
            try
            {
                try
                {
                    lockTaken = mutex.WaitOne(API.TaskToolTipLegacyMutexTimeoutMs);
                }
                catch (AbandonedMutexException)
                {
                    lockTaken = true;
                }
                if (!lockTaken)
                {
                    return false;
                }

                using (MemoryMappedFile map = MemoryMappedFile.CreateOrOpen(EditorBridge.TaskToolTipLegacyMapName, 8L + taskBytes.Length))
                {
                    using (MemoryMappedViewAccessor accessor = map.CreateViewAccessor())
                    {
                        accessor.Write(0L, taskVersion);
                        accessor.Write(4L, taskBytes.Length);
                        accessor.WriteArray(8L, taskBytes, 0, taskBytes.Length);
                    }
                    int result = 0;
                    return API.TrySendTaskToolTipMessage(EditorBridge.TaskToolTipLegacy, senderHandle, taskBytes.Length, ref result) && result == 1;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    mutex.ReleaseMutex();
                }
                mutex.Dispose();
            }
        }
    }
}
