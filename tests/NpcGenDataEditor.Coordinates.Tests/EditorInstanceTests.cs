using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using PRISAREN_Extra;
using Xunit;

namespace NpcGenDataEditor.Coordinates.Tests
{
    /// <summary>
    /// Starts the editor (NpcGenDataEditor.exe beside the tests) as PRISAREN does, with this test's
    /// window as the PRISAREN owner; needs a display (xvfb-run).
    /// </summary>
    public sealed class EditorInstanceTests : IDisposable
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowExW(int exStyle, string className, string title, int style, int x, int y,
                                             int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetFocus();

        readonly IntPtr owner = CreateWindowExW(0, "PRISAREN", "PRISAREN " + Guid.NewGuid(), 0x10000000, 0, 0, 0, 0,
                                                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "npcgen-instance-" + Guid.NewGuid().ToString("N"))).FullName;

        Process Start(string document)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NpcGenDataEditor.exe"),
                                                      "-prisaren-hwnd " + owner.ToInt64() + " \"" + document + "\"")
            { UseShellExecute = false });
        }

        /// <summary>
        /// Waits until an editor has published its window for the document; forwarding to it brings
        /// it to the front, so the keyboard focus then names its (top-level X) window.
        /// </summary>
        IntPtr PublishedWindow(string document)
        {
            using var probe = new PrisarenNpcgenEditorInstance(owner, document);
            var waited = Stopwatch.StartNew();
            while (!probe.TryForward())
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "no editor window was published for " + document);
                Thread.Sleep(100);
            }
            Assert.NotEqual(IntPtr.Zero, GetFocus());
            return GetFocus();
        }

        static void End(Process editor)
        {
            if (!editor.HasExited) editor.Kill();
            editor.WaitForExit();
            editor.Dispose();
        }

        [Fact]
        public void SecondStartForTheSameDocumentHandsOverToTheFirst()
        {
            string document = Path.Combine(folder, "npcgen.data"), otherDocument = Path.Combine(folder, "other.data");
            Process first = Start(document), other = null;
            try
            {
                IntPtr firstWindow = PublishedWindow(document);
                other = Start(otherDocument);
                Assert.NotEqual(firstWindow, PublishedWindow(otherDocument));

                using (Process second = Start(Path.Combine(folder, ".", "NPCGEN.data")))
                {
                    Assert.True(second.WaitForExit(60000), "the second editor did not hand over");
                    Assert.Equal(0, second.ExitCode);
                }
                Assert.Equal(firstWindow, GetFocus());
                Assert.False(first.HasExited);
            }
            finally
            {
                End(first);
                if (other != null) End(other);
            }
        }

        [Fact]
        public void EditorThatDiedLeavesItsDocumentToTheNextStart()
        {
            string document = Path.Combine(folder, "npcgen.data");
            Process crashed = Start(document);
            PublishedWindow(document);
            End(crashed);

            using var next = new PrisarenNpcgenEditorInstance(owner, document);
            Assert.False(next.TryForward());
            Assert.True(next.TryBecomePrimary());
            Assert.True(PrisarenNpcgenEditorInstance.IsUsableOwner(owner));
            DestroyWindow(owner);
            Assert.False(PrisarenNpcgenEditorInstance.IsUsableOwner(owner));
        }

        public void Dispose()
        {
            DestroyWindow(owner);
            Directory.Delete(folder, true);
        }
    }
}
