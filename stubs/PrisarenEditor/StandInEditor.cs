// Stand-in for: the PRISAREN elements editor ("Torrifen's Angelica Editor 20") as UdE.API sees it:
// its main window and bridge messages, its slot in the shared map PRISAREN_API_CONFIGURATION, the
// shared maps of its answers, and its select-item dialog. Every answer is computed from the item
// data it has loaded (ItemData). It runs as its own program (Program.cs) or inside a process.
// Message ids, map names and layouts are the ones UdE's EditorBridge and API.ItemBridge.cs use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PrisarenEditorStandIn
{
    public sealed class StandInEditor : IDisposable
    {
        public const string WindowTitle = "Torrifen's Angelica Editor 20";
        public const string WindowClass = "WindowsForms10.Window.8.app.0.15a303f_r11_ad1";

        // Bridge messages (same values as UdE.EditorBridge).
        private const int Probe = 0x8001, VersionProbe = 0x8002, IconRevision = 0x8003, ItemName = 0x8004,
            ItemNames = 0x8005, ClassName = 0x8006, ToolTipOwnerMessage = 0x8007, ToolTipById = 0x8008,
            ToolTipByIndex = 0x8009, HideToolTip = 0x800A, TaskToolTipV2 = 0x800B, TaskToolTipLegacy = 0x800C,
            SelectByIndex = 0x800D, SelectById = 0x800E, SelectByIndexSync = 0x800F, SelectFieldMessage = 0x8010,
            OpenFile = 0x8013, BackgroundMessageMessage = 0x8014, SetSetting = 0x8015, CreateDialog = 0x8016,
            DialogSingle = 0x8017, DialogMulti = 0x8018, DestroyDialog = 0x8019, ItemHeaderSize = 0x801A,
            IconSize = 0x801B, ItemNative = 0x801C, ItemLegacy = 0x801D, BringForward = 0x8021;

        private const int ReadyMagic = 0x52414531, NoElementsMagic = 0x52414201, BusyMagic = 0x52414202;
        private const int TaskShown = 0x32504F4B, TaskRefused = 0x3250524A;
        private const int Slots = 10, SlotSize = 20;
        private static readonly string[] FieldNames = { "type", "id", "name", "class" };

        private readonly object gate = new object();
        private readonly Native.WndProc editorProc, dialogProc;
        private readonly Dictionary<IntPtr, int> dialogs = new Dictionary<IntPtr, int>();
        private IntPtr configMap, configView, nameMap, nameView, classMap, classView;
        private int slot = -1;
        private MemoryMappedFile itemMap;
        private int iconWidth = 16, iconHeight = 16;
        private bool loading;
        private ItemData data;

        public IntPtr Handle { get; private set; }
        public int Game { get; private set; }
        public bool LegacyBridge { get; private set; }
        public string DataFile { get; private set; }
        public int Revision { get; private set; }
        // How long the select-item dialog stays open before its choice is confirmed.
        public int DialogDelayMs { get; set; }
        public TextWriter Log { get; set; }

        // The select-item dialog's choice, for an owner in this process (UdE.API.SID_ItemSelected_Callback).
        public event Action<int> ItemSelected;

        public string ToolTip { get; private set; }
        public int ToolTipOwner { get; private set; }
        public Item SelectedItem { get; private set; }
        public string SelectedField { get; private set; }
        public string BackgroundMessage { get; private set; }
        public bool BackgroundAlert { get; private set; }

        public ItemData Data
        {
            get { return this.data; }
        }

        // legacyBridge: answer like an older build (legacy item records, no V2 task tooltips).
        public StandInEditor(string dataFile, int game, bool legacyBridge)
        {
            this.Game = game;
            this.LegacyBridge = legacyBridge;
            this.DialogDelayMs = 100;
            if (dataFile != null)
            {
                this.Load(dataFile);
            }
            this.editorProc = this.EditorProc;
            this.dialogProc = this.DialogProc;
            this.Handle = Native.CreateWindowEx(0, WindowClass, WindowTitle, Native.WS_VISIBLE, 0, 0, 800, 600, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (this.Handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            Native.SetWindowLongPtr(this.Handle, Native.GWLP_WNDPROC, this.editorProc);
            this.nameMap = CreateMap("PRISAREN_GetItemName", 66, out this.nameView);
            this.classMap = CreateMap("PRISAREN_GetClassName", 1026, out this.classView);
            this.configMap = CreateMap("PRISAREN_API_CONFIGURATION", 4096, out this.configView);
            this.Publish();
        }

        public StandInEditor(string dataFile) : this(dataFile, 1, false)
        {
        }

        public void Load(string dataFile)
        {
            lock (this.gate)
            {
                this.loading = true;
                try
                {
                    this.data = ItemData.Load(dataFile);
                    this.DataFile = dataFile;
                    this.Revision++;
                }
                finally
                {
                    this.loading = false;
                }
                this.WriteSlot();
            }
        }

        private static IntPtr CreateMap(string name, int size, out IntPtr view)
        {
            IntPtr map = Native.CreateFileMapping(Native.INVALID_HANDLE_VALUE, IntPtr.Zero, Native.PAGE_READWRITE, 0, size, name);
            if (map == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            view = Native.MapViewOfFile(map, Native.FILE_MAP_ALL_ACCESS, 0, 0, (UIntPtr)(uint)size);
            if (view == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                Native.CloseHandle(map);
                throw new Win32Exception(error);
            }
            return map;
        }

        // Takes the first slot that holds no live window.
        private void Publish()
        {
            lock (this.gate)
            {
                Marshal.WriteInt32(this.configView, 0, Slots);
                for (int i = 0; i < Slots && this.slot < 0; i++)
                {
                    IntPtr owner = (IntPtr)Marshal.ReadInt32(this.configView, 4 + i * SlotSize);
                    if (owner == IntPtr.Zero || !Native.IsWindow(owner))
                    {
                        this.slot = i;
                    }
                }
                this.WriteSlot();
            }
        }

        // Slot: window handle, game, 1 when data is loaded, state flags (bit 0: busy), unused.
        private void WriteSlot()
        {
            if (this.slot < 0)
            {
                return;
            }
            int offset = 4 + this.slot * SlotSize;
            Marshal.WriteInt32(this.configView, offset, this.Handle.ToInt32());
            Marshal.WriteInt32(this.configView, offset + 4, this.Game);
            Marshal.WriteInt32(this.configView, offset + 8, this.data != null ? 1 : 0);
            Marshal.WriteInt32(this.configView, offset + 12, this.loading ? 1 : 0);
            Marshal.WriteInt32(this.configView, offset + 16, 0);
        }

        private IntPtr EditorProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            int w = unchecked((int)wParam.ToInt64()), l = unchecked((int)lParam.ToInt64());
            try
            {
                lock (this.gate)
                {
                    int result = this.Answer(msg, w, l);
                    this.Trace("0x{0:X4}({1}, {2}) -> {3}", msg, w, l, result);
                    return (IntPtr)result;
                }
            }
            catch (Exception e)
            {
                this.Trace("0x{0:X4}({1}, {2}) failed: {3}", msg, w, l, e.Message);
                return IntPtr.Zero;
            }
        }

        private int Answer(int msg, int w, int l)
        {
            if (msg == Probe)
            {
                return this.data != null && !this.loading ? ReadyMagic : 0;
            }
            if (msg == VersionProbe)
            {
                return this.loading ? BusyMagic : NoElementsMagic;
            }
            if (this.data == null)
            {
                return 0;
            }
            Item item;
            switch (msg)
            {
                case IconRevision:
                    return this.Revision;
                case ItemName:
                    item = this.data.Find(w, l);
                    if (item == null)
                    {
                        return -1;
                    }
                    WriteString(this.nameView, item.Name, 32);
                    return 1;
                case ItemNames:
                    return this.AnswerNames(w);
                case ClassName:
                    string className;
                    if (!this.data.Classes.TryGetValue(l, out className))
                    {
                        return 0;
                    }
                    WriteString(this.classView, className, 512);
                    return 1;
                case ToolTipOwnerMessage:
                    this.ToolTipOwner = w;
                    return 1;
                case ToolTipById:
                    return this.ShowToolTip(this.data.Find(w, l));
                case ToolTipByIndex:
                    return this.ShowToolTip(this.data.At(w, l));
                case HideToolTip:
                    this.ToolTip = null;
                    return 1;
                case TaskToolTipV2:
                    return this.LegacyBridge ? 0 : this.AnswerTaskV2(w, l);
                case TaskToolTipLegacy:
                    return this.AnswerTaskLegacy(w, l);
                case SelectByIndex:
                case SelectByIndexSync:
                    return this.Select(this.data.At(w, l));
                case SelectById:
                    return this.Select(this.data.Find(w, l));
                case SelectFieldMessage:
                    this.SelectedField = this.SelectedItem != null && w >= 0 && w < FieldNames.Length ? FieldNames[w] : null;
                    return this.SelectedField != null ? 1 : 0;
                case OpenFile:
                    return this.AnswerOpenFile();
                case BackgroundMessageMessage:
                    return this.AnswerBackgroundMessage(w);
                case SetSetting:
                    KeyValuePair<string, int> setting;
                    if (!this.data.Settings.TryGetValue(w, out setting))
                    {
                        return 0;
                    }
                    this.data.Settings[w] = new KeyValuePair<string, int>(setting.Key, l);
                    return 1;
                case CreateDialog:
                    return this.CreateSelectItemDialog(w);
                case DestroyDialog:
                    return this.DestroySelectItemDialog((IntPtr)w);
                case ItemHeaderSize:
                    return this.LegacyBridge ? 68 : 128;
                case IconSize:
                    if (w <= 0 || w > 256 || l <= 0 || l > 256)
                    {
                        return 0;
                    }
                    this.iconWidth = w;
                    this.iconHeight = l;
                    return 1;
                case ItemNative:
                    return this.LegacyBridge ? 0 : this.WriteItem(this.data.Find(w, l), true);
                case ItemLegacy:
                    return this.WriteItem(this.data.Find(w, l), false);
                case BringForward:
                    return Native.SetForegroundWindow(this.Handle) ? 1 : 0;
                default:
                    return 0;
            }
        }

        private static void WriteString(IntPtr view, string text, int maxChars)
        {
            if (text.Length > maxChars)
            {
                text = text.Substring(0, maxChars);
            }
            byte[] bytes = Encoding.Unicode.GetBytes(text + "\0");
            Marshal.Copy(bytes, 0, view, bytes.Length);
        }

        private static byte[] NameBytes(string name)
        {
            byte[] bytes = new byte[64];
            byte[] text = Encoding.Unicode.GetBytes(name.Length > 32 ? name.Substring(0, 32) : name);
            Buffer.BlockCopy(text, 0, bytes, 0, text.Length);
            return bytes;
        }

        // Request in map PRISAREN_GetItemNameMulti_0: count, ids; reply: count, (id, 64-byte name) each.
        private int AnswerNames(int type)
        {
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("PRISAREN_GetItemNameMulti_0"))
            using (MemoryMappedViewStream stream = map.CreateViewStream())
            {
                BinaryReader reader = new BinaryReader(stream);
                int count = reader.ReadInt32();
                if (count < 0 || count > (stream.Length - 4) / 68)
                {
                    return 0;
                }
                int[] ids = new int[count];
                for (int i = 0; i < count; i++)
                {
                    ids[i] = reader.ReadInt32();
                }
                stream.Position = 0;
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(count);
                foreach (int id in ids)
                {
                    Item item = this.data.Find(type, id);
                    writer.Write(id);
                    writer.Write(NameBytes(item != null ? item.Name : "NOT FOUND!"));
                }
                writer.Flush();
                return 1;
            }
        }

        private string Describe(Item item)
        {
            string className;
            return this.data.Classes.TryGetValue(item.Class, out className) ? item.Name + "\n" + className : item.Name;
        }

        private int ShowToolTip(Item item)
        {
            this.ToolTip = item != null ? this.Describe(item) : null;
            return item != null ? 1 : 0;
        }

        private int Select(Item item)
        {
            this.SelectedItem = item;
            this.SelectedField = null;
            return item != null ? 1 : 0;
        }

        // A task record starts with its id.
        private int ShowTaskToolTip(byte[] taskBytes, int taskId, int owner)
        {
            Item task = taskBytes.Length >= 4 && BitConverter.ToInt32(taskBytes, 0) == taskId ? this.data.Find(5, taskId) : null;
            if (task == null)
            {
                return 0;
            }
            this.ToolTip = task.Name;
            this.ToolTipOwner = owner;
            return 1;
        }

        private int AnswerTaskV2(int requestId, int count)
        {
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("PRISAREN_TaskToolTip_V2"))
            using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
            {
                if (view.ReadInt32(0) != requestId || view.ReadInt32(24) != count || count < 0 || count > view.Capacity - 32)
                {
                    return TaskRefused;
                }
                byte[] bytes = new byte[count];
                view.ReadArray(32, bytes, 0, count);
                return this.ShowTaskToolTip(bytes, view.ReadInt32(8), view.ReadInt32(16)) == 1 ? TaskShown : TaskRefused;
            }
        }

        private int AnswerTaskLegacy(int owner, int count)
        {
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("PRISAREN_TaskToolTip"))
            using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
            {
                if (view.ReadInt32(4) != count || count < 4 || count > view.Capacity - 8)
                {
                    return 0;
                }
                byte[] bytes = new byte[count];
                view.ReadArray(8, bytes, 0, count);
                return this.ShowTaskToolTip(bytes, BitConverter.ToInt32(bytes, 0), owner);
            }
        }

        // Opens the file as the editor's data when it reads as item data.
        private int AnswerOpenFile()
        {
            string path;
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("PRISAREN_OpenFile"))
            using (BinaryReader reader = new BinaryReader(map.CreateViewStream()))
            {
                path = reader.ReadString();
            }
            this.Load(path);
            return 1;
        }

        // wParam 0 or 1: the text is in PRISAREN_ShowBackgroundMessage (1 = alert); else a string id.
        private int AnswerBackgroundMessage(int strId)
        {
            this.BackgroundAlert = strId == 1;
            if (strId != 0 && strId != 1)
            {
                this.BackgroundMessage = "#" + strId;
                return 1;
            }
            using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("PRISAREN_ShowBackgroundMessage"))
            using (BinaryReader reader = new BinaryReader(map.CreateViewStream()))
            {
                this.BackgroundMessage = reader.ReadString();
            }
            return 1;
        }

        private int WriteItem(Item item, bool native)
        {
            if (item == null)
            {
                return 0;
            }
            // Older builds draw square icons at the requested height.
            byte[] icon = DrawIcon(item.Id, native ? this.iconWidth : this.iconHeight, this.iconHeight);
            int header = native ? 128 : 72;
            byte[] record = new byte[header + icon.Length];
            BitConverter.GetBytes(item.Id).CopyTo(record, 0);
            BitConverter.GetBytes(icon.Length).CopyTo(record, native ? 4 : 68);
            NameBytes(item.Name).CopyTo(record, native ? 64 : 4);
            icon.CopyTo(record, header);

            if (this.itemMap != null)
            {
                this.itemMap.Dispose();
            }
            this.itemMap = MemoryMappedFile.CreateOrOpen(native ? "PRISAREN_GetItemByID_Native" : "PRISAREN_GetItemByID", record.Length);
            using (MemoryMappedViewStream stream = this.itemMap.CreateViewStream())
            {
                stream.Write(record, 0, record.Length);
            }
            return record.Length;
        }

        public static Color IconColor(int id)
        {
            return Color.FromArgb(255, (id * 37) & 255, (id * 91) & 255, (id * 157) & 255);
        }

        private static byte[] DrawIcon(int id, int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(IconColor(id));
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        private int CreateSelectItemDialog(int owner)
        {
            IntPtr dialog = Native.CreateWindowEx(0, "PRISAREN_SelectItem", "Select Item", 0, 0, 0, 400, 500, this.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (dialog == IntPtr.Zero)
            {
                return 0;
            }
            Native.SetWindowLongPtr(dialog, Native.GWLP_WNDPROC, this.dialogProc);
            this.dialogs[dialog] = owner;
            return dialog.ToInt32();
        }

        private int DestroySelectItemDialog(IntPtr dialog)
        {
            if (!this.dialogs.Remove(dialog))
            {
                return 0;
            }
            Native.DestroyWindow(dialog);
            return 1;
        }

        private IntPtr DialogProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg != DialogSingle && msg != DialogMulti)
            {
                return IntPtr.Zero;
            }
            int type = unchecked((int)wParam.ToInt64()), current = unchecked((int)lParam.ToInt64());
            this.Trace("select dialog 0x{0:X}: type {1}, current {2}", hWnd.ToInt64(), type, current);
            Native.ShowWindow(hWnd, Native.SW_SHOW);
            Thread confirm = new Thread(() => this.ConfirmSelection(hWnd, type, current));
            confirm.IsBackground = true;
            confirm.Start();
            return (IntPtr)1;
        }

        // The dialog opens on the current item and is confirmed as it stands: the current id when
        // its list holds it, otherwise the list's first item; an empty list cancels.
        private void ConfirmSelection(IntPtr dialog, int type, int current)
        {
            Thread.Sleep(this.DialogDelayMs);
            Item chosen;
            lock (this.gate)
            {
                List<Item> items = this.data != null ? this.data.OfType(type).ToList() : new List<Item>();
                chosen = items.Find(i => i.Id == current) ?? items.FirstOrDefault();
                try
                {
                    using (MemoryMappedFile map = MemoryMappedFile.OpenExisting("UdE_SID_" + dialog.ToString()))
                    using (BinaryWriter writer = new BinaryWriter(map.CreateViewStream()))
                    {
                        writer.Write(chosen != null ? 1 : 0);
                        writer.Write(chosen != null ? chosen.List : -1);
                        writer.Write(chosen != null ? 1 : 0);
                        if (chosen != null)
                        {
                            writer.Write(chosen.Id);
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    // The caller waits for ItemSelected instead of reading a map.
                }
                Native.ShowWindow(dialog, Native.SW_HIDE);
                this.Trace("select dialog 0x{0:X}: chose {1}", dialog.ToInt64(), chosen != null ? chosen.Id : 0);
            }
            Action<int> selected = this.ItemSelected;
            if (chosen != null && selected != null)
            {
                selected(chosen.Id);
            }
        }

        private void Trace(string format, params object[] args)
        {
            TextWriter log = this.Log;
            if (log != null)
            {
                log.WriteLine(format, args);
            }
        }

        public void Dispose()
        {
            lock (this.gate)
            {
                if (this.Handle == IntPtr.Zero)
                {
                    return;
                }
                if (this.slot >= 0 && Marshal.ReadInt32(this.configView, 4 + this.slot * SlotSize) == this.Handle.ToInt32())
                {
                    for (int i = 0; i < SlotSize; i += 4)
                    {
                        Marshal.WriteInt32(this.configView, 4 + this.slot * SlotSize + i, 0);
                    }
                }
                foreach (IntPtr dialog in this.dialogs.Keys)
                {
                    Native.DestroyWindow(dialog);
                }
                this.dialogs.Clear();
                Native.DestroyWindow(this.Handle);
                this.Handle = IntPtr.Zero;
                foreach (IntPtr view in new[] { this.configView, this.nameView, this.classView })
                {
                    Native.UnmapViewOfFile(view);
                }
                foreach (IntPtr map in new[] { this.configMap, this.nameMap, this.classMap })
                {
                    Native.CloseHandle(map);
                }
                if (this.itemMap != null)
                {
                    this.itemMap.Dispose();
                }
            }
        }
    }
}
