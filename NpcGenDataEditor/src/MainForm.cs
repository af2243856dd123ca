using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NpcGenDataEditor.Localization;
using Serilog;

namespace NpcGenDataEditor
{
    /// <summary>
    /// The main window. It creates the controls ThemeManager lays out by name and joins the
    /// document model (NpcGen), the lists, the save pipeline, the bridge gate, localisation and theme.
    /// </summary>
    public partial class MainForm : Form
    {
        readonly IntPtr prisarenHandle;
        readonly string startDocument;
        readonly LocalizationManager L = LocalizationManager.Instance;

        NpcGen? doc;
        string loadedPath = "";
        int version;
        byte[]? lastSavedBytes;
        bool bridgeAvailable;
        DocumentStatusKind transient = DocumentStatusKind.Unloaded;
        bool loadingEditors;
        bool searchRan;
        bool errorsScanned;
        readonly List<(object Group, object Member)> errors = new List<(object, object)>();
        readonly List<(Control Editor, Func<object?> Owner, FieldInfo Field)> bindings = new List<(Control, Func<object?>, FieldInfo)>();
        readonly System.Windows.Forms.Timer bridgeTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        readonly ToolTip toolTip = new ToolTip();

        /// <summary>Asks the user (Yes/No); replaced by tests.</summary>
        internal Func<string, DialogResult> Ask;

        internal readonly TabControl MainTabControl = new TabControl { Name = "MainTabControl", Dock = DockStyle.Fill };
        internal readonly DocumentMenu DocumentMenu = new DocumentMenu();
        internal readonly Label DocumentStatusLabel = new Label { Name = "DocumentStatusLabel" };
        internal readonly Label PrisarenStatusLabel = new Label { Name = "PrisarenStatusLabel" };
        internal readonly TextBox Npcgen_textbox = new TextBox { Name = "Npcgen_textbox", ReadOnly = true };
        internal readonly NpcgenListView NpcMobsGrid = List("NpcMobsGrid"), ResourcesGrid = List("ResourcesGrid"),
            DynamicGrid = List("DynamicGrid", "Trigger"), TriggersGrid = List("TriggersGrid");
        internal readonly DataGridView NpcsGroupGrid = Grid("NpcsGroupGrid", "#", "Id", "Name"),
            ResourcesGroupGrid = Grid("ResourcesGroupGrid", "#", "Id", "Name"),
            SearchGrid = Grid("SearchGrid", "#", "Section", "Id", "Name"),
            ErrorsGrid = Grid("ErrorsGrid", "#", "Section", "Type", "Message");
        internal readonly ComboBox Version_combobox = new ComboBox { Name = "Version_combobox", DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly RadioButton Clear = new RadioButton { Name = "Clear" }, Dark = new RadioButton { Name = "Dark" };
        internal readonly TextBox SearchText = new TextBox { Name = "SearchText", Dock = DockStyle.Top };
        internal readonly Label ContentEmptyStateLabel = new Label { Name = "ContentEmptyStateLabel", Dock = DockStyle.Top, Height = 40 };
        internal readonly NumericUpDown AddMonsterId = new NumericUpDown { Name = "AddMonsterId", Maximum = int.MaxValue, Value = AddDefaultExtra.MobId };
        readonly ToolStripLabel defaultMobName = new ToolStripLabel(), defaultMineName = new ToolStripLabel();
        Label? errorsStatus;

        public MainForm(IntPtr prisarenHandle, string documentPath)
        {
            this.prisarenHandle = prisarenHandle;
            startDocument = documentPath;
            Ask = text => MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            Name = "Form1";
            Font = new Font("Segoe UI", 9f);
            BuildControls();
            WireEvents();
            L.RegisterForm(this);
            ThemeManager.ApplyTheme(this);
            ThemeManager.ModernizeLayout(this);
            errorsStatus = Controls.Find("ErrorsStatusLabel", true).OfType<Label>().FirstOrDefault();
            Version_combobox.Items.AddRange(L.SupportedLanguages.Cast<object>().ToArray());
            Version_combobox.SelectedIndex = L.GetLanguageIndex(L.CurrentLanguageCode);
            (Theme.CurrentMode == ThemeMode.Dark ? Dark : Clear).Checked = true;
            UpdateState();
        }

        static NpcgenListView List(string name, string third = "Name")
        {
            var list = new NpcgenListView { Name = name };
            list.Columns.Add("#");
            list.Columns.Add("Id");
            list.Columns.Add(third);
            return list;
        }

        static DataGridView Grid(string name, params string[] columns)
        {
            var grid = new DataGridView
            {
                Name = name, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            };
            foreach (var column in columns) grid.Columns.Add(column, column);
            return grid;
        }

        // ---- controls -------------------------------------------------------------------------

        void BuildControls()
        {
            Controls.Add(MainTabControl);
            Controls.Add(new ProgressBar { Name = "MainProgressBar", Dock = DockStyle.Bottom });
            Controls.AddRange(new Control[] { DocumentMenu, DocumentStatusLabel, PrisarenStatusLabel,
                Button("OpenFiles", "Open"), Button("SaveFile", "Save"), Npcgen_textbox });

            // Mobs and NPCs.
            var mobs = Page("ExistenceTab", "Mobs and NPCs");
            mobs.Controls.Add(Strip("ExistenceToolStrip", AddMob, defaultMobName));
            mobs.Controls.AddRange(new Control[] { NpcMobsGrid, Button("ExistenceCloneButton", "Clone"), Button("ExistenceRemoveButton", "Remove") });
            var main = Box(mobs, "MainGroupBox", "Group");
            Func<ClassDefaultMonsters?> g = () => Selected(NpcMobsGrid, doc?.NpcMobList);
            Pair(main, "label6", "X", Num(main, "X_position", g, "X_position"));
            Pair(main, "label7", "Y", Num(main, "Y_position", g, "Y_position"));
            Pair(main, "label8", "Z", Num(main, "Z_position", g, "Z_position"));
            Pair(main, "label9", "X", Num(main, "X_rotate", g, "X_direction"));
            Pair(main, "label10", "Y", Num(main, "Y_rotate", g, "Y_direction"));
            Pair(main, "label11", "Z", Num(main, "Z_rotate", g, "Z_direction"));
            Pair(main, "label14", "X", Num(main, "X_scatter", g, "X_random"));
            Pair(main, "label13", "Y", Num(main, "Y_scatter", g, "Y_random"));
            Pair(main, "label12", "Z", Num(main, "Z_scatter", g, "Z_random"));
            Pair(main, "label15", "Existence type", Num(main, "ExistenceType", g, "Type"));
            Pair(main, "label16", "Group type", Num(main, "Group_type", g, "iGroupType"));
            Pair(main, "label17", "Generator id", Num(main, "dwGenId", g, "dwGenId"));
            Pair(main, "label18", "Trigger", Num(main, "Trigger", g, "Trigger_id"));
            Pair(main, "label19", "Life time", Num(main, "Life_time", g, "Life_time"));
            Pair(main, "label20", "Max respawn", Num(main, "IMaxNuml", g, "MaxRespawnTime"));
            Pair(main, "label3", "Location", Num(main, "ExistenceLocating", g, "Location"));
            Pair(main, "label5", "Amount in group", new TextBox { Name = "Group_amount_textbox", ReadOnly = true });
            Chk(main, "ExistenceInitGen", "Initial generation", g, "bInitGen");
            Chk(main, "ExistenceAutoRevive", "Auto revive", g, "bAutoRevive");
            Chk(main, "BValicOnce", "Valid once", g, "bValidOnce");
            var add = Box(mobs, "groupBox8", "Add");
            Pair(add, "label67", "Trigger", new NumericUpDown { Name = "AddMonsterTrigger", Maximum = int.MaxValue });
            Pair(add, "label68", "Existence type", new NumericUpDown { Name = "AddintExistenceType", Maximum = int.MaxValue });
            Pair(add, "label66", "Location", new NumericUpDown { Name = "AddMonsterType", Maximum = int.MaxValue });
            Pair(add, "label65", "Id", AddMonsterId);
            Pair(add, "label64", "Amount", new NumericUpDown { Name = "AddMonsterAmount", Maximum = int.MaxValue, Value = 1 });
            Pair(add, "label63", "Respawn time", new NumericUpDown { Name = "AddMonsterRespawnTime", Maximum = int.MaxValue, Value = 60 });
            mobs.Controls.Add(Button("ExistenceInsertCordsFromGame", "Coordinates from game"));
            var members = Box(mobs, "groupBox1", "Mobs");
            members.Controls.AddRange(new Control[] { NpcsGroupGrid, Button("ExistenceGroupCloneButton", "Clone"), Button("ExistenceGroupRemoveButton", "Remove") });
            Func<ClassExtraMonsters?> m = () => Selected(NpcsGroupGrid, Selected(NpcMobsGrid, doc?.NpcMobList)?.MobDops);
            Pair(members, "label21", "Id", Num(members, "Id_numeric", m, "Id"));
            Pair(members, "label22", "Amount", Num(members, "Amount_numeric", m, "Amount"));
            Pair(members, "label23", "Respawn time", Num(members, "Respawn_numeric", m, "Respawn"));
            Pair(members, "label24", "Death amount", Num(members, "DeathAmount_numeric", m, "Dead_amount"));
            Pair(members, "label25", "Aggression", Num(members, "Agression", m, "Agression"));
            Pair(members, "label26", "Path type", Num(members, "Path_type", m, "Path_type"));
            Pair(members, "label27", "Path speed", Num(members, "Path_speed", m, "Path_speed"));
            Pair(members, "label28", "Path", Num(members, "Path_numeric", m, "Path"));
            Pair(members, "label29", "Water offset", Num(members, "Water_numeric", m, "fOffsetWater"));
            Pair(members, "label30", "Turn offset", Num(members, "Turn_numeric", m, "fOffsetTrn"));
            Pair(members, "label35", "Faction", Num(members, "Group_numeric", m, "dwFaction"));
            Pair(members, "label31", "Ask help", Num(members, "AskHelp_numeric", m, "dwFac_Helper"));
            Pair(members, "label32", "Accept help", Num(members, "NeedHelp_numeric", m, "dwFac_Accept"));
            Pair(members, "label33", "Dead time", Num(members, "Deadtime_numeric", m, "Deadtime"));
            Pair(members, "label34", "Refresh lower", Num(members, "RefreshLower_numeric", m, "RefreshLower"));
            Chk(members, "bFac_Helper", "Faction helper", m, "bFac_Helper");
            Chk(members, "bNeedHelp", "Needs help", m, "bNeedHelp");
            Chk(members, "bFaction", "Faction", m, "bFaction");
            Chk(members, "bFac_Accept", "Accepts help", m, "bFac_Accept");

            // Resources.
            var res = Page("ResourcesTab", "Resources");
            res.Controls.Add(Strip("toolStrip1", AddResource, defaultMineName));
            res.Controls.AddRange(new Control[] { ResourcesGrid, Button("ResourcesCloneButton", "Clone"), Button("ResourcesRemoveButton", "Remove") });
            var rdef = Box(res, "groupBox3", "Group");
            Func<ClassDefaultResources?> r = () => Selected(ResourcesGrid, doc?.ResourcesList);
            Pair(rdef, "label49", "X", Num(rdef, "RX_position", r, "X_position"));
            Pair(rdef, "label48", "Y", Num(rdef, "RY_position", r, "Y_position"));
            Pair(rdef, "label47", "Z", Num(rdef, "RZ_position", r, "Z_position"));
            Pair(rdef, "label51", "Amount in group", new TextBox { Name = "RGroup_amount_textbox", ReadOnly = true });
            Pair(rdef, "label38", "Generator id", Num(rdef, "RdwGenID", r, "dwGenID"));
            Pair(rdef, "label37", "Trigger", Num(rdef, "RTriggerID", r, "TriggerID"));
            Pair(rdef, "label43", "Scatter X", Num(rdef, "RX_Random", r, "X_Random"));
            Pair(rdef, "label36", "Max respawn", Num(rdef, "RIMaxNuml", r, "IMaxNum"));
            Pair(rdef, "label42", "Scatter Z", Num(rdef, "RZ_Random", r, "Z_Random"));
            Pair(rdef, "label45", "Incline 1", Num(rdef, "RInCline1", r, "InCline1"));
            Pair(rdef, "label41", "Rotation", Num(rdef, "RRotation", r, "Rotation"));
            Pair(rdef, "label44", "Incline 2", Num(rdef, "RInCline2", r, "InCline2"));
            Chk(rdef, "ResourcesInitGen", "Initial generation", r, "bInitGen");
            Chk(rdef, "ResourcesAutoRevive", "Auto revive", r, "bAutoRevive");
            Chk(rdef, "RBValidOnce", "Valid once", r, "bValidOnce");
            Box(res, "groupBox11", "Position").Controls.Add(Button("ResourcesInsertCordsFromGame", "Coordinates from game"));
            var ritems = Box(res, "groupBox5", "Resources");
            ritems.Controls.AddRange(new Control[] { ResourcesGroupGrid, Button("ResourcesGroupCloneButton", "Clone"), Button("ResourcesGroupRemoveButton", "Remove") });
            Func<ClassExtraResources?> re = () => Selected(ResourcesGroupGrid, Selected(ResourcesGrid, doc?.ResourcesList)?.ResExtra);
            Pair(ritems, "label60", "Id", Num(ritems, "RId_numeric", re, "Id"));
            Pair(ritems, "label59", "Amount", Num(ritems, "RAmount_numeric", re, "Amount"));
            Pair(ritems, "label58", "Respawn time", Num(ritems, "RRespawn_numeric", re, "Respawntime"));
            Pair(ritems, "label55", "Resource type", Num(ritems, "RType_numeric", re, "ResourceType"));
            Pair(ritems, "label53", "Height offset", Num(ritems, "RfHeiOff_numeric", re, "fHeiOff"));

            // Dynamic objects.
            var dyn = Page("DynObjectsTab", "Dynamic objects");
            dyn.Controls.Add(Strip("toolStrip2", null, null));
            dyn.Controls.AddRange(new Control[] { DynamicGrid, Button("DynObjectsCloneButton", "Clone"), Button("DynObjectsRemoveButton", "Remove"),
                Button("DynObjectsInsertCordsFromGame", "Coordinates from game") });
            Func<ClassDynamicObject?> d = () => Selected(DynamicGrid, doc?.DynamicsList);
            Table(Box(dyn, "groupBox7", "Object"), 2, ("Id", Num(dyn, "DynId", d, "Id")), ("X", Num(dyn, "DynX", d, "X_position")),
                ("Y", Num(dyn, "DynY", d, "Y_position")), ("Z", Num(dyn, "DynZ", d, "Z_position")),
                ("Trigger", Num(dyn, "DynTrigger", d, "TriggerId")), ("Scale", Num(dyn, "DynScale", d, "Scale")));
            Table(Box(dyn, "groupBox10", "Rotation"), 2, ("Incline 1", Num(dyn, "DynInCline1", d, "InCline1")),
                ("Incline 2", Num(dyn, "DynInCline2", d, "InCline2")), ("Rotation", Num(dyn, "DynRotation", d, "Rotation")));

            // Triggers.
            var trig = Page("TriggersTab", "Triggers");
            trig.Controls.Add(Strip("toolStrip3", null, null));
            trig.Controls.AddRange(new Control[] { TriggersGrid, Button("TriggersCloneButton", "Clone"), Button("TriggersRemoveButton", "Remove") });
            Func<ClassTrigger?> t = () => Selected(TriggersGrid, doc?.TriggersList);
            var name = new TextBox { Name = "TrigName" };
            Bind(name, t, "TrigName");
            name.TextChanged += (_, _) => Store(name, t(), typeof(ClassTrigger).GetField("TrigName"), name.Text);
            Table(Box(trig, "groupBox12", "Trigger"), 1, ("Id", Num(trig, "TrigId", t, "Id")), ("GM id", Num(trig, "TrigGmId", t, "GmID")),
                ("Name", name), ("", Chk(trig, "TrigAutoStart", "Auto start", t, "AutoStart")),
                ("Wait before start", Num(trig, "TrigWaitStart", t, "WaitWhileStart")), ("Wait before stop", Num(trig, "TrigWaitStop", t, "WaitWhileStop")),
                ("Duration", Num(trig, "TrigDuration", t, "Duration")));
            foreach (var (box, title, prefix) in new[] { ("groupBox16", "Start", "Start"), ("groupBox17", "Stop", "Stop") })
                Table(Box(trig, box, title), 1, ("", Chk(trig, "Trig" + prefix + "BySchedule", "By schedule", t, prefix + "BySchedule")),
                    ("Year", Num(trig, "Trig" + prefix + "Year", t, prefix + "Year")), ("Month", Num(trig, "Trig" + prefix + "Month", t, prefix + "Month")),
                    ("Week day", Num(trig, "Trig" + prefix + "WeekDay", t, prefix + "WeekDay")), ("Day", Num(trig, "Trig" + prefix + "Day", t, prefix + "Day")),
                    ("Hour", Num(trig, "Trig" + prefix + "Hour", t, prefix + "Hour")), ("Minute", Num(trig, "Trig" + prefix + "Minute", t, prefix + "Minute")));

            // Search.
            var search = Page("SearchTab", "Search");
            var contains = Box(search, "groupBox18", "Id or name contains");
            contains.Controls.Add(ContentEmptyStateLabel);
            contains.Controls.Add(SearchText);
            contains.Controls.Add(Button("SearchButton", "Search"));
            search.Controls.Add(SearchGrid);

            // Errors.
            var errorsTab = Page("ErrorsTab", "Errors");
            errorsTab.Controls.AddRange(new Control[] { ErrorsGrid, Button("SearchErrorsButton", "Scan for errors"), Button("RemoveAllErrors", "Remove all errors") });

            // Options.
            var options = Page("OptionsTab", "Options");
            options.Controls.Add(Lbl("label52", "Language"));
            options.Controls.Add(Version_combobox);
            options.Controls.Add(Button("AutoDetectOffsetsButton", "Auto-detect offsets"));
            options.Controls.Add(new Label { Name = "AutoDetectOffsetsStatusLabel" });
            Box(options, "groupBox23", "Theme");
            // ThemeManager moves the radios into the theme box.
            options.Controls.Add(Clear.SetLocalizationKey("Light", "UI"));
            options.Controls.Add(Dark.SetLocalizationKey("Dark", "UI"));
        }

        TabPage Page(string name, string key)
        {
            var page = new TabPage { Name = name }.SetLocalizationKey(key, "UI");
            MainTabControl.TabPages.Add(page);
            return page;
        }

        static GroupBox Box(Control parent, string name, string key)
        {
            var box = new GroupBox { Name = name }.SetLocalizationKey(key, "Groups");
            parent.Controls.Add(box);
            return box;
        }

        static Button Button(string name, string key) =>
            new Button { Name = name, UseVisualStyleBackColor = true }.SetLocalizationKey(key, "UI");

        static Label Lbl(string name, string key) => new Label { Name = name }.SetLocalizationKey(key, "Labels");

        static ToolStrip Strip(string name, Action? add, ToolStripLabel? defaultName)
        {
            var strip = new ToolStrip { Name = name };
            if (add != null)
            {
                strip.Items.Add(new ToolStripButton { Name = name + "Add" }.SetToolStripLocalizationKey("Add"));
                strip.Items[0].Click += (_, _) => add();
                strip.Items.Add(defaultName!);
            }
            return strip;
        }

        static void Pair(Control parent, string labelName, string key, Control editor)
        {
            parent.Controls.Add(Lbl(labelName, key));
            parent.Controls.Add(editor);
        }

        /// <summary>Label/editor rows, the given number of pairs to a row, for the boxes ThemeManager only docks.</summary>
        static void Table(GroupBox box, int pairs, params (string Key, Control Editor)[] rows)
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 * pairs, RowCount = (rows.Length + pairs - 1) / pairs + 1, AutoScroll = true };
            for (int i = 0; i < pairs; i++)
            {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            }
            foreach (var (key, editor) in rows)
            {
                editor.Dock = DockStyle.Fill;
                table.Controls.Add(key.Length == 0 ? new Label() : new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }.SetLocalizationKey(key, "Labels"));
                table.Controls.Add(editor);
            }
            box.Controls.Add(table);
        }

        // ---- field editors ----------------------------------------------------------------------

        static T? Selected<T>(NpcgenListView list, List<T>? items) where T : class
        {
            int index = list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1;
            return items != null && index >= 0 && index < items.Count ? items[index] : null;
        }

        static T? Selected<T>(DataGridView grid, List<T>? items) where T : class
        {
            int index = grid.CurrentCell?.RowIndex ?? -1;
            return items != null && index >= 0 && index < items.Count ? items[index] : null;
        }

        NumericUpDown Num<T>(Control parent, string name, Func<T?> owner, string field) where T : class
        {
            var info = typeof(T).GetField(field)!;
            bool isByte = info.FieldType == typeof(byte), isFloat = info.FieldType == typeof(float);
            var editor = new NumericUpDown
            {
                Name = name, DecimalPlaces = isFloat ? 3 : 0,
                Minimum = isByte ? 0 : int.MinValue, Maximum = isByte ? 255 : int.MaxValue,
            };
            parent.Controls.Add(editor);
            Bind(editor, owner, field);
            editor.ValueChanged += (_, _) => Store(editor, owner(), info, Convert.ChangeType(editor.Value, info.FieldType));
            return editor;
        }

        CheckBox Chk<T>(Control parent, string name, string key, Func<T?> owner, string field) where T : class
        {
            var info = typeof(T).GetField(field)!;
            var box = new CheckBox { Name = name }.SetLocalizationKey(key, "Labels");
            parent.Controls.Add(box);
            Bind(box, owner, field);
            box.CheckedChanged += (_, _) => Store(box, owner(), info, box.Checked);
            return box;
        }

        void Bind<T>(Control editor, Func<T?> owner, string field) where T : class =>
            bindings.Add((editor, () => owner(), typeof(T).GetField(field)!));

        void Store(Control editor, object? owner, FieldInfo field, object value)
        {
            if (loadingEditors || owner == null || Equals(field.GetValue(owner), value)) return;
            field.SetValue(owner, value);
            if (editor.Name == "Id_numeric" || editor.Name == "RId_numeric") FillMembers();
            RefreshLists();
            DocumentChanged();
        }

        /// <summary>Shows the fields of the selected entries; editors without an entry are disabled.</summary>
        void LoadEditors()
        {
            loadingEditors = true;
            try
            {
                foreach (var (editor, ownerOf, field) in bindings)
                {
                    var owner = ownerOf();
                    editor.Enabled = owner != null;
                    object value = owner == null ? 0 : field.GetValue(owner);
                    if (editor is NumericUpDown number)
                    {
                        double v = Convert.ToDouble(value is bool b ? (b ? 1 : 0) : value);
                        number.Value = double.IsNaN(v) ? 0 : Math.Max(number.Minimum, Math.Min(number.Maximum, (decimal)Math.Max(-7.9e27, Math.Min(7.9e27, v))));
                    }
                    else if (editor is CheckBox check) check.Checked = owner != null && (bool)value;
                    else if (editor is TextBox text) text.Text = owner == null ? "" : (string)value;
                }
                SetText("Group_amount_textbox", Selected(NpcMobsGrid, doc?.NpcMobList)?.MobDops.Count.ToString() ?? "");
                SetText("RGroup_amount_textbox", Selected(ResourcesGrid, doc?.ResourcesList)?.ResExtra.Count.ToString() ?? "");
            }
            finally { loadingEditors = false; }
        }

        void SetText(string name, string text)
        {
            foreach (var c in Controls.Find(name, true)) c.Text = text;
        }

        // ---- events -------------------------------------------------------------------------------

        void WireEvents()
        {
            DocumentMenu.OpenRequested += () => { using var dialog = new OpenFileDialog { Filter = "npcgen.data|*.data|*.*|*.*" }; if (dialog.ShowDialog(this) == DialogResult.OK) OpenDocument(dialog.FileName); };
            DocumentMenu.SaveRequested += () => _ = SaveDocumentAsync(loadedPath, version);
            DocumentMenu.SaveAsRequested += () => SaveWithDialog(version, true);
            DocumentMenu.ExportRequested += v => SaveWithDialog(v, false);
            DocumentMenu.CloseRequested += Close;
            Find<Button>("OpenFiles").Click += (_, _) => DocumentMenu.Items.OfType<ToolStripMenuItem>().First().DropDownItems["OpenDocument"].PerformClick();
            Find<Button>("SaveFile").Click += (_, _) => _ = SaveDocumentAsync(loadedPath, version);
            L.LanguageChanged += OnLanguageChanged;
            FormClosed += (_, _) => L.LanguageChanged -= OnLanguageChanged;
            Version_combobox.SelectedIndexChanged += (_, _) =>
            {
                var code = ((SupportedLanguage)Version_combobox.SelectedItem).Code;
                if (!string.Equals(code, L.CurrentCulture.Name, StringComparison.OrdinalIgnoreCase)) L.SetLanguageByCode(code);
            };
            Clear.CheckedChanged += (_, _) => { if (Clear.Checked) SetTheme(ThemeMode.Light); };
            Dark.CheckedChanged += (_, _) => { if (Dark.Checked) SetTheme(ThemeMode.Dark); };

            foreach (var list in new[] { NpcMobsGrid, ResourcesGrid, DynamicGrid, TriggersGrid })
                list.SelectedIndexChanged += (_, _) => { if (list == NpcMobsGrid || list == ResourcesGrid) FillMembers(); LoadEditors(); UpdateState(); };
            NpcsGroupGrid.CurrentCellChanged += (_, _) => LoadEditors();
            ResourcesGroupGrid.CurrentCellChanged += (_, _) => LoadEditors();

            Wire("ExistenceCloneButton", () => CloneEntry(NpcMobsGrid, doc?.NpcMobList, x => x.CloneIndependent()));
            Wire("ExistenceRemoveButton", () => RemoveEntry(NpcMobsGrid, doc?.NpcMobList));
            Wire("ResourcesCloneButton", () => CloneEntry(ResourcesGrid, doc?.ResourcesList, x => x.CloneIndependent()));
            Wire("ResourcesRemoveButton", () => RemoveEntry(ResourcesGrid, doc?.ResourcesList));
            Wire("DynObjectsCloneButton", () => CloneEntry(DynamicGrid, doc?.DynamicsList, x => x.CloneIndependent()));
            Wire("DynObjectsRemoveButton", () => RemoveEntry(DynamicGrid, doc?.DynamicsList));
            Wire("TriggersCloneButton", () => CloneEntry(TriggersGrid, doc?.TriggersList, x => x.CloneIndependent()));
            Wire("TriggersRemoveButton", () => RemoveEntry(TriggersGrid, doc?.TriggersList));
            Wire("ExistenceGroupCloneButton", () => CloneMember(NpcsGroupGrid, Selected(NpcMobsGrid, doc?.NpcMobList)?.MobDops, x => x.CloneIndependent()));
            Wire("ExistenceGroupRemoveButton", () => RemoveMember(NpcsGroupGrid, Selected(NpcMobsGrid, doc?.NpcMobList)?.MobDops));
            Wire("ResourcesGroupCloneButton", () => CloneMember(ResourcesGroupGrid, Selected(ResourcesGrid, doc?.ResourcesList)?.ResExtra, x => x.CloneIndependent()));
            Wire("ResourcesGroupRemoveButton", () => RemoveMember(ResourcesGroupGrid, Selected(ResourcesGrid, doc?.ResourcesList)?.ResExtra));
            Wire("SearchButton", RunSearch);
            SearchText.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) RunSearch(); };
            Wire("SearchErrorsButton", ScanErrors);
            Wire("RemoveAllErrors", RemoveAllErrors);
            Wire("ExistenceInsertCordsFromGame", () => InsertCoordinates(Selected(NpcMobsGrid, doc?.NpcMobList), (g, c) =>
                { g.X_position = c.X; g.Y_position = c.Y; g.Z_position = c.Z; g.X_direction = c.DirX; g.Y_direction = c.DirY; g.Z_direction = c.DirZ; }));
            Wire("ResourcesInsertCordsFromGame", () => InsertCoordinates(Selected(ResourcesGrid, doc?.ResourcesList), (r, c) =>
                { r.X_position = c.X; r.Y_position = c.Y; r.Z_position = c.Z; }));
            Wire("DynObjectsInsertCordsFromGame", () => InsertCoordinates(Selected(DynamicGrid, doc?.DynamicsList), (o, c) =>
                { o.X_position = c.X; o.Y_position = c.Y; o.Z_position = c.Z; }));
            Wire("AutoDetectOffsetsButton", AutoDetectOffsets);
            bridgeTimer.Tick += (_, _) => CheckBridge();
        }

        void OnLanguageChanged(object sender, System.Globalization.CultureInfo culture)
        {
            DocumentMenu.ApplyLocalization();
            L.ApplyDataGridHeaders(this);
            ShowDefaults();
            UpdateState();
        }

        T Find<T>(string name) where T : Control => Controls.Find(name, true).OfType<T>().First();

        void Wire(string button, Action action) => Find<Button>(button).Click += (_, _) => action();

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The editor cannot name anything without PRISAREN, so it waits for the bridge first.
            if (!PrisarenBridgeStartupGate.WaitForBridge(() => PrisarenBridge.TryActivate(prisarenHandle),
                    () => PrisarenBridgeRequiredDialog.ShowRequired()))
            {
                Log.Information("PRISAREN bridge unavailable; the user chose Exit");
                BeginInvoke(new Action(Close));
                return;
            }
            bridgeAvailable = true;
            bridgeTimer.Start();
            ShowDefaults();
            if (!string.IsNullOrWhiteSpace(startDocument)) OpenDocument(startDocument);
            UpdateState();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!e.Cancel && IsDirty && Ask(L.Localize("Discard unsaved changes?", "Document")) != DialogResult.Yes)
                e.Cancel = true;
            if (!e.Cancel) bridgeTimer.Stop();
            base.OnFormClosing(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (FormWindowLayout.InitialSizeApplied) FormWindowLayout.ClampToWorkingArea(this);
        }

        /// <summary>On connection loss the bridge dialog is shown until PRISAREN is back or the user exits.</summary>
        internal void CheckBridge()
        {
            if (PrisarenBridge.TryActivate(prisarenHandle)) { if (!bridgeAvailable) { bridgeAvailable = true; RebindLists(); UpdateState(); } return; }
            bridgeTimer.Stop();
            bridgeAvailable = false;
            UpdateState();
            var kind = IsDirty ? PrisarenBridgeDialogKind.ConnectionLostUnsaved : PrisarenBridgeDialogKind.ConnectionLost;
            if (PrisarenBridgeStartupGate.WaitForBridge(() => PrisarenBridge.TryActivate(prisarenHandle),
                    () => PrisarenBridgeRequiredDialog.ShowRequired(this, kind)))
            {
                bridgeAvailable = true;
                RebindLists();
                UpdateState();
                bridgeTimer.Start();
            }
            else if (!IsDirty || Ask(L.Localize("Discard unsaved changes?", "Document")) == DialogResult.Yes)
            {
                lastSavedBytes = null;
                Close();
            }
            else bridgeTimer.Start();
        }

        void SetTheme(ThemeMode mode)
        {
            if (Theme.CurrentMode == mode && BackColor == Theme.BackgroundPrimary) return;
            Theme.CurrentMode = mode;
            ThemeManager.ApplyTheme(this);
            UpdateState();
        }

        void ShowDefaults()
        {
            defaultMobName.Text = AddDefaultExtra.MobId + " " + AddDefaultExtra.MobName();
            defaultMineName.Text = AddDefaultExtra.ResourceId + " " + AddDefaultExtra.ResourceName();
        }

        // ---- document -----------------------------------------------------------------------------

        internal NpcGen? Document => doc;
        internal string LoadedPath => loadedPath;
        internal int LoadedVersion => version;

        bool IsDirty => doc != null && NpcGenSaveGuard.IsDirty(version, doc.TriggersList.Count,
            NpcGenSaveGuard.CountTriggersWithDuration(doc.TriggersList), doc.WriteNpcgenToBytes(version), lastSavedBytes);

        internal bool OpenDocument(string path)
        {
            if (IsDirty && Ask(L.Localize("Discard unsaved changes?", "Document")) != DialogResult.Yes) return false;
            transient = DocumentStatusKind.Loading;
            UpdateState();
            try
            {
                var loaded = NpcGen.ReadNpcgen(path);
                doc = loaded;
                loadedPath = Path.GetFullPath(path);
                version = loaded.Version;
                lastSavedBytes = loaded.WriteNpcgenToBytes(version);
                transient = DocumentStatusKind.Unloaded;
                searchRan = errorsScanned = false;
                SearchGrid.Rows.Clear();
                ErrorsGrid.Rows.Clear();
                errors.Clear();
                Log.Information("Loaded {Path} (version {Version})", loadedPath, version);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load {Path}", path);
                transient = DocumentStatusKind.FailedLoad;
            }
            RebindLists();
            UpdateState();
            return transient != DocumentStatusKind.FailedLoad;
        }

        void SaveWithDialog(int targetVersion, bool saveAs)
        {
            using var dialog = new SaveFileDialog { FileName = Path.GetFileName(loadedPath), Filter = "npcgen.data|*.data|*.*|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) _ = SaveDocumentAsync(dialog.FileName, targetVersion, saveAs);
        }

        /// <summary>
        /// Writes the document for a version after the loss prompts. Saving to the loaded file (or
        /// Save as) makes the target the loaded file and version; an export elsewhere leaves them.
        /// </summary>
        internal async Task<bool> SaveDocumentAsync(string path, int targetVersion, bool saveAs = false)
        {
            if (doc == null || string.IsNullOrEmpty(path) || !bridgeAvailable) return false;
            int triggers = doc.TriggersList.Count, durations = NpcGenSaveGuard.CountTriggersWithDuration(doc.TriggersList);
            if (NpcGenSaveGuard.IsLossyV6TriggerSave(targetVersion, triggers)
                && Ask(L.LocalizeFormatIn("Document", "Version {0} cannot store triggers: {1} triggers will be lost. Save anyway?", targetVersion, triggers)) != DialogResult.Yes)
                return false;
            if (NpcGenSaveGuard.FileStoresTriggers(targetVersion) && NpcGenSaveGuard.IsLossyDurationSave(targetVersion, durations)
                && Ask(L.LocalizeFormatIn("Document", "Version {0} cannot store trigger durations: {1} durations will be lost. Save anyway?", targetVersion, durations)) != DialogResult.Yes)
                return false;
            bool becomesLoaded = saveAs || NpcgenDocumentSave.IsSamePath(path, loadedPath);
            var save = new NpcgenDocumentSave(doc, path, targetVersion);
            transient = DocumentStatusKind.Saving;
            UpdateState();
            try
            {
                await save.WriteAsync();
                if (becomesLoaded)
                {
                    loadedPath = Path.GetFullPath(path);
                    version = targetVersion;
                    lastSavedBytes = save.Bytes;
                }
                transient = DocumentStatusKind.Saved;
                Log.Information("Saved {Path} as version {Version}", path, targetVersion);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save {Path}", path);
                transient = DocumentStatusKind.FailedSave;
                return false;
            }
            finally { UpdateState(); }
        }

        void DocumentChanged()
        {
            transient = DocumentStatusKind.Unloaded;
            UpdateState();
        }

        void RebindLists()
        {
            if (doc == null)
            {
                foreach (var list in new[] { NpcMobsGrid, ResourcesGrid, DynamicGrid, TriggersGrid }) list.ClearItems();
            }
            else
            {
                var current = doc;
                var data = new NpcGenGridData(current, Elementsdata.GetMobName, Elementsdata.GetMineName);
                NpcMobsGrid.Bind(() => data.Npcs.Count, i => data.Npcs[i]);
                ResourcesGrid.Bind(() => data.Resources.Count, i => data.Resources[i]);
                DynamicGrid.Bind(() => current.DynamicsList.Count, i => new object[] { i + 1, current.DynamicsList[i].Id, current.DynamicsList[i].TriggerId });
                TriggersGrid.Bind(() => current.TriggersList.Count, i => new object[] { i + 1, current.TriggersList[i].Id, current.TriggersList[i].TrigName });
            }
            FillMembers();
            LoadEditors();
        }

        void RefreshLists()
        {
            foreach (var list in new[] { NpcMobsGrid, ResourcesGrid, DynamicGrid, TriggersGrid })
            {
                list.RefreshCount();
                list.Invalidate();
            }
        }

        /// <summary>Fills the member grids of the selected mob and resource groups, keeping the current row.</summary>
        void FillMembers()
        {
            Fill(NpcsGroupGrid, Selected(NpcMobsGrid, doc?.NpcMobList)?.MobDops.Select(x => x.Id), Elementsdata.GetMobName);
            Fill(ResourcesGroupGrid, Selected(ResourcesGrid, doc?.ResourcesList)?.ResExtra.Select(x => x.Id), Elementsdata.GetMineName);
        }

        void Fill(DataGridView grid, IEnumerable<int>? ids, Func<int, string> name)
        {
            int row = grid.CurrentCell?.RowIndex ?? 0;
            loadingEditors = true;
            try
            {
                grid.Rows.Clear();
                int n = 0;
                foreach (var id in ids ?? Enumerable.Empty<int>()) grid.Rows.Add(++n, id, name(id));
                if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[Math.Min(row, grid.Rows.Count - 1)].Cells[0];
            }
            finally { loadingEditors = false; }
            LoadEditors();
        }

        void AddMob()
        {
            if (doc == null || !DocumentStatusPresenter.IsAddCreateAllowed(true)) return;
            var group = new ClassDefaultMonsters
            {
                Trigger_id = (int)Find<NumericUpDown>("AddMonsterTrigger").Value,
                Type = (int)Find<NumericUpDown>("AddintExistenceType").Value,
                Location = (int)Find<NumericUpDown>("AddMonsterType").Value,
            };
            group.MobDops.Add(new ClassExtraMonsters
            {
                Id = (int)AddMonsterId.Value,
                Amount = (int)Find<NumericUpDown>("AddMonsterAmount").Value,
                Respawn = (int)Find<NumericUpDown>("AddMonsterRespawnTime").Value,
            });
            AddEntry(NpcMobsGrid, doc.NpcMobList, group);
        }

        void AddResource()
        {
            if (doc == null) return;
            var group = new ClassDefaultResources();
            group.ResExtra.Add(new ClassExtraResources { Id = AddDefaultExtra.ResourceId, Amount = 1, Respawntime = 60 });
            AddEntry(ResourcesGrid, doc.ResourcesList, group);
        }

        void AddEntry<T>(NpcgenListView list, List<T> items, T item)
        {
            items.Add(item);
            list.RefreshCount();
            list.FocusRow(items.Count - 1);
            FillMembers();
            DocumentChanged();
        }

        void CloneEntry<T>(NpcgenListView list, List<T>? items, Func<T, T> clone) where T : class
        {
            var item = Selected(list, items);
            if (items == null || !DocumentStatusPresenter.IsDestructiveActionAllowed(doc != null, item != null)) return;
            AddEntry(list, items, clone(item!));
        }

        void RemoveEntry<T>(NpcgenListView list, List<T>? items) where T : class
        {
            var item = Selected(list, items);
            if (items == null || !DocumentStatusPresenter.IsDestructiveActionAllowed(doc != null, item != null)) return;
            int index = items.IndexOf(item!);
            items.RemoveAt(index);
            list.SelectedIndices.Clear();
            list.RefreshCount();
            list.FocusRow(Math.Min(index, items.Count - 1));
            FillMembers();
            DocumentChanged();
        }

        void CloneMember<T>(DataGridView grid, List<T>? items, Func<T, T> clone) where T : class
        {
            var item = Selected(grid, items);
            if (items == null || item == null) return;
            items.Add(clone(item));
            grid.CurrentCell = null;
            AfterMemberChange(grid, items.Count - 1);
        }

        void RemoveMember<T>(DataGridView grid, List<T>? items) where T : class
        {
            var item = Selected(grid, items);
            if (items == null || item == null) return;
            int index = items.IndexOf(item);
            items.RemoveAt(index);
            AfterMemberChange(grid, Math.Max(0, index - 1));
        }

        void AfterMemberChange(DataGridView grid, int row)
        {
            FillMembers();
            if (row < grid.Rows.Count) grid.CurrentCell = grid.Rows[row].Cells[0];
            RefreshLists();
            LoadEditors();
            DocumentChanged();
        }

        // ---- search and errors --------------------------------------------------------------------

        /// <summary>A number finds entries with that id; other text finds names that contain it.</summary>
        internal void RunSearch()
        {
            SearchGrid.Rows.Clear();
            string text = SearchText.Text.Trim();
            if (doc != null && text.Length > 0)
            {
                bool isId = int.TryParse(text, out int id);
                bool Match(int candidate, Func<int, string> name) => isId ? candidate == id
                    : name(candidate).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                string mobs = L.Localize("Mobs and NPCs", "UI"), resources = L.Localize("Resources", "UI");
                for (int i = 0; i < doc.NpcMobList.Count; i++)
                    foreach (var m in doc.NpcMobList[i].MobDops.Where(m => Match(m.Id, Elementsdata.GetMobName)))
                        SearchGrid.Rows.Add(i + 1, mobs, m.Id, Elementsdata.GetMobName(m.Id));
                for (int i = 0; i < doc.ResourcesList.Count; i++)
                    foreach (var r in doc.ResourcesList[i].ResExtra.Where(r => Match(r.Id, Elementsdata.GetMineName)))
                        SearchGrid.Rows.Add(i + 1, resources, r.Id, Elementsdata.GetMineName(r.Id));
            }
            searchRan = true;
            UpdateState();
        }

        /// <summary>Lists every mob and resource whose id PRISAREN does not know.</summary>
        internal void ScanErrors()
        {
            if (!DocumentStatusPresenter.IsErrorsScanAllowed(doc != null)) return;
            errors.Clear();
            ErrorsGrid.Rows.Clear();
            string unknown = L.Localize("Unknown id", "Errors");
            foreach (var g in doc!.NpcMobList)
                foreach (var m in g.MobDops.Where(m => Elementsdata.GetMobName(m.Id) == "NOT FOUND!"))
                    AddError(g, m, L.Localize("Mobs and NPCs", "UI"), unknown, L.LocalizeFormatIn("Errors", "Group {0}: id {1} is not known to PRISAREN.", doc.NpcMobList.IndexOf(g) + 1, m.Id));
            foreach (var g in doc.ResourcesList)
                foreach (var r in g.ResExtra.Where(r => Elementsdata.GetMineName(r.Id) == "NOT FOUND!"))
                    AddError(g, r, L.Localize("Resources", "UI"), unknown, L.LocalizeFormatIn("Errors", "Group {0}: id {1} is not known to PRISAREN.", doc.ResourcesList.IndexOf(g) + 1, r.Id));
            errorsScanned = true;
            UpdateState();
        }

        void AddError(object group, object member, string section, string type, string message)
        {
            errors.Add((group, member));
            ErrorsGrid.Rows.Add(errors.Count, section, type, message);
        }

        /// <summary>Removes the listed members whose ids PRISAREN still does not know; a group left without members goes too.</summary>
        internal void RemoveAllErrors()
        {
            if (doc == null || errors.Count == 0) return;
            foreach (var (group, member) in errors)
            {
                if (group is ClassDefaultMonsters g && member is ClassExtraMonsters m && Elementsdata.GetMobName(m.Id) == "NOT FOUND!") { g.MobDops.Remove(m); if (g.MobDops.Count == 0) doc.NpcMobList.Remove(g); }
                if (group is ClassDefaultResources r && member is ClassExtraResources e && Elementsdata.GetMineName(e.Id) == "NOT FOUND!") { r.ResExtra.Remove(e); if (r.ResExtra.Count == 0) doc.ResourcesList.Remove(r); }
            }
            NpcMobsGrid.SelectedIndices.Clear();
            ResourcesGrid.SelectedIndices.Clear();
            RebindLists();
            ScanErrors();
            DocumentChanged();
        }

        // ---- coordinates from the game ------------------------------------------------------------

        static string HelperPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelperProcess.exe");

        void InsertCoordinates<T>(T? target, Action<T, AutoCoordinateReader.Coordinates> apply) where T : class
        {
            if (target == null) return;
            try
            {
                var client = GameCoordinateDialogs.ChooseClient(this);
                if (client == null) return;
                if (!File.Exists(HelperPath)) throw new CoordinateReadException("HelperMissing");
                var coords = GameCoordinateDialogs.Run(this, ct => Task.Run(() => ReadCoordinates(client, ct), ct));
                apply(target, coords);
                RefreshLists();
                LoadEditors();
                DocumentChanged();
            }
            catch (CoordinateReadException ex)
            {
                Log.Warning("Coordinates not read: {Reason}", ex.Reason);
                MessageBox.Show(this, GameCoordinateDialogs.ErrorMessage(ex.Reason), GameCoordinateDialogs.Text("Game coordinates"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Cached offsets are tried first; a miss runs the auto-detection and caches its result.</summary>
        static AutoCoordinateReader.Coordinates ReadCoordinates(GameClientIdentity client, CancellationToken ct)
        {
            using var process = OpenClient(client);
            if (!OffsetsCacheManager.TryGetValidCached(process, HelperPath, out var offsets, out _, out _, out _))
            {
                ct.ThrowIfCancellationRequested();
                if (!AutoOffsetsResolver.TryAutoDetect(process, HelperPath, out var found, cancellation: ct))
                    throw new CoordinateReadException(ct.IsCancellationRequested ? "Cancelled" : process.HasExited ? "ClientExited" : "InvalidOffsets");
                OffsetsCacheManager.Store(process, found);
                offsets = found.Offsets;
            }
            ct.ThrowIfCancellationRequested();
            if (!AutoCoordinateReader.TryReadViaHelper(process, HelperPath, offsets, out var coords))
                throw new CoordinateReadException(process.HasExited ? "ClientExited" : "HelperFailed");
            return coords;
        }

        static Process OpenClient(GameClientIdentity client)
        {
            Process process;
            try { process = Process.GetProcessById(client.ProcessId); }
            catch (ArgumentException) { throw new CoordinateReadException("ClientExited"); }
            bool same;
            try { same = client.SameInstance(GameClientIdentity.FromProcess(process)); }
            catch (InvalidOperationException) { same = false; }
            if (!same) { process.Dispose(); throw new CoordinateReadException("ChangedClient"); }
            return process;
        }

        void AutoDetectOffsets()
        {
            var status = Find<Label>("AutoDetectOffsetsStatusLabel");
            try
            {
                var client = GameCoordinateDialogs.ChooseClient(this);
                if (client == null) return;
                if (!File.Exists(HelperPath)) throw new CoordinateReadException("HelperMissing");
                var result = GameCoordinateDialogs.Run(this, ct => Task.Run(() =>
                {
                    using var process = OpenClient(client);
                    if (!AutoOffsetsResolver.TryAutoDetect(process, HelperPath, out var found, cancellation: ct))
                        throw new CoordinateReadException(ct.IsCancellationRequested ? "Cancelled" : process.HasExited ? "ClientExited" : "InvalidOffsets");
                    OffsetsCacheManager.Store(process, found);
                    return found;
                }, ct));
                status.Text = L.LocalizeFormatIn("LiveCoordinates", "Offsets detected (confidence {0:0.00}).", result.Confidence);
            }
            catch (CoordinateReadException ex)
            {
                status.Text = GameCoordinateDialogs.ErrorMessage(ex.Reason);
            }
        }

        // ---- status, title and empty states -------------------------------------------------------

        string Loc(string key, string context) => L.Localize(key, context);

        internal void UpdateState()
        {
            bool hasDocument = doc != null;
            bool dirty = IsDirty;
            var kind = DocumentStatusPresenter.Resolve(hasDocument, dirty, transient);
            int? shownVersion = hasDocument ? version : (int?)null;
            DocumentStatusLabel.Text = DocumentStatusPresenter.FormatStatusText(kind, shownVersion, loadedPath, Loc);
            toolTip.SetToolTip(DocumentStatusLabel, DocumentStatusPresenter.FormatStatusTooltip(kind, shownVersion, loadedPath, Loc));
            PrisarenStatusLabel.Text = Loc(bridgeAvailable ? "PRISAREN: connected" : "PRISAREN: not connected", "Status");
            Text = WindowTitlePresenter.Format(loadedPath, dirty, WindowTitlePresenter.ReadAuthoritativeAppVersion(), Loc);
            Npcgen_textbox.Text = DocumentStatusPresenter.PathTextBoxValue(loadedPath);
            DocumentMenu.SetCommandState(bridgeAvailable, hasDocument, dirty);
            Find<Button>("SaveFile").Enabled = bridgeAvailable && hasDocument && dirty;
            Find<Button>("OpenFiles").Enabled = bridgeAvailable;

            foreach (var list in new[] { NpcMobsGrid, ResourcesGrid, DynamicGrid, TriggersGrid })
            {
                var empty = !bridgeAvailable && dirty ? ContentEmptyStateKind.DisconnectedWithUnsaved
                    : ContentEmptyStatePresenter.ResolveGridEmpty(hasDocument, list.VirtualListSize);
                list.EmptyMessage = ContentEmptyStatePresenter.FormatMessage(empty, Loc);
                list.Invalidate();
            }
            ContentEmptyStateLabel.Text = ContentEmptyStatePresenter.FormatMessage(
                ContentEmptyStatePresenter.ResolveGridEmpty(hasDocument, SearchGrid.Rows.Count, true, searchRan), Loc);
            if (errorsStatus != null)
                errorsStatus.Text = !hasDocument ? ContentEmptyStatePresenter.FormatMessage(ContentEmptyStateKind.NoFileLoaded, Loc)
                    : !errorsScanned ? ContentEmptyStatePresenter.FormatMessage(ContentEmptyStateKind.ErrorsNotChecked, Loc)
                    : errors.Count == 0 ? ContentEmptyStatePresenter.FormatMessage(ContentEmptyStateKind.ErrorsNoneAfterScan, Loc)
                    : L.LocalizeFormatIn("Errors", "{0} errors found.", errors.Count);

            foreach (var (name, list) in new[] { ("Existence", NpcMobsGrid), ("Resources", ResourcesGrid), ("DynObjects", DynamicGrid), ("Triggers", TriggersGrid) })
            {
                bool selected = list.SelectedIndices.Count > 0;
                Find<Button>(name + "CloneButton").Enabled = Find<Button>(name + "RemoveButton").Enabled =
                    DocumentStatusPresenter.IsDestructiveActionAllowed(hasDocument, selected);
            }
            Find<Button>("SearchErrorsButton").Enabled = DocumentStatusPresenter.IsErrorsScanAllowed(hasDocument);
            Find<Button>("RemoveAllErrors").Enabled = errors.Count > 0;
            foreach (var strip in new[] { "ExistenceToolStrip", "toolStrip1" })
                Find<ToolStrip>(strip).Items[0].Enabled = DocumentStatusPresenter.IsAddCreateAllowed(hasDocument);
        }
    }
}
