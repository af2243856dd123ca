/*
 * Builds a single File menu whose items only raise events, so the owning form decides what
 * opening, saving, exporting or closing actually does. The Export submenu is generated from a
 * fixed list of version numbers; each item keeps its number in Tag and passes it to
 * ExportRequested. Enabled states are pushed in from outside through SetCommandState. Captions
 * come from the localization manager, and ApplyLocalization can run again after a language change
 * to refresh every caption, including the generated export items.
 */
using NpcGenDataEditor.Localization;
using System;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
    internal sealed class DocumentMenu : MenuStrip
    {
        internal event Action OpenRequested;
        internal event Action SaveRequested;
        internal event Action SaveAsRequested;
        internal event Action<int> ExportRequested;
        internal event Action CloseRequested;

        private readonly ToolStripMenuItem file = new ToolStripMenuItem();
        private readonly ToolStripMenuItem open = new ToolStripMenuItem { Name = "OpenDocument", ShortcutKeys = Keys.Control | Keys.O };
        private readonly ToolStripMenuItem save = new ToolStripMenuItem { Name = "SaveDocument", ShortcutKeys = Keys.Control | Keys.S };
        private readonly ToolStripMenuItem saveAs = new ToolStripMenuItem { Name = "SaveDocumentAs", ShortcutKeys = Keys.Control | Keys.Shift | Keys.S };
        private readonly ToolStripMenuItem export = new ToolStripMenuItem { Name = "ExportDocument" };
        private readonly ToolStripMenuItem close = new ToolStripMenuItem();

        internal DocumentMenu()
        {
            Name = nameof(DocumentMenu);
            Dock = DockStyle.Fill;
            Padding = new Padding(0);
            Items.Add(file);
            file.DropDownItems.AddRange(new ToolStripItem[] { open, save, saveAs, new ToolStripSeparator(), export, new ToolStripSeparator(), close });
            // Each value here becomes one export entry, listed in this order; the number is
            // carried unchanged both in Tag and as the event argument.
            foreach (var version in new[] { 6, 7, 8, 10, 11, 12, 13 })
            {
                var item = new ToolStripMenuItem { Tag = version };
                // The foreach variable is fresh on each iteration, so each lambda captures its own
                // version rather than the last one in the list.
                item.Click += (_, _) => ExportRequested?.Invoke(version);
                export.DropDownItems.Add(item);
            }
            open.Click += (_, _) => OpenRequested?.Invoke();
            save.Click += (_, _) => SaveRequested?.Invoke();
            saveAs.Click += (_, _) => SaveAsRequested?.Invoke();
            close.Click += (_, _) => CloseRequested?.Invoke();
            // This runs after the export loop because ApplyLocalization reads the generated items
            // back and builds their captions from Tag.
            ApplyLocalization();
        }

        /// <summary>
        /// Save needs unsaved changes on top of a loaded document, while Save as and Export need
        /// only a document. Example: available, document loaded, not dirty gives Open, Save as and
        /// Export enabled but Save disabled. The close item is not touched here and keeps whatever
        /// Enabled value it already has.
        /// </summary>
        internal void SetCommandState(bool available, bool hasDocument, bool dirty)
        {
            open.Enabled = available;
            save.Enabled = available && hasDocument && dirty;
            saveAs.Enabled = export.Enabled = available && hasDocument;
        }

        internal void ApplyLocalization()
        {
            var localization = LocalizationManager.Instance;
            file.Text = localization.Localize("File", "Document");
            open.Text = localization.Localize("Open...", "Document");
            save.Text = localization.Localize("Save", "Document");
            saveAs.Text = localization.Localize("Save as...", "Document");
            export.Text = localization.Localize("Export version", "Document");
            close.Text = localization.Localize("Exit", "Document");
            // The foreach cast expects every export dropdown entry to be a ToolStripMenuItem,
            // which the constructor guarantees by adding nothing else.
            foreach (ToolStripMenuItem item in export.DropDownItems)
                item.Text = localization.LocalizeFormatIn("Document", "Version {0}...", item.Tag);
        }
    }
}
