/*
 * Restyles a WinForms editor window and rebuilds its layout. ApplyTheme walks the control tree and
 * sets Theme colors, sending ToolStrips, NpcgenListView lists and DataGridViews to their own
 * styling methods. ModernizeLayout sizes the window on every call, but it rebuilds the layout only
 * once per process, guarded by the static _layoutApplied flag. That rebuild adds a header panel
 * and reworks each known tab page. It finds designer controls by name with the recursive
 * FindControl, moves them into new TableLayoutPanels, hides the ones it does not use and skips any
 * it cannot find. The button helpers trim and rescale images, get minimum sizes from
 * CommandButtonLayout and raise row heights so buttons 28 px tall always fit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NpcGenDataEditor;
using NpcGenDataEditor.Localization;

namespace NpcGenDataEditor
{
    public static class ThemeManager
    {
        /// <summary>
        /// Set by the first ModernizeLayout call that gets past window sizing. Later calls only
        /// resize or clamp the window and then return, so the header and tab rebuild run at most
        /// once per process, even when a different form is passed.
        /// </summary>
        private static bool _layoutApplied;
        /// <summary>
        /// Pixel height shared by every command button. It is also the label column width of the
        /// X/Y/Z tables, where it holds an "X:" caption, and the side length of square header icon
        /// buttons.
        /// </summary>
        private const int CommandHeight = 28;
        /// <summary>
        /// Lowest height, in pixels, that EnsureActionRowHeight lets a row holding action buttons
        /// have. The error grid's first column also uses it as its minimum width.
        /// </summary>
        private const int ActionRowHeight = 36;
        /// <summary>
        /// Padding value passed to CommandButtonLayout in every measure and layout call, so all
        /// buttons measure their content the same way.
        /// </summary>
        private const int CommandPad = 4;

        /// <summary>
        /// Sets the form's own two colors first, then styles every descendant. It changes only
        /// colors and visual styles, never positions, so it can run again after a theme switch
        /// without disturbing the layout that ModernizeLayout built.
        /// </summary>
        public static void ApplyTheme(Form form)
        {
            form.BackColor = Theme.BackgroundPrimary;
            form.ForeColor = Theme.TextPrimary;
            ApplyToControls(form.Controls);
        }

        /// <summary>
        /// Depth-first walk. Each control is styled before its children, so a child's style is set
        /// after its container's.
        /// </summary>
        private static void ApplyToControls(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                ApplyToControl(control);

                // Рекурсия по дочерним контролам, кроме DataGridView
                if (control.HasChildren && !(control is DataGridView))
                {
                    // The children of a DataGridView are not visited. The grid is styled as a
                    // whole by ApplyToDataGridView, which ApplyToControl reaches for the grid
                    // itself.
                    ApplyToControls(control.Controls);
                }
            }
        }

        /// <summary>
        /// Styles one control only; it does not recurse. The type tests run in order and the first
        /// match returns, so a control that matches more than one test, for example a subclass of
        /// Button, gets only the first style. Labels, TabControls and any other type keep just the
        /// two shared colors.
        /// </summary>
        public static void ApplyToControl(Control control)
        {
            // Всегда будем работать только по BackColor и ForeColor,
            // кроме DataGridView / ToolStrip, к которым будут отдельные функции.

            if (control.Name == "PrisarenStatusLabel" ||
                control.Name == "DocumentStatusLabel" ||
                control.Name == "ErrorsStatusLabel" ||
                control.Name == "ContentEmptyStateLabel")
            {
                // These four status labels keep whatever ForeColor other code gave them; only
                // their background follows the theme. ErrorsStatusLabel is the label that
                // ModernizeErrorsTab creates.
                control.BackColor = Theme.BackgroundPrimary;
                return;
            }

            // Shared defaults for every other control. The type-specific branches below override
            // them where needed.
            control.BackColor = Theme.BackgroundPrimary;
            control.ForeColor = Theme.TextPrimary;

            // Button — плоский стиль
            if (control is Button btn)
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 1;
                btn.FlatAppearance.BorderColor = Theme.GridLines;
                btn.BackColor = Theme.BackgroundSecondary;
                btn.ForeColor = Theme.TextPrimary;
                btn.Cursor = Cursors.Hand;
                // Buttons that carry an image, are CenteredCommandButton instances, or place text
                // and image together get their content re-centred as well.
                if (btn.Image != null || btn is CenteredCommandButton ||
                    btn.TextImageRelation == TextImageRelation.ImageBeforeText ||
                    btn.TextImageRelation == TextImageRelation.Overlay)
                {
                    // A 12 px glyph is used only when the current image is at most 12 px wide;
                    // anything else gets 16. For example, a 10 px icon gives 12, a 24 px icon
                    // gives 16 and is rescaled to 16, and a CenteredCommandButton with no image
                    // gives 16.
                    int glyph = btn.Image != null && btn.Image.Width <= 12 ? 12 : 16;
                    CenterButtonVisualGroup(btn, glyph);
                    // The border and colors are set again after CenterButtonVisualGroup, which
                    // passes the button to CenteredCommandButton.ApplyTo. Whatever that call sets,
                    // the theme values end up as the final ones.
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = Theme.GridLines;
                    btn.BackColor = Theme.BackgroundSecondary;
                    btn.ForeColor = Theme.TextPrimary;
                }
                return;
            }

            // ToolStrip (включая MenuStrip)
            if (control is ToolStrip ts)
            {
                ApplyToToolStrip(ts);
                return;
            }

            // NpcgenListView и DataGridView
            if (control is NpcgenListView npcgenList)
            {
                // NpcgenListView is tested before DataGridView, so a list control gets the
                // virtual-list styling and its columns resized, not the grid cell styles.
                ApplyToVirtualList(npcgenList);
                return;
            }

            if (control is DataGridView dgv)
            {
                ApplyToDataGridView(dgv);
                return;
            }

            // TextBox / NumericUpDown
            if (control is TextBox tb)
            {
                // Input fields use the secondary background and secondary text color so they stand
                // apart from the primary background of their container.
                tb.BackColor = Theme.BackgroundSecondary;
                tb.ForeColor = Theme.TextSecondary;
                tb.BorderStyle = BorderStyle.FixedSingle;
                return;
            }

            if (control is NumericUpDown num)
            {
                num.BackColor = Theme.BackgroundSecondary;
                num.ForeColor = Theme.TextSecondary;
                num.BorderStyle = BorderStyle.FixedSingle;
                return;
            }

            // ComboBox
            if (control is ComboBox cb)
            {
                cb.BackColor = Theme.BackgroundSecondary;
                cb.ForeColor = Theme.TextSecondary;
                cb.FlatStyle = FlatStyle.Flat;
                return;
            }

            // TabPage
            if (control is TabPage tab)
            {
                // Only the background is repeated here, because ForeColor was already set at the
                // shared step above.
                tab.BackColor = Theme.BackgroundPrimary;
                return;
            }

            // Остальное (Label, TabControl и пр.) — только два цвета выше.
        }

        /// <summary>
        /// Lays out the main window. Windows that own other forms are left alone. Otherwise the
        /// window is sized on each call, and then, only on the first successful call, the header is
        /// built and each tab page that exists is rebuilt.
        /// </summary>
        public static void ModernizeLayout(Form form)
        {
            // A form that owns open child forms returns before any sizing, so the sizing step is
            // skipped too.
            if (form.OwnedForms.Length > 0)
            {
                return;
            }

            // Turning off auto-scaling keeps the fixed pixel sizes used below from being scaled
            // again by font or DPI scaling.
            form.AutoScaleMode = AutoScaleMode.None;
            // FormWindowLayout keeps its own once-only flag. The first call applies the starting
            // size and every later call only pulls the window back inside the screen's working
            // area.
            if (!FormWindowLayout.InitialSizeApplied)
            {
                FormWindowLayout.ApplyInitialSize(form);
            }
            else
            {
                FormWindowLayout.ClampToWorkingArea(form);
            }

            if (_layoutApplied)
            {
                return;
            }

            // The flag is set before any building, so an exception thrown partway through still
            // stops the rebuild from being tried again.
            _layoutApplied = true;

            Panel header = ModernizeDocumentHeader(form);

            // Designer controls that the new layout does not use are hidden, not removed, so code
            // that still refers to them by name keeps working.
            foreach (string name in new[] { "label2", "label4", "Elements_textbox", "Surfaces_path", "Search_element", "Search_surfaces", "Open_surfaces", "Maps_combobox", "InformationButton" })
            {
                HideIfExists(form, name);
            }

            // The progress bar is undocked and anchored to the bottom edge so it stretches with
            // the window. When its height is 0 it gets 22 px.
            ProgressBar progress = FindControl<ProgressBar>(form, "MainProgressBar");
            if (progress != null)
            {
                progress.Dock = DockStyle.None;
                progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                progress.Height = progress.Height > 0 ? progress.Height : 22;
            }

            TabControl tabs = FindControl<TabControl>(form, "MainTabControl");
            if (tabs != null)
            {
                // Space kept at the bottom for the progress bar. It is 22 px when there is no bar,
                // matching the bar's fallback height.
                int bottomReserved = progress != null ? progress.Height : 22;
                tabs.Dock = DockStyle.None;
                tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                // The tab control starts 2 px below the header and keeps an 8 px side margin. With
                // a 1000x700 client area and a header bottom of 64, it gets top 66, width 984 and
                // height max(160, 700-66-22-8) = 604.
                int top = header.Bottom + 2;
                int height = Math.Max(160, form.ClientSize.Height - top - bottomReserved - 8);
                tabs.SetBounds(8, top, Math.Max(100, form.ClientSize.Width - 16), height);
            }

            // Each tab builder runs only when its page is found, so a form without one of these
            // pages simply skips that builder.
            TabPage mobsTab = FindControl<TabPage>(form, "ExistenceTab");
            if (mobsTab != null)
            {
                ModernizeMobsTab(form, mobsTab);
            }

            TabPage resourcesTab = FindControl<TabPage>(form, "ResourcesTab");
            if (resourcesTab != null)
            {
                ModernizeResourcesTab(form, resourcesTab);
            }

            TabPage searchTab = FindControl<TabPage>(form, "SearchTab");
            if (searchTab != null)
            {
                ModernizeSearchTab(form, searchTab);
            }

            TabPage optionsTab = FindControl<TabPage>(form, "OptionsTab");
            if (optionsTab != null)
            {
                ModernizeOptionsTab(form, optionsTab);
            }

            TabPage dynamicsTab = FindControl<TabPage>(form, "DynObjectsTab");
            if (dynamicsTab != null)
            {
                ModernizeDynamicsTab(form, dynamicsTab);
            }

            TabPage triggersTab = FindControl<TabPage>(form, "TriggersTab");
            if (triggersTab != null)
            {
                ModernizeTriggersTab(form, triggersTab);
            }

            TabPage errorsTab = FindControl<TabPage>(form, "ErrorsTab");
            if (errorsTab != null)
            {
                ModernizeErrorsTab(form, errorsTab);
            }
        }

        /// <summary>
        /// Builds a 64 px header docked to the top. It has a 24 px top strip holding the document
        /// menu and two status labels, and below it a command row with Open, Save, the path box and
        /// Show map. The form's existing controls are moved into the header instead of being
        /// copied.
        /// </summary>
        internal static Panel ModernizeDocumentHeader(Form form)
        {
            Panel header = new Panel
            {
                Name = "ModernHeader",
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(8, 2, 8, 4)
            };

            TableLayoutPanel top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 24,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The menu takes whatever width is left. The two status labels get fixed widths of 250
            // px and 180 px on the right.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));

            // An existing DocumentMenu is reused when the form has one; otherwise a new empty one
            // is created. Either way it becomes the form's MainMenuStrip.
            DocumentMenu menu = FindControl<DocumentMenu>(form, "DocumentMenu") ?? new DocumentMenu();
            top.Controls.Add(menu, 0, 0);
            form.MainMenuStrip = menu;

            (string Name, int Column)[] statusSlots =
            {
                ("DocumentStatusLabel", 1),
                ("PrisarenStatusLabel", 2),
            };

            // Each label found goes to its fixed column, right-aligned with an ellipsis, so long
            // status text is cut off instead of pushing the menu aside. A missing label leaves its
            // column empty.
            foreach ((string name, int column) in statusSlots)
            {
                Label lb = FindControl<Label>(form, name);
                if (lb == null)
                {
                    continue;
                }

                lb.AutoSize = false;
                lb.Dock = DockStyle.Fill;
                lb.TextAlign = ContentAlignment.MiddleRight;
                lb.AutoEllipsis = true;
                lb.Margin = Padding.Empty;
                // Each label gets a new Font object of its own, separate from the shared
                // CommandFont.
                lb.Font = new Font("Segoe UI", 9f);
                top.Controls.Add(lb, column, 0);
            }

            TableLayoutPanel docRow = new TableLayoutPanel
            {
                Name = "DocumentCommandRow",
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The button columns are sized from fixed sample captions measured with a 16 px glyph
            // and a 6 px pad. The actual localized text is not measured, and
            // MeasureCommandColumnWidth never returns less than 96 px.
            docRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,
                (float)MeasureCommandColumnWidth("Открыть", 16, 6)));
            docRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,
                (float)MeasureCommandColumnWidth("Сохранить", 16, 6)));
            docRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            docRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,
                (float)MeasureCommandColumnWidth("Показать карту", 16, 6)));
            // The index of each name in this array is also its column in docRow, so the order here
            // must match the column styles above.
            string[] docOrder = { "OpenFiles", "SaveFile", "Npcgen_textbox", "ButtonShowMap" };
            for (int i = 0; i < docOrder.Length; i++)
            {
                Control child = FindControl<Control>(form, docOrder[i]);
                if (child == null)
                {
                    continue;
                }

                child.Dock = DockStyle.Fill;
                child.Margin = new Padding(2);
                child.Visible = true;
                docRow.Controls.Add(child, i, 0);
                if (child is Button docBtn)
                {
                    StyleCommandButton(docBtn, false);
                }
            }

            // The search is limited to docRow, so the path box is made read-only only if it was
            // actually moved into the row.
            TextBox docPath = FindControl<TextBox>(docRow, "Npcgen_textbox");
            if (docPath != null)
            {
                docPath.ReadOnly = true;
                docPath.AccessibleName = "Current document path";
            }

            HideIfExists(form, "label1");
            // Docked controls are laid out in reverse order of addition. Adding the Fill row
            // before the Top strip lets the strip take the top 24 px first and the command row
            // fill what is left.
            header.Controls.Add(docRow);
            header.Controls.Add(top);
            form.Controls.Add(header);
            // The header is moved to the front of the form's z-order, which also changes where it
            // stands in the form's docking order.
            header.BringToFront();
            ApplyToControl(menu);
            ApplyToToolStrip(menu);
            return header;
        }

        /// <summary>
        /// Looks up a caption in the "UI" section of the shared LocalizationManager.
        /// </summary>
        private static string UiText(string key)
        {
            return LocalizationManager.Instance.Localize(key, "UI");
        }

        /// <summary>
        /// Rebuilds the mobs page as a 2x2 table. A 32 px toolbar row spans both columns. The left
        /// 30% holds the mob list above clone and remove buttons. The right 70% stacks the group
        /// settings and the mob properties, each half the height.
        /// </summary>
        internal static void ModernizeMobsTab(Form form, TabPage tp)
        {
            // The root table's name serves as the marker that this page has already been rebuilt,
            // so a second call changes nothing.
            if (FindControl<TableLayoutPanel>(tp, "MobRootTable") != null)
            {
                return;
            }

            ToolStrip ts = FindControl<ToolStrip>(form, "ExistenceToolStrip");
            Button cloneBtn = FindControl<Button>(form, "ExistenceCloneButton");
            Button removeBtn = FindControl<Button>(form, "ExistenceRemoveButton");
            TableLayoutPanel split = new TableLayoutPanel
            {
                Name = "MobRootTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(5)
            };
            split.ColumnCount = 2;
            split.RowCount = 2;
            split.ColumnStyles.Clear();
            split.RowStyles.Clear();
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
            split.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tp.Controls.Add(split);
            // The new table is brought to the front so it sits above any designer controls still
            // parented to the page.
            split.BringToFront();

            if (ts != null)
            {
                // Setting Parent alone would drop the strip into the next free cell. Controls.Add
                // with explicit coordinates pins it to row 0, column 0 before it is spread over
                // both columns.
                ts.Parent = split;
                ts.Dock = DockStyle.Fill;
                ts.Visible = true;
                split.Controls.Add(ts, 0, 0);
                split.SetColumnSpan(ts, 2);
                ApplyToToolStrip(ts);
            }

            TableLayoutPanel left = new TableLayoutPanel
            {
                Name = "MobLeftTable",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0)
            };
            left.ColumnCount = 2;
            left.RowCount = 2;
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The bottom row of 36 px matches ActionRowHeight, so EnsureActionRowHeight finds it
            // already tall enough for the buttons.
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));

            NpcgenListView lv = FindControl<NpcgenListView>(form, "NpcMobsGrid");
            if (lv != null)
            {
                lv.Parent = left;
                lv.Dock = DockStyle.Fill;
                lv.Margin = new Padding(0);
                SizeListGridColumns(lv);
                left.Controls.Add(lv, 0, 0);
                left.SetColumnSpan(lv, 2);
            }

            // Clone and remove share row 1 of the left table. Their 3 px inner margins leave a 6
            // px gap between them while their outer edges line up with the list.
            PlaceDockedAction(left, cloneBtn, 0, 1, new Padding(0, 2, 3, 2));
            PlaceDockedAction(left, removeBtn, 1, 1, new Padding(3, 2, 0, 2));
            split.Controls.Add(left, 0, 1);

            TableLayoutPanel right = new TableLayoutPanel
            {
                Name = "MobRightTable",
                Dock = DockStyle.Fill
            };
            right.ColumnCount = 1;
            right.RowCount = 2;
            right.ColumnStyles.Clear();
            right.RowStyles.Clear();
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            split.Controls.Add(right, 1, 1);

            GroupBox topGb = FindControl<GroupBox>(form, "MainGroupBox");
            if (topGb != null)
            {
                topGb.Parent = right;
                topGb.Dock = DockStyle.Fill;
                topGb.AutoSize = false;
                right.Controls.Add(topGb, 0, 0);
                // The group box is moved first and then its contents are rebuilt, so the new
                // scroll panel fills the box at its final size.
                RebuildGroupParams(form, topGb);
            }

            GroupBox props = FindControl<GroupBox>(form, "groupBox1");
            if (props != null)
            {
                props.Parent = right;
                props.Dock = DockStyle.Fill;
                props.AutoSize = false;
                right.Controls.Add(props, 0, 1);
                RebuildMobParams(form, props);
            }
        }

        /// <summary>
        /// Rebuilds the group settings box. Every existing child is hidden first, and the scroll
        /// panel and table left from any earlier run are removed and disposed. A new scrolling 3x3
        /// table then holds Location, Rotation and Scatter in a 108 px row, the parameter grid in
        /// an autosized row, and the operations row (196 px).
        /// </summary>
        private static void RebuildGroupParams(Form form, GroupBox gb)
        {
            // Everything is hidden first. Only the controls that AddCell or the flag code moves
            // back into the new tables become visible again.
            foreach (Control c in gb.Controls)
            {
                c.Visible = false;
            }

            Panel oldScroll = FindControl<Panel>(gb, "GroupParamScroll");
            if (oldScroll != null)
            {
                gb.Controls.Remove(oldScroll);
                oldScroll.Dispose();
            }

            TableLayoutPanel oldTable = FindControl<TableLayoutPanel>(gb, "GroupParamTable");
            if (oldTable != null)
            {
                gb.Controls.Remove(oldTable);
                oldTable.Dispose();
            }

            Panel scroll = new Panel
            {
                Name = "GroupParamScroll",
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            gb.Controls.Add(scroll);

            TableLayoutPanel t = new TableLayoutPanel
            {
                Name = "GroupParamTable",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(5),
                MinimumSize = new Size(560, 0)
            };
            t.ColumnCount = 3;
            t.RowCount = 3;
            t.ColumnStyles.Clear();
            t.RowStyles.Clear();
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 196f));
            scroll.Controls.Add(t);
            t.BringToFront();
            // Keeps the panel's scroll range in step with the autosized table's height, so a
            // growing parameter grid can still be scrolled to.
            AttachVerticalAutoScroll(scroll, t);

            GroupBox loc = new GroupBox
            {
                Text = UiText("Location"),
                Dock = DockStyle.Fill
            };
            // The label column of each coordinate table is CommandHeight (28 px) wide, just enough
            // for the one-letter captions that AddCell writes into these labels.
            TableLayoutPanel locTable = BuildXyzTable(CommandHeight);
            loc.Controls.Add(locTable);
            // AddCell rewrites the text of label6 to label14 as "X:", "Y:" and "Z:". The scatter
            // labels are listed in reverse order (label14 first) because that is how AddCell maps
            // them to the X, Y and Z rows.
            AddRowSimple(form, locTable, 0, "label6", "X_position");
            AddRowSimple(form, locTable, 1, "label7", "Y_position");
            AddRowSimple(form, locTable, 2, "label8", "Z_position");
            t.Controls.Add(loc, 0, 0);

            GroupBox rot = new GroupBox
            {
                Text = UiText("Rotation"),
                Dock = DockStyle.Fill
            };
            TableLayoutPanel rotTable = BuildXyzTable(CommandHeight);
            rot.Controls.Add(rotTable);
            AddRowSimple(form, rotTable, 0, "label9", "X_rotate");
            AddRowSimple(form, rotTable, 1, "label10", "Y_rotate");
            AddRowSimple(form, rotTable, 2, "label11", "Z_rotate");
            t.Controls.Add(rot, 1, 0);

            GroupBox scat = new GroupBox
            {
                Text = UiText("Scatter"),
                Dock = DockStyle.Fill
            };
            TableLayoutPanel scatTable = BuildXyzTable(CommandHeight);
            scat.Controls.Add(scatTable);
            AddRowSimple(form, scatTable, 0, "label14", "X_scatter");
            AddRowSimple(form, scatTable, 1, "label13", "Y_scatter");
            AddRowSimple(form, scatTable, 2, "label12", "Z_scatter");
            t.Controls.Add(scat, 2, 0);

            GroupBox mid = new GroupBox
            {
                Text = UiText("Parameters"),
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            // A grid of four columns and six rows: a 92 px label, an editor taking 50%, a 100 px
            // label and another editor taking 50%. Rows 0 to 4 hold label and editor pairs and row
            // 5 the flag check boxes. FixedSize stops the grid from adding rows or columns beyond
            // these.
            TableLayoutPanel m = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(4),
                ColumnCount = 4,
                RowCount = 6,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                MinimumSize = new Size(520, 0)
            };
            m.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            m.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            m.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            m.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            for (int y = 0; y < 6; y++)
            {
                m.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            mid.Controls.Add(m);

            // Each call places two label and editor pairs in columns 0 to 3 of one row. A name
            // that is not found leaves its cell empty.
            AddRow(form, m, 0, "label15", "ExistenceType", "label16", "Group_type");
            AddRow(form, m, 1, "label17", "dwGenId", "label18", "Trigger");
            AddRow(form, m, 2, "label19", "Life_time", "label20", "IMaxNuml");
            AddRow(form, m, 3, "label3", "ExistenceLocating", "label5", "Group_amount_textbox");
            AddRow(form, m, 4, "labelExportId", "ExportId_textbox", "labelBufRegion", "BufRegion_textbox");

            // The three flag check boxes go into a wrapping flow panel that spans all four
            // columns, so they line up horizontally and wrap when the box is narrow.
            FlowLayoutPanel flags = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(0, 2, 0, 4)
            };
            Control chk1 = FindControl<Control>(form, "ExistenceInitGen");
            if (chk1 != null)
            {
                chk1.Visible = true;
                flags.Controls.Add(chk1);
            }

            Control chk2 = FindControl<Control>(form, "ExistenceAutoRevive");
            if (chk2 != null)
            {
                chk2.Visible = true;
                flags.Controls.Add(chk2);
            }

            Control chk3 = FindControl<Control>(form, "BValicOnce");
            if (chk3 != null)
            {
                chk3.Visible = true;
                flags.Controls.Add(chk3);
            }

            m.Controls.Add(flags, 0, 5);
            m.SetColumnSpan(flags, 4);

            t.Controls.Add(mid, 0, 1);
            t.SetColumnSpan(mid, 3);

            // The operations row is split 40/24/36 between the add-existence group, the attaches
            // group and the insert-coordinates button.
            TableLayoutPanel ops = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 8, 0, 0)
            };
            ops.ColumnCount = 3;
            ops.RowCount = 1;
            ops.ColumnStyles.Clear();
            ops.RowStyles.Clear();
            ops.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            ops.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24f));
            ops.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36f));
            ops.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            GroupBox add = FindControl<GroupBox>(form, "groupBox8");
            if (add != null)
            {
                add.Parent = ops;
                add.Dock = DockStyle.Fill;
                add.Visible = true;
                add.AutoSize = false;
                // A minimum size of 220x190 keeps the six fixed 26 px rows of the add-existence
                // table from being clipped.
                add.MinimumSize = new Size(220, 190);
                ops.Controls.Add(add, 0, 0);
                RebuildAddExistenceGroup(form, add);
            }

            GroupBox attaches = FindControl<GroupBox>(form, "AttachesGroupBox");
            if (attaches != null)
            {
                attaches.Parent = ops;
                attaches.Dock = DockStyle.Fill;
                attaches.Visible = true;
                RebuildAttachesGroup(form, attaches);
                ops.Controls.Add(attaches, 1, 0);
            }

            Button onlyCords = FindControl<Button>(form, "ExistenceInsertCordsFromGame");
            if (onlyCords != null)
            {
                // The button is docked to the top of its 36% cell at height 28, not stretched over
                // the whole 196 px row. StyleCommandButton with allowGrow lifts the height cap so
                // the button keeps the height just set.
                onlyCords.Parent = ops;
                onlyCords.Dock = DockStyle.Top;
                onlyCords.Height = CommandHeight;
                onlyCords.Margin = new Padding(8, 4, 8, 4);
                onlyCords.TextAlign = ContentAlignment.MiddleCenter;
                onlyCords.AutoEllipsis = false;
                onlyCords.Visible = true;
                StyleCommandButton(onlyCords, true);
                ops.Controls.Add(onlyCords, 2, 0);
            }

            t.Controls.Add(ops, 0, 2);
            t.SetColumnSpan(ops, 3);

            // ApplyToControl does not recurse, so each newly created container is themed one by
            // one. Designer controls moved in keep the colors they already had.
            ApplyToControl(loc);
            ApplyToControl(rot);
            ApplyToControl(scat);
            ApplyToControl(mid);
            ApplyToControl(t);
            ApplyToControl(locTable);
            ApplyToControl(rotTable);
            ApplyToControl(scatTable);
            ApplyToControl(m);
        }

        /// <summary>
        /// Returns an empty two-column, three-row table docked to the top. The first column is
        /// labelWidth pixels wide, the second takes the rest, and each row is 26 px. Callers fill
        /// one label and editor pair per row.
        /// </summary>
        private static TableLayoutPanel BuildXyzTable(int labelWidth)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(5),
                ColumnCount = 2,
                RowCount = 3,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            table.ColumnStyles.Clear();
            table.RowStyles.Clear();
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 3; i++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            }

            return table;
        }

        /// <summary>
        /// Puts the add-existence fields into a 2x6 grid of 26 px rows, split 58/42 between labels
        /// and editors. Names are looked up only inside this group box, and a table from an earlier
        /// run is removed and disposed first.
        /// </summary>
        private static void RebuildAddExistenceGroup(Form form, GroupBox gb)
        {
            TableLayoutPanel oldTable = FindControl<TableLayoutPanel>(gb, "AddExistenceTable");
            if (oldTable != null)
            {
                gb.Controls.Remove(oldTable);
                oldTable.Dispose();
            }

            TableLayoutPanel t = new TableLayoutPanel
            {
                Name = "AddExistenceTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            t.ColumnCount = 2;
            t.RowCount = 6;
            t.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            t.ColumnStyles.Clear();
            t.RowStyles.Clear();
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            for (int i = 0; i < 6; i++)
            {
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            }

            AddCellFromRoot(gb, t, "label67", 0, 0);
            AddCellFromRoot(gb, t, "AddMonsterTrigger", 1, 0);
            AddCellFromRoot(gb, t, "label68", 0, 1);
            AddCellFromRoot(gb, t, "AddintExistenceType", 1, 1);
            AddCellFromRoot(gb, t, "label66", 0, 2);
            AddCellFromRoot(gb, t, "AddMonsterType", 1, 2);
            AddCellFromRoot(gb, t, "label65", 0, 3);
            AddCellFromRoot(gb, t, "AddMonsterId", 1, 3);
            AddCellFromRoot(gb, t, "label64", 0, 4);
            AddCellFromRoot(gb, t, "AddMonsterAmount", 1, 4);
            AddCellFromRoot(gb, t, "label63", 0, 5);
            AddCellFromRoot(gb, t, "AddMonsterRespawnTime", 1, 5);

            gb.Controls.Add(t);
            // Brought to the front so that, among the group's docked children, the table is laid
            // out over any designer controls left behind.
            t.BringToFront();
            ApplyToControl(gb);
            ApplyToControl(t);
        }

        /// <summary>
        /// Places one named control into a cell. It differs from AddCell in that labels get an
        /// ellipsis instead of X/Y/Z text, and editors get only a minimum width. For example, a
        /// NumericUpDown with a minimum width of 50 gets 80, while one with 120 keeps 120.
        /// </summary>
        private static void AddCellFromRoot(Control root, TableLayoutPanel t, string name, int col, int row)
        {
            if (name == null) return;
            Control c = FindControl<Control>(root, name);
            if (c == null) return;

            c.Visible = true;
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(3);
            if (c is Label lb)
            {
                lb.AutoSize = false;
                lb.TextAlign = ContentAlignment.MiddleLeft;
                lb.AutoEllipsis = true;
            }
            else if (c is NumericUpDown || c is TextBox || c is ComboBox)
            {
                c.MinimumSize = new Size(Math.Max(c.MinimumSize.Width, 80), 0);
            }

            t.Controls.Add(c, col, row);
        }

        /// <summary>
        /// Places a label in column 0 and its editor in column 1 of the given row. Either one may
        /// be missing without affecting the other.
        /// </summary>
        private static void AddExtraRow(Control root, TableLayoutPanel t, int row, string labelName, string editorName)
        {
            Label lb = FindControl<Label>(root, labelName);
            Control ed = FindControl<Control>(root, editorName);

            if (lb != null)
            {
                lb.Visible = true;
                lb.AutoSize = false;
                lb.AutoEllipsis = true;
                lb.TextAlign = ContentAlignment.MiddleLeft;
                lb.Dock = DockStyle.Fill;
                lb.Margin = new Padding(2, 2, 4, 2);
                t.Controls.Add(lb, 0, row);
            }

            if (ed != null)
            {
                ed.Visible = true;
                ed.Dock = DockStyle.Fill;
                ed.Margin = new Padding(0, 2, 2, 2);
                // The editor's minimum size is replaced outright with a width of 56 and a height
                // of 0, not merged with the old value as AddCell does.
                ed.MinimumSize = new Size(56, 0);
                if (lb != null && string.IsNullOrWhiteSpace(ed.AccessibleName))
                {
                    // An editor without an accessible name takes its label's text without
                    // surrounding spaces or trailing colons, so "Amount:" becomes "Amount". An
                    // AccessibleName the editor already has is never overwritten.
                    ed.AccessibleName = lb.Text.Trim().TrimEnd(':');
                }
                t.Controls.Add(ed, 1, row);
            }
        }

        /// <summary>
        /// Rebuilds the resources page as a 3x3 table. A 32 px toolbar row spans all columns. The
        /// middle row has the resource list (50%), the items group in a measured fixed-width
        /// column, and a right column (50%) holding the defaults and immersion groups. The bottom
        /// 36 px row has clone and remove.
        /// </summary>
        internal static void ModernizeResourcesTab(Form form, TabPage tp)
        {
            if (FindControl<TableLayoutPanel>(tp, "ResourcesRootTable") != null)
            {
                return;
            }

            ToolStrip ts = FindControl<ToolStrip>(form, "toolStrip1");
            NpcgenListView list = FindControl<NpcgenListView>(form, "ResourcesGrid");
            GroupBox items = FindControl<GroupBox>(form, "groupBox5");
            GroupBox defaults = FindControl<GroupBox>(form, "groupBox3");
            GroupBox immersion = FindControl<GroupBox>(form, "groupBox11");
            Button addHead = FindControl<Button>(form, "ResourcesCloneButton");
            Button rmHead = FindControl<Button>(form, "ResourcesRemoveButton");

            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "ResourcesRootTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            root.ColumnCount = 3;
            root.RowCount = 3;
            root.ColumnStyles.Clear();
            root.RowStyles.Clear();
            // The width of the middle column is two measured button widths plus 44 px of margins.
            // If both captions fall to the 96 px floor, that is 96 + 96 + 24 + 20 = 236.
            int listActionsWidth = MeasureCommandColumnWidth("Клонировать", 12, 6)
                + MeasureCommandColumnWidth("Удалить", 12, 6)
                + 24 + 20;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (float)listActionsWidth));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            // The root never becomes narrower than the middle column plus 400 px, for example 636
            // px, which leaves room for both 50% columns.
            root.MinimumSize = new Size(Math.Max(root.MinimumSize.Width, listActionsWidth + 400),
                root.MinimumSize.Height);
            tp.Controls.Add(root);
            root.BringToFront();

            if (ts != null)
            {
                ts.Parent = root;
                ts.Dock = DockStyle.Fill;
                ts.Visible = true;
                root.Controls.Add(ts, 0, 0);
                root.SetColumnSpan(ts, 3);
                ApplyToToolStrip(ts);
            }

            if (list != null)
            {
                list.Parent = root;
                list.Dock = DockStyle.Fill;
                list.Margin = new Padding(0, 0, 8, 0);
                list.Visible = true;
                root.Controls.Add(list, 0, 1);
                ApplyToVirtualList(list);
                SizeListGridColumns(list);
            }

            if (items != null)
            {
                items.Parent = root;
                items.Dock = DockStyle.Fill;
                items.Margin = new Padding(0, 0, 8, 0);
                items.Visible = true;
                root.Controls.Add(items, 1, 1);
                RebuildResourcesItemsGroup(form, items);
                ApplyToControl(items);
            }

            // The right column is built only when the defaults group exists, so without it the
            // immersion group is not placed either.
            if (defaults != null)
            {
                TableLayoutPanel rightCol = new TableLayoutPanel
                {
                    Name = "ResourcesRightTable",
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0)
                };
                rightCol.ColumnCount = 1;
                rightCol.RowCount = 2;
                rightCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                rightCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                // The immersion group gets a fixed 188 px bottom row and the defaults group fills
                // the rest of the column above it.
                rightCol.RowStyles.Add(new RowStyle(SizeType.Absolute, 188f));
                root.Controls.Add(rightCol, 2, 1);

                if (immersion != null)
                {
                    immersion.Parent = rightCol;
                    immersion.Dock = DockStyle.Fill;
                    immersion.Margin = new Padding(0);
                    immersion.Visible = true;
                    rightCol.Controls.Add(immersion, 0, 1);
                    ApplyToControl(immersion);
                    // The insert-coordinates button is searched only inside the immersion group
                    // and docked to its bottom edge at command height.
                    Button onlyCords = FindControl<Button>(immersion, "ResourcesInsertCordsFromGame");
                    if (onlyCords != null)
                    {
                        onlyCords.Dock = DockStyle.Bottom;
                        onlyCords.Height = CommandHeight;
                        onlyCords.Margin = new Padding(2);
                        onlyCords.Visible = true;
                        StyleCommandButton(onlyCords, true);
                    }
                }

                defaults.Parent = rightCol;
                defaults.Dock = DockStyle.Fill;
                defaults.Margin = new Padding(0, 0, 0, 8);
                defaults.Visible = true;
                rightCol.Controls.Add(defaults, 0, 0);
                RebuildResourceDefaults(defaults);
                ApplyToControl(defaults);
            }

            // The clone and remove pair sits in row 2, column 0, directly under the list it acts
            // on.
            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 8, 0)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            PlaceDockedAction(actions, addHead, 0, 0, new Padding(0, 0, 3, 0));
            PlaceDockedAction(actions, rmHead, 1, 0, new Padding(3, 0, 0, 0));
            root.Controls.Add(actions, 0, 2);

            ApplyToControl(root);
        }

        /// <summary>
        /// Rebuilds the items group with the group grid on top, a 36 px clone and remove row, and
        /// an autosized five-row table of extra fields. A table from an earlier run is removed even
        /// when the grid is missing. In that case the method returns with the group left as it was
        /// otherwise.
        /// </summary>
        private static void RebuildResourcesItemsGroup(Form form, GroupBox gb)
        {
            TableLayoutPanel oldTable = FindControl<TableLayoutPanel>(gb, "ResourcesItemsTable");
            if (oldTable != null)
            {
                gb.Controls.Remove(oldTable);
                oldTable.Dispose();
            }

            DataGridView grid = FindControl<DataGridView>(gb, "ResourcesGroupGrid");
            if (grid == null)
            {
                return;
            }

            TableLayoutPanel t = new TableLayoutPanel
            {
                Name = "ResourcesItemsTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(6)
            };
            t.ColumnCount = 1;
            t.RowCount = 3;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            grid.Parent = t;
            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(0, 0, 8, 4);
            t.Controls.Add(grid, 0, 0);

            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 4),
                ColumnCount = 2,
                RowCount = 1
            };
            // The buttons are searched inside the group first and then across the whole form, so
            // they are found even when the designer placed them outside the box.
            Button clone = FindControl<Button>(gb, "ResourcesGroupCloneButton")
                ?? FindControl<Button>(form, "ResourcesGroupCloneButton");
            Button remove = FindControl<Button>(gb, "ResourcesGroupRemoveButton")
                ?? FindControl<Button>(form, "ResourcesGroupRemoveButton");
            PlaceCompactCloneDeleteRow(row, clone, remove, new Padding(0, 2, 2, 2), new Padding(2, 2, 0, 2));
            row.Margin = new Padding(0, 0, 4, 2);
            // The row is at least 36 px tall, that is CommandHeight plus 8.
            row.MinimumSize = new Size(Math.Max(row.MinimumSize.Width, 1), Math.Max(row.MinimumSize.Height, CommandHeight + 8));
            // The width needed to show the button row without clipping. If
            // PlaceCompactCloneDeleteRow sets the row's minimum width to 200, the result is 200 +
            // 12 (table padding) + 4 (row margin) + 8 = 224. Both the table and the group box grow
            // to at least this width.
            int actionWidth = row.MinimumSize.Width + t.Padding.Horizontal + row.Margin.Horizontal + 8;
            t.MinimumSize = new Size(Math.Max(t.MinimumSize.Width, actionWidth), t.MinimumSize.Height);
            if (gb.MinimumSize.Width < actionWidth)
            {
                gb.MinimumSize = new Size(actionWidth, gb.MinimumSize.Height);
            }
            t.Controls.Add(row, 0, 1);

            // The extras table has five fixed 28 px rows split 46/54. It sits in the autosized
            // third row, so the grid above takes all the remaining height.
            TableLayoutPanel ex = new TableLayoutPanel
            {
                Name = "ResourcesExtrasTable",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(0, 4, 0, 2)
            };
            ex.ColumnCount = 2;
            ex.RowCount = 5;
            ex.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            ex.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            for (int i = 0; i < 5; i++)
            {
                ex.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            }

            AddExtraRow(gb, ex, 0, "label60", "RId_numeric");
            AddExtraRow(gb, ex, 1, "label59", "RAmount_numeric");
            AddExtraRow(gb, ex, 2, "label58", "RRespawn_numeric");
            AddExtraRow(gb, ex, 3, "label55", "RType_numeric");
            AddExtraRow(gb, ex, 4, "label53", "RfHeiOff_numeric");

            t.Controls.Add(ex, 0, 2);

            HideIfExists(gb, "label39");

            gb.Controls.Add(t);
            t.BringToFront();
            // The theme is applied before the columns are sized, and the column sizing sets fixed
            // widths and fill weights.
            ApplyToDataGridView(grid);
            SizeListGridColumns(grid);
            ApplyToControl(ex);
        }

        /// <summary>
        /// Rebuilds the resource defaults box as a scrolling table of 12 label and editor rows (26
        /// px each) plus an autosized row of flag check boxes. The existing scroll panel marks that
        /// it has already run, so repeated calls do nothing. Names are looked up only inside this
        /// group box.
        /// </summary>
        internal static void RebuildResourceDefaults(GroupBox gb)
        {
            if (FindControl<Panel>(gb, "ResourceDefaultScroll") != null)
            {
                return;
            }

            // All existing children are hidden. Only the controls moved into the new table are
            // shown again.
            foreach (Control c in gb.Controls)
            {
                c.Visible = false;
            }

            Panel scroll = new Panel
            {
                Name = "ResourceDefaultScroll",
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            gb.Controls.Add(scroll);

            TableLayoutPanel t = new TableLayoutPanel
            {
                Name = "ResourceDefaultTable",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6),
                ColumnCount = 2,
                RowCount = 13,
                MinimumSize = new Size(220, 0)
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 12; i++)
            {
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            }

            // Row 12 sizes itself to the flag panel, which can wrap onto several lines in a narrow
            // box.
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            AddRowSimple(gb, t, 0, "label49", "RX_position");
            AddRowSimple(gb, t, 1, "label48", "RY_position");
            AddRowSimple(gb, t, 2, "label47", "RZ_position");
            AddRowSimple(gb, t, 3, "label51", "RGroup_amount_textbox");
            AddRowSimple(gb, t, 4, "label38", "RdwGenID");
            AddRowSimple(gb, t, 5, "label37", "RTriggerID");
            AddRowSimple(gb, t, 6, "label43", "RX_Random");
            AddRowSimple(gb, t, 7, "label36", "RIMaxNuml");
            AddRowSimple(gb, t, 8, "label42", "RZ_Random");
            AddRowSimple(gb, t, 9, "label45", "RInCline1");
            AddRowSimple(gb, t, 10, "label41", "RRotation");
            AddRowSimple(gb, t, 11, "label44", "RInCline2");

            FlowLayoutPanel flags = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(0, 2, 0, 2)
            };
            Control chk1 = FindControl<Control>(gb, "ResourcesInitGen");
            if (chk1 != null)
            {
                chk1.Visible = true;
                flags.Controls.Add(chk1);
            }

            Control chk2 = FindControl<Control>(gb, "ResourcesAutoRevive");
            if (chk2 != null)
            {
                chk2.Visible = true;
                flags.Controls.Add(chk2);
            }

            Control chk3 = FindControl<Control>(gb, "RBValidOnce");
            if (chk3 != null)
            {
                chk3.Visible = true;
                flags.Controls.Add(chk3);
            }

            t.Controls.Add(flags, 0, 12);
            t.SetColumnSpan(flags, 2);

            scroll.Controls.Add(t);
            t.BringToFront();
            AttachVerticalAutoScroll(scroll, t);
            ApplyToControl(t);
        }

        /// <summary>
        /// Colors the list, sizes its columns and then calls RefreshCount after the column resize.
        /// </summary>
        private static void ApplyToVirtualList(NpcgenListView list)
        {
            list.BackColor = Theme.BackgroundSecondary;
            list.ForeColor = Theme.TextSecondary;
            SizeListGridColumns(list);
            list.RefreshCount();
        }

        /// <summary>
        /// Gives the first two columns fixed widths of 64 and 92 px and stretches the last column
        /// over the remaining client width. Lists with fewer than three columns are left as they
        /// are. The resize is also hooked to SizeChanged so it runs again whenever the list changes
        /// size.
        /// </summary>
        internal static void SizeListGridColumns(NpcgenListView list)
        {
            void ResizeColumns()
            {
                if (list.Columns.Count < 3) return;
                list.Columns[0].Width = 64;
                list.Columns[1].Width = 92;
                int last = list.Columns.Count - 1;
                if (last == 3) list.Columns[2].Width = 92;
                // With four columns the fixed part is 64 + 92 + 92 = 248; otherwise it is 64 + 92
                // = 156. A further 22 px is always subtracted. For example, a three-column list
                // 500 px wide gets a last column of 500 - 156 - 22 = 322, and one 200 px wide gets
                // the 100 px floor. With five or more columns, the middle columns keep their
                // widths.
                list.Columns[last].Width = Math.Max(100, list.ClientSize.Width - (last == 3 ? 248 : 156) - 22);
            }

            ResizeColumns();
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times this method runs, including the calls made from the handler itself.
            list.SizeChanged -= VirtualListSizeChanged;
            list.SizeChanged += VirtualListSizeChanged;
        }

        private static void VirtualListSizeChanged(object sender, EventArgs e)
        {
            SizeListGridColumns((NpcgenListView)sender);
        }

        /// <summary>
        /// Switches the grid to fill mode with a narrow first column (44 px) and a second column
        /// (80 px) that do not stretch. The third column takes the remaining width with fill weight
        /// 52. Grids without columns are left alone. Any columns past the third keep their own size
        /// mode, so by default they inherit the grid's Fill mode.
        /// </summary>
        internal static void SizeListGridColumns(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count == 0)
            {
                return;
            }

            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // Index column: compact
            grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[0].MinimumWidth = 40;
            grid.Columns[0].Width = 44;
            grid.Columns[0].FillWeight = 16f;

            // Type column: compact
            if (grid.Columns.Count > 1)
            {
                grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[1].MinimumWidth = 72;
                grid.Columns[1].Width = 80;
                grid.Columns[1].FillWeight = 32f;
            }

            // Name column: fill remaining space
            if (grid.Columns.Count > 2)
            {
                grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                grid.Columns[2].MinimumWidth = 64;
                grid.Columns[2].FillWeight = 52f;
            }
        }

        /// <summary>
        /// Forwards to the DataGridView overload of SizeListGridColumns.
        /// </summary>
        private static void SizeIndexColumn(DataGridView grid)
        {
            SizeListGridColumns(grid);
        }

        /// <summary>
        /// Lays out the four columns of the error grid: index, sort, object type and error text.
        /// Grids with fewer than four columns are left alone. The first three columns get fixed
        /// widths of 40, 48 and 160 px, and the text column fills the rest with a minimum of 120.
        /// </summary>
        internal static void SizeErrorsGridColumns(DataGridView grid)
        {
            if (grid == null || grid.Columns.Count < 4)
            {
                return;
            }

            // Auto-sizing is switched off while the columns are set up and switched back to Fill
            // afterwards.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            // Index column: compact
            grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[0].Width = 40;
            // The minimum width reuses ActionRowHeight, which is 36 px, below the 40 px set just
            // above.
            grid.Columns[0].MinimumWidth = ActionRowHeight;
            grid.Columns[0].FillWeight = 8f;

            // Sort column: compact
            grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[1].Width = 48;
            grid.Columns[1].MinimumWidth = 40;
            grid.Columns[1].FillWeight = 10f;

            // Object type column: medium
            grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[2].Width = 160;
            grid.Columns[2].MinimumWidth = 80;
            grid.Columns[2].FillWeight = 22f;

            // Error text column: fill all remaining space
            grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[3].MinimumWidth = 120;
            grid.Columns[3].FillWeight = 60f;

            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            if (grid.ClientSize.Width > 0)
            {
                // The text column is also given the leftover width directly, when that is more
                // than its 120 px minimum. For a grid 600 px wide, 600 - 40 - 48 - 160 = 352 px.
                // For one 300 px wide the leftover is 52, so the text column's width is not set
                // here.
                int remaining = grid.ClientSize.Width - grid.Columns[0].Width
                    - grid.Columns[1].Width - grid.Columns[2].Width;
                if (remaining > grid.Columns[3].MinimumWidth)
                {
                    grid.Columns[3].Width = remaining;
                }
            }
        }
        /// <summary>
        /// Stacks the two theme radio buttons in a two-row table inside the interface box. It needs
        /// both "Clear" and "Dark" to exist anywhere on the form and does nothing if either is
        /// missing or the table is already there.
        /// </summary>
        private static void LayoutThemeRadios(Form form, GroupBox interfaceBox)
        {
            if (FindControl<TableLayoutPanel>(interfaceBox, "ThemeRadioTable") != null)
            {
                return;
            }

            RadioButton clear = FindControl<RadioButton>(form, "Clear");
            RadioButton dark = FindControl<RadioButton>(form, "Dark");
            if (clear == null || dark == null)
            {
                return;
            }

            TableLayoutPanel stack = new TableLayoutPanel
            {
                Name = "ThemeRadioTable",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(8, 8, 4, 4)
            };
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            clear.Parent = stack;
            dark.Parent = stack;
            clear.AutoSize = true;
            dark.AutoSize = true;
            clear.AutoEllipsis = false;
            dark.AutoEllipsis = false;
            clear.MaximumSize = System.Drawing.Size.Empty;
            dark.MaximumSize = System.Drawing.Size.Empty;
            // A minimum size of 120x24 with AutoEllipsis turned off keeps the radio captions from
            // being cut short. ApplyThemeSelectorStyle uses the same minimum size.
            clear.MinimumSize = new Size(120, 24);
            dark.MinimumSize = new Size(120, 24);
            clear.Dock = DockStyle.Left;
            dark.Dock = DockStyle.Left;
            clear.Visible = true;
            dark.Visible = true;
            stack.Controls.Add(clear, 0, 0);
            stack.Controls.Add(dark, 0, 1);
            interfaceBox.Controls.Add(stack);
            stack.BringToFront();
        }

        /// <summary>
        /// Hides the first control with this name found under the parent, at any depth. Nothing
        /// happens if there is none.
        /// </summary>
        private static void HideIfExists(Control parent, string name)
        {
            Control c = FindControl<Control>(parent, name);
            if (c != null)
            {
                c.Visible = false;
            }
        }

        /// <summary>
        /// Rebuilds the options page as a plain panel with two blocks docked to the top. A 170 px
        /// top block holds the language and offset controls, the interface box and the directories
        /// box side by side (55/20/25%). Below it a 250 px block holds the about box.
        /// </summary>
        private static void ModernizeOptionsTab(Form form, TabPage tp)
        {
            if (FindControl<TableLayoutPanel>(tp, "OptionsRootTable") != null)
            {
                return;
            }

            GroupBox interfaceBox = FindControl<GroupBox>(form, "groupBox23");
            GroupBox dirsBox = FindControl<GroupBox>(form, "groupBox22");
            GroupBox aboutBox = FindControl<GroupBox>(form, "groupBox6");
            Label langCaption = FindControl<Label>(form, "label52");
            ComboBox langCombo = FindControl<ComboBox>(form, "Version_combobox");
            Button autoDetectOffsets = FindControl<Button>(form, "AutoDetectOffsetsButton");
            Label autoDetectStatus = FindControl<Label>(form, "AutoDetectOffsetsStatusLabel");

            Panel root = new Panel
            {
                Name = "OptionsRootTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };

            TableLayoutPanel topRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            topRow.ColumnCount = 3;
            topRow.RowCount = 1;
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            topRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            topRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            TableLayoutPanel langPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0)
            };
            langPanel.ColumnCount = 1;
            langPanel.RowCount = 3;
            langPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            langPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            // The language column has a 26 px caption row, a 42 px row for the combo box, detect
            // button and status label, and a remainder row left empty.
            langPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            langPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            if (langCaption != null)
            {
                langCaption.Parent = langPanel;
                langCaption.Dock = DockStyle.Fill;
                langCaption.TextAlign = ContentAlignment.MiddleLeft;
                langCaption.Visible = true;
                langPanel.Controls.Add(langCaption, 0, 0);
            }

            TableLayoutPanel langRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = new Padding(0),
                ColumnCount = 3,
                RowCount = 1
            };
            // The combo box gets 120 px and the auto-detect button 150 px, and the status label
            // takes whatever width is left.
            langRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            langRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            langRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            langRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            if (langCombo != null)
            {
                langCombo.Parent = langRow;
                langCombo.Width = 120;
                langCombo.Visible = true;
                langRow.Controls.Add(langCombo, 0, 0);
            }

            if (autoDetectOffsets != null)
            {
                autoDetectOffsets.Parent = langRow;
                autoDetectOffsets.AutoSize = true;
                autoDetectOffsets.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                autoDetectOffsets.Margin = new Padding(8, 0, 0, 0);
                autoDetectOffsets.Visible = true;
                langRow.Controls.Add(autoDetectOffsets, 1, 0);
            }

            if (autoDetectStatus != null)
            {
                autoDetectStatus.Parent = langRow;
                autoDetectStatus.AutoSize = true;
                autoDetectStatus.Dock = DockStyle.Fill;
                autoDetectStatus.TextAlign = ContentAlignment.MiddleLeft;
                autoDetectStatus.Margin = new Padding(8, 6, 0, 0);
                autoDetectStatus.Visible = true;
                langRow.Controls.Add(autoDetectStatus, 2, 0);
            }

            langPanel.Controls.Add(langRow, 0, 1);
            topRow.Controls.Add(langPanel, 0, 0);

            if (interfaceBox != null)
            {
                interfaceBox.Parent = topRow;
                interfaceBox.Dock = DockStyle.Fill;
                interfaceBox.Margin = new Padding(8, 0, 0, 0);
                interfaceBox.MinimumSize = new Size(150, 0);
                interfaceBox.Visible = true;
                topRow.Controls.Add(interfaceBox, 1, 0);
                LayoutThemeRadios(form, interfaceBox);
                ApplyToControl(interfaceBox);
            }

            if (dirsBox != null)
            {
                dirsBox.Parent = topRow;
                dirsBox.Dock = DockStyle.Fill;
                dirsBox.Margin = new Padding(8, 0, 0, 0);
                dirsBox.Visible = true;
                topRow.Controls.Add(dirsBox, 2, 0);
                ApplyToControl(dirsBox);
            }

            // Wrap the top row in a fixed-height panel.
            Panel topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 170,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            topPanel.Controls.Add(topRow);

            // Fill the aboutBox; it uses Dock=Fill to expand into remaining space.
            if (aboutBox != null)
            {
                // The about box is detached from its designer parent before being added to its new
                // panel below.
                aboutBox.Parent = null; // will be re-parented below
                aboutBox.Dock = DockStyle.Fill;
                aboutBox.Margin = new Padding(0);
                aboutBox.Visible = true;
                ApplyToControl(aboutBox);
            }

            // Wrap the About box in a panel (below the top panel).
            Panel aboutPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 250,
                Padding = new Padding(0, 8, 0, 8),
                Margin = new Padding(0)
            };
            if (aboutBox != null)
            {
                aboutPanel.Controls.Add(aboutBox);
            }

            // Both panels are docked to the top. The one added last docks first, so topPanel ends
            // up above aboutPanel.
            root.Controls.Add(aboutPanel);
            root.Controls.Add(topPanel);

            tp.Controls.Add(root);
            root.BringToFront();
            ApplyToControl(root);
        }

        /// <summary>
        /// Rebuilds the search page as a table with one column. A fixed 196 px row holds the four
        /// search option groups side by side, 25% each, and the results grid fills the rest.
        /// </summary>
        private static void ModernizeSearchTab(Form form, TabPage tp)
        {
            if (FindControl<TableLayoutPanel>(tp, "SearchRootTable") != null)
            {
                return;
            }

            DataGridView grid = FindControl<DataGridView>(form, "SearchGrid");
            GroupBox containsBox = FindControl<GroupBox>(form, "groupBox18");
            GroupBox sorttypeBox = FindControl<GroupBox>(form, "groupBox19");
            GroupBox classBox = FindControl<GroupBox>(form, "groupBox20");
            GroupBox identifierBox = FindControl<GroupBox>(form, "groupBox21");

            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "SearchRootTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            root.ColumnCount = 1;
            root.RowCount = 2;
            root.ColumnStyles.Clear();
            root.RowStyles.Clear();
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 196f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Toolbars (4 groups side by side)
            TableLayoutPanel toolbars = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 8)
            };
            toolbars.ColumnCount = 4;
            toolbars.RowCount = 1;
            for (int i = 0; i < 4; i++)
            {
                toolbars.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }
            toolbars.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Array position decides the column, so a missing group leaves its quarter empty
            // instead of shifting the others left.
            GroupBox[] groups = { containsBox, sorttypeBox, classBox, identifierBox };
            for (int c = 0; c < groups.Length; c++)
            {
                GroupBox gb = groups[c];
                if (gb == null)
                {
                    continue;
                }

                gb.Parent = toolbars;
                gb.Dock = DockStyle.Fill;
                // Every group except the first has an 8 px left margin, so the gaps fall only
                // between groups.
                gb.Margin = new Padding(c == 0 ? 0 : 8, 0, 0, 0);
                gb.Visible = true;
                toolbars.Controls.Add(gb, c, 0);
                ApplyToControl(gb);
                // The group's own buttons are docked to its bottom at a fixed 28 px height. Only
                // direct children are touched.
                CompactSearchGroup(gb);
            }

            root.Controls.Add(toolbars, 0, 0);

            if (grid != null)
            {
                grid.Parent = root;
                grid.Dock = DockStyle.Fill;
                grid.Margin = new Padding(0);
                grid.Visible = true;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                root.Controls.Add(grid, 0, 1);
                ApplyToDataGridView(grid);
            }

            tp.Controls.Add(root);
            root.BringToFront();
            ApplyToControl(root);
        }


        /// <summary>
        /// Puts the attachment grid above an add and delete row in a 2x2 table. It acts only when
        /// the grid and both buttons are found inside the box, and otherwise leaves the box
        /// unchanged. A table from an earlier run is disposed first.
        /// </summary>
        private static void RebuildAttachesGroup(Form form, GroupBox gb)
        {
            if (gb == null) return;
            DataGridView g = FindControl<DataGridView>(gb, "AttachesGrid");
            Button add = FindControl<Button>(gb, "AttachesAddButton");
            Button del = FindControl<Button>(gb, "AttachesDeleteButton");
            if (g == null || add == null || del == null) return;

            TableLayoutPanel old = FindControl<TableLayoutPanel>(gb, "AttachesTable");
            if (old != null) { gb.Controls.Remove(old); old.Dispose(); }

            TableLayoutPanel t = new TableLayoutPanel { Name = "AttachesTable", Dock = DockStyle.Fill, Padding = new Padding(8) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

            g.Parent = t; g.Dock = DockStyle.Fill; g.Margin = new Padding(0, 0, 0, 6);
            t.Controls.Add(g, 0, 0); t.SetColumnSpan(g, 2);
            ApplyToDataGridView(g);

            PlaceDockedAction(t, add, 0, 1, new Padding(0, 0, 6, 0));
            PlaceDockedAction(t, del, 1, 1, new Padding(6, 0, 0, 0));

            gb.Controls.Add(t); t.BringToFront();
            ApplyToControl(gb);
        }

        /// <summary>
        /// Rebuilds the mob properties box as a two-column table, 38/62. The left side holds the
        /// group grid over compact clone and remove buttons. The right side holds a scrolling
        /// 19-row property table. The outer panel does not scroll; only the property table scrolls.
        /// </summary>
        private static void RebuildMobParams(Form form, GroupBox gb)
        {
            foreach (Control c in gb.Controls) c.Visible = false;

            Panel oldScroll = FindControl<Panel>(gb, "MobParamScroll");
            if (oldScroll != null) { gb.Controls.Remove(oldScroll); oldScroll.Dispose(); }
            TableLayoutPanel oldT = FindControl<TableLayoutPanel>(gb, "MobParamTable");
            if (oldT != null) { gb.Controls.Remove(oldT); oldT.Dispose(); }

            Panel scroll = new Panel { Name = "MobParamScroll", Dock = DockStyle.Fill, AutoScroll = false };
            gb.Controls.Add(scroll);

            TableLayoutPanel t = new TableLayoutPanel
            {
                Name = "MobParamTable",
                Dock = DockStyle.Fill,
                AutoSize = false,
                Padding = new Padding(5),
                MinimumSize = new Size(400, 0)
            };
            t.ColumnCount = 2;
            t.RowCount = 1;
            t.ColumnStyles.Clear();
            t.RowStyles.Clear();
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            scroll.Controls.Add(t);
            t.BringToFront();

            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0)
            };
            left.ColumnCount = 2;
            left.RowCount = 2;
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));

            DataGridView grp = FindControl<DataGridView>(form, "NpcsGroupGrid");
            if (grp != null)
            {
                grp.Parent = left;
                grp.Dock = DockStyle.Fill;
                grp.Visible = true;
                SizeIndexColumn(grp);
                left.Controls.Add(grp, 0, 0);
                left.SetColumnSpan(grp, 2);
            }

            Button cl = FindControl<Button>(form, "ExistenceGroupCloneButton");
            Button rm = FindControl<Button>(form, "ExistenceGroupRemoveButton");
            // The buttons are measured with 12 px glyphs before the column split is worked out, so
            // the minimum widths used below are already up to date.
            if (cl != null) CenterButtonVisualGroup(cl, 12);
            if (rm != null) CenterButtonVisualGroup(rm, 12);
            // Missing buttons count as 96 and 72 px, the same fallback widths that
            // PlaceCompactCloneDeleteRow uses.
            int cw = cl != null ? cl.MinimumSize.Width : 96;
            int rw = rm != null ? rm.MinimumSize.Width : 72;

            // The floor of 1 guards against dividing by zero. The two columns split in proportion
            // to the button widths: 110 and 90 px give 55% and 45%.
            int totalBtnW = Math.Max(1, cw + rw);
            left.ColumnStyles.Clear();
            left.ColumnCount = 2;
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f * cw / totalBtnW));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f * rw / totalBtnW));
            left.MinimumSize = new Size(Math.Max(left.MinimumSize.Width, cw + rw + 8),
                Math.Max(left.MinimumSize.Height, ActionRowHeight));

            PlaceDockedAction(left, cl, 0, 1, new Padding(0, 2, 3, 2), compact: true);
            PlaceDockedAction(left, rm, 1, 1, new Padding(3, 2, 0, 2), compact: true);

            t.Controls.Add(left, 0, 0);

            // Property grid on the right.
            GroupBox rgb = new GroupBox
            {
                Text = UiText("Name"),
                Dock = DockStyle.Fill
            };
            Panel sc = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            rgb.Controls.Add(sc);

            TableLayoutPanel prop = new TableLayoutPanel
            {
                Name = "PropTable",
                Dock = DockStyle.Top,
                Padding = new Padding(8, 8, 8, 16),
                AutoSize = false,
                MinimumSize = new Size(240, 518)
            };
            prop.ColumnCount = 2;
            prop.RowCount = 19;
            prop.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            prop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int y = 0; y < 19; y++)
            {
                prop.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            }

            prop.Height = 19 * 26 + prop.Padding.Vertical;
            sc.Controls.Add(prop);
            AttachVerticalAutoScroll(sc, prop);

            AddRowSimple(form, prop, 0, "label21", "Id_numeric");
            AddRowSimple(form, prop, 1, "label22", "Amount_numeric");
            AddRowSimple(form, prop, 2, "label23", "Respawn_numeric");
            AddRowSimple(form, prop, 3, "label24", "DeathAmount_numeric");
            AddRowSimple(form, prop, 4, "label25", "Agression");
            AddRowSimple(form, prop, 5, "label26", "Path_type");
            AddRowSimple(form, prop, 6, "label27", "Path_speed");
            AddRowSimple(form, prop, 7, "label28", "Path_numeric");
            AddRowSimple(form, prop, 8, "label29", "Water_numeric");
            AddRowSimple(form, prop, 9, "label30", "Turn_numeric");
            AddRowSimple(form, prop, 10, "label35", "Group_numeric");
            AddRowSimple(form, prop, 11, "label31", "AskHelp_numeric");
            AddRowSimple(form, prop, 12, "label32", "NeedHelp_numeric");
            AddRowSimple(form, prop, 13, "label33", "Deadtime_numeric");
            AddRowSimple(form, prop, 14, "label34", "RefreshLower_numeric");
            // The four flag check boxes go in column 1 of rows 15 to 18, under the editors, with
            // column 0 left empty.
            AddCell(form, prop, "bFac_Helper", 1, 15);
            AddCell(form, prop, "bNeedHelp", 1, 16);
            AddCell(form, prop, "bFaction", 1, 17);
            AddCell(form, prop, "bFac_Accept", 1, 18);

            t.Controls.Add(rgb, 1, 0);

            ApplyToControl(rgb);
            ApplyToControl(prop);
            ApplyToControl(left);

            // Row selection and fill mode are set after SizeIndexColumn. The fill mode is the same
            // one SizeIndexColumn already applied.
            if (grp != null)
            {
                grp.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                grp.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            }
        }

        /// <summary>
        /// Makes a panel scroll vertically over content of any height by keeping AutoScrollMinSize
        /// at the content's height plus 12 px. The width stays at 1, so this alone never asks for
        /// horizontal scrolling. The handler runs when the content resizes and when the panel
        /// resizes or lays out, and once right away.
        /// </summary>
        private static void AttachVerticalAutoScroll(Panel scroll, Control content)
        {
            if (scroll == null || content == null)
            {
                return;
            }

            scroll.AutoScroll = true;
            EventHandler sync = (_, __) =>
            {
                // Uses the larger of the actual and preferred heights, so both autosized tables
                // and tables with a height set by hand are covered. A content height below 1,
                // before the first layout, is skipped. For content 518 px tall the minimum becomes
                // (1, 530).
                int h = Math.Max(content.Height, content.PreferredSize.Height);
                if (h < 1)
                {
                    return;
                }

                var min = new Size(1, h + 12);
                // Assigning only when the value differs keeps the Layout handler, which this
                // assignment can itself trigger, from repeating the work over and over.
                if (scroll.AutoScrollMinSize != min)
                {
                    scroll.AutoScrollMinSize = min;
                }
            };
            content.SizeChanged += sync;
            scroll.Resize += sync;
            scroll.Layout += (_, __) => sync(scroll, EventArgs.Empty);
            sync(scroll, EventArgs.Empty);
        }

        /// <summary>
        /// Puts a label in column 0 and its input in column 1 of one row. Names are searched at any
        /// depth under root.
        /// </summary>
        private static void AddRowSimple(Control root, TableLayoutPanel t, int row, string labelName, string inputName)
        {
            AddCell(root, t, labelName, 0, row);
            AddCell(root, t, inputName, 1, row);
        }

        private static void AddRow(Control root, TableLayoutPanel t, int row,
            string l1, string i1, string l2, string i2)
        {
            AddCell(root, t, l1, 0, row);
            AddCell(root, t, i1, 1, row);
            AddCell(root, t, l2, 2, row);
            AddCell(root, t, i2, 3, row);
        }

        /// <summary>
        /// Moves one named control into a cell and shows it. Nothing happens when the name is null
        /// or not found. Labels stop autosizing and align left. The coordinate labels are renamed
        /// to "X:", "Y:" or "Z:". Check boxes autosize with their box on the left. Inputs get a
        /// minimum size of at least 80x22, and a larger existing minimum is kept.
        /// </summary>
        private static void AddCell(Control root, TableLayoutPanel t, string name, int col, int row)
        {
            if (name == null)
            {
                return;
            }

            Control c = FindControl<Control>(root, name);
            if (c != null)
            {
                c.Visible = true;
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(3);
                if (c is Label lb)
                {
                    lb.AutoSize = false;
                    lb.TextAlign = ContentAlignment.MiddleLeft;
                    if (lb.Name == "label6" || lb.Name == "label9" || lb.Name == "label14") lb.Text = "X:";
                    if (lb.Name == "label7" || lb.Name == "label10" || lb.Name == "label13") lb.Text = "Y:";
                    if (lb.Name == "label8" || lb.Name == "label11" || lb.Name == "label12") lb.Text = "Z:";
                }
                else if (c is CheckBox cbox)
                {
                    cbox.AutoSize = true;
                    cbox.CheckAlign = ContentAlignment.MiddleLeft;
                    cbox.TextAlign = ContentAlignment.MiddleLeft;
                    cbox.Padding = new Padding(0);
                }
                else if (c is NumericUpDown || c is TextBox || c is ComboBox)
                {
                    c.MinimumSize = new Size(Math.Max(c.MinimumSize.Width, 80), Math.Max(c.MinimumSize.Height, 22));
                }

                t.Controls.Add(c, col, row);
            }
        }

        /// <summary>
        /// Places a named control at a fixed point with a given width and shows it. It does nothing
        /// if no control has that name.
        /// </summary>
        private static void Position(Control p, string name, int x, int y, int w)
        {
            Control c = FindControl<Control>(p, name);
            if (c != null)
            {
                c.Location = new Point(x, y);
                c.Width = w;
                c.Visible = true;
            }
        }

        /// <summary>
        /// One shared font object is given to every command button, so buttons measured against it
        /// line up with the column widths measured from the same font.
        /// </summary>
        private static readonly Font CommandFont = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static Image Glyph16(Image src) => FitGlyph(src, 16);
        private static Image Glyph12(Image src) => FitGlyph(src, 12);

        /// <summary>
        /// Returns a new size x size bitmap that holds the image's visible content at its original
        /// aspect ratio, centred on a transparent background. The source image is not disposed and
        /// the caller owns the result. Content that is already exactly size x size after trimming
        /// is copied without rescaling.
        /// </summary>
        private static Image FitGlyph(Image src, int size)
        {
            if (src == null) return null;
            using (Bitmap normalized = TrimTransparentMargins(src))
            {
                if (normalized.Width == size && normalized.Height == size)
                {
                    return new Bitmap(normalized);
                }

                Bitmap fitted = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(fitted))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // The smaller of the two ratios decides the scale, so the image fits both
                    // ways. A trimmed 20x10 icon with size 16 scales by 0.8 to 16x8 and is drawn
                    // at x = 0, y = 4.
                    float scale = Math.Min((float)size / normalized.Width, (float)size / normalized.Height);
                    int targetWidth = Math.Max(1, (int)Math.Round(normalized.Width * scale));
                    int targetHeight = Math.Max(1, (int)Math.Round(normalized.Height * scale));
                    int x = (size - targetWidth) / 2;
                    int y = (size - targetHeight) / 2;
                    g.DrawImage(normalized, x, y, targetWidth, targetHeight);
                }
                return fitted;
            }
        }

        /// <summary>
        /// Crops an image to the bounding box of its pixels with an alpha of at least 16. Nearly
        /// transparent edge pixels count as empty. A fully transparent image is copied whole. For
        /// example, a 24x24 icon whose visible pixels run from (4,6) to (19,17) becomes a 16x12
        /// clone.
        /// </summary>
        internal static Bitmap TrimTransparentMargins(Image src)
        {
            if (src == null) return null;
            using (Bitmap source = new Bitmap(src))
            {
                int w = source.Width;
                int h = source.Height;
                int minX = w, minY = h, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        if (source.GetPixel(x, y).A < 16) continue;
                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        if (x > maxX) maxX = x;
                        if (y > maxY) maxY = y;
                    }
                }
                if (maxX < minX || maxY < minY)
                {
                    return new Bitmap(source);
                }
                Rectangle bounds = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
                return source.Clone(bounds, source.PixelFormat);
            }
        }

        /// <summary>
        /// Prepares a button for centred icon-and-text drawing. Any image that is not already
        /// glyphSize square is replaced with a fitted copy, the button is handed to
        /// CenteredCommandButton.ApplyTo, and then the minimum size measured by CommandButtonLayout
        /// for the text, glyph and 28 px height is applied. Passing null does nothing.
        /// </summary>
        public static void CenterButtonVisualGroup(Button btn, int glyphSize = 16)
        {
            if (btn == null) return;
            if (btn.Image != null && (btn.Image.Width != glyphSize || btn.Image.Height != glyphSize))
                btn.Image = FitGlyph(btn.Image, glyphSize);
            if (btn.Font == null) btn.Font = CommandFont;
            CenteredCommandButton.ApplyTo(btn, glyphSize);
            Size minimumSize = CommandButtonLayout.MeasureMinimumSize(
                btn.Text, btn.Font ?? CommandFont, glyphSize, CommandHeight, CommandPad, btn.UseMnemonic, btn);
            // The minimum size is assigned only when it changed, so calling this again on an
            // unchanged button does not start a new layout pass.
            if (btn.MinimumSize != minimumSize)
            {
                btn.MinimumSize = minimumSize;
            }
        }

        /// <summary>
        /// Returns the content layout of a button: a CenteredCommandButton supplies its own, and
        /// any other button is computed from its client size, image and text, with the image width
        /// taken as the glyph size. A null button throws ArgumentNullException.
        /// </summary>
        public static CommandButtonContentLayout GetCommandButtonLayout(Button btn)
        {
            if (btn == null)
                throw new ArgumentNullException(nameof(btn));
            if (btn is CenteredCommandButton centered)
                return centered.GetContentLayout();

            int glyph = btn.Image != null ? btn.Image.Width : 0;
            return CommandButtonLayout.Compute(
                btn.ClientSize,
                btn.Image,
                btn.Text,
                btn.Font ?? CommandFont,
                glyph,
                CommandPad,
                btn.UseMnemonic,
                btn);
        }

        /// <summary>
        /// Width of a button column for a sample caption: measured content plus two pads plus 8 px,
        /// never under 96. With content 70 and pad 6 that is 90, so 96 is used; with content 100 it
        /// is 120.
        /// </summary>
        private static int MeasureCommandColumnWidth(string sampleCaption, int glyph, int pad)
        {
            int contentWidth = CommandButtonLayout.MeasureContentWidth(
                sampleCaption, CommandFont, glyph, CommandPad, false);
            return Math.Max(contentWidth + pad * 2 + 8, 96);
        }

        /// <summary>
        /// Content width measured with the shared pad, plus the extra horizontal padding the caller
        /// passes in.
        /// </summary>
        private static int MeasureCommandContentWidth(string text, Font font, int imgW, int padHorizontal)
        {
            return CommandButtonLayout.MeasureContentWidth(
                text, font ?? CommandFont, imgW, CommandPad, false)
                + padHorizontal;
        }

        /// <summary>Compact clone|delete row: each column fits the longer caption without 50/50 bloat, still centered.</summary>
        private static void PlaceCompactCloneDeleteRow(TableLayoutPanel host, Button clone, Button del,
            Padding cloneMargin, Padding delMargin)
        {
            // Both buttons get the shared font and 12 px glyphs before their widths are read, so
            // the measurements below match what will be drawn.
            if (clone != null)
            {
                clone.Font = CommandFont;
                CenterButtonVisualGroup(clone, 12);
            }
            if (del != null)
            {
                del.Font = CommandFont;
                CenterButtonVisualGroup(del, 12);
            }

            // Missing buttons count as 96 and 72 px. Each width is raised to the measured minimum
            // of its caption, or of a fixed fallback caption when there is no button.
            int cloneMin = clone != null ? clone.MinimumSize.Width : 96;
            int delMin = del != null ? del.MinimumSize.Width : 72;
            int cloneLabelWidth = Math.Max(cloneMin, CommandButtonLayout.MeasureMinimumSize(
                (clone != null ? clone.Text : null) ?? "Клонировать",
                CommandFont,
                12,
                CommandHeight,
                CommandPad,
                false,
                clone).Width);
            delMin = Math.Max(delMin, CommandButtonLayout.MeasureMinimumSize(
                (del != null ? del.Text : null) ?? "Удалить",
                CommandFont,
                12,
                CommandHeight,
                CommandPad,
                false,
                del).Width);
            int margins = cloneMargin.Horizontal + delMargin.Horizontal;
            // Each column is exactly its button's minimum width plus that button's horizontal
            // margin. With widths of 100 and 80 and margins of 2 each, the columns are 102 and 82
            // px and the host needs at least 100 + 80 + 4 + 4 = 188 px.
            int wantWidth = cloneLabelWidth + delMin + margins + 4;

            int cloneColumnWidth = cloneLabelWidth + cloneMargin.Horizontal;
            int delColumnWidth = delMin + delMargin.Horizontal;
            host.ColumnStyles.Clear();
            host.ColumnCount = 2;
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, cloneColumnWidth));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, delColumnWidth));
            host.MinimumSize = new Size(Math.Max(host.MinimumSize.Width, wantWidth), Math.Max(host.MinimumSize.Height, ActionRowHeight));

            PlaceDockedAction(host, clone, 0, 0, cloneMargin, compact: true);
            PlaceDockedAction(host, del, 1, 0, delMargin, compact: true);
        }

        /// <summary>
        /// Gives a button the shared font, a hand cursor, fixed sizing and 16 px glyph centring.
        /// When allowGrow is false its height is locked at 28 by MaximumSize, where width 0 means
        /// no width limit. When allowGrow is true the cap is cleared and the current height is
        /// kept.
        /// </summary>
        private static void StyleCommandButton(Button btn, bool allowGrow = false)
        {
            if (btn == null) return;
            btn.Font = CommandFont;
            btn.AutoSize = false;
            btn.Cursor = Cursors.Hand;
            btn.MaximumSize = allowGrow
                ? Size.Empty
                : new Size(0, CommandHeight);
            if (!allowGrow)
                btn.Height = CommandHeight;
            CenterButtonVisualGroup(btn, 16);
        }

        /// <summary>
        /// Moves a button into a table cell as a filling action button. Its minimum width comes
        /// from the measured caption and its height is at least 28, and afterwards the row is made
        /// tall enough. The compact variant uses 12 px glyphs and caps the height at 28. Nothing
        /// happens if the host or the button is null.
        /// </summary>
        private static void PlaceDockedAction(TableLayoutPanel host, Button btn, int col, int row,
            Padding margin, bool compact = false)
        {
            if (host == null || btn == null) return;
            StyleCommandButton(btn, true);
            if (compact)
            {
                btn.Font = CommandFont;
                btn.MaximumSize = new Size(0, CommandHeight);
                CenterButtonVisualGroup(btn, 12);
                EnsureCompactCaptionFits(btn);
            }
            btn.Parent = host;
            btn.Dock = DockStyle.Fill;
            btn.AutoSize = false;
            btn.Margin = margin;
            Size minSize = CommandButtonLayout.MeasureMinimumSize(
                btn.Text, btn.Font ?? CommandFont, compact ? 12 : 16, CommandHeight, CommandPad, btn.UseMnemonic, btn);
            btn.MinimumSize = new Size(minSize.Width, Math.Max(minSize.Height, CommandHeight));
            btn.Visible = true;
            host.Controls.Add(btn, col, row);
            // The row is checked after the button is added, so the button's margin is counted in
            // the height the row gets.
            EnsureActionRowHeight(host, row, margin);
        }

        /// <summary>
        /// Raises an absolute-height row to at least 28 + the margin's vertical size + 2, and never
        /// below 36. It then makes sure the host's minimum height covers every absolute row. For a
        /// margin of (0,2,3,2) that gives 34, so 36 is used. Percent rows do not count towards the
        /// total. A row outside RowCount is ignored.
        /// </summary>
        private static void EnsureActionRowHeight(TableLayoutPanel host, int row, Padding margin)
        {
            if (host == null || row < 0 || row >= host.RowCount)
            {
                return;
            }

            int minHeight = CommandHeight + margin.Vertical + 2;
            minHeight = Math.Max(minHeight, ActionRowHeight);
            if (row < host.RowStyles.Count)
            {
                RowStyle style = host.RowStyles[row];
                if (style.SizeType == SizeType.Absolute && style.Height < minHeight)
                {
                    host.RowStyles[row] = new RowStyle(SizeType.Absolute, minHeight);
                }
            }

            int totalAbsolute = 0;
            for (int i = 0; i < host.RowStyles.Count; i++)
            {
                RowStyle rs = host.RowStyles[i];
                if (rs.SizeType == SizeType.Absolute)
                {
                    totalAbsolute += (int)rs.Height;
                }
            }

            // For example, a table with one row at 100% and one row of 36 px gets a minimum height
            // of 36, so it cannot be shrunk enough to clip its buttons.
            if (totalAbsolute > 0 && host.MinimumSize.Height < totalAbsolute)
            {
                host.MinimumSize = new Size(host.MinimumSize.Width, totalAbsolute);
            }
        }

        /// <summary>
        /// Resets the shared font and reapplies 12 px glyph centring, so the button's minimum width
        /// again fits its caption.
        /// </summary>
        private static void EnsureCompactCaptionFits(Button btn)
        {
            if (btn == null)
            {
                return;
            }

            btn.Font = CommandFont;
            CenterButtonVisualGroup(btn, 12);
        }

        /// <summary>
        /// Turns a button into a square 28x28 icon-only button: the text is cleared, the image is
        /// fitted to 16 px and both the minimum and maximum sizes are fixed.
        /// </summary>
        private static void StyleHeaderIconButton(Button btn)
        {
            if (btn == null) return;
            btn.Text = "";
            btn.Padding = Padding.Empty;
            btn.Margin = new Padding(1, 0, 1, 0);
            btn.Cursor = Cursors.Hand;
            btn.ImageAlign = ContentAlignment.MiddleCenter;
            btn.TextAlign = ContentAlignment.MiddleCenter;
            btn.TextImageRelation = TextImageRelation.Overlay;
            if (btn.Image != null)
                btn.Image = Glyph16(btn.Image);
            btn.MinimumSize = new Size(CommandHeight, CommandHeight);
            btn.MaximumSize = new Size(CommandHeight, CommandHeight);
            btn.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Docks the direct child buttons of a search group to its bottom at the fixed 28 px
        /// command height. Buttons nested further down are not touched.
        /// </summary>
        private static void CompactSearchGroup(GroupBox gb)
        {
            if (gb == null) return;
            foreach (Control c in gb.Controls)
            {
                if (c is Button b)
                {
                    StyleCommandButton(b, allowGrow: false);
                    b.Dock = DockStyle.Bottom;
                    b.Height = CommandHeight;
                    b.MaximumSize = new Size(0, CommandHeight);
                }
            }
        }

        /// <summary>
        /// Like CompactSearchGroup, but for several groups at once and without a height cap. Null
        /// groups are skipped.
        /// </summary>
        private static void CompactGotoButtons(params GroupBox[] groups)
        {
            foreach (GroupBox gb in groups)
            {
                if (gb == null) continue;
                foreach (Control c in gb.Controls)
                {
                    if (c is Button b)
                    {
                        StyleCommandButton(b, allowGrow: true);
                        b.Dock = DockStyle.Bottom;
                        b.Height = CommandHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the error page as a single column. The error grid fills the top and a 36 px bar
        /// at the bottom holds two buttons that size to their content, followed by a status label
        /// that stretches.
        /// </summary>
        internal static void ModernizeErrorsTab(Form form, TabPage tp)
        {
            if (FindControl<TableLayoutPanel>(tp, "ErrorsRootTable") != null)
            {
                return;
            }

            DataGridView errGrid = FindControl<DataGridView>(form, "ErrorsGrid");
            Button searchErrors = FindControl<Button>(form, "SearchErrorsButton");
            Button removeAll = FindControl<Button>(form, "RemoveAllErrors");

            TableLayoutPanel root = new TableLayoutPanel
            {
                Name = "ErrorsRootTable",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };
            root.ColumnCount = 1;
            root.RowCount = 2;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            tp.Controls.Add(root);
            root.BringToFront();

            if (errGrid != null)
            {
                errGrid.Parent = root;
                errGrid.Dock = DockStyle.Fill;
                errGrid.Margin = new Padding(0, 0, 0, 4);
                errGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                root.Controls.Add(errGrid, 0, 0);
                ApplyToDataGridView(errGrid);
                SizeErrorsGridColumns(errGrid);
            }

            TableLayoutPanel bar = new TableLayoutPanel
            {
                Name = "ErrorsActionBar",
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                ColumnCount = 3,
                RowCount = 1
            };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(bar, 0, 1);

            // StyleCommandButton returns on null, so these calls come before the null checks. The
            // autosize settings that follow then replace its fixed sizing.
            StyleCommandButton(searchErrors, allowGrow: false);
            StyleCommandButton(removeAll, allowGrow: false);

            if (searchErrors != null)
            {
                searchErrors.Parent = bar;
                searchErrors.AutoSize = true;
                searchErrors.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Width caps of 280 and 320 px stop long localized captions from pushing the
                // status label out of the bar.
                searchErrors.MaximumSize = new Size(280, CommandHeight);
                searchErrors.Dock = DockStyle.None;
                searchErrors.Anchor = AnchorStyles.Left;
                searchErrors.Margin = new Padding(0, 2, 8, 2);
                bar.Controls.Add(searchErrors, 0, 0);
            }

            if (removeAll != null)
            {
                removeAll.Parent = bar;
                removeAll.AutoSize = true;
                removeAll.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                removeAll.MaximumSize = new Size(320, CommandHeight);
                removeAll.Dock = DockStyle.None;
                removeAll.Anchor = AnchorStyles.Left;
                removeAll.Margin = new Padding(0, 2, 8, 2);
                bar.Controls.Add(removeAll, 1, 0);
            }

            // The status label is created here and left unthemed. ApplyToControl would change only
            // its background, because its name is one of the special-cased status labels.
            Label status = new Label
            {
                Name = "ErrorsStatusLabel",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(8, 0, 0, 0),
                Padding = new Padding(4, 0, 0, 0)
            };
            bar.Controls.Add(status, 2, 0);
        }

        /// <summary>
        /// Moves a named control into a table cell with small side margins. Labels stop autosizing
        /// and align left. Nothing happens if the name is not found.
        /// </summary>
        private static void PlaceHeaderCell(Form form, TableLayoutPanel table, string name, int col, int row)
        {
            Control c = FindControl<Control>(form, name);
            if (c == null)
            {
                return;
            }

            c.Parent = table;
            c.Visible = true;
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(2, 0, 2, 0);
            if (c is Label lb)
            {
                lb.AutoSize = false;
                lb.TextAlign = ContentAlignment.MiddleLeft;
            }

            table.Controls.Add(c, col, row);
        }

        /// <summary>
        /// Rebuilds the dynamic objects page as a 2x3 table split 42/58. A 32 px toolbar row sits
        /// on top. The middle row has the list and a right column stacking the properties (150 px),
        /// rotations (80 px), insert-coordinates button (36 px) and picture (rest). The bottom row
        /// has clone and remove.
        /// </summary>
        private static void ModernizeDynamicsTab(Form form, TabPage tp)
        {
            if (FindControl<TableLayoutPanel>(tp, "DynRootTable") != null) return;
            ToolStrip ts = FindControl<ToolStrip>(form, "toolStrip2");
            NpcgenListView list = FindControl<NpcgenListView>(form, "DynamicGrid");
            GroupBox props = FindControl<GroupBox>(form, "groupBox7");
            GroupBox pic = FindControl<GroupBox>(form, "groupBox9");
            Button cur = FindControl<Button>(form, "DynObjectsCloneButton");
            Button rem = FindControl<Button>(form, "DynObjectsRemoveButton");

            TableLayoutPanel root = new TableLayoutPanel { Name = "DynRootTable", Dock = DockStyle.Fill, Padding = new Padding(8) };
            root.ColumnCount = 2;
            root.RowCount = 3;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            if (ts != null)
            {
                ts.Parent = root;
                ts.Dock = DockStyle.Fill;
                ts.Visible = true;
                root.Controls.Add(ts, 0, 0);
                root.SetColumnSpan(ts, 2);
                ApplyToToolStrip(ts);
            }
            if (list != null)
            {
                list.Parent = root;
                list.Dock = DockStyle.Fill;
                list.Margin = new Padding(0, 0, 8, 0);
                list.Visible = true;
                root.Controls.Add(list, 0, 1);
                ApplyToVirtualList(list);
            }
            // FixedSize keeps the right column at exactly four rows, one for each of the four
            // placed items.
            TableLayoutPanel rightCol = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), GrowStyle = TableLayoutPanelGrowStyle.FixedSize, AutoSize = false };
            rightCol.ColumnCount = 1;
            rightCol.RowCount = 4;
            rightCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rightCol.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            rightCol.RowStyles.Add(new RowStyle(SizeType.Absolute, 80f));
            rightCol.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            rightCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            GroupBox rotations = FindControl<GroupBox>(form, "groupBox10");
            Button onlyCords = FindControl<Button>(form, "DynObjectsInsertCordsFromGame");
            if (rotations != null)
            {
                // The rotations group and the button are detached from their current parents
                // before the properties group moves, so they end up as direct cells of the right
                // column whatever container they were in.
                rotations.Parent?.Controls.Remove(rotations);
            }
            if (onlyCords != null)
            {
                onlyCords.Parent?.Controls.Remove(onlyCords);
            }

            if (props != null)
            {
                props.AutoSize = false;
                props.Parent = rightCol;
                props.Dock = DockStyle.Fill;
                props.Margin = new Padding(0, 0, 0, 4);
                props.Visible = true;
                rightCol.Controls.Add(props, 0, 0);
                ApplyToControl(props);
            }
            if (rotations != null)
            {
                rotations.AutoSize = false;
                rotations.Dock = DockStyle.Fill;
                rotations.Margin = new Padding(0, 0, 0, 4);
                rotations.Visible = true;
                rightCol.Controls.Add(rotations, 0, 1);
                ApplyToControl(rotations);
            }
            if (onlyCords != null)
            {
                onlyCords.Dock = DockStyle.Fill;
                onlyCords.AutoSize = false;
                onlyCords.Margin = new Padding(0, 0, 0, 4);
                onlyCords.TextAlign = ContentAlignment.MiddleCenter;
                onlyCords.AutoEllipsis = false;
                onlyCords.Visible = true;
                StyleCommandButton(onlyCords, true);
                rightCol.Controls.Add(onlyCords, 0, 2);
            }
            if (pic != null)
            {
                pic.Parent = rightCol;
                pic.Dock = DockStyle.Fill;
                pic.Visible = true;
                rightCol.Controls.Add(pic, 0, 3);
                // The picture box is searched only inside the picture group and made to fill it.
                PictureBox pb = FindControl<PictureBox>(pic, "DynamicPictureBox");
                if (pb != null)
                {
                    pb.Dock = DockStyle.Fill;
                    pb.Visible = true;
                }
                ApplyToControl(pic);
            }
            root.Controls.Add(rightCol, 1, 1);

            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 8, 0) };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            PlaceDockedAction(actions, cur, 0, 0, new Padding(0, 0, 3, 0));
            PlaceDockedAction(actions, rem, 1, 0, new Padding(3, 0, 0, 0));
            root.Controls.Add(actions, 0, 2);

            tp.Controls.Add(root);
            root.BringToFront();
            ApplyToControl(root);
        }

        /// <summary>
        /// Rebuilds the triggers page as a 2x3 table split 42/58. A 32 px toolbar row sits on top.
        /// The middle row has the list on the left and, on the right, a table of trigger groups.
        /// The bottom row has clone and remove.
        /// </summary>
        private static void ModernizeTriggersTab(Form form, TabPage tp)
        {
            if (FindControl<TableLayoutPanel>(tp, "TriggersRootTable") != null)
            {
                return;
            }

            ToolStrip ts = FindControl<ToolStrip>(form, "toolStrip3");
            NpcgenListView list = FindControl<NpcgenListView>(form, "TriggersGrid");
            Button cur = FindControl<Button>(form, "TriggersCloneButton");
            Button rem = FindControl<Button>(form, "TriggersRemoveButton");
            GroupBox[] fourGb = {
                FindControl<GroupBox>(form, "groupBox12"),
                FindControl<GroupBox>(form, "groupBox13"),
                FindControl<GroupBox>(form, "groupBox14"),
                FindControl<GroupBox>(form, "groupBox15"),
            };

            TableLayoutPanel root = new TableLayoutPanel { Name = "TriggersRootTable", Dock = DockStyle.Fill, Padding = new Padding(8) };
            root.ColumnCount = 2;
            root.RowCount = 3;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));

            if (ts != null)
            {
                ts.Parent = root;
                ts.Dock = DockStyle.Fill;
                ts.Visible = true;
                root.Controls.Add(ts, 0, 0);
                root.SetColumnSpan(ts, 2);
                ApplyToToolStrip(ts);
            }
            if (list != null)
            {
                list.Parent = root;
                list.Dock = DockStyle.Fill;
                list.Margin = new Padding(0, 0, 8, 0);
                list.Visible = true;
                root.Controls.Add(list, 0, 1);
                ApplyToVirtualList(list);
            }

            // Declared here so the local function PlaceUsing can use it. It is assigned before
            // PlaceUsing is first called.
            TableLayoutPanel usingRow;
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            void PlaceGb(GroupBox gb, int col, int row, int colSpan)
            {
                if (gb == null)
                {
                    return;
                }

                gb.Parent = right;
                gb.Dock = DockStyle.Fill;
                gb.Margin = new Padding(4);
                gb.Visible = true;
                right.Controls.Add(gb, col, row);
                if (colSpan > 1)
                {
                    right.SetColumnSpan(gb, colSpan);
                }

                ApplyToControl(gb);
            }

            void PlaceUsing(GroupBox gb, int col)
            {
                if (gb == null)
                {
                    return;
                }

                gb.Parent = usingRow;
                gb.Dock = DockStyle.Fill;
                gb.Margin = new Padding(4);
                gb.Visible = true;
                usingRow.Controls.Add(gb, col, 0);
                ApplyToControl(gb);
            }

            right.ColumnCount = 2;
            right.RowCount = 3;
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // The right-hand table has three rows: 36% for the first group spanning both columns,
            // 32% for groupBox16 and groupBox17 side by side, and 32% for a nested row of three
            // groups.
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 36f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 32f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 32f));
            // The names do not match the boxes: gbCond holds groupBox12, g12 holds groupBox13, g13
            // holds groupBox14 and g14 holds groupBox15.
            GroupBox gbCond = fourGb[0], g12 = fourGb[1], g13 = fourGb[2], g14 = fourGb[3];
            GroupBox g16 = FindControl<GroupBox>(form, "groupBox16");
            GroupBox g17 = FindControl<GroupBox>(form, "groupBox17");
            PlaceGb(gbCond, 0, 0, 2);
            PlaceGb(g16, 0, 1, 1);
            PlaceGb(g17, 1, 1, 1);
            usingRow = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            usingRow.ColumnCount = 3;
            usingRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            usingRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            usingRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));
            usingRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            PlaceUsing(g12, 0);
            PlaceUsing(g13, 1);
            PlaceUsing(g14, 2);
            // The buttons in the three lower groups are docked to their bottoms at the fixed 28 px
            // height, with their height cap removed.
            CompactGotoButtons(g12, g13, g14);
            right.Controls.Add(usingRow, 0, 2);
            right.SetColumnSpan(usingRow, 2);
            root.Controls.Add(right, 1, 1);

            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 8, 0) };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            PlaceDockedAction(actions, cur, 0, 0, new Padding(0, 0, 3, 0));
            PlaceDockedAction(actions, rem, 1, 0, new Padding(3, 0, 0, 0));
            root.Controls.Add(actions, 0, 2);

            tp.Controls.Add(root);
            root.BringToFront();
            ApplyToControl(root);
        }

        /// <summary>
        /// Moves every child of host to newParent, then removes host from its own parent and
        /// disposes it. Passing a null host does nothing.
        /// </summary>
        private static void ReparentChildrenThenDispose(Control newParent, Control host)
        {
            if (host == null)
            {
                return;
            }

            // The children are copied into an array first, because changing a child's Parent
            // removes it from host.Controls while the loop is still running.
            Control[] children = new Control[host.Controls.Count];
            host.Controls.CopyTo(children, 0);
            foreach (Control child in children)
            {
                child.Parent = newParent;
            }

            host.Parent?.Controls.Remove(host);
            host.Dispose();
        }

        /// <summary>
        /// Depth-first search starting with parent itself. It returns the first control whose name
        /// matches and which is of type T, or null if there is none. A control with the right name
        /// but the wrong type is passed over and the search continues below it. Each call walks the
        /// tree from parent down.
        /// </summary>
        private static T FindControl<T>(Control parent, string name) where T : Control
        {
            if (parent.Name == name && parent is T match)
            {
                return match;
            }

            foreach (Control child in parent.Controls)
            {
                T found = FindControl<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>Применяет цвета темы к ToolStrip и его элементам.</summary>
        public static void ApplyToToolStrip(ToolStrip ts)
        {
            // The grip is hidden and each top-level item gets a transparent background, so the
            // strip's own background shows through. Items in drop-down menus are not visited.
            if (ts == null) return;

            ts.BackColor = Theme.ToolStripBackground;
            ts.ForeColor = Theme.ToolStripForeground;
            ts.GripStyle = ToolStripGripStyle.Hidden;

            foreach (ToolStripItem item in ts.Items)
            {
                item.ForeColor = Theme.ToolStripForeground;
                item.BackColor = Color.Transparent;
            }
        }

        public static void ApplyToDataGridView(DataGridView d)
        {
            if (d == null) return;

            d.BackgroundColor = Theme.GridBackground;
            d.GridColor = Theme.GridLines;
            d.BorderStyle = BorderStyle.None;
            // Header visual styles are turned off so the grid uses the header colors set below
            // instead of the system look.
            d.EnableHeadersVisualStyles = false;
            d.DefaultCellStyle.BackColor = Theme.GridBackground;
            d.DefaultCellStyle.ForeColor = Theme.GridCellForeground;
            d.DefaultCellStyle.SelectionBackColor = Theme.SelectionBackground;
            d.DefaultCellStyle.SelectionForeColor = Theme.SelectionForeground;

            // Alternating rows use a fixed near-black or near-white depending on the current theme
            // mode, not a Theme color.
            d.AlternatingRowsDefaultCellStyle.BackColor =
                Theme.CurrentMode == ThemeMode.Dark
                    ? Color.FromArgb(32, 32, 32)
                    : Color.FromArgb(248, 248, 248);
            d.AlternatingRowsDefaultCellStyle.ForeColor = Theme.GridCellForeground;
            d.AlternatingRowsDefaultCellStyle.SelectionBackColor = Theme.SelectionBackground;
            d.AlternatingRowsDefaultCellStyle.SelectionForeColor = Theme.SelectionForeground;

            d.ColumnHeadersDefaultCellStyle.BackColor = Theme.BackgroundHeader;
            d.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextPrimary;
            d.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.BackgroundHeader;
            d.ColumnHeadersDefaultCellStyle.SelectionForeColor = Theme.TextPrimary;

            d.RowHeadersDefaultCellStyle.BackColor = Theme.BackgroundHeader;
            d.RowHeadersDefaultCellStyle.ForeColor = Theme.TextPrimary;

            foreach (DataGridViewColumn col in d.Columns)
            {
                // A column's cell style ranks below the alternating-row style but above the grid
                // default. Clearing each column's back color lets every row take its background
                // from the grid-wide styles, while the text and selection colors are still set per
                // column.
                col.DefaultCellStyle.BackColor = Color.Empty;
                col.DefaultCellStyle.ForeColor = Theme.GridCellForeground;
                col.DefaultCellStyle.SelectionBackColor = Theme.SelectionBackground;
                col.DefaultCellStyle.SelectionForeColor = Theme.SelectionForeground;
            }
        }

        /// <summary>Выделяет поля ID/ObjectID цветом HighlightGreen с чёрным текстом.</summary>
        public static void ApplyIdFieldStyle(params NumericUpDown[] fields)
        {
            // A null array or null entries are skipped. Each field gets the highlight background
            // with fixed black text.
            if (fields == null) return;
            foreach (var f in fields)
            {
                if (f == null) continue;
                f.BackColor = Theme.HighlightGreen;
                f.ForeColor = Theme.FixedBlack;
            }
        }

        /// <summary>GroupBox с фоном TintLightYellow и основным цветом текста.</summary>
        public static void ApplyHighlightGroupStyle(GroupBox g)
        {
            if (g == null) return;
            g.BackColor = Theme.TintLightYellow;
            g.ForeColor = Theme.TextPrimary;
        }

        /// <summary>
        /// Styles the theme selector box and its two radio buttons; any of the three may be null.
        /// The radios get a transparent background so the box's background shows, and the same
        /// 120x24 minimum size that LayoutThemeRadios uses.
        /// </summary>
        public static void ApplyThemeSelectorStyle(GroupBox box, RadioButton lightRadio, RadioButton darkRadio)
        {
            if (box != null)
            {
                box.BackColor = Theme.BackgroundSecondary;
                box.ForeColor = Theme.TextPrimary;
            }

            foreach (RadioButton r in new[] { lightRadio, darkRadio })
            {
                if (r == null) continue;
                r.ForeColor = Theme.TextPrimary;
                r.BackColor = Color.Transparent;
                r.AutoEllipsis = false;
                r.MinimumSize = new Size(120, 24);
            }
        }

        public static void ApplySpecialComboBoxStyle(params ComboBox[] combos)
        {
            // A null array or null entries are skipped. Each combo box gets the special background
            // and text colors and a flat style.
            if (combos == null) return;
            foreach (var c in combos)
            {
                if (c == null) continue;
                c.BackColor = Theme.BackgroundSpecial;
                c.ForeColor = Theme.TextSpecial;
                c.FlatStyle = FlatStyle.Flat;
            }
        }
    }
}
