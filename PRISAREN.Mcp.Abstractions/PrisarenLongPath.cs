using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PRISAREN.Mcp
{
    /// <summary>Paths in the form that file I/O accepts.</summary>
    public static class PrisarenLongPath
    {
        // Directory paths are limited to MAX_PATH - 12 characters by the Win32 API; file paths to MAX_PATH.
        private const int DirectoryLimit = 248;

        /// <summary>
        /// The I/O form of <paramref name="path"/>. On Windows an absolute path that reaches the
        /// Win32 limit gets the <c>\\?\</c> (or <c>\\?\UNC\</c>) prefix; elsewhere, and for short,
        /// relative or already prefixed paths, the path is returned unchanged.
        /// </summary>
        public static string ForIo(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return path;
            if (path.Length < DirectoryLimit || path.StartsWith(@"\\?\", StringComparison.Ordinal)
                || path.StartsWith(@"\\.\", StringComparison.Ordinal) || !Path.IsPathRooted(path))
            {
                return path;
            }
            string full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + full.Substring(2);
            return @"\\?\" + full;
        }
    }
}
