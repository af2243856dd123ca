/*
 * Builds a fixed-size modal dialog saying the bridge is unavailable, with a message chosen by
 * dialog kind and Retry and Exit buttons whose DialogResult values close it. ShowRequired shows it
 * with or without an owner and turns the result into Retry or Exit. With no owner the dialog is
 * centred on screen, kept topmost and shown in the taskbar, so it stays reachable on its own; with
 * an owner it centres on that window instead.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NpcGenDataEditor.Localization;

namespace NpcGenDataEditor;

internal sealed class PrisarenBridgeRequiredDialog : Form
{
    private readonly Button buttonRetry;
    private readonly Button buttonExit;

    private PrisarenBridgeRequiredDialog(bool hasOwner, PrisarenBridgeDialogKind kind)
    {
        // Every visible string goes through Localize with the English text and the Bridge context.
        var L = LocalizationManager.Instance;
        Text = L.Localize("PRISAREN bridge unavailable", "Bridge");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = !hasOwner;
        StartPosition = hasOwner
            ? FormStartPosition.CenterParent
            : FormStartPosition.CenterScreen;
        // Layout is absolute: the label spans 504 of the 540 client pixels with 18 px margins, and
        // both buttons end at x 522 near the bottom of the 210 px height.
        ClientSize = new Size(540, 210);
        Font = SystemFonts.MessageBoxFont;
        TopMost = !hasOwner;
        Name = "PrisarenBridgeRequiredDialog";

        var label = new Label
        {
            AutoSize = false,
            Location = new Point(18, 18),
            Size = new Size(504, 120),
            Text = MessageFor(kind, L),
            TextAlign = ContentAlignment.MiddleLeft,
            Name = "PrisarenBridgeMessage"
        };
        buttonRetry = new Button
        {
            DialogResult = DialogResult.Retry,
            Location = new Point(312, 164),
            Size = new Size(100, 28),
            Text = L.Localize("Retry", "Bridge"),
            Name = "PrisarenBridgeRetry",
            UseVisualStyleBackColor = true
        };
        buttonExit = new Button
        {
            DialogResult = DialogResult.Cancel,
            Location = new Point(422, 164),
            Size = new Size(100, 28),
            Text = L.Localize("Exit", "Bridge"),
            Name = "PrisarenBridgeExit",
            UseVisualStyleBackColor = true
        };
        Controls.Add(label);
        Controls.Add(buttonRetry);
        Controls.Add(buttonExit);
        // Enter triggers Retry and Escape triggers Exit, both through the buttons' DialogResult.
        AcceptButton = buttonRetry;
        CancelButton = buttonExit;
    }

    /// <summary>
    /// Any kind other than the two connection-lost values, Startup included, gets the default
    /// message.
    /// </summary>
    private static string MessageFor(PrisarenBridgeDialogKind kind, LocalizationManager L) =>
        kind switch
        {
            PrisarenBridgeDialogKind.ConnectionLost => L.Localize(
                "PRISAREN connection was lost. The editor cannot work without PRISAREN. Start PRISAREN, load elements.data, and click Retry.", "Bridge"),
            PrisarenBridgeDialogKind.ConnectionLostUnsaved => L.Localize(
                "PRISAREN connection was lost. Unsaved edits are still in memory and will not be discarded automatically. " +
                "Saving is blocked until PRISAREN is available.\n\n" +
                "Start PRISAREN, load elements.data, and click Retry. Exit will ask before discarding unsaved work.", "Bridge"),
            _ => L.Localize(
                "The NPC generator editor cannot work without the PRISAREN bridge because it obtains " +
                "NPC, mob, and resource names from PRISAREN. This dependency is required.\n\n" +
                "Start PRISAREN, load elements.data, and click Retry.", "Bridge")
        };

    public static PrisarenBridgeRequiredDialogResult ShowRequired() =>
        ShowRequired(null, PrisarenBridgeDialogKind.Startup);

    public static PrisarenBridgeRequiredDialogResult ShowRequired(IWin32Window? owner) =>
        ShowRequired(owner, PrisarenBridgeDialogKind.Startup);

    public static PrisarenBridgeRequiredDialogResult ShowRequired(IWin32Window? owner, PrisarenBridgeDialogKind kind)
    {
        // The using disposes the form after ShowDialog returns, since a form shown modally is
        // hidden, not disposed, when it closes.
        using var dialog = new PrisarenBridgeRequiredDialog(owner is not null, kind);
        DialogResult result = owner is null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(owner);
        // Only Retry counts as Retry; Cancel from the Exit button, Escape or the close box all map
        // to Exit.
        return result == DialogResult.Retry
            ? PrisarenBridgeRequiredDialogResult.Retry
            : PrisarenBridgeRequiredDialogResult.Exit;
    }
}
