using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NpcGenDataEditor;
using NpcGenDataEditor.Localization;
using Xunit;

/// <summary>
/// The stand-in PRISAREN editor as its own program, in a session of the Windows stand-in of these tests.
/// (Inside the test process, Mono 6.8 aborted in the stand-in's window procedure threads: "Cannot
/// transition thread ... from STATE_BLOCKING with DO_BLOCKING".)
/// </summary>
public sealed class PrisarenStandIn : IDisposable
{
    public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "npcgen-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string items = Path.Combine(Folder, "items.txt");
    Process? process;

    public PrisarenStandIn()
    {
        Environment.SetEnvironmentVariable("WIN32STUB_SESSION", "npcgen-tests-" + Process.GetCurrentProcess().Id);
        File.WriteAllLines(items, new[] { "Monster;16;Forest Wolf;0", "Monster;1001;Plains Wolf;0", "Monster;1002;Hill Boar;0",
            "NPC;2001;Village Elder;0", "Mine;3001;Iron Ore Vein;0", "Mine;3002;Herb Patch;0", "Mine;3074;Copper Vein;0" });
        LocalizationManager.Instance.Initialize();
    }

    public IntPtr Start()
    {
        if (process == null || process.HasExited)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrisarenEditor.exe");
            // Its request log goes nowhere; stdin stays open, so it runs until it is stopped.
            process = Process.Start(new ProcessStartInfo("sh", $"-c \"exec mono '{exe}' '{items}' > /dev/null\"")
                { UseShellExecute = false, RedirectStandardInput = true });
        }
        Wait(() => UdE.API.IsElementsEditorRunning, "the stand-in editor did not start");
        return UdE.API.ElementsWindowHandle;
    }

    public void Stop()
    {
        if (process != null && !process.HasExited)
        {
            process.StandardInput.WriteLine("quit");
            if (!process.WaitForExit(10000)) process.Kill();
        }
        Wait(() => !UdE.API.IsElementsEditorRunning, "the stand-in editor did not stop");
    }

    static void Wait(Func<bool> done, string message)
    {
        var waited = Stopwatch.StartNew();
        while (!done()) { Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), message); Thread.Sleep(100); }
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// The jobs of the NpcGen editor, through MainForm as Program starts it, against the stand-in PRISAREN
/// editor. Needs a display (xvfb-run).
/// </summary>
public sealed class EditorTests : IClassFixture<PrisarenStandIn>
{
    static readonly string Folder = PrisarenStandIn.Folder;
    readonly PrisarenStandIn prisaren;

    public EditorTests(PrisarenStandIn prisaren)
    {
        this.prisaren = prisaren;
        prisaren.Start();
    }

    /// <summary>Mob groups (1001+1002, NPC 2001, unknown 999999), resource groups (3001; 3002+unknown 888888), a dynamic object and, from version 7, two triggers.</summary>
    static NpcGen Sample(int version)
    {
        var doc = new NpcGen { Version = version };
        foreach (var ids in new[] { new[] { 1001, 1002 }, new[] { 2001 }, new[] { 999999 } })
        {
            var group = new ClassDefaultMonsters { X_position = 100.5f, Z_random = 3, bInitGen = true, Trigger_id = version > 6 ? 1 : 0 };
            group.MobDops.AddRange(ids.Select(id => new ClassExtraMonsters { Id = id, Amount = 2, Respawn = 60, bFaction = true, Path = 7, RefreshLower = version >= 11 ? 4 : 0 }));
            doc.NpcMobList.Add(group);
        }
        foreach (var ids in new[] { new[] { 3001 }, new[] { 3002, 888888 } })
        {
            var group = new ClassDefaultResources { Y_position = -20.25f, Rotation = 9, IMaxNum = version > 6 ? 5 : 0 };
            group.ResExtra.AddRange(ids.Select(id => new ClassExtraResources { Id = id, Amount = 1, Respawntime = 30, fHeiOff = 0.5f }));
            doc.ResourcesList.Add(group);
        }
        doc.DynamicsList.Add(new ClassDynamicObject { Id = 4000, X_position = 1, InCline2 = 200, TriggerId = version > 6 ? 2 : 0, Scale = (byte)(version >= 10 ? 16 : 0) });
        if (version > 6)
        {
            doc.TriggersList.Add(new ClassTrigger { Id = 1, GmID = 100, TrigName = "夜市 Night market", AutoStart = true, StartBySchedule = true, StartHour = 20, Duration = version > 7 ? 3600 : -1 });
            doc.TriggersList.Add(new ClassTrigger { Id = 2, GmID = 101, TrigName = "Second" });
        }
        return doc;
    }

    static string Write(NpcGen doc)
    {
        string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".data");
        File.WriteAllBytes(path, doc.WriteNpcgenToBytes(doc.Version));
        return path;
    }

    /// <summary>
    /// One UI thread for all tests, as in the program (Mono's WinForms posts await continuations to
    /// the first UI thread of the process). start gets the callback that ends the wait.
    /// </summary>
    static readonly Control Ui = StartUi();

    static Control StartUi()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { marshal = new Control(); _ = marshal.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    }

    static void OnUi(Action<Action> start, string timeoutMessage)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Ui.BeginInvoke(new Action(() =>
        {
            try { start(done.Set); }
            catch (Exception e) { error = e; done.Set(); }
        }));
        Assert.True(done.Wait(TimeSpan.FromSeconds(90)), timeoutMessage);
        if (error != null) throw new Exception("on the UI thread", error);
    }

    /// <summary>Shows MainForm, runs act once it is shown, then closes it.</summary>
    static void Run(string document, Action<MainForm> act, Action<MainForm>? beforeShow = null)
    {
        LocalizationManager.Instance.SetLanguageByCode("en");
        Theme.CurrentMode = ThemeMode.Light;
        // ThemeManager lays a form out once per process; each test's editor gets the layout anew.
        typeof(ThemeManager).GetField("_layoutApplied", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Exception? error = null;
        OnUi(closed =>
        {
            var form = new MainForm(IntPtr.Zero, document) { Ask = _ => DialogResult.Yes };
            beforeShow?.Invoke(form);
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                try { act(form); }
                catch (Exception e) { error = e; }
                form.Ask = _ => DialogResult.Yes;
                form.Close();
            };
            form.Shown += (_, _) => timer.Start();
            form.FormClosed += (_, _) => closed();
            form.Show();
        }, "the editor did not close");
        if (error != null) throw new Exception("in the editor", error);
    }

    static T Pump<T>(Task<T> task)
    {
        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        return task.Result;
    }

    static T Find<T>(Control root, string name) where T : Control => root.Controls.Find(name, true).OfType<T>().Single();

    [Theory]
    [InlineData(6), InlineData(7), InlineData(8), InlineData(10), InlineData(11), InlineData(12), InlineData(13)]
    public void NpcGen_RoundTrip(int version)
    {
        var bytes = Sample(version).WriteNpcgenToBytes(version);
        using var reader = new BinaryReader(new MemoryStream(bytes));
        var read = NpcGen.ReadNpcgen(reader);
        Assert.Equal(bytes.Length, reader.BaseStream.Position);
        Assert.Equal(bytes, read.WriteNpcgenToBytes(version));
        Assert.Equal(new[] { 1001, 1002 }, read.NpcMobList[0].MobDops.Select(m => m.Id));
        Assert.Equal(version >= 11 ? 4 : 0, read.NpcMobList[0].MobDops[0].RefreshLower);
        Assert.Equal(7, read.NpcMobList[0].MobDops[1].Path);
        Assert.Equal(888888, read.ResourcesList[1].ResExtra[1].Id);
        Assert.Equal(version >= 10 ? 16 : 0, read.DynamicsList[0].Scale);
        Assert.Equal(version > 6 ? 2 : 0, read.TriggersList.Count);
        if (version > 6)
        {
            Assert.Equal("夜市 Night market", read.TriggersList[0].TrigName);
            Assert.True(read.TriggersList[0].StartBySchedule && !read.TriggersList[0].StopBySchedule);
            Assert.Equal(version > 7 ? 3600 : -1, read.TriggersList[0].Duration);
        }
    }

    [Fact]
    public void Start_LogsAndOpensWithTheEditor_OffersRetryAndExitWithout()
    {
        // The program as PRISAREN starts it: the log is written and the document opens.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NpcGenDataEditor.exe");
        string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        string document = Write(Sample(12));
        using (var editor = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" -prisaren-hwnd {prisaren.Start().ToInt64()} \"{document}\"") { UseShellExecute = false }))
        {
            var waited = Stopwatch.StartNew();
            bool Logged() => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f =>
            {
                using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(s).ReadToEnd().Contains("Loaded " + document);
            });
            while (!Logged() && waited.Elapsed < TimeSpan.FromSeconds(60) && !editor.HasExited) Thread.Sleep(200);
            bool logged = Logged();
            if (!editor.HasExited) editor.Kill();
            Assert.True(logged, "the editor did not log the opened document");
        }

        // Without the editor, the bridge dialog offers Retry and Exit, and Exit closes the editor.
        prisaren.Stop();
        bool opened = false;
        string[] buttons = Array.Empty<string>();
        Run(document, form => opened = true, form =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Name == "PrisarenBridgeRequiredDialog");
                if (dialog == null) return;
                timer.Stop();
                buttons = dialog.Controls.OfType<Button>().Select(b => b.Name).ToArray();
                dialog.Controls.OfType<Button>().Single(b => b.Name == "PrisarenBridgeExit").PerformClick();
            };
            timer.Start();
        });
        Assert.Equal(new[] { "PrisarenBridgeRetry", "PrisarenBridgeExit" }, buttons);
        Assert.False(opened, "the main window opened without the bridge");
    }

    [Theory]
    [InlineData(6), InlineData(7), InlineData(8), InlineData(10), InlineData(11), InlineData(12), InlineData(13)]
    public void Open_FillsListsWithNames_StatusTitleAndEmptyStates(int version)
    {
        string document = Write(Sample(version));
        Run("", form =>
        {
            Assert.Equal("No file loaded. Click Open or press Ctrl+O.", form.NpcMobsGrid.EmptyMessage);
            Assert.Equal("File: Unloaded", form.DocumentStatusLabel.Text);
            Assert.True(form.OpenDocument(document));
            Assert.Equal(3, form.NpcMobsGrid.VirtualListSize);
            Assert.Equal(new object[] { 1, "1001,1002", "Plains Wolf,Hill Boar" }, Enumerable.Range(0, 3).Select(c => form.NpcMobsGrid.ValueAt(0, c)));
            Assert.Equal("Village Elder", form.NpcMobsGrid.ValueAt(1, 2));
            Assert.Equal("Iron Ore Vein", form.ResourcesGrid.ValueAt(0, 2));
            Assert.Equal(1, form.DynamicGrid.VirtualListSize);
            Assert.Equal(version > 6 ? 2 : 0, form.TriggersGrid.VirtualListSize);
            Assert.Equal(version > 6 ? "" : "This section is empty.", form.TriggersGrid.EmptyMessage);
            Assert.Equal($"File: Loaded · v{version}", form.DocumentStatusLabel.Text);
            Assert.StartsWith(document + "  —  Npcgen editor for PW", form.Text);
            Assert.Equal(document, form.Npcgen_textbox.Text);
        });
    }

    [Fact]
    public void Open_BrokenFile_ReportsLoadFailedAndKeepsNoDocument()
    {
        string broken = Path.Combine(Folder, "broken.data");
        File.WriteAllBytes(broken, Sample(12).WriteNpcgenToBytes(12).Take(40).ToArray());
        Run(broken, form =>
        {
            Assert.Null(form.Document);
            Assert.Equal("File: Load failed", form.DocumentStatusLabel.Text);
        });
    }

    [Fact]
    public void Open_WithUnsavedEdits_AsksAndKeepsTheDocumentOnNo()
    {
        string document = Write(Sample(12)), other = Write(Sample(11));
        Run(document, form =>
        {
            var asked = new System.Collections.Generic.List<string>();
            form.Ask = text => { asked.Add(text); return DialogResult.No; };
            form.NpcMobsGrid.FocusRow(0);
            Find<NumericUpDown>(form, "Amount_numeric").Value = 9;
            Assert.False(form.OpenDocument(other));
            Assert.Equal("Discard unsaved changes?", asked.Single());
            Assert.Equal(document, form.LoadedPath);
            Assert.Equal(9, form.Document!.NpcMobList[0].MobDops[0].Amount);
            form.Ask = _ => DialogResult.Yes;
            Assert.True(form.OpenDocument(other));
            Assert.Equal(other, form.LoadedPath);
        });
    }

    [Fact]
    public void Edit_AddCloneRemove_MarkTheTitleUnsaved()
    {
        Run(Write(Sample(12)), form =>
        {
            var doc = form.Document!;
            form.NpcMobsGrid.FocusRow(0);
            Find<NumericUpDown>(form, "Amount_numeric").Value = 9;
            Assert.Equal(9, doc.NpcMobList[0].MobDops[0].Amount);
            Assert.EndsWith(" *", form.Text.Split(new[] { "  —  " }, StringSplitOptions.None)[0]);
            Assert.Equal("File: Modified · v12", form.DocumentStatusLabel.Text);
            Find<NumericUpDown>(form, "Id_numeric").Value = 2001;
            Assert.Equal("Village Elder,Hill Boar", form.NpcMobsGrid.ValueAt(0, 2));

            Find<ToolStrip>(form, "ExistenceToolStrip").Items[0].PerformClick();
            Assert.Equal(AddDefaultExtra.MobId, doc.NpcMobList[3].MobDops.Single().Id);
            Assert.Equal("Forest Wolf", form.NpcMobsGrid.ValueAt(3, 2));
            Find<Button>(form, "ExistenceCloneButton").PerformClick();
            Assert.Equal(5, doc.NpcMobList.Count);
            Assert.NotSame(doc.NpcMobList[3].MobDops[0], doc.NpcMobList[4].MobDops[0]);
            Find<Button>(form, "ExistenceRemoveButton").PerformClick();
            Assert.Equal(4, doc.NpcMobList.Count);

            form.MainTabControl.SelectedIndex = 1;
            Find<ToolStrip>(form, "toolStrip1").Items[0].PerformClick();
            Assert.Equal("Copper Vein", form.ResourcesGrid.ValueAt(2, 2));
            Find<Button>(form, "ResourcesGroupCloneButton").PerformClick();
            Assert.Equal(new[] { 3074, 3074 }, doc.ResourcesList[2].ResExtra.Select(e => e.Id));
            form.MainTabControl.SelectedIndex = 3;
            form.TriggersGrid.FocusRow(1);
            Find<TextBox>(form, "TrigName").Text = "Renamed";
            Assert.Equal("Renamed", doc.TriggersList[1].TrigName);
        });
    }

    [Fact]
    public void Save_SaveAsAndExport_AskBeforeLosingTriggersOrDurations()
    {
        string document = Write(Sample(12));
        Run(document, form =>
        {
            var asked = new System.Collections.Generic.List<string>();
            form.NpcMobsGrid.FocusRow(1);
            Find<NumericUpDown>(form, "X_position").Value = 42;
            Assert.True(Pump(form.SaveDocumentAsync(document, 12)));
            Assert.Equal("File: Saved", form.DocumentStatusLabel.Text);
            Assert.DoesNotContain("*", form.Text);
            Assert.Equal(42, NpcGen.ReadNpcgen(document).NpcMobList[1].X_position);
            Assert.Empty(Directory.GetFiles(Folder, "*.tmp"));

            // Version 6 drops both triggers: No leaves no file, Yes writes one without them.
            string v6 = Path.Combine(Folder, "export6.data");
            form.Ask = text => { asked.Add(text); return DialogResult.No; };
            Assert.False(Pump(form.SaveDocumentAsync(v6, 6)));
            Assert.False(File.Exists(v6));
            Assert.Equal("Version 6 cannot store triggers: 2 triggers will be lost. Save anyway?", asked.Single());
            form.Ask = text => { asked.Add(text); return DialogResult.Yes; };
            Assert.True(Pump(form.SaveDocumentAsync(v6, 6)));
            Assert.Equal(6, NpcGen.ReadNpcgen(v6).Version);
            Assert.Empty(NpcGen.ReadNpcgen(v6).TriggersList);
            Assert.Equal(document, form.LoadedPath);

            // Version 7 keeps the triggers but not the one duration; an export leaves the document where it is.
            string v7 = Path.Combine(Folder, "export7.data");
            Assert.True(Pump(form.SaveDocumentAsync(v7, 7)));
            Assert.Equal("Version 7 cannot store trigger durations: 1 durations will be lost. Save anyway?", asked.Last());
            Assert.Equal(-1, NpcGen.ReadNpcgen(v7).TriggersList[0].Duration);
            Assert.Equal(document, form.LoadedPath);

            // Save as moves the document; reopening gives the same data.
            string copy = Path.Combine(Folder, "copy.data");
            Assert.True(Pump(form.SaveDocumentAsync(copy, 12, saveAs: true)));
            Assert.Equal(copy, form.LoadedPath);
            Assert.Equal(form.Document!.WriteNpcgenToBytes(12), NpcGen.ReadNpcgen(copy).WriteNpcgenToBytes(12));

            // Exported over itself the document becomes version 7; the duration only in memory keeps it unsaved.
            Assert.True(Pump(form.SaveDocumentAsync(copy, 7)));
            Assert.Equal(7, form.LoadedVersion);
            Assert.Contains(" *", form.Text);
            form.MainTabControl.SelectedIndex = 3;
            form.TriggersGrid.FocusRow(0);
            Find<NumericUpDown>(form, "TrigDuration").Value = -1;
            Assert.DoesNotContain("*", form.Text);
            Assert.Equal(form.Document.WriteNpcgenToBytes(7), File.ReadAllBytes(copy));
        });
    }

    [Fact]
    public void Export_ToTheLoadedVersionElsewhere_LeavesTheLoadedFile()
    {
        string document = Write(Sample(11)), export = Path.Combine(Folder, "export11.data");
        Run(document, form =>
        {
            form.NpcMobsGrid.FocusRow(0);
            Find<NumericUpDown>(form, "Amount_numeric").Value = 9;
            Assert.True(Pump(form.SaveDocumentAsync(export, 11)));
            Assert.Equal(9, NpcGen.ReadNpcgen(export).NpcMobList[0].MobDops[0].Amount);
            Assert.Equal(document, form.LoadedPath);
            Assert.Equal(11, form.LoadedVersion);
            Assert.Contains(" *", form.Text);
        });
    }

    [Fact]
    public void SearchAndErrors_FindUnknownIds_RemoveAllErrors()
    {
        Run(Write(Sample(12)), form =>
        {
            form.SearchText.Text = "wolf";
            form.RunSearch();
            Assert.Equal(1001, form.SearchGrid.Rows.Cast<DataGridViewRow>().Single().Cells[2].Value);
            form.SearchText.Text = "3002";
            form.RunSearch();
            Assert.Equal("Herb Patch", form.SearchGrid.Rows[0].Cells[3].Value);
            form.SearchText.Text = "dragon";
            form.RunSearch();
            Assert.Equal("Nothing matched the search.", form.ContentEmptyStateLabel.Text);

            var status = Find<Label>(form, "ErrorsStatusLabel");
            Assert.Equal("Errors not checked yet.", status.Text);
            form.ScanErrors();
            Assert.Equal(new[] { "Group 3: id 999999 is not known to PRISAREN.", "Group 2: id 888888 is not known to PRISAREN." },
                form.ErrorsGrid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value));
            form.RemoveAllErrors();
            Assert.Equal("No errors found.", status.Text);
            Assert.Equal(2, form.Document!.NpcMobList.Count);
            Assert.Equal(new[] { 3002 }, form.Document.ResourcesList[1].ResExtra.Select(e => e.Id));
        });
    }

    [Fact]
    public void RemoveAllErrors_KeepsMembersCorrectedAfterTheScan()
    {
        Run(Write(Sample(12)), form =>
        {
            form.ScanErrors();
            form.NpcMobsGrid.FocusRow(2);
            Find<NumericUpDown>(form, "Id_numeric").Value = 1002;
            form.RemoveAllErrors();
            Assert.Equal(new[] { 1002 }, form.Document!.NpcMobList[2].MobDops.Select(m => m.Id));
            Assert.Equal(new[] { 3002 }, form.Document.ResourcesList[1].ResExtra.Select(e => e.Id));
        });
    }

    [Fact]
    public void LanguageAndTheme_Switch()
    {
        Run(Write(Sample(12)), form =>
        {
            var amount = Find<Label>(form, "label22");
            form.Version_combobox.SelectedIndex = LocalizationManager.Instance.GetLanguageIndex("ru");
            Assert.Equal("Файл", form.DocumentMenu.Items[0].Text);
            Assert.Equal("Файл: загружен · v12", form.DocumentStatusLabel.Text);
            // A label keyed with a context is translated again within that context.
            Assert.Equal("Количество", amount.Text);
            form.Version_combobox.SelectedIndex = LocalizationManager.Instance.GetLanguageIndex("en");
            Assert.Equal("Amount", amount.Text);
            // One string argument through the key-only overload is formatted into the key.
            Assert.Equal("Opened npcgen.data", LocalizationManager.Instance.LocalizeFormat("Opened {0}", "npcgen.data"));

            form.Dark.Checked = true;
            Assert.Equal(ThemeMode.Dark, Theme.CurrentMode);
            Assert.Equal(Theme.BackgroundPrimary, form.BackColor);
            Assert.Equal(Theme.GridBackground, form.NpcsGroupGrid.BackgroundColor);
            form.Clear.Checked = true;
            Assert.Equal(System.Drawing.Color.FromArgb(245, 245, 245), form.BackColor);
        });
    }

    [Fact]
    public void FatalError_ShowsItsDialogAndOpensTheLogsFolder()
    {
        string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        Directory.CreateDirectory(logs);
        string opened = Path.Combine(Folder, "explorer.log");
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/explorer"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EXPLORER_STANDIN_LOG", opened);
        string? shown = null;
        OnUi(done =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += (_, _) =>
            {
                var box = Application.OpenForms.OfType<Form>().FirstOrDefault();
                if (box == null) return;
                timer.Dispose();
                shown = box.Text;
                box.Controls.OfType<Button>().Single().PerformClick();
            };
            timer.Start();
            typeof(MainForm).Assembly.GetType("NpcGenDataEditor.Program")!
                .GetMethod("HandleFatalException", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { new InvalidOperationException("boom"), "test" });
            done();
        }, "the fatal dialog did not close");
        Assert.Equal("Fatal Error - NpcGen Editor", shown);
        var waited = Stopwatch.StartNew();
        while (!File.Exists(opened) && waited.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(100);
        Assert.Equal(logs, File.ReadAllText(opened).Trim());
    }
}
