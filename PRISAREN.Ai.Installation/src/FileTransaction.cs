/*
 * Stages file writes and deletions in memory and applies them as one unit, backed by a journal
 * that allows rollback. Set and Read capture each path's disk bytes once and keep the latest
 * intended bytes, with null meaning an absent file. Commit checks that no file changed since it
 * was first read, writes the journal, then replaces each file atomically, removes the recorded
 * empty directories and deletes the journal. On failure, or later through Recover, the journal
 * returns every file to its captured bytes. A path is refused if it, or any existing parent, is a
 * reparse point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using PRISAREN.Mcp;

namespace PRISAREN.Ai.Installation
{
    public sealed class FileTransaction
    {
        /// <summary>
        /// Before and After are null for an absent file. The changes list is what the journal
        /// serializes, so both byte arrays are written into it.
        /// </summary>
        public sealed class Change { public string Path { get; set; } = ""; public byte[] Before { get; set; } public byte[] After { get; set; } }
        private readonly string journalPath;
        private readonly List<Change> changes = new List<Change>();
        private readonly List<string> emptyDirectories = new List<string>();
        /// <summary>
        /// Caches the disk contents first seen for each full path, compared case-insensitively as
        /// in changes. A path is read from disk at most once, so Before stays the first observed
        /// state.
        /// </summary>
        private readonly Dictionary<string, byte[]> snapshots = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public FileTransaction(string stateDirectory)
        {
            journalPath = Path.Combine(stateDirectory, "transaction.json");
        }
        public void Set(string path, byte[] contents)
        {
            path = Path.GetFullPath(path);
            RejectLinks(path);
            var existing = changes.FirstOrDefault(c => c.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            // A repeated Set replaces only After and keeps the original Before for verification
            // and rollback. Setting null means the file is deleted on commit.
            if (existing != null) { existing.After = contents; return; }
            changes.Add(new Change { Path = path, Before = Snapshot(path), After = contents });
        }
        public byte[] Read(string path)
        {
            path = Path.GetFullPath(path);
            var existing = changes.FirstOrDefault(c => c.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            // Staged bytes take precedence over disk, so later reads in the same transaction see
            // earlier Sets.
            return existing == null ? Snapshot(path) : existing.After;
        }

        private byte[] Snapshot(string path)
        {
            if (snapshots.TryGetValue(path, out var bytes)) return bytes;
            RejectLinks(path);
            bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            snapshots.Add(path, bytes);
            return bytes;
        }
        public string ReadText(string path) { return Decode(Read(path)); }
        public static string Decode(byte[] bytes)
        {
            if (bytes == null) return "";
            // Uses a strict UTF-8 decoder, so invalid bytes throw instead of being replaced, and a
            // byte order mark is detected and dropped. Null bytes decode as empty text.
            using (var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
        }
        /// <summary>
        /// Encodes as UTF-8 without a byte order mark.
        /// </summary>
        public void Text(string path, string value) { Set(path, new UTF8Encoding(false).GetBytes(value)); }
        public void Commit(Action<int> checkpoint = null)
        {
            foreach (var change in changes)
                Verify(change.Path, change.Before);
            // A leftover journal means an earlier commit never finished, so Recover has to run
            // before a new journal can be written.
            if (File.Exists(journalPath)) throw new IOException("An unfinished PRISAREN AI transaction needs recovery.");
            // The journal is written before any target file, so a failure at any later point
            // leaves enough data to restore every Before.
            AtomicWrite(journalPath, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(changes)));
            try
            {
                for (var index = 0; index < changes.Count; index++)
                {
                    var change = changes[index];
                    // A second verification immediately before replacement narrows the unavoidable race
                    // with an external editor while avoiding a complete extra pass over large user configs.
                    Verify(change.Path, change.Before);
                    AtomicWrite(change.Path, change.After);
                    // checkpoint receives 0 to n-1 after each file is written, n after all files,
                    // and n+1 after the directories, where n is the number of changes.
                    if (checkpoint != null) checkpoint(index);
                }
                if (checkpoint != null) checkpoint(changes.Count);
                // Remove only empty directories explicitly recorded by an uninstall transaction. This
                // never searches outside those paths and therefore preserves user-created neighbors.
                foreach (var directory in emptyDirectories.OrderByDescending(Depth))
                {
                    try
                    {
                        RejectLinks(directory);
                        var candidate = PrisarenLongPath.ForIo(directory);
                        // Depth orders the directories deepest first, so a parent emptied by
                        // removing its child is deleted as well. A directory that is missing or
                        // not empty, or that fails to delete, is left in place.
                        if (Directory.Exists(candidate) && !Directory.EnumerateFileSystemEntries(candidate).Any()) Directory.Delete(candidate);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException) { }
                }
                if (checkpoint != null) checkpoint(changes.Count + 1);
                File.Delete(journalPath);
            }
            catch
            {
                // Restore every file changed so far.
                Recover(Path.GetDirectoryName(journalPath));
                // The original error is rethrown after rollback; if Recover itself throws, its
                // error propagates instead.
                throw;
            }
        }
        /// <summary>
        /// Counts separators as a nesting measure; for example, C:\a\b gives 2 and C:\a\b\c gives
        /// 3.
        /// </summary>
        private static int Depth(string path)
        {
            int depth = 0;
            foreach (var c in path) if (c == '\\' || c == '/') depth++;
            return depth;
        }
        public void DeleteDirectoryIfEmpty(string path)
        {
            path = Path.GetFullPath(path);
            RejectLinks(path);
            // This only records the path; the deletion happens in Commit, after every file has
            // been written.
            if (!emptyDirectories.Contains(path, StringComparer.OrdinalIgnoreCase)) emptyDirectories.Add(path);
        }
        public static void Recover(string stateDirectory)
        {
            var journal = Path.Combine(stateDirectory, "transaction.json");
            // With no journal there is nothing to recover.
            if (!File.Exists(journal)) return;
            var changes = JsonConvert.DeserializeObject<List<Change>>(File.ReadAllText(journal)) ?? throw new InvalidDataException("Invalid PRISAREN AI recovery journal.");
            // A transaction can contain several files. Do not restore one file to its old state if
            // another changed externally, because that would erase a user's concurrent edit.
            foreach (var change in changes)
            {
                RejectLinks(change.Path);
                var current = File.Exists(change.Path) ? File.ReadAllBytes(change.Path) : null;
                if (!Equal(current, change.Before) && !Equal(current, change.After))
                    throw new IOException("PRISAREN AI recovery conflicts with an edited file: " + change.Path);
            }
            // Files are restored in reverse order of application. A null Before deletes a file
            // that the transaction created.
            foreach (var change in changes.AsEnumerable().Reverse())
                AtomicWrite(change.Path, change.Before);
            File.Delete(journal);
        }
        private static bool Equal(byte[] a, byte[] b)
        {
            return a == null ? b == null : b != null && a.SequenceEqual(b);
        }
        private static void Verify(string path, byte[] expected)
        {
            RejectLinks(path);
            // A null expected value means the file must still be absent.
            if (!Equal(File.Exists(path) ? File.ReadAllBytes(path) : null, expected)) throw new IOException("This file changed while PRISAREN AI was preparing the operation: " + path);
        }
        public static void RejectLinks(string path)
        {
            // Walks from the full path up to the root, checking each component that exists; a
            // reparse point anywhere in that chain throws.
            for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("PRISAREN AI will not follow a symbolic link or junction: " + current);
        }
        public static void AtomicWrite(string path, byte[] bytes)
        {
            RejectLinks(path);
            // Null bytes mean the file should not exist, so it is deleted if present.
            if (bytes == null) { if (File.Exists(path)) File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits in the target's own directory with a unique suffix, and
            // CreateNew fails rather than reuse an existing file.
            var temporary = path + ".prisaren-ai-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) forces the bytes to disk before the file appears under the
                    // target name.
                    stream.Flush(true);
                }
                // Replace swaps an existing file in one step; a file that does not exist yet is
                // moved into place instead.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                // A temporary file left behind by a failed write or replace is removed; after a
                // successful swap it no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
