using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PRISAREN_Extra
{
    /// <summary>
    /// One NpcGen editor per PRISAREN owner window and document. The primary editor holds a named
    /// file mapping for that identity (it ends with the last handle, so also with a crashed editor)
    /// and publishes its window handle in it; a later editor for the same identity brings that
    /// window to the front and exits.
    /// </summary>
    public sealed class PrisarenNpcgenEditorInstance : IDisposable
    {
        const int ErrorAlreadyExists = 183;
        const uint PageReadWrite = 0x04;
        const uint FileMapRead = 0x0004;
        const uint FileMapAllAccess = 0x000F001F;
        const int SwRestore = 9;
        static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect,
                                               uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "OpenFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr OpenFileMapping(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess,
                                           uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        readonly string _name;
        IntPtr _mapping;
        IntPtr _view;

        public bool IsPrimary { get; private set; }

        /// <summary>
        /// A usable owner is an existing window; anything else runs the editor uncoordinated.
        /// </summary>
        public static bool IsUsableOwner(IntPtr owner)
        {
            return owner != IntPtr.Zero && IsWindow(owner);
        }

        public PrisarenNpcgenEditorInstance(IntPtr owner, string documentId)
        {
            // Paths are compared as Windows compares them: full and case-insensitive.
            string document = documentId.StartsWith(":", StringComparison.Ordinal)
                ? documentId : Path.GetFullPath(documentId).ToUpperInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(document));
                _name = "PRISAREN_NpcgenEditor_" + owner.ToInt64().ToString("X") + "_"
                    + BitConverter.ToString(hash, 0, 16).Replace("-", "");
            }
        }

        /// <summary>
        /// True when a primary editor for this identity has published its window and that window
        /// was brought to the front.
        /// </summary>
        public bool TryForward()
        {
            IntPtr mapping = OpenFileMapping(FileMapRead, false, _name);
            if (mapping == IntPtr.Zero) return false;
            try
            {
                IntPtr view = MapViewOfFile(mapping, FileMapRead, 0, 0, (UIntPtr)8);
                if (view == IntPtr.Zero) return false;
                IntPtr window;
                try { window = new IntPtr(Marshal.ReadInt64(view)); }
                finally { UnmapViewOfFile(view); }
                if (window == IntPtr.Zero || !IsWindow(window)) return false;
                if (IsIconic(window)) ShowWindow(window, SwRestore);
                SetForegroundWindow(window);
                return true;
            }
            finally { CloseHandle(mapping); }
        }

        /// <summary>
        /// Takes the identity when no other editor holds its mapping.
        /// </summary>
        public bool TryBecomePrimary()
        {
            IntPtr mapping = CreateFileMapping(InvalidHandleValue, IntPtr.Zero, PageReadWrite, 0, 8, _name);
            int error = Marshal.GetLastWin32Error();
            if (mapping == IntPtr.Zero) throw new Win32Exception(error);
            if (error == ErrorAlreadyExists)
            {
                CloseHandle(mapping);
                return false;
            }
            _view = MapViewOfFile(mapping, FileMapAllAccess, 0, 0, (UIntPtr)8);
            if (_view == IntPtr.Zero)
            {
                error = Marshal.GetLastWin32Error();
                CloseHandle(mapping);
                throw new Win32Exception(error);
            }
            _mapping = mapping;
            IsPrimary = true;
            return true;
        }

        public void Publish(IntPtr windowHandle)
        {
            if (_view != IntPtr.Zero) Marshal.WriteInt64(_view, windowHandle.ToInt64());
        }

        public void Dispose()
        {
            if (_view != IntPtr.Zero)
            {
                Marshal.WriteInt64(_view, 0);
                UnmapViewOfFile(_view);
                _view = IntPtr.Zero;
            }
            if (_mapping != IntPtr.Zero)
            {
                CloseHandle(_mapping);
                _mapping = IntPtr.Zero;
            }
            IsPrimary = false;
        }
    }
}
