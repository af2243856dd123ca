using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace PRISAREN.Ai.Installation.Tests
{
    /// <summary>A temporary home with agent directories, and an installation whose state and token live inside it.</summary>
    sealed class Home : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "prisaren-ai-test-" + Guid.NewGuid().ToString("N"));
        public readonly AiInstallation Installation;

        public Home(params string[] agentDirectories)
        {
            Directory.CreateDirectory(Root);
            foreach (var dir in agentDirectories) Directory.CreateDirectory(Path.Combine(Root, dir));
            File.WriteAllText(Path.Combine(Root, "PRISAREN.exe"), "editor");
            File.WriteAllText(Path.Combine(Root, "contracts.dll"), "contracts");
            string data = Path.Combine(Root, "data", "PRISAREN");
            Installation = new AiInstallation(Path.Combine(Root, "PRISAREN.exe"), Path.Combine(Root, "contracts.dll"), "1.2.3",
                Path.Combine(data, "ai"), Path.Combine(data, "mcp", "token"));
        }

        public static Home WithAllAgents() => new Home(".codex", ".claude", ".cursor", ".config/opencode", ".gemini/antigravity-cli", ".dsh");

        public string this[string relative] => Path.Combine(Root, relative);

        public List<AgentProfile> Agents(params string[] ids) =>
            AgentProfile.Discover(Root, key => null).Where(a => a.Detected && (ids.Length == 0 || ids.Contains(a.Id))).ToList();

        /// <summary>Builds a package for this editor build, extracts it verified into the state directory and commits it.</summary>
        public PackageManifest Commit(IReadOnlyList<AgentProfile> agents, string release = "1")
        {
            var contents = new Dictionary<string, string>
            {
                ["runtime/PRISAREN.Mcp.dll"] = "mcp " + release, ["runtime/PRISAREN.Mcp.Query.dll"] = "query " + release,
                ["runtime/ModelContextProtocol.Core.dll"] = "protocol " + release,
                ["skills/prisaren-mcp/SKILL.md"] = "# skill " + release + "\n", ["skills/prisaren-mcp/docs/tools.md"] = "# tools\n",
            };
            string work = Path.Combine(Installation.StateDirectory, "test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string zip = Path.Combine(work, "package.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var file in contents)
                    using (var stream = archive.CreateEntry(file.Key).Open()) { var b = Encoding.UTF8.GetBytes(file.Value); stream.Write(b, 0, b.Length); }
            var manifest = new PackageManifest
            {
                SchemaVersion = 1, CompatibilityHash = Installation.CompatibilityHash, EditorVersion = "1.2.3", Architecture = "win-x86",
                ArchiveSha256 = Hashing.File(zip), ArchiveBytes = new FileInfo(zip).Length,
                Files = contents.Select(f => new PackageFile { Path = f.Key, Size = Encoding.UTF8.GetByteCount(f.Value), Sha256 = Hashing.Bytes(Encoding.UTF8.GetBytes(f.Value)) }).ToList(),
            };
            manifest.UnpackedBytes = manifest.Files.Sum(f => f.Size);
            manifest = JsonConvert.DeserializeObject<PackageManifest>(JsonConvert.SerializeObject(manifest));
            try
            {
                manifest.ExtractVerified(zip, Path.Combine(work, "verified"));
                Installation.CommitVerifiedPackage(agents, manifest, Path.Combine(work, "verified"), 7391);
            }
            finally { Directory.Delete(work, true); }
            return manifest;
        }

        /// <summary>Every file (with its contents) and directory under the home except the installation's state.</summary>
        public Dictionary<string, string> Snapshot() =>
            Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(this["data"], StringComparison.Ordinal))
                .ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllText(f) : "<dir>");

        public void Dispose() { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
    }
}
