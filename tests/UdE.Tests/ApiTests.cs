using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PrisarenEditorStandIn;
using UdE;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UdE.Tests
{
    public class ApiTests : IDisposable
    {
        private static readonly string Items = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items.txt");
        private readonly StandInEditor editor;

        static ApiTests()
        {
            // Windows and maps of these tests stay apart from any other run on the machine.
            Environment.SetEnvironmentVariable("WIN32STUB_SESSION", "UdE.Tests");
        }

        public ApiTests()
        {
            typeof(API).GetField("PinnedElementsWindowHandle", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, IntPtr.Zero);
            API.Game = GAMES_ENUM.PW;
            this.editor = new StandInEditor(Items);
        }

        public void Dispose()
        {
            this.editor.Dispose();
        }

        private static void Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 2000)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void FindsPinsAndProbesTheEditor()
        {
            Assert.True(API.IsElementsEditorRunning);
            Assert.Equal(this.editor.Handle, API.ElementsWindowHandle);
            Assert.True(API.TryPinElementsEditor(this.editor.Handle));
            Assert.Equal(BridgeStatus.Ready, API.ProbePinnedElementsEditor(IntPtr.Zero));

            this.editor.Dispose();
            Assert.Equal(BridgeStatus.NotRunning, API.ProbeElementsEditor(this.editor.Handle));
            Assert.False(API.IsElementsEditorRunning);
        }

        [Fact]
        public void ProbeTellsAnEditorWithoutDataApart()
        {
            using (StandInEditor empty = new StandInEditor(null))
            {
                Assert.Equal(BridgeStatus.NoElements, API.ProbeElementsEditor(empty.Handle));
            }
        }

        [Fact]
        public void SlotScoringPrefersTheConfiguredGame()
        {
            this.editor.Dispose();
            using (StandInEditor other = new StandInEditor(Items, 2, false))
            using (StandInEditor pw = new StandInEditor(Items, (int)GAMES_ENUM.PW, false))
            {
                Assert.Equal(pw.Handle, API.ElementsWindowHandle);
                API.Game = (GAMES_ENUM)2;
                Assert.Equal(other.Handle, API.ElementsWindowHandle);
            }
        }

        [Fact]
        public void SlotHandleIsReadAsFourBytesWhenTheGameIsNotZero()
        {
            // ProbePinnedElementsEditor looks only at the PRISAREN_API_CONFIGURATION slots, where the
            // game (PW, not 0) follows the 4-byte handle; the pinned handle is then the editor's.
            Assert.NotEqual(0, (int)GAMES_ENUM.PW);
            Assert.Equal(BridgeStatus.Ready, API.ProbePinnedElementsEditor(IntPtr.Zero));
            Assert.Equal(this.editor.Revision, API.GetIconRevision());
        }

        [Fact]
        public void NamesById()
        {
            Assert.Equal("Plains Wolf", API.GetItemNameByID(ItemType.Monster, 1001));
            Assert.Equal("Plains Wolf", API.GetItemNameByID(ItemType.All, "1001"));
            Assert.Equal("NOT FOUND!", API.GetItemNameByID(ItemType.NPC, 1001));
            Assert.Equal("None", API.GetItemNameByID(ItemType.Monster, 0));
            Assert.Equal("Wizard", API.GetClassName(2));
            Assert.Equal("Error!", API.GetClassName(77));

            IdAndNameManaged[] names = API.GetItemNameByID_Multi(ItemType.Mine, new[] { 3002, 1001 });
            Assert.Equal(new[] { 3002, 1001 }, names.Select(n => n.item_id));
            Assert.Equal(new[] { "Herb Patch", "NOT FOUND!" }, names.Select(n => Encoding.Unicode.GetString(n.name).TrimEnd('\0')));
        }

        [Fact]
        public void ItemAndTaskToolTips()
        {
            using (Form form = new Form())
            using (DataGridView grid = new DataGridView())
            {
                form.Controls.Add(grid);
                grid.Columns.Add("id", "id");
                grid.Rows.Add("11208");
                grid.Rows.Add("x");
                API.ShowToolTipUnderCell(grid, new DataGridViewCellMouseEventArgs(0, 0, 0, 0, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0)), 0, ItemType.Item);
                Eventually(() => this.editor.ToolTip == "Blade of the Dawn\nBlademaster");
                Assert.Equal(grid.Handle.ToInt32(), this.editor.ToolTipOwner);
                API.ShowToolTipUnderCell(grid, new DataGridViewCellMouseEventArgs(0, 1, 0, 0, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0)), 0, ItemType.Item);
                Eventually(() => this.editor.ToolTip == null);

                byte[] task = BitConverter.GetBytes(4002).Concat(new byte[28]).ToArray();
                Assert.True(API.TryShowTaskToolTip(grid, task, 140, 4002));
                Assert.Equal("The Elder's Request", this.editor.ToolTip);
                Assert.False(API.TryShowTaskToolTip(grid, task, 140, 4001));

                // An older editor does not know the V2 message: the legacy path shows it, up to version 146.
                this.editor.Dispose();
                using (StandInEditor legacy = new StandInEditor(Items, (int)GAMES_ENUM.PW, true))
                {
                    Assert.True(API.TryShowTaskToolTip(grid, task, 146, 4002));
                    Assert.Equal("The Elder's Request", legacy.ToolTip);
                    Assert.Equal(grid.Handle.ToInt32(), legacy.ToolTipOwner);
                    Assert.False(API.TryShowTaskToolTip(grid, task, 147, 4002));
                }
            }
        }

        [Fact]
        public void SelectsOpensNotifiesAndSets()
        {
            API.SelectItem(ItemType.NPC, 2002);
            Eventually(() => this.editor.SelectedItem != null && this.editor.SelectedItem.Id == 2002);
            API.SelectField(1, 2, 2);
            Eventually(() => this.editor.SelectedItem.Id == 1003 && this.editor.SelectedField == "name");

            API.ShowBackgroundMessage("Saved", true, 2000);
            Eventually(() => this.editor.BackgroundMessage == "Saved" && this.editor.BackgroundAlert);

            Assert.True(API.SetSetting((UDE_SETTING_ID)2, 48));
            Assert.Equal(48, this.editor.Data.Settings[2].Value);
            Assert.False(API.SetSetting((UDE_SETTING_ID)9, 1));

            string other = Path.GetTempFileName();
            File.WriteAllText(other, "Monster;1001;Renamed Wolf;0\n");
            API.OpenFile(other);
            Eventually(() => this.editor.DataFile == other);
            Assert.Equal("Renamed Wolf", API.GetItemNameByID(ItemType.Monster, 1001));
            File.Delete(other);
        }

        [Fact]
        public void SelectItemDialog()
        {
            this.editor.ItemSelected += API.SID_ItemSelected_Callback;
            Assert.NotEqual(IntPtr.Zero, API.CreateSelectItemDialog(IntPtr.Zero));
            Assert.True(API.IsSelectItemDialogCreated());

            int list = -1;
            Assert.Equal(new[] { 1002 }, API.ShowSelectItemDialogByID_Map(ItemType.Monster, 1002, false, ref list));
            Assert.Equal(1, list);
            Assert.Equal(2001, API.ShowSelectItemDialogByID(ItemType.NPC, 999));
            Assert.Equal(3002, API.ShowSelectItemDialogByID_WM(ItemType.Mine, 3002));
            Assert.False(API.LastSelectItemDialogBridgeFailure);

            // A list without items closes the dialog unchosen; the call comes back.
            string monsters = Path.GetTempFileName();
            File.WriteAllText(monsters, "Monster;1001;Wolf;0\n");
            this.editor.Load(monsters);
            Thread call = new Thread(() => API.ShowSelectItemDialogByID_WM(ItemType.Mine, 3002)) { IsBackground = true };
            call.Start();
            Assert.True(call.Join(5000));
            File.Delete(monsters);

            API.DestroySelectItemDialog();
            Assert.False(API.IsSelectItemDialogCreated());
            Assert.Null(API.ShowSelectItemDialogByID_Map(ItemType.Monster, 1002, false, ref list));
            Assert.True(API.LastSelectItemDialogBridgeFailure);
        }

        [Fact]
        public void GetsAnItemWithItsIcon()
        {
            PRISAREN.ELEMENTS_ITEM item = API.GetItemByID(ItemType.Item, 11209, 32, 16);
            Assert.Equal("Staff of Embers", item.Name);
            Assert.Equal(new[] { 32, 16 }, new[] { item.ItemIcon.Width, item.ItemIcon.Height });
            Assert.Equal(StandInEditor.IconColor(11209).ToArgb(), item.ItemIcon.GetPixel(31, 15).ToArgb());
            Assert.Null(API.GetItemByID(ItemType.Monster, 11209));
            Assert.Null(API.GetItemByID(ItemType.Item, 11209, 0, 16));

            // The legacy transport: the older editor's square icon is accepted.
            this.editor.Dispose();
            using (new StandInEditor(Items, (int)GAMES_ENUM.PW, true))
            {
                PRISAREN.ELEMENTS_ITEM legacy = API.GetItemByID(ItemType.All, 3044, 32, 16);
                Assert.Equal("Fine Leather Boots", legacy.Name);
                Assert.Equal(new[] { 16, 16 }, new[] { legacy.ItemIcon.Width, legacy.ItemIcon.Height });
            }
        }

        [Fact]
        public void FileAssociationsAndUdeProtocol()
        {
            // Mono's registry: machine keys under MONO_REGISTRY_PATH, user keys under HOME. Mono writes
            // the keys out when the process ends, so the folder is cleared at the start of a run.
            string home = Path.Combine(Path.GetTempPath(), "UdE.Tests-registry");
            if (Directory.Exists(home))
            {
                Directory.Delete(home, true);
            }
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(home, "machine"));
            Assert.True(API.IsAdmin());

            Assert.True(API.RegisterUdeProtocol(true));
            Assert.Equal("", Registry.ClassesRoot.OpenSubKey("ude").GetValue("URL Protocol"));
            Assert.EndsWith("\" %1", (string)Registry.ClassesRoot.OpenSubKey("prisaren\\shell\\open\\command").GetValue(""));

            Assert.True(API.AssocProfileFiles(false));
            Assert.Equal("PRISARENProjectFile", Registry.ClassesRoot.OpenSubKey(".udeprofile").GetValue(""));
            Assert.Equal("Torrifen's Angelica Editor Project", Registry.ClassesRoot.OpenSubKey("PRISARENProjectFile").GetValue("FriendlyTypeName"));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey("PRISARENProjectFile\\shell\\Open with Torrifen's Angelica Editor\\command"));
            Assert.False(API.AddContextMenu("NoSuchClass", "Open", "/bin/true"));
            Assert.True(Directory.Exists(Path.Combine(home, "machine")));
        }
    }
}
