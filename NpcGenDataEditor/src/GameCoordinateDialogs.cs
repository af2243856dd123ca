/*
 * Provides the modal dialogs used around reading coordinates from a running game client.
 * ChooseClient lists the client processes that FindClients finds, and skips the dialog when
 * exactly one is running. Run shows a cancellable progress window while an asynchronous read
 * executes, and turns a cancellation into a CoordinateReadException. ErrorMessage maps that
 * exception's reason codes to localized text, and every user-facing string goes through Text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
    static class GameCoordinateDialogs
    {
        /// <summary>
        /// Uses the English text itself as the lookup key and passes "LiveCoordinates" as the
        /// second argument of Localize.
        /// </summary>
        internal static string Text(string key)
        {
            return Localization.LocalizationManager.Instance.Localize(key,
                "LiveCoordinates");
        }

        /// <summary>
        /// Returns the chosen identity, or null when the user cancels. A single running client is
        /// returned at once without any dialog. With none or several, the dialog lets the user pick
        /// one or refresh the list. An AccessDenied error from the first scan reaches the caller,
        /// because it is thrown before the dialog is created.
        /// </summary>
        internal static GameClientIdentity ChooseClient(Form owner)
        {
            List<GameClientIdentity> clients = FindClients();
            if (clients.Count == 1) return clients[0];

            // Disposed in the finally block, which also disposes every child control added to the
            // dialog.
            Form dialog = new Form();
            dialog.Text = Text("Game client");
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ClientSize = new Size(540, 235);
            dialog.MinimumSize = new Size(460, 250);
            dialog.Font = SystemFonts.MessageBoxFont;
            dialog.MinimizeBox = false;
            dialog.MaximizeBox = false;
            dialog.ShowInTaskbar = false;
            try
            {
                TableLayoutPanel layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.Padding = new Padding(12);
                layout.RowCount = 3;
                layout.ColumnCount = 1;
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                Label info = new Label();
                info.Text = Text(
                    "Choose the client to read coordinates from. " +
                    "If it is missing, start it and refresh.");
                info.AutoSize = true;
                info.Dock = DockStyle.Fill;
                ListBox list = new ListBox();
                list.Dock = DockStyle.Fill;
                list.IntegralHeight = false;
                list.HorizontalScrollbar = true;
                FlowLayoutPanel controls = new FlowLayoutPanel();
                controls.Dock = DockStyle.Fill;
                controls.AutoSize = true;
                controls.FlowDirection = FlowDirection.RightToLeft;
                Button cancel = new Button();
                cancel.Text = Text("Cancel");
                cancel.AutoSize = true;
                cancel.DialogResult = DialogResult.Cancel;
                Button use = new Button();
                use.Text = Text("Use client");
                use.AutoSize = true;
                use.DialogResult = DialogResult.OK;
                Button refresh = new Button();
                refresh.Text = Text("Refresh");
                refresh.AutoSize = true;
                // Rebuilds the list from whatever the clients variable currently holds. Use stays
                // disabled until an item is selected, and a lone client is preselected.
                Action populate = delegate {
                    list.Items.Clear();
                    foreach (GameClientIdentity client in clients)
                        list.Items.Add(client);
                    use.Enabled = false;
                    // Setting SelectedIndex raises SelectedIndexChanged, and that handler enables
                    // Use again.
                    if (clients.Count == 1) list.SelectedIndex = 0;
                };
                list.SelectedIndexChanged += delegate { use.Enabled = list.SelectedItem != null; };
                // Refresh replaces the captured clients list. If the scan fails, the list is
                // emptied and the reason is shown, and the dialog stays open for another try.
                refresh.Click += delegate {
                    try { clients = FindClients(); populate(); }
                    catch (CoordinateReadException ex)
                    { clients.Clear(); populate(); MessageBox.Show(dialog, ErrorMessage(ex.Reason), Text("Game client"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                // With right-to-left flow the first control sits rightmost, so the row reads
                // Refresh, Use client, Cancel from left to right.
                controls.Controls.AddRange(new Control[] { cancel, use, refresh });
                layout.Controls.Add(info);
                layout.Controls.Add(list);
                layout.Controls.Add(controls);
                dialog.Controls.Add(layout);
                // Enter triggers Use and Esc triggers Cancel, and each button closes the dialog
                // through its DialogResult.
                dialog.AcceptButton = use;
                dialog.CancelButton = cancel;
                populate();
                // SelectedItem is read after ShowDialog returns but before the finally block
                // disposes the dialog.
                return dialog.ShowDialog(owner) == DialogResult.OK ? list.SelectedItem as GameClientIdentity : null;
            }
            finally { dialog.Dispose(); }
        }

        /// <summary>
        /// Scans both process names and returns the identities sorted by process ID. A process that
        /// exits while it is being read raises InvalidOperationException and is skipped. A
        /// Win32Exception, raised when Windows refuses access, aborts the whole scan with
        /// AccessDenied.
        /// </summary>
        static List<GameClientIdentity> FindClients()
        {
            List<GameClientIdentity> found = new List<GameClientIdentity>();
            // Older and 64-bit elementclient release names are both supported.
            foreach (string name in new string[] { "elementclient", "elementclient_64" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // Each Process object is disposed once its identity has been captured.
                    using (p)
                    {
                        try { found.Add(GameClientIdentity.FromProcess(p)); }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception)
                        { throw new CoordinateReadException("AccessDenied"); }
                    }
                }
            }
            return found.OrderBy(x => x.ProcessId).ToList();
        }

        /// <summary>
        /// Runs the operation while a modal progress window is shown, and returns its result. The
        /// window cannot close until the operation finishes, so closing it or pressing Cancel only
        /// signals the token. After the window closes, a requested cancellation takes priority over
        /// both a result and an error and is thrown as CoordinateReadException "Cancelled".
        /// Otherwise, any exception from the operation is thrown again.
        /// </summary>
        internal static T Run<T>(Form owner, Func<CancellationToken, Task<T>> operation)
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (Form progress = new Form())
            {
                progress.Text = Text("Game coordinates");
                progress.ClientSize = new Size(440, 120);
                progress.FormBorderStyle = FormBorderStyle.FixedDialog;
                progress.StartPosition = FormStartPosition.CenterParent;
                progress.MinimizeBox = false;
                progress.MaximizeBox = false;
                progress.ShowInTaskbar = false;
                progress.Font = SystemFonts.MessageBoxFont;
                Label label = new Label();
                label.Text = Text(
                    "Reading the game client. Your NPC data will not change if this fails.");
                label.Dock = DockStyle.Fill;
                label.Padding = new Padding(12);
                Button button = new Button();
                button.Text = Text("Cancel");
                button.Dock = DockStyle.Bottom;
                button.Height = 32;
                // Disabling the button shows that the request was taken. The window stays open
                // until the operation stops.
                button.Click += delegate { cancel.Cancel(); button.Enabled = false; };
                progress.Controls.Add(label);
                progress.Controls.Add(button);
                bool done = false; T result = default(T); Exception error = null;
                // Refuse to close before the operation completes; request
                // cancellation instead.
                progress.FormClosing += delegate(object sender, FormClosingEventArgs e) {
                    if (!done) { cancel.Cancel(); e.Cancel = true; }
                };
                // Starting on Shown means the window exists before the operation begins. The code
                // after await resumes on the UI thread. done is set before Close so that the
                // FormClosing handler lets this close go through.
                progress.Shown += async delegate {
                    try { result = await operation(cancel.Token); }
                    catch (Exception ex) { error = ex; }
                    finally { done = true; progress.Close(); }
                };
                // ShowDialog runs a nested message loop until Close is called. That loop keeps the
                // UI responsive and lets the awaited operation resume.
                progress.ShowDialog(owner);
                if (cancel.IsCancellationRequested) throw new CoordinateReadException("Cancelled");
                if (error != null) throw error;
                return result;
            }
        }

        /// <summary>
        /// Several codes share one message. Any code not listed, including "Cancelled", falls
        /// through to the generic advice.
        /// </summary>
        internal static string ErrorMessage(string reason)
        {
            switch (reason)
            {
                case "AccessDenied": return Text("Windows denied access to the game. Check that the editor and game use compatible permissions, then retry.");
                case "HelperMissing": return Text("The coordinate helper is missing. Repair the editor installation.");
                case "HelperFailed": case "ProtocolError": return Text("The coordinate helper could not complete the request. Repair the installation if retrying does not help.");
                case "ArchitectureMismatch": case "InvalidOffsets": return Text("The selected client profile does not match the game. Select the correct version in Options or run Auto-detect.");
                case "AutoClientChanged": return Text("The game client changed. Run Auto-detect again for this client, or explicitly select a manual profile.");
                case "Timeout": return Text("The game did not respond in time. Wait for loading to finish, then retry.");
                case "ClientExited": case "ChangedClient": return Text("The game client closed or changed. Retry to select the current client.");
                default: return Text("Coordinates could not be read. Enter the game world, check the selected client version, then retry. NPC data has not changed.");
            }
        }
    }
}
