/*
 * Copies the plugin files embedded in the assembly into a target directory through a
 * FileTransaction and writes the connection description for that plugin. Install stages every
 * asset named in Assets and stops at the first one that already exists on disk or in the
 * transaction. For each file it returns the path, the size and a Hashing.Bytes value for later
 * checks. Connection serializes the endpoint URL, token path, editor version and skill file list
 * as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PRISAREN.Ai.Installation
{
    internal static class DshPlugin
    {
        /// <summary>
        /// The names double as embedded resource suffixes with slashes turned into dots, so
        /// "locale/en.json" is read from the resource ending in DshPlugin.locale.en.json.
        /// </summary>
        internal static readonly string[] Assets = { "package.json", "index.js", "connection.js", "cordis.patch.yml", "locale/en.json", "locale/ru.json", "icon.svg", "README.md", "LICENSE" };
        internal static byte[] ReadAsset(string name)
        {
            using (var stream = typeof(DshPlugin).Assembly.GetManifestResourceStream("PRISAREN.Ai.Installation.DshPlugin." + name.Replace('/', '.')) ?? throw new InvalidDataException("The PRISAREN AI harness plugin is incomplete."))
            using (var output = new MemoryStream()) { stream.CopyTo(output); return output.ToArray(); }
        }
        internal static List<PackageFile> Install(FileTransaction transaction, string directory)
        {
            var files = new List<PackageFile>();
            foreach (var asset in Assets)
            {
                var target = Path.Combine(directory, asset.Replace('/', Path.DirectorySeparatorChar));
                // Read sees both staged and on-disk content, so a file from an earlier install, or
                // one staged earlier in this transaction, aborts the install before anything is
                // committed.
                if (transaction.Read(target) != null) throw new InvalidDataException("An unmanaged PRISAREN AI plugin file already exists: " + target);
                var bytes = ReadAsset(asset);
                transaction.Set(target, bytes);
                files.Add(new PackageFile { Path = target, Size = bytes.Length, Sha256 = Hashing.Bytes(bytes) });
            }
            return files;
        }
        internal static string Connection(PackageManifest manifest, string packageDirectory, string tokenPath, int port)
        {
            // Only manifest files under skills/prisaren-mcp/ are listed, with paths relative to
            // that folder.
            return JsonConvert.SerializeObject(new { schemaVersion = 1, url = McpUrlReservation.UrlPrefixFor(port), tokenFile = tokenPath, editorVersion = manifest.EditorVersion, skillsDirectory = Path.Combine(packageDirectory, "skills", "prisaren-mcp"), files = manifest.Files.Where(f => f.Path.StartsWith("skills/prisaren-mcp/", StringComparison.Ordinal)).Select(f => new { path = f.Path.Substring("skills/prisaren-mcp/".Length), size = f.Size, sha256 = f.Sha256 }) }, Formatting.Indented);
        }
    }
}
