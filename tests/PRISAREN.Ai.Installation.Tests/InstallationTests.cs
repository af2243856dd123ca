using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PRISAREN.Ai.Installation.Tests
{
    public class InstallationTests
    {
        static int Occurrences(string text, string value) => (text.Length - text.Replace(value, "").Length) / value.Length;

        [Fact]
        public void Discover_DetectsAgentsFromHomeAndEnvironment()
        {
            using (var home = new Home(".cursor", "codexhome", ".config/opencode"))
            {
                File.WriteAllText(home[".config/opencode/AGENTS.md"], "mine");
                var environment = new Dictionary<string, string> { ["CODEX_HOME"] = home["codexhome"], ["DSH_HOME"] = "~/harness" };
                var agents = AgentProfile.Discover(home.Root, key => environment.TryGetValue(key, out var v) ? v : null);

                Assert.Equal(new[] { "codex", "claude", "cursor", "opencode", "agy", "dsh" }, agents.Select(a => a.Id));
                Assert.Equal(new[] { "codex", "cursor", "opencode" }, agents.Where(a => a.Detected).Select(a => a.Id));
                Assert.Equal(Path.Combine(home["codexhome"], "config.toml"), agents[0].ConfigPath);
                Assert.Equal(home[".config/opencode/AGENTS.md"], agents[3].InstructionPath);
                Assert.False(agents[3].InstructionInConfig);
                Assert.Equal(Path.Combine(home["harness"], "plugins", "prisaren-ai"), agents[5].PluginDirectory);
            }
        }

        [Fact]
        public void Commit_ForSeveralAgents_WritesConfigsSkillsInstructionsReceiptAndToken()
        {
            using (var home = Home.WithAllAgents())
            {
                var agents = home.Agents();
                home.Commit(agents);
                string token = File.ReadAllText(home.Installation.TokenPath);

                Assert.Equal(43, token.Length);
                foreach (var agent in agents.Where(a => a.Id != "dsh"))
                {
                    string config = File.ReadAllText(agent.ConfigPath);
                    Assert.Contains("http://127.0.0.1:7391/mcp/", config);
                    Assert.Contains("Bearer " + token, config);
                    Assert.True(File.Exists(Path.Combine(agent.SkillDirectory, "docs", "tools.md")), agent.Id);
                    if (agent.InstructionPath.Length > 0) Assert.Contains("<!-- prisaren-mcp -->", File.ReadAllText(agent.InstructionPath));
                }
                Assert.Contains(Path.Combine("opencode", "instructions", "prisaren-mcp.md"), File.ReadAllText(agents[3].ConfigPath));
                Assert.Contains(home.Installation.ConnectionPath, File.ReadAllText(agents[5].ConfigPath));
                Assert.Equal(9, Directory.GetFiles(agents[5].PluginDirectory, "*", SearchOption.AllDirectories).Length);
                Assert.Contains(home.Installation.TokenPath, File.ReadAllText(home.Installation.ConnectionPath));
                Assert.Equal(agents.Select(a => a.Id), home.Installation.ReadReceipt().Agents.Select(a => a.Profile.Id));
            }
        }

        [Fact]
        public void ReceiptAndVerifiedRuntime_RefuseTamperedPackageFile()
        {
            using (var home = Home.WithAllAgents())
            {
                var manifest = home.Commit(home.Agents("claude", "dsh"));
                var receipt = home.Installation.ReadReceipt();
                string runtime = home.Installation.VerifiedRuntimeDirectory();

                Assert.Equal(manifest.ArchiveSha256, receipt.Package.ArchiveSha256);
                Assert.Equal(2, receipt.Agents[0].SkillFiles.Count);
                Assert.Equal(9, receipt.Agents[1].PluginFiles.Count);
                Assert.Equal(Path.Combine(home.Installation.StateDirectory, "packages", manifest.ArchiveSha256, "runtime"), runtime);
                File.WriteAllText(Path.Combine(runtime, "PRISAREN.Mcp.Query.dll"), "query 2");
                Assert.Throws<InvalidDataException>(() => home.Installation.VerifiedRuntimeDirectory());
            }
        }

        [Fact]
        public void Reinstall_RemovesOldAgentEntriesAndWritesNewOnesOnce()
        {
            using (var home = Home.WithAllAgents())
            {
                File.WriteAllText(home[".codex/config.toml"], "model = \"x\"\n");
                var first = home.Commit(home.Agents("codex", "claude", "dsh"), "1");
                string token = File.ReadAllText(home.Installation.TokenPath);
                var second = home.Commit(home.Agents("claude", "opencode"), "2");
                var receipt = home.Installation.ReadReceipt();

                Assert.Equal(new[] { "claude", "opencode" }, receipt.Agents.Select(a => a.Profile.Id));
                Assert.Equal(second.ArchiveSha256, receipt.Package.ArchiveSha256);
                Assert.Equal(1, Occurrences(File.ReadAllText(home[".claude.json"]), "\"prisaren\""));
                Assert.Contains("Bearer " + token, File.ReadAllText(home[".claude.json"]));
                Assert.Equal(1, Occurrences(File.ReadAllText(home[".claude/CLAUDE.md"]), "<!-- prisaren-mcp -->"));
                Assert.Equal("# skill 2\n", File.ReadAllText(home[".claude/skills/prisaren-mcp/SKILL.md"]));
                Assert.Equal("model = \"x\"\n", File.ReadAllText(home[".codex/config.toml"]));
                Assert.False(Directory.Exists(home[".dsh/plugins"]));
                Assert.False(File.Exists(home[".dsh/cordis.patch.yml"]));
                Assert.True(File.Exists(home[".config/opencode/opencode.json"]));
                Assert.True(home.Installation.HasPendingCleanup);
                home.Installation.VerifiedRuntimeDirectory();
                Assert.False(Directory.Exists(Path.Combine(home.Installation.StateDirectory, "packages", first.ArchiveSha256)));
            }
        }

        [Fact]
        public void Uninstall_RestoresEveryAgentFile()
        {
            using (var home = Home.WithAllAgents())
            {
                File.WriteAllText(home[".codex/config.toml"], "model = \"x\"\n[mcp_servers.other]\nurl = \"http://localhost/\"");
                File.WriteAllText(home[".claude.json"], "{\"theme\":\"dark\",\"mcpServers\":{}}");
                File.WriteAllText(home[".config/opencode/opencode.jsonc"], "{\n  // mine\n  \"instructions\": [\"a.md\",],\n}\n");
                File.WriteAllText(home[".gemini/GEMINI.md"], "notes");
                File.WriteAllText(home[".dsh/cordis.patch.yml"], "[ {id: mine} ] # list\n");
                var before = home.Snapshot();
                home.Commit(home.Agents());
                Assert.NotEqual(before, home.Snapshot());

                home.Installation.Uninstall();

                Assert.Equal(before, home.Snapshot());
                Assert.False(home.Installation.IsInstalled);
                Assert.False(File.Exists(home.Installation.ConnectionPath));
                Assert.True(File.Exists(home.Installation.TokenPath));
            }
        }

        [Fact]
        public void Uninstall_KeepsEverythingWhenTheUserEditedAnOwnedEntry()
        {
            using (var home = Home.WithAllAgents())
            {
                home.Commit(home.Agents("codex", "cursor"));
                File.WriteAllText(home[".codex/config.toml"], File.ReadAllText(home[".codex/config.toml"]).Replace("7391", "7392"));
                var edited = home.Snapshot();

                Assert.Throws<InvalidDataException>(() => home.Installation.Uninstall());
                Assert.Equal(edited, home.Snapshot());
                Assert.True(home.Installation.IsInstalled);
            }
        }

        [Fact]
        public void Commit_RefusesAnUnknownAgentIdAndWritesNothing()
        {
            using (var home = Home.WithAllAgents())
            {
                var agents = home.Agents("claude");
                agents.Add(new AgentProfile { Id = "windsurf", Name = "Windsurf", ConfigPath = home[".codeium/windsurf/mcp_config.json"], SkillDirectory = home[".codeium/windsurf/skills"] });
                var before = home.Snapshot();

                Assert.Contains("windsurf", Assert.Throws<InvalidDataException>(() => home.Commit(agents)).Message);
                Assert.Equal(before, home.Snapshot());
                Assert.False(home.Installation.IsInstalled);
            }
        }

        [Fact]
        public void InstallAsync_IsRefusedWithoutLicenceLiveInstanceOrValidAgents()
        {
            using (var home = Home.WithAllAgents())
            {
                var agents = home.Agents();
                var installation = home.Installation;
                Exception Install(IReadOnlyList<AgentProfile> selected) => Assert.ThrowsAny<Exception>(() => installation.InstallAsync(selected,
                    key => throw new InvalidOperationException("requested"), () => false, 7391, null, CancellationToken.None).GetAwaiter().GetResult());

                Assert.IsType<InvalidOperationException>(Install(new AgentProfile[0]));
                Assert.IsType<InvalidOperationException>(Install(new[] { agents[0], agents[0] }));
                string instances = Path.Combine(Path.GetDirectoryName(installation.TokenPath), "instances");
                Directory.CreateDirectory(instances);
                // A record whose process has ended does not block; the licence check still refuses.
                File.WriteAllText(Path.Combine(instances, "old.json"), "{\"pid\": 2147483000}");
                Assert.Contains("license", Assert.IsType<UnauthorizedAccessException>(Install(agents)).Message);
                using (var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(instances, "live.json"), "{\"pid\": " + other.Id + "}");
                        Assert.Contains("Close other PRISAREN windows", Assert.IsType<IOException>(Install(agents)).Message);
                    }
                    finally { other.Kill(); }
                }
                Assert.False(installation.IsInstalled);
                Assert.False(File.Exists(installation.TokenPath));
                Assert.DoesNotContain(Directory.GetFiles(home.Root, "*.json", SearchOption.AllDirectories), f => !f.StartsWith(instances));
            }
        }
    }
}
