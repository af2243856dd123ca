using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using PRISAREN.Ai.Installation;

// Runs PRISAREN.Ai.Installation against a temporary home: agent discovery, InstallAsync refused
// without a licence, then the install path behind the licence check from a locally built package
// (ExtractVerified, CommitVerifiedPackage), the receipt, the verified runtime, a reinstall and the
// uninstall. Nothing outside the temporary home is read or written.
static class Program
{
    static int Main()
    {
        string home = Path.Combine(Path.GetTempPath(), "prisaren-ai-example-" + Guid.NewGuid().ToString("N"));
        try { Run(home); return 0; }
        finally { if (Directory.Exists(home)) Directory.Delete(home, true); }
    }

    static void Run(string home)
    {
        // Agent homes with some configuration of the user's own.
        foreach (var dir in new[] { ".codex", ".claude", ".cursor", ".config/opencode", ".gemini/antigravity-cli", ".dsh" })
            Directory.CreateDirectory(Path.Combine(home, dir));
        var userFiles = new Dictionary<string, string>
        {
            [".codex/config.toml"] = "model = \"gpt-5\"\n",
            [".claude.json"] = "{\n  \"theme\": \"dark\"\n}\n",
            [".cursor/mcp.json"] = "{\n  // my servers\n  \"mcpServers\": { \"other\": { \"url\": \"http://localhost:9000/\" } }\n}\n",
            [".claude/CLAUDE.md"] = "# My notes\n",
            [".dsh/cordis.patch.yml"] = "# my plugins\n- insert: [{ id: my-plugin, name: my-plugin }]\n",
        };
        foreach (var file in userFiles) File.WriteAllText(Path.Combine(home, file.Key), file.Value);
        string editor = Path.Combine(home, "PRISAREN.exe"), contracts = Path.Combine(home, "PRISAREN.Mcp.Abstractions.dll");
        File.WriteAllText(editor, "editor build 1.2.3");
        File.WriteAllText(contracts, "contracts build 1.2.3");
        string data = Path.Combine(home, ".local", "share", "PRISAREN");
        var installation = new AiInstallation(editor, contracts, "1.2.3", Path.Combine(data, "ai"), Path.Combine(data, "mcp", "token"));
        string Show(string path) => path.StartsWith(home, StringComparison.Ordinal) ? "~" + path.Substring(home.Length) : path;

        Console.WriteLine("1. Agents found under the temporary home:");
        var agents = AgentProfile.Discover(home, key => null).Where(a => a.Detected).ToList();
        foreach (var agent in agents)
            Console.WriteLine("   {0,-8} config {1}", agent.Id, Show(agent.ConfigPath));

        Console.WriteLine("2. InstallAsync without a licence:");
        try
        {
            installation.InstallAsync(agents, key => throw new InvalidOperationException("No request without a licence."),
                () => false, McpUrlReservation.DefaultMcpPort, null, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (UnauthorizedAccessException refused) { Console.WriteLine("   refused: " + refused.Message); }

        Console.WriteLine("3. Install from a locally built package:");
        var manifest = Commit(installation, agents, "first");
        Console.WriteLine("   package {0}, token {1} chars", manifest.ArchiveSha256.Substring(0, 12), File.ReadAllText(installation.TokenPath).Length);
        Console.WriteLine("   {0}:\n{1}", Show(agents[0].ConfigPath), Indent(File.ReadAllText(agents[0].ConfigPath)));
        Console.WriteLine("   {0}:\n{1}", Show(agents[2].ConfigPath), Indent(File.ReadAllText(agents[2].ConfigPath)));

        Console.WriteLine("4. Receipt and verified runtime:");
        var receipt = installation.ReadReceipt();
        foreach (var agent in receipt.Agents)
            Console.WriteLine("   {0,-8} {1} skill files, {2} plugin files, {3} created directories", agent.Profile.Id,
                agent.SkillFiles.Count, agent.PluginFiles?.Count ?? 0, agent.CreatedDirectories?.Count ?? 0);
        string runtime = installation.VerifiedRuntimeDirectory();
        Console.WriteLine("   runtime: " + Show(runtime));
        string dll = Path.Combine(runtime, "PRISAREN.Mcp.dll");
        byte[] good = File.ReadAllBytes(dll);
        File.WriteAllText(dll, "tampered");
        try { installation.VerifiedRuntimeDirectory(); }
        catch (InvalidDataException damaged) { Console.WriteLine("   tampered file: " + damaged.Message); }
        File.WriteAllBytes(dll, good);

        Console.WriteLine("5. Reinstall with a new package:");
        var second = Commit(installation, agents, "second");
        Console.WriteLine("   package {0}; prisaren entries in each config: {1}", second.ArchiveSha256.Substring(0, 12),
            string.Join(", ", agents.Select(a => a.Id + "=" + Count(File.ReadAllText(a.ConfigPath), a.Id == "dsh" ? "prisaren-mcp" : "127.0.0.1"))));

        Console.WriteLine("6. Uninstall:");
        installation.Uninstall();
        foreach (var file in userFiles)
            Console.WriteLine("   {0,-24} {1}", file.Key, File.ReadAllText(Path.Combine(home, file.Key)) == file.Value ? "as before" : "CHANGED");
        var left = new[] { ".config/opencode/opencode.json", ".gemini/config", ".agents", ".claude/skills", ".dsh/plugins" }.Where(p => File.Exists(Path.Combine(home, p)) || Directory.Exists(Path.Combine(home, p)));
        Console.WriteLine("   created files left: {0}; receipt: {1}; connection.json: {2}", left.Any() ? string.Join(", ", left) : "none",
            File.Exists(installation.ReceiptPath) ? "present" : "gone", File.Exists(installation.ConnectionPath) ? "present" : "gone");
    }

    /// <summary>Builds a package for this editor build, verifies it into the state directory and commits it.</summary>
    static PackageManifest Commit(AiInstallation installation, IReadOnlyList<AgentProfile> agents, string release)
    {
        var contents = new Dictionary<string, string>
        {
            ["runtime/PRISAREN.Mcp.dll"] = "MCP server " + release,
            ["runtime/PRISAREN.Mcp.Query.dll"] = "query " + release,
            ["runtime/ModelContextProtocol.Core.dll"] = "protocol " + release,
            ["skills/prisaren-mcp/SKILL.md"] = "# PRISAREN MCP (" + release + ")\nUse the prisaren tools to edit PRISAREN data.\n",
            ["skills/prisaren-mcp/reference/tools.md"] = "# Tools\n",
        };
        string work = Path.Combine(installation.StateDirectory, "example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string zip = Path.Combine(work, "package.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var file in contents)
                    using (var writer = new StreamWriter(archive.CreateEntry(file.Key).Open(), new UTF8Encoding(false))) writer.Write(file.Value);
            var manifest = new PackageManifest
            {
                SchemaVersion = 1, CompatibilityHash = installation.CompatibilityHash, EditorVersion = installation.EditorVersion,
                Architecture = "win-x86", ArchiveSha256 = Hashing.File(zip), ArchiveBytes = new FileInfo(zip).Length,
                Files = contents.Select(f => new PackageFile { Path = f.Key, Size = Encoding.UTF8.GetByteCount(f.Value), Sha256 = Hashing.Bytes(Encoding.UTF8.GetBytes(f.Value)) }).ToList(),
            };
            manifest.UnpackedBytes = manifest.Files.Sum(f => f.Size);
            // The manifest goes through JSON as a downloaded one would.
            manifest = JsonConvert.DeserializeObject<PackageManifest>(JsonConvert.SerializeObject(manifest));
            string staging = Path.Combine(work, "verified");
            manifest.ExtractVerified(zip, staging);
            installation.CommitVerifiedPackage(agents, manifest, staging, McpUrlReservation.DefaultMcpPort,
                McpUrlReservation.Ensure(McpUrlReservation.UrlPrefixFor(McpUrlReservation.DefaultMcpPort)));
            return manifest;
        }
        finally { Directory.Delete(work, true); }
    }

    static int Count(string text, string value) => (text.Length - text.Replace(value, "").Length) / value.Length;

    static string Indent(string text) => string.Join("\n", text.TrimEnd('\n').Split('\n').Select(l => "     | " + l));
}
