/*
 * Starts the editor: sets up Serilog to write asynchronously to rolling files in a logs folder
 * beside the executable, reads the owner handle and document path from the arguments, hooks global
 * exception handlers and runs MainForm. With a usable owner handle it first coordinates with other
 * instances through PrisarenNpcgenEditorInstance, exiting if TryForward succeeds and otherwise
 * waiting to become primary, then publishing its window handle. Fatal errors are logged, flushed
 * and reported in a message box, after which the logs folder is opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;
using PRISAREN_Extra;

namespace NpcGenDataEditor;

internal static class Program
{
    internal static PrisarenNpcgenEditorInstance? NpcgenInstance;

    static string LogsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

    [STAThread]
    static void Main(string[] args)
    {
        // Files roll daily or at 10 MB and 14 are kept; the Async sink writes on a background
        // thread, so CloseAndFlush is needed to write out pending events.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .Enrich.WithProperty("App", "NpcgenEditor")
            .WriteTo.Async(a => a.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "npcgen-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"))
            .CreateLogger();

        try
        {
            IntPtr prisarenHandle = PrisarenBridge.GetPrisarenHandle(args);
            string documentPath = PrisarenBridge.GetDocumentPath(args);
            Log.Information("NpcGen Editor starting; PRISAREN owner handle {PrisarenHandle}; document {Document}", prisarenHandle.ToInt64(), documentPath);
            // CatchException sends UI-thread exceptions to Application.ThreadException, which is
            // hooked next, instead of the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            HookGlobalExceptionLogging();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Localisation must be initialised before any form is constructed.
            NpcGenDataEditor.Localization.LocalizationManager.Instance.Initialize();

            // Added before any form exists so every window gets the filter.
            Application.AddMessageFilter(new WheelSafeScrollFilter());

            if (prisarenHandle != IntPtr.Zero
                && PrisarenNpcgenEditorInstance.IsUsableOwner(prisarenHandle))
            {
                // With no path the instance is identified by ":unloaded" instead of an empty
                // string.
                string documentId = string.IsNullOrWhiteSpace(documentPath) ? ":unloaded" : documentPath;
                using var instance = new PrisarenNpcgenEditorInstance(prisarenHandle, documentId);
                NpcgenInstance = instance;
                var timeout = Stopwatch.StartNew();
                // Polls every 100 ms: returns when forwarding succeeds, breaks once this instance
                // becomes primary, and throws after 60 seconds, which the outer catch reports as
                // fatal.
                while (!instance.IsPrimary) {
                    if (instance.TryForward()) return;
                    if (instance.TryBecomePrimary()) break;
                    if (timeout.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("The existing npcgen editor did not publish its document window.");
                    Thread.Sleep(100);
                }
                var window = new MainForm(prisarenHandle, documentPath);
                // Publishes when the handle is created and also at once if it already exists, so
                // the handle is published whichever happens first.
                window.HandleCreated += (_, _) => instance.Publish(window.Handle);
                if (window.IsHandleCreated) instance.Publish(window.Handle);
                Application.Run(window);
            }
            else
            {
                Application.Run(new MainForm(prisarenHandle, documentPath));
            }
            Log.Information("NpcGen Editor shutting down normally");
        }
        catch (Exception ex)
        {
            HandleFatalException(ex, "Fatal error - application is terminating");
        }
        finally
        {
            // The using has already disposed the instance by now; clearing the field stops later
            // code from reaching it.
            NpcgenInstance = null;
            Log.CloseAndFlush();
        }
    }

    static void HookGlobalExceptionLogging()
    {
        Application.ThreadException += (_, e) =>
        {
            HandleFatalException(e.Exception, "Unhandled UI thread exception");
            // Ends the process with code 1 right after the report, so the UI thread does not go on
            // after an unhandled error.
            Environment.Exit(1);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Exception realException;
            // ExceptionObject can be any object; non-exceptions are wrapped so the log always gets
            // an Exception.
            if (e.ExceptionObject is Exception nonFatalException)
            {
                realException = nonFatalException;
            }
            else
            {
                realException = new Exception($"Non-Exception: {e.ExceptionObject}");
            }
            HandleFatalException(realException, "Unhandled non-UI exception");
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marked observed so it is only logged as an error and never reaches the fatal
            // handler.
            Log.Error(e.Exception, "Unobserved task exception");
            e.SetObserved();
        };
    }

    static void HandleFatalException(Exception ex, string context)
    {
        Log.Fatal(ex, context);
        // Flushed before the blocking message box so the log is complete even if the process is
        // ended while it is shown.
        Log.CloseAndFlush();

        MessageBox.Show(
            $"A fatal error occurred and the application must close.\n\n" +
            $"Error: {ex.Message}\n\n" +
            $"Please send the log files to the developer:\n" +
            $"- Telegram: @prilelin\n" +
            $"- Email: support@prilelin.example\n\n" +
            $"Logs location:\n{LogsPath}\n\n" +
            $"Click OK to open the logs folder.",
            "Fatal Error - NpcGen Editor",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);

        // Explorer opens only if the folder exists.
        if (Directory.Exists(LogsPath))
        {
            Process.Start("explorer.exe", LogsPath);
        }
    }
}
