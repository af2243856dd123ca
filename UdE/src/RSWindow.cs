using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace UdE
{
    // A window of the elements editor: found by its title, or bound to a handle. When found by
    // title and none is open, GetHwnd starts the editor beside this program with PRISARENArguments.
    public class RSWindow
    {
        private const string EditorFileName = "Angelica Editor.exe";
        private static Process startedEditor;

        private readonly string windowTitle;
        private readonly bool startIfNotRunning;

        public IntPtr hWnd { get; set; }
        public string PRISARENArguments { get; set; }
        public bool RunNewCopy { get; set; }
        public int iWait { get; set; }

        public RSWindow(string windowTitle, bool startIfNotRunning)
        {
            this.windowTitle = windowTitle;
            this.startIfNotRunning = startIfNotRunning;
            this.PRISARENArguments = "";
        }

        public RSWindow(IntPtr hWnd)
        {
            this.hWnd = hWnd;
            this.PRISARENArguments = "";
        }

        public IntPtr GetHwnd()
        {
            if (!this.RunNewCopy && this.hWnd != IntPtr.Zero && IsWindow(this.hWnd))
            {
                return this.hWnd;
            }
            if (this.windowTitle == null)
            {
                return IntPtr.Zero;
            }

            IntPtr found = this.RunNewCopy ? IntPtr.Zero : FindWindow(null, this.windowTitle);
            if (found == IntPtr.Zero && this.startIfNotRunning)
            {
                found = this.StartEditor();
            }
            this.hWnd = found;
            return found;
        }

        private IntPtr StartEditor()
        {
            string path = Path.Combine(Application.StartupPath, EditorFileName);
            if (!File.Exists(path))
            {
                return IntPtr.Zero;
            }
            // A copy started earlier that is still coming up is waited for, not started again.
            if (this.RunNewCopy || startedEditor == null || startedEditor.HasExited)
            {
                startedEditor = Process.Start(path, this.PRISARENArguments ?? "");
            }
            this.RunNewCopy = false;

            int waited = 0;
            while (true)
            {
                IntPtr found = FindWindow(null, this.windowTitle);
                if (found != IntPtr.Zero || waited >= this.iWait)
                {
                    return found;
                }
                Thread.Sleep(50);
                waited += 50;
            }
        }

        public int SendMessage(int msg, int wParam, int lParam)
        {
            IntPtr handle = this.GetHwnd();
            return handle == IntPtr.Zero ? 0 : EditorBridge.SendMessage(handle, msg, wParam, lParam);
        }

        public bool PostMessage(int msg, int wParam, int lParam)
        {
            IntPtr handle = this.GetHwnd();
            return handle != IntPtr.Zero && PostMessage(handle, msg, (IntPtr)wParam, (IntPtr)lParam);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
    }
}
