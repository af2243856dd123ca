/*
 * Talks to a separately running editor process through window messages and named shared memory,
 * and registers URL schemes, file extensions and context menus in the Windows registry. Each
 * bridge call first checks IsElementsEditorRunning. That check finds a window handle (a pinned
 * one, one read from the editor's configuration mapping, or one the window wrapper finds) and
 * probes it. On success it rebinds ElementsWindow, which the call then uses. Small requests travel
 * in wParam/lParam. Larger data goes through a named mapping that one side fills before or after
 * the message. Modal item selection shares static fields with a callback and with UI-pumping wait
 * loops.
 */
using Microsoft.Win32;
using PRISAREN_Extra;
using System;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace UdE
{
    public partial class API
    {
        /// <summary>
        /// Resolves the editor window handle. It reads the configuration mapping first and falls
        /// back to RunPrisarenIfNotRunning when that yields zero. A nested call made while a lookup
        /// is already in progress gets IntPtr.Zero instead of recursing, so callers must treat zero
        /// as "not found right now".
        /// </summary>
        public static IntPtr GetElementsWindowHandleSafe()
        {
            // The flag lives on EditorBridge, so it blocks every re-entry through this method,
            // whatever path leads back here.
            if (EditorBridge.GettingElementsWindowHandle)
            {
                return IntPtr.Zero;
            }
            EditorBridge.GettingElementsWindowHandle = true;
            IntPtr elementsWindowHandleSafe;
            try
            {
                elementsWindowHandleSafe = API.GetElementsWindowHandleFromMap();
                if (elementsWindowHandleSafe == IntPtr.Zero)
                {
                    // The fallback runs only when the mapping has no usable window, for example
                    // when the mapping is absent or every listed window is hidden or disabled.
                    elementsWindowHandleSafe = API.RunPrisarenIfNotRunning();
                }
            }
            finally
            {
                // The flag is cleared in finally so an exception in either lookup cannot leave
                // later calls permanently returning zero.
                EditorBridge.GettingElementsWindowHandle = false;
            }
            return elementsWindowHandleSafe;
        }

        /// <summary>
        /// Stores the found handle directly on the window wrapper and raises funcFinished, so code
        /// that polls funcFinished can read ElementsWindow.hWnd afterwards. It uses the same
        /// mapping-then-GetHwnd order as GetElementsWindowHandleSafe, but without the re-entry
        /// guard.
        /// </summary>
        private static void GetElementsWindowHandle()
        {
            IntPtr elementsWindowHandleFromMap = API.GetElementsWindowHandleFromMap();
            if (elementsWindowHandleFromMap == IntPtr.Zero)
            {
                IntPtr hWnd = API.ElementsWindow.GetHwnd();
                elementsWindowHandleFromMap = hWnd;
            }
            API.ElementsWindow.hWnd = elementsWindowHandleFromMap;
            API.funcFinished = true;
        }

        /// <summary>
        /// Returns whatever the window wrapper's GetHwnd produces. Callers see zero when that
        /// lookup finds nothing.
        /// </summary>
        private static IntPtr RunPrisarenIfNotRunning()
        {
            IntPtr hWnd = API.ElementsWindow.GetHwnd();
            return hWnd;
        }

        /// <summary>
        /// Picks the best editor window listed in the shared configuration mapping and returns
        /// IntPtr.Zero when the mapping cannot be opened or mapped, or when no listed window is
        /// visible and enabled. Both handles are released before returning on every path after a
        /// successful open.
        /// </summary>
        private unsafe static IntPtr GetElementsWindowHandleFromMap()
        {
            IntPtr prisarenHandle = IntPtr.Zero;
            // A zero handle means no process has created this named mapping, and that is treated
            // as "no editor published".
            IntPtr handle = EditorBridge.OpenFileMapping(4, 0, "PRISAREN_API_CONFIGURATION");
            if (handle == IntPtr.Zero)
            {
                return prisarenHandle;
            }

            // Only the first 4096 bytes are mapped. That is enough for the 4-byte header plus the
            // ten 20-byte window slots read below, which end at offset 204.
            IntPtr pointer = EditorBridge.MapViewOfFile(handle, 4, 0, 0, 4096);
            if (pointer == IntPtr.Zero)
            {
                EditorBridge.CloseHandle(handle);
                return prisarenHandle;
            }

            API.ApiConf = (PRISAREN_API_CONFIGURATION*)pointer.ToPointer();

            // Starting at int.MinValue lets the first visible, enabled window win even when it
            // scores 0.
            int bestScore = int.MinValue;
            for (int index = 0; index < 10; index++)
            {
                // Slot i starts 4 + i*20 bytes into the block, so slot 3 begins at byte 64. Its
                // first 4 bytes are read as a 32-bit window handle.
                PRISAREN_API_WINDOW* ptr = (PRISAREN_API_WINDOW*)((byte*)API.ApiConf + 4 + index * 20);
                IntPtr windowHandle = (IntPtr)(*(int*)ptr);

                // Empty slots and windows that are hidden or disabled are skipped entirely and
                // never become the result.
                if (windowHandle != IntPtr.Zero && EditorBridge.IsWindowVisible(windowHandle) && EditorBridge.IsWindowEnabled(windowHandle))
                {
                    // A slot whose game field equals API.Game scores 100, a field at +8 equal to 1
                    // adds 50, and a clear low bit at +12 adds 25. A slot for the right game with
                    // that bit set therefore scores 150 and loses to a later slot scoring 175.
                    int score = 0;
                    if (*(int*)((byte*)ptr + 4) == (int)API.Game)
                    {
                        score += 100;
                    }
                    if (*(int*)((byte*)ptr + 8) == 1)
                    {
                        score += 50;
                    }
                    if ((*(int*)((byte*)ptr + 12) & 1) == 0)
                    {
                        score += 25;
                    }

                    // The comparison is strict, so among equal scores the earliest slot stays
                    // chosen. 175 is the highest possible score, so a slot reaching it stops the
                    // scan.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        prisarenHandle = windowHandle;
                        if (score >= 175)
                        {
                            break;
                        }
                    }
                }
            }

            // The view and the mapping handle are released before returning. Only the chosen
            // handle value survives the call.
            EditorBridge.UnmapViewOfFile(pointer);
            EditorBridge.CloseHandle(handle);
            return prisarenHandle;
        }

        /// <summary>
        /// Cell mouse handler for grids with one or two item-ID columns. A positive integer in an
        /// ID column shows that item's tooltip. Any other cell, or a non-numeric, zero or negative
        /// value, hides the tooltip. Nothing happens when the editor is not running.
        /// </summary>
        public static void ShowToolTipUnderCell(object sender, DataGridViewCellMouseEventArgs e, int id_column_index_1, int id_column_index_2, ItemType type_1, ItemType type_2)
        {
            if (!IsElementsEditorRunning)
            {
                return;
            }

            DataGridView dataGridView = (DataGridView)sender;
            // Header rows report RowIndex -1 and are excluded. An empty grid is excluded as well.
            if (dataGridView.RowCount > 0 && e.RowIndex > -1 && 
                (e.ColumnIndex == id_column_index_1 || e.ColumnIndex == id_column_index_2))
            {
                string cellValue = Convert.ToString(dataGridView[e.ColumnIndex, e.RowIndex].Value);
                int itemId = 0;
                
                // TryParse leaves itemId at 0 for text like "abc" or an empty cell, so those fall
                // through to hiding the tooltip.
                if (int.TryParse(cellValue, out itemId) && itemId > 0)
                {
                    // With ID columns 2 and 5, a value of "1234" in column 5 is shown as type_2.
                    // When both indexes are the same column, type_1 always wins because the first
                    // comparison matches.
                    ItemType type = (e.ColumnIndex != id_column_index_1) ? type_2 : type_1;
                    API.ShowToolTip(sender, type, itemId);
                    return;
                }
                
                // The running check is repeated here, which probes the editor window a second time
                // before posting the hide request.
                if (API.IsElementsEditorRunning)
                {
                    API.ElementsWindow.PostMessage(EditorBridge.HideToolTip, 0, 0);
                }
                return;
            }

            // Moving over a non-ID cell hides any tooltip still showing from a previous ID cell.
            if (API.IsElementsEditorRunning)
            {
                API.ElementsWindow.PostMessage(EditorBridge.HideToolTip, 0, 0);
            }
        }

        /// <summary>
        /// Single-column form: passes the same column and type twice, so the type choice in the
        /// general overload always resolves to this type.
        /// </summary>
        public static void ShowToolTipUnderCell(object sender, DataGridViewCellMouseEventArgs e, int id_column_index, ItemType type)
        {
            API.ShowToolTipUnderCell(sender, e, id_column_index, id_column_index, type, type);
        }

        /// <summary>
        /// Shows a tooltip for an item ID without a sender control, so the owner sent to the editor
        /// is 0.
        /// </summary>
        public static void ShowToolTip(ItemType item_type, int ItemID)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            // The owner is set with a blocking send before the tooltip request is posted. The
            // editor therefore handles the owner change before it reaches the queued tooltip
            // message.
            API.ElementsWindow.SendMessage(EditorBridge.ToolTipOwner, 0, 0);
            API.ElementsWindow.PostMessage(EditorBridge.ToolTipById, (int)item_type, ItemID);
        }

        /// <summary>
        /// Text that does not parse becomes ID 0 and is still forwarded to the editor.
        /// </summary>
        public static void ShowToolTip(ItemType item_type, string ItemID)
        {
            int itemId = 0;
            int.TryParse(ItemID, out itemId);
            API.ShowToolTip(item_type, itemId);
        }

        /// <summary>
        /// Index-based variant: the editor resolves the item from a list index and an item index
        /// instead of an ID. The sender's window handle becomes the tooltip owner.
        /// </summary>
        public static void ShowToolTip(object sender, int ListIndex, int ItemIndex)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            // The cast throws if sender is not a Control. Sender must be the control the tooltip
            // belongs to.
            IntPtr handle = ((Control)sender).Handle;
            API.ElementsWindow.SendMessage(EditorBridge.ToolTipOwner, handle.ToInt32(), 0);
            API.ElementsWindow.PostMessage(EditorBridge.ToolTipByIndex, ListIndex, ItemIndex);
        }

        /// <summary>
        /// Same owner-then-request order as the other overloads, with the sender control's handle
        /// as owner.
        /// </summary>
        public static void ShowToolTip(object sender, ItemType type, int ItemID)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            IntPtr handle = ((Control)sender).Handle;
            API.ElementsWindow.SendMessage(EditorBridge.ToolTipOwner, handle.ToInt32(), 0);
            API.ElementsWindow.PostMessage(EditorBridge.ToolTipById, (int)type, ItemID);
        }

        /// <summary>
        /// Uses ItemType.All, so the ID is not restricted to one item type.
        /// </summary>
        public static void ShowToolTip(object sender, int ItemID)
        {
            API.ShowToolTip(sender, ItemType.All, ItemID);
        }

        /// <summary>
        /// Posts the hide request without waiting. It returns immediately when the editor is not
        /// running.
        /// </summary>
        public static void fHideToolTip()
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.HideToolTip, 0, 0);
        }

        /// <summary>
        /// Asks the editor to select an entry by list index and item index. It is posted, so the
        /// selection may happen after this method returns.
        /// </summary>
        public static void SelectItem(int listIndex, int itemIndex)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.SelectByIndex, listIndex, itemIndex);
        }

        public static void SelectItem(ItemType type, int ItemID)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.SelectById, (int)type, ItemID);
        }

        /// <summary>
        /// Sends 0 in place of a type, so the lookup is by ID alone.
        /// </summary>
        public static void SelectItem(int ItemID)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.SelectById, 0, ItemID);
        }

        /// <summary>
        /// The item is selected with a blocking send first, so the posted field selection applies
        /// to the newly selected item rather than the previous one.
        /// </summary>
        public static void SelectField(int listIndex, int itemIndex, int fieldIndex)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.SendMessage(EditorBridge.SelectByIndexSync, listIndex, itemIndex);
            API.ElementsWindow.PostMessage(EditorBridge.SelectField, fieldIndex, 0);
        }

        /// <summary>
        /// Posts the copy request. The editor places the item's octets on the clipboard itself, and
        /// nothing is returned here.
        /// </summary>
        public static void CopyOctetToClipboard(ItemType type, int ItemID)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.CopyOctetsToClipboard, (int)type, ItemID);
        }

        /// <summary>
        /// Stores the argument on the window wrapper and sends the request. Unlike most calls here,
        /// no running check precedes the send.
        /// </summary>
        public static void ShowGShopEditor()
        {
            API.ElementsWindow.PRISARENArguments = "-gshop";
            API.ElementsWindow.SendMessage(EditorBridge.GShopEditor, 0, 0);
        }

        public static void ShowNPCGenEditor()
        {
            API.ElementsWindow.PRISARENArguments = "-npcgen";
            API.ElementsWindow.SendMessage(EditorBridge.NpcGenEditor, 0, 0);
        }

        public static void ShowPckProtector()
        {
            API.ElementsWindow.PRISARENArguments = "-pck";
            API.ElementsWindow.SendMessage(EditorBridge.PckProtector, 0, 0);
        }

        /// <summary>
        /// Stores the launch arguments, new-copy flag and wait value on the window wrapper, then
        /// reports whether an editor window is available. With bNewCopy it asks the wrapper for a
        /// handle directly. Otherwise it uses the normal probe, which also rebinds ElementsWindow.
        /// </summary>
        public static bool ShowElementsEditor(string sArgs, bool bNewCopy, int iWait)
        {
            API.ElementsWindow.PRISARENArguments = sArgs;
            API.ElementsWindow.RunNewCopy = bNewCopy;
            API.ElementsWindow.iWait = iWait;

            bool running;
            if (bNewCopy)
            {
                IntPtr hWnd = API.ElementsWindow.GetHwnd();
                running = hWnd != IntPtr.Zero;
            }
            else
            {
                running = API.IsElementsEditorRunning;
            }

            if (running)
            {
                // The existing window is brought forward only for a plain reuse. A "-minimized"
                // argument or a new copy leaves window focus alone. Either way a found window
                // counts as success.
                if (!sArgs.Contains("-minimized") && !bNewCopy)
                {
                    API.ElementsWindow.SendMessage(EditorBridge.BringForward, 0, 0);
                }
                return true;
            }
            return false;
        }

        public static bool ShowElementsEditor(string sArgs, bool bNewCopy)
        {
            return API.ShowElementsEditor(sArgs, bNewCopy, 0);
        }

        /// <summary>
        /// Returns true only when the editor answers exactly 1. Any other reply, or a missing
        /// editor, gives false.
        /// </summary>
        public static bool SetSetting(UDE_SETTING_ID setting_id, int value)
        {
            if (API.IsElementsEditorRunning)
            {
                return API.ElementsWindow.SendMessage(EditorBridge.SetSetting, (int)setting_id, value) == 1;
            }
            return false;
        }

        /// <summary>
        /// Sends to an arbitrary window with both parameters zero and returns the raw reply,
        /// without any running check.
        /// </summary>
        public static int SendMessage(IntPtr hWnd, int message)
        {
            return EditorBridge.SendMessage(hWnd, message, 0, 0);
        }

        /// <summary>
        /// -1 signals that no editor was reachable, which callers must not confuse with a real
        /// reply.
        /// </summary>
        public static int SendMessage(int message)
        {
            if (API.IsElementsEditorRunning)
            {
                return API.ElementsWindow.SendMessage(message, 0, 0);
            }
            return -1;
        }

        /// <summary>
        /// Asks the editor to write an item's octets into the "UdE_Octets" mapping. A reply of 0 or
        /// less returns false before the mapping is touched. OpenExisting throws when the mapping
        /// does not exist, so the editor must have created it before replying.
        /// </summary>
        private static bool GenerateOctetsUnmanaged(int ItemID, ref ITEMOCTETS ItemOctets)
        {
            if (API.ElementsWindow.SendMessage(EditorBridge.Octets, ItemID, 0) <= 0)
            {
                return false;
            }

            string shmFileName = "UdE_Octets";
            MemoryMappedFile shmFile = MemoryMappedFile.OpenExisting(shmFileName);
            MemoryMappedViewStream stream = shmFile.CreateViewStream();
            // Exactly 1556 bytes are read from the start of the view in one Read call.
            byte[] itemOctetsBytes = new byte[1556];
            stream.Read(itemOctetsBytes, 0, 1556);
            stream.Close();

            return true;
        }

        /// <summary>
        /// Returns an item name, or one of the fixed strings "None" (ID 0), "PRISAREN NOT FOUND"
        /// (no editor), "NOT FOUND!" (editor reply -1) or "Error!" (reply 0 or below -1). It
        /// returns an empty string when the name mapping cannot be opened or mapped after a
        /// positive reply.
        /// </summary>
        public static string GetItemNameByID(ItemType item_type, int ItemID)
        {
            if (ItemID == 0)
            {
                return "None";
            }
            if (!API.IsElementsEditorRunning)
            {
                return "PRISAREN NOT FOUND";
            }

            string resultString = "";
            // The editor writes the name into the named mapping before answering. A positive reply
            // means the name is ready to read.
            int sendResult = API.ElementsWindow.SendMessage(EditorBridge.ItemName, (int)item_type, ItemID);

            if (sendResult > 0)
            {
                IntPtr hMapFile = EditorBridge.OpenFileMapping(6, 0, "PRISAREN_GetItemName");
                if (hMapFile != IntPtr.Zero)
                {
                    // The 66 bytes mapped hold 33 UTF-16 units, which leaves room for up to 32
                    // characters plus a terminating null. PtrToStringUni stops at the first null.
                    IntPtr pMapView = EditorBridge.MapViewOfFile(hMapFile, 983071, 0, 0, 66);
                    if (pMapView != IntPtr.Zero)
                    {
                        resultString = Marshal.PtrToStringUni(pMapView);
                        EditorBridge.UnmapViewOfFile(pMapView);
                    }
                    EditorBridge.CloseHandle(hMapFile);
                }
            }
            else if (sendResult == -1)
            {
                resultString = "NOT FOUND!";
            }
            else
            {
                resultString = "Error!";
            }
            return resultString;
        }

        /// <summary>
        /// Unparsable text becomes ID 0, which returns "None" without contacting the editor.
        /// </summary>
        public static string GetItemNameByID(ItemType item_type, string ItemID)
        {
            int itemId = 0;
            int.TryParse(ItemID, out itemId);
            return API.GetItemNameByID(item_type, itemId);
        }

        /// <summary>
        /// Looks up many names in one round trip. It writes the ID list into a shared mapping,
        /// sends one message, then reads back (ID, 64-byte name) records. It returns null when the
        /// editor is absent, when the editor reply is not positive, or when the returned count
        /// fails the bounds check.
        /// </summary>
        public static IdAndNameManaged[] GetItemNameByID_Multi(ItemType item_type, int[] IDs)
        {
            if (!API.IsElementsEditorRunning)
            {
                return null;
            }

            uint requestId = 0u;
            // requestId is always 0 here, so every call uses the same mapping name and shares one
            // 4080002-byte block.
            MemoryMappedFile shmFile = MemoryMappedFile.CreateOrOpen("PRISAREN_GetItemNameMulti_" + requestId.ToString(), 4080002L);
            MemoryMappedViewAccessor accessor = shmFile.CreateViewAccessor();
            // Request layout: a 4-byte count at offset 0, followed by the IDs as consecutive
            // 32-bit integers from offset 4.
            accessor.Write(0L, IDs.Length);
            accessor.WriteArray(4L, IDs, 0, IDs.Length);
            accessor.Dispose();

            IdAndNameManaged[] returnedIds = null;
            // The editor overwrites the same block with its answer before replying, and this code
            // reads it only after a positive reply.
            if (API.ElementsWindow.SendMessage(EditorBridge.ItemNames, (int)item_type, 0) > 0)
            {
                MemoryMappedViewStream stream = shmFile.CreateViewStream();
                BinaryReader reader = new BinaryReader(stream);
                int count = reader.ReadInt32();
                // Each record takes 68 bytes (4 for the ID, 64 for the name). For example, 10
                // records need 4 + 680 bytes of view, and a count larger than the view can hold is
                // rejected rather than read.
                if (count >= 0 && count <= (stream.Length - 4L) / 68L)
                {
                    returnedIds = new IdAndNameManaged[count];

                    for (int i = 0; i < count; i++)
                    {
                        // Names are kept as raw 64-byte arrays. No text decoding happens here.
                        returnedIds[i].item_id = reader.ReadInt32();
                        returnedIds[i].name = reader.ReadBytes(64);
                    }
                }

                reader.Close();
                stream.Close();
            }
            return returnedIds;
        }

        /// <summary>
        /// Class-name lookup with the same reply-then-read pattern as GetItemNameByID. It returns
        /// "None" for 0, "PRISAREN NOT FOUND" without an editor, "Error!" for a non-positive reply,
        /// and an empty string when the mapping cannot be opened.
        /// </summary>
        public static string GetClassName(int ClassID)
        {
            if (ClassID == 0)
            {
                return "None";
            }
            if (!API.IsElementsEditorRunning)
            {
                return "PRISAREN NOT FOUND";
            }

            string resultString = "";
            if (API.ElementsWindow.SendMessage(EditorBridge.ClassName, 0, ClassID) > 0)
            {
                IntPtr hMapFile = EditorBridge.OpenFileMapping(6, 0, "PRISAREN_GetClassName");
                if (hMapFile != IntPtr.Zero)
                {
                    // 1026 bytes is 513 UTF-16 units, enough for a 512-character name plus its
                    // null terminator.
                    IntPtr pMapView = EditorBridge.MapViewOfFile(hMapFile, 983071, 0, 0, 1026);
                    if (pMapView != IntPtr.Zero)
                    {
                        resultString = Marshal.PtrToStringUni(pMapView);
                        EditorBridge.UnmapViewOfFile(pMapView);
                    }
                    EditorBridge.CloseHandle(hMapFile);
                }
            }
            else
            {
                resultString = "Error!";
            }
            return resultString;
        }

        /// <summary>
        /// Sends one item-bridge request with a 500 ms timeout. It reports success only when the
        /// call did not fail or time out and the reply fits in 32 bits. On any failure result stays
        /// 0.
        /// </summary>
        private static bool TrySendPrisarenItemBridgeMessage(IntPtr handle, int message, int wParam, int lParam, ref int result)
        {
            result = 0;
            IntPtr response = IntPtr.Zero;
            IntPtr lParamPtr = (IntPtr)lParam;
            IntPtr wParamPtr = (IntPtr)wParam;

            // SendMessageTimeout returns zero on failure or timeout, and in that case the reply
            // value is not used.
            if (EditorBridge.SendMessageTimeout(handle, message, wParamPtr, lParamPtr, 34, 500, ref response) == IntPtr.Zero)
            {
                return false;
            }

            long reply = response.ToInt64();
            // Adding 2^31 maps the int range onto 0..uint.MaxValue. A reply of -1 becomes
            // 2147483647 and is accepted, while 4294967296 becomes 6442450944 and is rejected.
            if ((ulong)(reply - int.MinValue) <= uint.MaxValue)
            {
                result = (int)reply;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the first size bytes of an existing named mapping. It returns null when size is
        /// outside 1..512000, when the mapping view is shorter than size, or when a read stops
        /// early.
        /// </summary>
        private static byte[] ReadPrisarenItemBridgeResponse(string mapName, int size)
        {
            // Subtracting 1 and casting to uint rejects both ends at once. Size 0 wraps to
            // uint.MaxValue and fails, while size 512000 gives 511999 and passes.
            if ((uint)(size - 1) > 511999u)
            {
                return null;
            }

            MemoryMappedFile mapping = null;
            MemoryMappedViewStream stream = null;
            try
            {
                mapping = MemoryMappedFile.OpenExisting(mapName);
                stream = mapping.CreateViewStream();
                if (stream.Length < (long)size)
                {
                    return null;
                }

                byte[] buffer = new byte[size];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked, so reading repeats until the
                // buffer is full. A zero-byte read ends the attempt with null.
                while (offset < size)
                {
                    int bytesRead = stream.Read(buffer, offset, size - offset);
                    if (bytesRead <= 0)
                    {
                        return null;
                    }
                    offset += bytesRead;
                }
                return buffer;
            }
            finally
            {
                // Disposal happens on every exit, including the early null returns, so no view or
                // mapping outlives the call.
                if (stream != null)
                {
                    stream.Dispose();
                }
                if (mapping != null)
                {
                    mapping.Dispose();
                }
            }
        }

        /// <summary>
        /// Accepts a decoded item only when its ID matches the request. An item with no icon is
        /// accepted as is. An icon must have exactly the requested size, unless
        /// allowLegacySquareIcon permits an icon of height by height.
        /// </summary>
        private static bool PrisarenItemBridgeResponseMatchesRequest(PRISAREN.ELEMENTS_ITEM item, int itemId, int width, int height, bool allowLegacySquareIcon)
        {
            if (item != null && item.ID == itemId)
            {
                if (item.ItemIcon == null)
                {
                    return true;
                }
                if (item.ItemIcon.Width == width && item.ItemIcon.Height == height)
                {
                    return true;
                }
                // A request for 32x16 with the legacy allowance accepts a 16x16 icon. A zero or
                // negative height never qualifies.
                return allowLegacySquareIcon && height > 0 && item.ItemIcon.Width == height && item.ItemIcon.Height == height;
            }
            return false;
        }

        /// <summary>
        /// Releases the icon image of an item that will be discarded, so its image resources are
        /// freed. An item with no icon is left alone.
        /// </summary>
        private static void DisposeRejectedPrisarenItemBridgeResponse(PRISAREN.ELEMENTS_ITEM item)
        {
            if (item != null && item.ItemIcon != null)
            {
                Image itemIcon = item.ItemIcon;
                if (itemIcon != null)
                {
                    itemIcon.Dispose();
                }
            }
        }

        /// <summary>
        /// Fetches an item with its icon at the requested size through the item bridge. The
        /// exchange is serialized by a named mutex. It asks for the header size, picks a payload
        /// transport from it, announces the icon size, then requests the item in native or legacy
        /// form. Every failure, including a busy mutex or a timed-out message, returns null.
        /// </summary>
        public static PRISAREN.ELEMENTS_ITEM GetItemByID(ItemType item_type, int ItemID, int Width, int Height)
        {
            // The running check also rebinds ElementsWindow, so the handle read next belongs to
            // the window that just passed the probe.
            if (!PrisarenItemBridgeProtocol.IsValidIconSize(Width, Height) || !API.IsElementsEditorRunning)
            {
                return null;
            }

            IntPtr hWnd = API.ElementsWindow.hWnd;
            if (hWnd == IntPtr.Zero)
            {
                return null;
            }

            bool lockTaken = false;
            // The mutex name lives in the Local namespace, so only processes in the same session
            // share it. Waiting at most 500 ms keeps a stuck holder from blocking the caller.
            Mutex singleInstanceMutex = new Mutex(false, API.PrisarenItemBridgeMutexName);
            try
            {
                try
                {
                    lockTaken = singleInstanceMutex.WaitOne(500);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still owned by this thread after the exception, so the
                    // request proceeds and the finally block must release it.
                    lockTaken = true;
                }

                if (!lockTaken)
                {
                    return null;
                }

                int size = 0;
                if (!API.TrySendPrisarenItemBridgeMessage(hWnd, EditorBridge.ItemHeaderSize, 0, 0, ref size))
                {
                    return null;
                }

                // The header size the editor reports decides the transport. A size with no
                // matching transport ends the request.
                PrisarenItemPayloadTransport transport = PrisarenItemBridgeProtocol.SelectPayloadTransport(size);
                if (transport == PrisarenItemPayloadTransport.None)
                {
                    return null;
                }

                bool useNative = transport == PrisarenItemPayloadTransport.Native128;
                int result = 0;
                if (!API.TrySendPrisarenItemBridgeMessage(hWnd, EditorBridge.IconSize, Width, Height, ref result))
                {
                    return null;
                }

                // The native transport requires the editor to confirm the icon size with exactly
                // 1. The legacy path only needs the message to go through.
                if (useNative && result != 1)
                {
                    return null;
                }

                int responseSize = 0;
                if (useNative)
                {
                    // The native reply gives the payload size, and a non-positive size means
                    // nothing to read.
                    if (API.TrySendPrisarenItemBridgeMessage(hWnd, EditorBridge.ItemNative, (int)item_type, ItemID, ref responseSize) && responseSize > 0)
                    {
                        return API.ReadNativePrisarenItemBridgeResponse(responseSize, ItemID, Width, Height);
                    }
                    return null;
                }

                // Unlike the native path, the legacy response size is passed on without a
                // positivity check.
                if (!API.TrySendPrisarenItemBridgeMessage(hWnd, EditorBridge.ItemLegacy, (int)item_type, ItemID, ref responseSize))
                {
                    return null;
                }

                return API.ReadLegacyPrisarenItemBridgeResponse(responseSize, ItemID, Width, Height);
            }
            finally
            {
                // The mutex is released only when it was acquired, because releasing an unowned
                // mutex throws. The handle is disposed in every case.
                if (lockTaken)
                {
                    singleInstanceMutex.ReleaseMutex();
                }
                if (singleInstanceMutex != null)
                {
                    singleInstanceMutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Defaults to a 16x16 icon.
        /// </summary>
        public static PRISAREN.ELEMENTS_ITEM GetItemByID(ItemType item_type, int ItemID)
        {
            return API.GetItemByID(item_type, ItemID, 16, 16);
        }

        /// <summary>
        /// Decodes image bytes into a Bitmap that no longer depends on the source stream. GDI+
        /// requires a bitmap's stream to stay open for the bitmap's lifetime, so the decoded image
        /// is copied and the stream-backed one is disposed.
        /// </summary>
        public static Bitmap LoadImageW(byte[] bytes)
        {
            MemoryStream memoryStream = new MemoryStream(bytes);
            Bitmap result;
            using (Bitmap streamBitmap = new Bitmap(memoryStream))
            {
                result = new Bitmap(streamBitmap);
            }
            memoryStream.Close();
            return result;
        }

        /// <summary>
        /// True when a dialog handle is stored and that window is still enabled. A destroyed or
        /// disabled dialog reports false.
        /// </summary>
        public static bool IsSelectItemDialogCreated()
        {
            return API.SelectItemDialog_hWnd != IntPtr.Zero && EditorBridge.IsWindowEnabled(API.SelectItemDialog_hWnd);
        }

        /// <summary>
        /// Remembers the owner form, so the selection calls later disable and re-enable the form
        /// instead of using the raw handle.
        /// </summary>
        public static IntPtr CreateSelectItemDialog(Form OwnerForm)
        {
            API.SID_OwnerForm = OwnerForm;
            return API.CreateSelectItemDialog(OwnerForm.Handle);
        }

        /// <summary>
        /// Clears any previous dialog handle, then asks the editor to create a selection dialog
        /// owned by the given window. The editor replies with the dialog's handle, or zero on
        /// failure, and that value is returned and stored for the show and destroy calls.
        /// </summary>
        public static IntPtr CreateSelectItemDialog(IntPtr OwnerHandle)
        {
            API.SelectItemDialog_hWnd = IntPtr.Zero;
            API.SID_OwnerForm_hWnd = OwnerHandle;
            if (API.IsElementsEditorRunning)
            {
                // The owner handle is narrowed to int for wParam, and lParam is fixed at 1.
                API.SelectItemDialog_hWnd = (IntPtr)API.ElementsWindow.SendMessage(EditorBridge.CreateSelectItemDialog, (int)OwnerHandle, 1);
                if (API.SelectItemDialog_hWnd != IntPtr.Zero)
                {
                    API.SelectItemDialog = new RSWindow(API.SelectItemDialog_hWnd);
                }
            }
            return API.SelectItemDialog_hWnd;
        }

        /// <summary>
        /// Single-selection wrapper. It returns the first selected ID, or -1 when nothing was
        /// chosen or the dialog could not be used.
        /// </summary>
        public static int ShowSelectItemDialogByID(ItemType item_type, int current_id)
        {
            int listIndex = -1;
            int[] selected = API.ShowSelectItemDialogByID_Map(item_type, current_id, false, ref listIndex);
            int result = -1;
            if (selected != null && selected.Length > 0)
            {
                result = selected[0];
            }
            return result;
        }

        /// <summary>
        /// Shows the selection dialog modally and returns the selected IDs, with the list index in
        /// result_l. The owner is disabled for the duration, a shared mapping keyed by the dialog
        /// handle is cleared, and the request is sent. The caller then pumps messages until the
        /// dialog hides or the callback reports a selection, and finally reads the result block. It
        /// returns null when nothing was selected.
        /// </summary>
        public static int[] ShowSelectItemDialogByID_Map(ItemType item_type, int current_id, bool bMultiSelect, ref int result_l)
        {
            API.LastSelectItemDialogBridgeFailure = false;
            int[] result = null;

            // A missing or disabled dialog is a bridge failure. The flag lets callers tell this
            // apart from the user cancelling.
            if (API.SelectItemDialog_hWnd == IntPtr.Zero || !EditorBridge.IsWindowEnabled(API.SelectItemDialog_hWnd))
            {
                API.LastSelectItemDialogBridgeFailure = true;
                return null;
            }

            // The owner is disabled through the Form when one was given, otherwise through its raw
            // window handle. The same choice re-enables it at the end.
            if (API.SID_OwnerForm != null)
            {
                API.SID_OwnerForm.Enabled = false;
            }
            else
            {
                EditorBridge.EnableWindow(API.SID_OwnerForm_hWnd, false);
            }

            API.bItemSelected = false;
            API.SID_ItemID = 0;

            // The mapping name includes the dialog handle, so each dialog has its own 20012-byte
            // result block.
            string shmFile_name = "UdE_SID_" + API.SelectItemDialog_hWnd.ToString();
            MemoryMappedFile shmFile = MemoryMappedFile.CreateOrOpen(shmFile_name, 20012L);
            MemoryMappedViewStream memoryMappedViewStream = shmFile.CreateViewStream();
            // Zeroing the first 4 bytes clears the "selected" flag, so a result left from an
            // earlier use cannot be read as a fresh selection.
            memoryMappedViewStream.Write(new byte[4], 0, 4);
            memoryMappedViewStream.Close();

            int windowMsgId = (!bMultiSelect) ? EditorBridge.SelectItemDialogSingle : EditorBridge.SelectItemDialogMulti;
            
            // A reply other than 1 means the dialog refused the request, and that is recorded as a
            // bridge failure.
            if (API.SelectItemDialog.SendMessage(windowMsgId, (int)item_type, current_id) == 1)
            {
                if (!API.bItemSelected)
                {
                    // Sleeping 10 ms and then calling DoEvents keeps this thread's UI and
                    // callbacks running while the dialog is open. The loop ends when the dialog
                    // hides or SID_ItemSelected_Callback sets bItemSelected.
                    do
                    {
                        EditorBridge.Sleep(10u);
                        Application.DoEvents();
                    }
                    while (EditorBridge.IsWindowVisible(API.SelectItemDialog_hWnd) && !API.bItemSelected);
                }

                BinaryReader binaryReader = new BinaryReader(shmFile.CreateViewStream());
                // The mapping's own flag decides the outcome. A callback that set bItemSelected is
                // overridden here when the block still holds 0.
                API.bItemSelected = (binaryReader.ReadInt32() == 1);
                
                if (API.bItemSelected)
                {
                    result_l = binaryReader.ReadInt32();
                    int count = binaryReader.ReadInt32();
                    // Result layout: flag, list index and count, then count 32-bit IDs. With a
                    // 20012-byte view the cap is (20012 - 12) / 4 = 5000 IDs, and larger counts
                    // leave result null.
                    if (count >= 0 && count <= (binaryReader.BaseStream.Length - 12L) / 4L)
                    {
                        result = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            result[i] = binaryReader.ReadInt32();
                        }
                    }
                    binaryReader.Close();
                }
            }
            else
            {
                API.LastSelectItemDialogBridgeFailure = true;
            }

            shmFile.Dispose();

            if (API.SID_OwnerForm != null)
            {
                API.SID_OwnerForm.Enabled = true;
            }
            else
            {
                EditorBridge.EnableWindow(API.SID_OwnerForm_hWnd, true);
            }
            
            return result;
        }

        /// <summary>
        /// Sends a task-tooltip request to the bound editor window with a 1000 ms timeout. It
        /// returns false when no window is bound or the send fails, and otherwise passes the reply
        /// back in result.
        /// </summary>
        private static bool TrySendTaskToolTipMessage(int message, int wParam, int lParam, ref int result)
        {
            result = 0;
            IntPtr hWnd = API.ElementsWindow.hWnd;
            if (hWnd == IntPtr.Zero)
            {
                return false;
            }

            IntPtr response = IntPtr.Zero;
            IntPtr lParamPtr = (IntPtr)lParam;
            IntPtr wParamPtr = (IntPtr)wParam;

            if (EditorBridge.SendMessageTimeout(hWnd, message, wParamPtr, lParamPtr, 34, 1000, ref response) == IntPtr.Zero)
            {
                return false;
            }

            result = response.ToInt32();
            return true;
        }

        /// <summary>
        /// Returns the sender control's handle as an int, or 0 when the sender is not a Control.
        /// </summary>
        private static int GetTaskToolTipOwnerHandle(object sender)
        {
            Control senderControl = sender as Control;
            return senderControl == null ? 0 : senderControl.Handle.ToInt32();
        }

        /// <summary>
        /// Prefers the handle of the form containing the control, falls back to the control itself,
        /// and returns 0 for a non-Control sender.
        /// </summary>
        private static int GetTaskToolTipCallerHandle(object sender)
        {
            Control senderControl = sender as Control;
            if (senderControl == null)
            {
                return 0;
            }

            Form callerForm = senderControl.FindForm();
            return callerForm == null ? senderControl.Handle.ToInt32() : callerForm.Handle.ToInt32();
        }

        /// <summary>
        /// Shows a tooltip for serialized task data. Non-empty bytes go through the V2 request
        /// first, and the reply decides whether to stop or fall back to the legacy path. Empty
        /// bytes post a background message when taskId is set, and otherwise hide the tooltip. Null
        /// bytes, a missing editor or a call already in progress return false at once.
        /// </summary>
        public static bool TryShowTaskToolTip(object sender, byte[] taskBytes, int taskVersion, int taskId, int idSpace)
        {
            // ShowingTaskToolTip blocks re-entry, for example from a UI event handled during a
            // blocking send.
            if (taskBytes == null || !IsElementsEditorRunning || EditorBridge.ShowingTaskToolTip)
            {
                return false;
            }

            EditorBridge.ShowingTaskToolTip = true;
            try
            {
                if (taskBytes.Length > 0)
                {
                    int result = 0;
                    int senderHandle = GetTaskToolTipOwnerHandle(sender);
                    int callerHandle = GetTaskToolTipCallerHandle(sender);
                    bool sentV2 = API.TryShowTaskToolTipV2(taskBytes, taskVersion, taskId, idSpace, senderHandle, callerHandle, ref result);
                    if (!sentV2)
                    {
                        return false;
                    }

                    // This reply value means the V2 request was handled, so no fallback is needed.
                    if (result == 844123979)
                    {
                        return true;
                    }

                    // This reply value is a definite refusal, and the legacy path is not tried.
                    if (result == 844124746)
                    {
                        return false;
                    }

                    // Only a reply of 0 triggers the legacy attempt. Any other unrecognized value
                    // returns false.
                    return result == 0 && API.TryShowTaskToolTipLegacy(taskBytes, taskVersion, senderHandle);
                }

                if (taskId != 0)
                {
                    if (API.IsElementsEditorRunning)
                    {
                        // Posts background string ID 151 for 4000 ms instead of showing a tooltip.
                        API.ElementsWindow.PostMessage(EditorBridge.BackgroundMessage, 151, 4000);
                    }
                    return true;
                }

                if (API.IsElementsEditorRunning)
                {
                    API.ElementsWindow.PostMessage(EditorBridge.HideToolTip, 0, 0);
                }
                return true;
            }
            finally
            {
                // The re-entry flag is cleared on every exit, including exceptions thrown by the
                // send helpers.
                EditorBridge.ShowingTaskToolTip = false;
            }
        }

        /// <summary>
        /// An idSpace of -1 is the value used when the caller does not give one.
        /// </summary>
        public static bool TryShowTaskToolTip(object sender, byte[] taskBytes, int taskVersion, int taskId)
        {
            return API.TryShowTaskToolTip(sender, taskBytes, taskVersion, taskId, -1);
        }

        /// <summary>
        /// Ignores the success result. Callers that need to know whether a tooltip appeared should
        /// use TryShowTaskToolTip.
        /// </summary>
        public static void ShowTaskToolTip(object sender, byte[] taskBytes, int taskVersion, int taskId, int idSpace)
        {
            API.TryShowTaskToolTip(sender, taskBytes, taskVersion, taskId, idSpace);
        }

        public static void ShowTaskToolTip(object sender, byte[] taskBytes, int taskVersion, int taskId)
        {
            API.TryShowTaskToolTip(sender, taskBytes, taskVersion, taskId, -1);
        }

        /// <summary>
        /// Older selection path that relies only on SID_ItemSelected_Callback and not on a shared
        /// mapping. It shows the dialog, pumps messages until a selection arrives or the dialog
        /// hides, and returns SID_ItemID.
        /// </summary>
        public static int ShowSelectItemDialogByID_WM(ItemType item_type, int current_id)
        {
            API.LastSelectItemDialogBridgeFailure = false;
            if (API.SelectItemDialog_hWnd == IntPtr.Zero || !EditorBridge.IsWindowEnabled(API.SelectItemDialog_hWnd))
            {
                API.LastSelectItemDialogBridgeFailure = true;
                // On failure it returns whatever SID_ItemID already holds, which may be an ID from
                // an earlier selection.
                return API.SID_ItemID;
            }

            if (API.SID_OwnerForm != null)
            {
                API.SID_OwnerForm.Enabled = false;
            }

            API.bItemSelected = false;
            // The send reply is ignored here. Only the callback flag and the dialog's visibility
            // decide when waiting ends.
            API.SelectItemDialog.SendMessage(EditorBridge.SelectItemDialogSingle, (int)item_type, current_id);

            if (!API.bItemSelected)
            {
                // Waits with no timeout; it leaves when the selection callback sets the flag or the
                // dialog hides.
                while (true)
                {
                    EditorBridge.Sleep(10u);
                    Application.DoEvents();
                    if (API.bItemSelected || !EditorBridge.IsWindowVisible(API.SelectItemDialog_hWnd))
                    {
                        break;
                    }
                }
            }

            // Only a Form owner is disabled and re-enabled on this path. A raw owner handle is
            // left untouched.
            if (API.SID_OwnerForm != null)
            {
                API.SID_OwnerForm.Enabled = true;
            }
            // SID_ItemID is not cleared before showing, so when the dialog closes without a
            // selection the previous ID is returned.
            return API.SID_ItemID;
        }

        /// <summary>
        /// Asks the editor to destroy the dialog and forgets the local references. A dialog that is
        /// already gone or disabled is left alone, and the stored handle is then kept.
        /// </summary>
        public static void DestroySelectItemDialog()
        {
            if (API.SelectItemDialog_hWnd != IntPtr.Zero && EditorBridge.IsWindowEnabled(API.SelectItemDialog_hWnd))
            {
                API.ElementsWindow.PostMessage(EditorBridge.DestroySelectItemDialog, (int)API.SelectItemDialog_hWnd, 0);
                API.SelectItemDialog = null;
                API.SelectItemDialog_hWnd = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Called when the editor reports a chosen item. It re-enables the owner form, stores the
        /// ID and raises the flag that the waiting loops poll.
        /// </summary>
        public static void SID_ItemSelected_Callback(int ItemID)
        {
            if (API.SID_OwnerForm != null)
            {
                API.SID_OwnerForm.Enabled = true;
            }
            API.SID_ItemID = ItemID;
            API.bItemSelected = true;
        }

        /// <summary>
        /// Passes a file path to the editor through a 1024-byte shared block, then posts the open
        /// request. The posted message carries no data itself, so the block must be written first.
        /// </summary>
        public static void OpenFile(string FileName)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }

            MemoryMappedFile openFile = MemoryMappedFile.CreateOrOpen("PRISAREN_OpenFile", 1024L);
            BinaryWriter writer = new BinaryWriter(openFile.CreateViewStream());
            // BinaryWriter writes the string as UTF-8 preceded by a 7-bit encoded length, which is
            // the layout the reader must expect.
            writer.Write(FileName);
            writer.Close();

            API.ElementsWindow.PostMessage(EditorBridge.OpenFile, 0, 0);
        }

        /// <summary>
        /// Shows a predefined message by string ID for ShowTime, passed straight through as lParam.
        /// </summary>
        public static void ShowBackgroundMessage(int str_id, int ShowTime)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.BackgroundMessage, str_id, ShowTime);
        }

        /// <summary>
        /// Same as the two-argument form with a display time of 4000.
        /// </summary>
        public static void ShowBackgroundMessage(int str_id)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }
            API.ElementsWindow.PostMessage(EditorBridge.BackgroundMessage, str_id, 4000);
        }

        /// <summary>
        /// Custom-text variant: the text goes through a shared block and the posted message carries
        /// the alert flag and display time.
        /// </summary>
        public static void ShowBackgroundMessage(string message, bool IsAlert, int ShowTime)
        {
            if (!API.IsElementsEditorRunning)
            {
                return;
            }

            MemoryMappedFile backgroundMessage = MemoryMappedFile.CreateOrOpen("PRISAREN_ShowBackgroundMessage", 1024L);
            BinaryWriter writer = new BinaryWriter(backgroundMessage.CreateViewStream());
            writer.Write(message);
            writer.Close();

            // wParam is 1 for an alert and 0 otherwise. The ID-based overloads put the string ID
            // in this same slot.
            int wParam = IsAlert ? 1 : 0;
            API.ElementsWindow.PostMessage(EditorBridge.BackgroundMessage, wParam, ShowTime);
        }

        public static void ShowBackgroundMessage(string message)
        {
            API.ShowBackgroundMessage(message, false, 4000);
        }

        /// <summary>
        /// Sends the export request only when ShowElementsEditor finds a running editor. With empty
        /// arguments and no new copy, that call also brings the window forward first.
        /// </summary>
        public static void ExportToTable()
        {
            if (API.ShowElementsEditor("", false, 0))
            {
                API.ElementsWindow.SendMessage(EditorBridge.ExportToTable, 0, 0);
            }
        }

        public static bool IsAdmin()
        {
            return EditorBridge.IsUserAnAdmin();
        }

        /// <summary>
        /// Requires administrator rights. It registers both URL schemes and optionally tells the
        /// shell that associations changed.
        /// </summary>
        public static bool RegisterUdeProtocol(bool bRefreshAssocs)
        {
            if (!EditorBridge.IsUserAnAdmin())
            {
                return false;
            }

            API.RegisterProtocol("ude");
            API.RegisterProtocol("prisaren");

            if (bRefreshAssocs)
            {
                int eventId = 134217728; // SHCNE_ASSOCCHANGED
                int flags = 0; // SHCNF_IDLIST
                IntPtr emptyItem = IntPtr.Zero;
                EditorBridge.SHChangeNotify(eventId, flags, emptyItem, emptyItem);
            }
            return true;
        }

        /// <summary>
        /// Replaces any existing HKEY_CLASSES_ROOT entry for the scheme with one that launches the
        /// current executable. The URL is passed as %1. The method has no admin check of its own
        /// and always returns true when no exception is thrown.
        /// </summary>
        public static bool RegisterProtocol(string UrlProtocol)
        {
            if (Registry.ClassesRoot.OpenSubKey(UrlProtocol) != null)
            {
                Registry.ClassesRoot.DeleteSubKeyTree(UrlProtocol);
            }
            Registry.ClassesRoot.CreateSubKey(UrlProtocol);

            RegistryKey protocolKey = Registry.ClassesRoot.CreateSubKey(UrlProtocol);
            protocolKey.SetValue("", "URL: PRISAREN protocol");
            // The empty "URL Protocol" value is what marks a class key as a URL scheme handler to
            // Windows.
            protocolKey.SetValue("URL Protocol", "");

            RegistryKey defaultIconKey = protocolKey.CreateSubKey("DefaultIcon");
            defaultIconKey.SetValue("", Application.ExecutablePath);

            protocolKey = protocolKey.CreateSubKey("shell\\open\\command");
            // The executable path is quoted so a path containing spaces stays one argument.
            protocolKey.SetValue("", "\"" + Application.ExecutablePath + "\" %1");
            protocolKey.Close();

            return true;
        }

        /// <summary>
        /// Requires administrator rights. It rebuilds the class key (ExtensionName) with
        /// description, friendly type name, icon and open command, and points the extension key at
        /// it. Existing keys for both names are deleted first, so repeated calls replace rather
        /// than merge.
        /// </summary>
        public static bool RegisterExtension(string ExtensionName, string Extension, string FileName, string Description, string FileIcon, string FriendlyTypeName)
        {
            if (!EditorBridge.IsUserAnAdmin())
            {
                return false;
            }

            // The program path is quoted once here and reused for both the icon and the command.
            FileName = "\"" + FileName + "\"";
            if (FileIcon == null)
            {
                // Without an explicit icon, the program's icon at index 0 is used, for example
                // "\"C:\\app.exe\",0".
                FileIcon = FileName + ",0";
            }

            // Per-user entries for the extension under these two HKEY_CURRENT_USER paths are
            // removed before the shared classes are rewritten.
            API.DeleteWin7Assocs("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\", Extension);
            API.DeleteWin7Assocs("Software\\Microsoft\\Windows\\Roaming\\OpenWith\\FileExts\\", Extension);

            if (Registry.ClassesRoot.OpenSubKey(ExtensionName) != null)
            {
                Registry.ClassesRoot.DeleteSubKeyTree(ExtensionName);
            }
            if (Registry.ClassesRoot.OpenSubKey(Extension) != null)
            {
                Registry.ClassesRoot.DeleteSubKeyTree(Extension);
            }

            RegistryKey extKey = Registry.ClassesRoot.CreateSubKey(ExtensionName);
            extKey.SetValue("", Description);
            extKey.SetValue("FriendlyTypeName", FriendlyTypeName);
            extKey.CreateSubKey("DefaultIcon").SetValue("", FileIcon);
            extKey.CreateSubKey("shell\\open\\command").SetValue("", FileName + " \"%1\"");

            // The extension key's default value names the class key, which is what links ".data"
            // to its open command.
            RegistryKey extLink = Registry.ClassesRoot.CreateSubKey(Extension);
            extLink.SetValue("", ExtensionName);

            return true;
        }

        /// <summary>
        /// Deletes the extension's key under the given HKEY_CURRENT_USER path. It first deletes
        /// each direct subkey, then the extension key's whole tree through its parent. A missing
        /// key does nothing.
        /// </summary>
        public static void DeleteWin7Assocs(string rPath, string Extention)
        {
            if (Registry.CurrentUser.OpenSubKey(rPath + Extention) != null)
            {
                RegistryKey extKey = Registry.CurrentUser.OpenSubKey(rPath + Extention, true);
                string[] subKeys = extKey.GetSubKeyNames();
                
                for (int i = 0; i < subKeys.Length; i++)
                {
                    // DeleteSubKey throws when the subkey has children of its own. Only one level
                    // is removed in this loop.
                    extKey.DeleteSubKey(subKeys[i]);
                }

                // rPath is expected to end with a backslash. "...\\FileExts\\" becomes
                // "...\\FileExts", the parent from which the extension tree is deleted.
                int extensionLength = rPath.Length - 1;
                Registry.CurrentUser.OpenSubKey(rPath.Substring(0, extensionLength), true).DeleteSubKeyTree(Extention);
            }
        }

        /// <summary>
        /// Requires administrator rights. It adds or replaces a shell verb named ContextTitle under
        /// an existing class key and returns false when the class key or its shell subkey is
        /// missing.
        /// </summary>
        public static bool AddContextMenu(string ExtentionName, string ContextTitle, string Command)
        {
            if (!EditorBridge.IsUserAnAdmin())
            {
                return false;
            }

            // A bare path such as C:\\app.exe becomes "\"C:\\app.exe\" \"%1\"". A command that
            // already contains a quote is used exactly as given.
            if (!Command.Contains("\""))
            {
                Command = "\"" + Command + "\" \"%1\"";
            }

            RegistryKey extKey = Registry.ClassesRoot.OpenSubKey(ExtentionName);
            if (extKey != null)
            {
                // RegisterExtension creates shell\\open\\command, so a class registered through it
                // already has the shell key opened here for writing.
                RegistryKey shellKey = extKey.OpenSubKey("shell", true);
                if (shellKey != null)
                {
                    if (shellKey.OpenSubKey(ContextTitle) != null)
                    {
                        shellKey.DeleteSubKeyTree(ContextTitle);
                    }

                    shellKey.CreateSubKey(ContextTitle + "\\command").SetValue("", Command);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Registers the data-file extension and its context menu. It refreshes shell associations
        /// only when both steps succeed and bRefreshAssocs is set.
        /// </summary>
        public static bool AssocDataFiles(bool bRefreshAssocs)
        {
            string Command = Application.StartupPath + "\\Angelica Editor.exe";
            int eventId, flags;
            IntPtr p1, p2;

            if (API.RegisterExtension("AngelicaDatabaseFile", ".data", Command, "Torrifen's Angelica Editor", Application.StartupPath + "\\icon.ico", "Angelica Database File") && 
                API.AddContextMenu("AngelicaDatabaseFile", "Open with Torrifen's Angelica Editor", Command))
            {
                if (bRefreshAssocs)
                {
                    eventId = 134217728;
                    flags = 0;
                    p1 = IntPtr.Zero;
                    p2 = IntPtr.Zero;
                    EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// All three extensions share one class name, and each RegisterExtension call deletes and
        /// rebuilds that class key. The description and friendly name written by the third call are
        /// the ones that remain. The context menu is added afterwards so it is not wiped.
        /// </summary>
        public static bool AssocProfileFiles(bool bRefreshAssocs)
        {
            string Command = Application.StartupPath + "\\Angelica Editor.exe";
            int eventId, flags;
            IntPtr p1, p2;

            if (API.RegisterExtension("PRISARENProjectFile", ".raeprofile", Command, "Torrifen's Angelica Editor", null, "Torrifen's Angelica Editor Profile File") && 
                API.RegisterExtension("PRISARENProjectFile", ".udeprofile", Command, "Torrifen's Angelica Editor", null, "Torrifen's Angelica Editor Profile File") && 
                API.RegisterExtension("PRISARENProjectFile", ".prisaren", Command, "Torrifen's Angelica Editor", null, "Torrifen's Angelica Editor Project") && 
                API.AddContextMenu("PRISARENProjectFile", "Open with Torrifen's Angelica Editor", Command))
            {
                if (bRefreshAssocs)
                {
                    eventId = 134217728;
                    flags = 0;
                    p1 = IntPtr.Zero;
                    p2 = IntPtr.Zero;
                    EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attempts all three registrations regardless of earlier failures, refreshing after each
        /// one that succeeds. It returns true only when all three succeed.
        /// </summary>
        public static bool AssocItemsFiles(bool bRefreshAssocs)
        {
            string Command = Application.StartupPath + "\\Angelica Editor.exe";
            bool baseResult;
            bool newDataResult;
            bool newItemsResult;
            int eventId, flags;
            IntPtr p1, p2;

            if (API.RegisterExtension("PRISARENDataFile", ".raedata", Command, "PRISAREN Data Container", null, "Torrifen's Angelica Editor Data Container") && 
                API.AddContextMenu("PRISARENDataFile", "Add to PRISAREN", Command))
            {
                if (bRefreshAssocs)
                {
                    eventId = 134217728;
                    flags = 0;
                    p1 = IntPtr.Zero;
                    p2 = IntPtr.Zero;
                    EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                }
                newDataResult = true;
            }
            else
            {
                newDataResult = false;
            }

            if (API.RegisterExtension("PRISARENItemsFile", ".aeitems", Command, "PRISAREN Items File", null, "Torrifen's Angelica Editor Items File") && 
                API.AddContextMenu("PRISARENItemsFile", "Add to PRISAREN", Command))
            {
                if (bRefreshAssocs)
                {
                    eventId = 134217728;
                    flags = 0;
                    p1 = IntPtr.Zero;
                    p2 = IntPtr.Zero;
                    EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                }
                // The earlier outcome is carried forward, so a failure in the first group still
                // makes the overall result false.
                if (newDataResult)
                {
                    newItemsResult = true;
                }
                else
                {
                    newItemsResult = false;
                }
            }
            else
            {
                newItemsResult = false;
            }

            if (API.RegisterExtension("PRISARENItemsFileOld", ".udeitems", Command, "PRISAREN Items Old", null, "Torrifen's Angelica Editor Items File (old)") && 
                API.AddContextMenu("PRISARENItemsFileOld", "Add to PRISAREN", Command))
            {
                if (bRefreshAssocs)
                {
                    eventId = 134217728;
                    flags = 0;
                    p1 = IntPtr.Zero;
                    p2 = IntPtr.Zero;
                    EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                }
                if (newItemsResult)
                {
                    baseResult = true;
                }
                else
                {
                    baseResult = false;
                }
            }
            else
            {
                baseResult = false;
            }

            return baseResult;
        }

        /// <summary>
        /// The second model type is registered only after the first succeeds. It returns true only
        /// when both registrations and both context menus succeed.
        /// </summary>
        public static bool AssocSkiAndEcmFiles(bool bRefreshAssocs)
        {
            string Command = Application.StartupPath + "\\Angelica Editor.exe";
            int eventId, flags;
            IntPtr p1, p2;
            bool baseResult = false;

            if (API.RegisterExtension("SKIModelFile", ".ski", Command, "PRISAREN Model Viewer", null, "Torrifen's Angelica Editor Model Viewer by QuanoNo") && 
                API.AddContextMenu("SKIModelFile", "View in PRISAREN", Command))
            {
                if (bRefreshAssocs)
                {
                    eventId = 134217728;
                    flags = 0;
                    p1 = IntPtr.Zero;
                    p2 = IntPtr.Zero;
                    EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                }
                if (API.RegisterExtension("ECMModelFile", ".ecm", Command, "PRISAREN Model Viewer", null, "Torrifen's Angelica Editor Model Viewer by QuanoNo") && 
                    API.AddContextMenu("ECMModelFile", "View in PRISAREN", Command))
                {
                    if (bRefreshAssocs)
                    {
                        eventId = 134217728;
                        flags = 0;
                        p1 = IntPtr.Zero;
                        p2 = IntPtr.Zero;
                        EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                    }
                    baseResult = true;
                }
                else
                {
                    baseResult = false;
                }
            }
            else
            {
                baseResult = false;
            }

            return baseResult;
        }

        /// <summary>
        /// General form of the association helpers. It registers one extension with the default
        /// icon and optionally a context menu. With ContextMenuText null it returns true right
        /// after registration and never refreshes the shell, even when bRefreshAssocs is set.
        /// </summary>
        public static bool AssocFiles(string ExtentionName, string Extension, string ProgramPath, string Title, string Description, string ContextMenuText, bool bRefreshAssocs)
        {
            if (API.RegisterExtension(ExtentionName, Extension, ProgramPath, Title, null, Description))
            {
                if (ContextMenuText != null)
                {
                    if (!API.AddContextMenu(ExtentionName, ContextMenuText, ProgramPath))
                    {
                        return false;
                    }
                    if (bRefreshAssocs)
                    {
                        int eventId = 134217728;
                        int flags = 0;
                        IntPtr p1 = IntPtr.Zero;
                        IntPtr p2 = IntPtr.Zero;
                        EditorBridge.SHChangeNotify(eventId, flags, p1, p2);
                    }
                    return true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every read probes a window. It uses only the pinned handle when one is set, and
        /// otherwise runs a fresh lookup. A Ready probe replaces ElementsWindow, so calls made
        /// after this check talk to the window just probed.
        /// </summary>
        public static bool IsElementsEditorRunning
        {
            get
            {
                if (API.PinnedElementsWindowHandle != IntPtr.Zero)
                {
                    return API.ProbeElementsEditor(API.PinnedElementsWindowHandle) == BridgeStatus.Ready;
                }
                return API.ProbeElementsEditor(API.GetElementsWindowHandleSafe()) == BridgeStatus.Ready;
            }
        }

        /// <summary>
        /// Pins the handle even when the probe then fails, so later running checks keep probing
        /// this handle rather than searching again.
        /// </summary>
        public static bool TryPinElementsEditor(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return false;
            }
            API.PinnedElementsWindowHandle = handle;
            return API.ProbeElementsEditor(handle) == BridgeStatus.Ready;
        }

        /// <summary>
        /// Probes a handle without pinning it. A Ready result still rebinds ElementsWindow as a
        /// side effect.
        /// </summary>
        public static bool TryBindElementsEditor(IntPtr handle)
        {
            return API.ProbeElementsEditor(handle) == BridgeStatus.Ready;
        }

        /// <summary>
        /// Optionally pins a new handle, then probes the pinned handle or, when none is pinned, the
        /// best window from the configuration mapping. A Ready candidate becomes the pinned handle,
        /// and the full status is returned so callers can report why it failed.
        /// </summary>
        public static BridgeStatus ProbePinnedElementsEditor(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                API.PinnedElementsWindowHandle = handle;
            }
            IntPtr candidate = (API.PinnedElementsWindowHandle != IntPtr.Zero) ? API.PinnedElementsWindowHandle : API.GetElementsWindowHandleFromMap();
            IntPtr pinnedCandidate = candidate;
            BridgeStatus bridgeStatus = API.ProbeElementsEditor(candidate);
            if (bridgeStatus == BridgeStatus.Ready)
            {
                API.PinnedElementsWindowHandle = pinnedCandidate;
            }
            return bridgeStatus;
        }

        /// <summary>
        /// Reads the editor's icon revision from the pinned window only. It returns -2 when nothing
        /// is pinned or the window is hidden, -1 when the 100 ms send fails, and otherwise the
        /// editor's reply.
        /// </summary>
        public static int GetIconRevision()
        {
            IntPtr handle = API.PinnedElementsWindowHandle;
            if (handle == IntPtr.Zero || !EditorBridge.IsWindowVisible(handle))
            {
                return -2;
            }

            IntPtr response = IntPtr.Zero;
            if (EditorBridge.SendMessageTimeout(handle, EditorBridge.IconRevision, IntPtr.Zero, IntPtr.Zero, 2, 100, ref response) == IntPtr.Zero)
            {
                return -1;
            }
            return response.ToInt32();
        }

        /// <summary>
        /// Classifies a window handle. A zero or hidden window is NotRunning. A failed probe send
        /// is AccessDenied for error 5 and Timeout otherwise. A zero reply leads to a version probe
        /// that separates NoElements, Busy and Incompatible. Only the expected nonzero reply counts
        /// as Ready and binds ElementsWindow.
        /// </summary>
        public static BridgeStatus ProbeElementsEditor(IntPtr handle)
        {
            if (handle == IntPtr.Zero || !EditorBridge.IsWindowVisible(handle))
            {
                return BridgeStatus.NotRunning;
            }

            IntPtr interPid = IntPtr.Zero;
            // The probe reply is stored in interPid. It is compared against a fixed value, so it
            // is a protocol answer and not a process ID check.
            IntPtr sendResult = EditorBridge.SendMessageTimeout(handle, EditorBridge.BridgeProbe, IntPtr.Zero, IntPtr.Zero, 2, 500, ref interPid);
            
            if (sendResult == IntPtr.Zero)
            {
                // ERROR_ACCESS_DENIED
                return (Marshal.GetLastWin32Error() == 5) ? BridgeStatus.AccessDenied : BridgeStatus.Timeout;
            }

            // A zero reply means the window answered but the bridge is not active. The version
            // reply decides the status, and any value other than the two known ones is
            // Incompatible.
            if (interPid == IntPtr.Zero)
            {
                IntPtr resVersion = IntPtr.Zero;
                EditorBridge.SendMessageTimeout(handle, EditorBridge.VersionProbe, IntPtr.Zero, IntPtr.Zero, 2, 100, ref resVersion);
                
                int prisarenMagic = 1380008449;
                int modernMagic = 1380008450;

                if (resVersion.ToInt32() == prisarenMagic)
                {
                    return BridgeStatus.NoElements;
                }
                return (resVersion.ToInt32() == modernMagic) ? BridgeStatus.Busy : BridgeStatus.Incompatible;
            }

            // A nonzero reply other than the expected value means an incompatible bridge, and
            // ElementsWindow is left unchanged.
            if (interPid.ToInt32() != 1380009265)
            {
                return BridgeStatus.Incompatible;
            }

            // ElementsWindow is replaced only here, after a successful probe.
            API.ElementsWindow = new RSWindow(handle);
            return BridgeStatus.Ready;
        }

        /// <summary>
        /// Each read performs a full lookup through GetElementsWindowHandleSafe, including its
        /// re-entry guard, rather than returning a cached value.
        /// </summary>
        public static IntPtr ElementsWindowHandle
        {
            get
            {
                return API.GetElementsWindowHandleSafe();
            }
        }

        public API()
        {
        }

        /// <summary>
        /// Sets the window names and class string, the initial window wrapper, the default game and
        /// the mutex names. All selection-dialog state starts cleared.
        /// </summary>
        static API()
        {
            API.WindowName_PRISAREN = "Torrifen's Angelica Editor 20";
            API.WindowName_PRISAREN2 = "  Torrifen's Angelica Editor ";
            API.WindowName_UdE = "  Universal data Editor 5";
            string classSuffix = "";
            API.WindowClass_PRISAREN = "WindowsForms10.Window.8.app.0.15a303f_r11_ad1" + classSuffix;

            // The initial wrapper is built from the first window name, and later it is replaced by
            // whichever window passes a probe.
            API.ElementsWindow = new RSWindow(API.WindowName_PRISAREN, true);
            API.PinnedElementsWindowHandle = IntPtr.Zero;
            API.bActivateAPI = true;
            // The default game decides which configuration slots earn the 100-point game bonus in
            // GetElementsWindowHandleFromMap.
            API.Game = GAMES_ENUM.PW;
            API.funcFinished = false;
            // This mutex serializes GetItemByID exchanges with the editor across processes in the
            // same session.
            API.PrisarenItemBridgeMutexName = "Local\\PRISAREN_GETITEM_BYID_MUTEX";
            API.SelectItemDialog_hWnd = default(IntPtr);
            API.SID_OwnerForm_hWnd = default(IntPtr);
            API.bItemSelected = false;
            API.SID_ItemID = 0;
            API.LastSelectItemDialogBridgeFailure = false;
            API.TaskToolTipRequestId = 0;
            API.TaskToolTipLegacyMutexName = "Local\\PRISAREN_TaskToolTip_V1_Mutex";
        }

        private static string WindowName_PRISAREN;
        private static string WindowName_PRISAREN2;
        private static string WindowName_UdE;
        private static string WindowClass_PRISAREN;

        /// <summary>
        /// The window every bridge call talks to. It is reassigned by each Ready probe.
        /// </summary>
        private static RSWindow ElementsWindow;
        /// <summary>
        /// When nonzero, IsElementsEditorRunning probes only this handle and no longer searches for
        /// other windows.
        /// </summary>
        private static IntPtr PinnedElementsWindowHandle;
        private unsafe static PRISAREN_API_CONFIGURATION* ApiConf;
        private unsafe static PRISAREN_API_WINDOW* ApiWindow;

        public static bool bActivateAPI;
        /// <summary>
        /// Public and writable, so changing it changes which configuration slot wins the next
        /// lookup.
        /// </summary>
        public static GAMES_ENUM Game;

        /// <summary>
        /// Set by GetElementsWindowHandle once it has stored a handle on the window wrapper.
        /// </summary>
        private static bool funcFinished;
        private const int PrisarenItemBridgeMessageTimeoutMs = 500;
        private const int PrisarenItemBridgeMutexTimeoutMs = 500;
        private const int PrisarenItemBridgeSendFlags = 34;
        private static string PrisarenItemBridgeMutexName;

        /// <summary>
        /// Shared state for one selection dialog at a time. Create sets it, the show methods and
        /// the callback read and update it, and Destroy clears it.
        /// </summary>
        public static RSWindow SelectItemDialog;
        public static IntPtr SelectItemDialog_hWnd;
        public static IntPtr SID_OwnerForm_hWnd;
        public static Form SID_OwnerForm;
        /// <summary>
        /// Written by SID_ItemSelected_Callback and polled by both selection wait loops. Each show
        /// call resets it before waiting.
        /// </summary>
        public static bool bItemSelected;
        public static int SID_ItemID;
        /// <summary>
        /// Set when the dialog is missing or refuses the request, so callers can tell a bridge
        /// failure from a user choosing nothing.
        /// </summary>
        public static bool LastSelectItemDialogBridgeFailure;

        private const int TaskToolTipMessageTimeoutMs = 1000;
        private const int TaskToolTipLegacyMutexTimeoutMs = 1000;
        private const int TaskToolTipLegacyMaxVersion = 146;
        private const int TaskToolTipSendFlags = 34;
        private static int TaskToolTipRequestId;
        private static string TaskToolTipLegacyMutexName;
    }
}
