using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PRISAREN.Ai.Installation
{
    /// <summary>
    /// Describes one supported CLI harness and locates its files. Discovery is
    /// read-only: detection reports what exists and never writes a config file.
    /// </summary>
    public sealed class AgentProfile
    {
        /// <summary>The registry format fails closed on a missing required field.</summary>
        [JsonProperty(Required = Required.Always)]
        public string Id { get; set; } = "";

        /// <summary>
        /// Required.Always rejects a missing or null value on deserialization, but an empty string
        /// is still accepted.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Name { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public string ConfigPath { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public string SkillDirectory { get; set; } = "";

        [JsonProperty(Required = Required.Always)]
        public string InstructionPath { get; set; } = "";

        /// <summary>True when the harness config, rather than a file the harness loads by itself, has to reference the instruction file.</summary>
        [JsonProperty(Required = Required.Always)]
        public bool InstructionInConfig { get; set; }

        /// <summary>True when the harness's configuration directory exists.</summary>
        [JsonProperty(Required = Required.Always)]
        public bool Detected { get; set; }

        /// <summary>
        /// Plugin (addon) directory for harnesses that extend by plugin rather than
        /// by MCP server registration (DeepSeek Harness). Empty otherwise.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string PluginDirectory { get; set; }

        /// <summary>
        /// Only the display name is shown, for example in a harness selection list.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// Detects each supported harness from its default configuration location.
        /// Harness configuration homes are honoured (CODEX_HOME, CLAUDE_CONFIG_DIR,
        /// XDG_CONFIG_HOME, OPENCODE_CONFIG_DIR, OPENCODE_CONFIG, DSH_HOME); an
        /// unset variable falls back to the harness default path.
        /// <paramref name="environment"/> is injectable for tests and defaults to
        /// <see cref="Environment.GetEnvironmentVariable(string)"/>.
        /// </summary>
        public static List<AgentProfile> Discover(string userProfile = null, Func<string, string> environment = null)
        {
            // An explicit userProfile replaces the real profile for every default path, so tests
            // can point discovery at a temporary home.
            var home = userProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var env = environment ?? Environment.GetEnvironmentVariable;
            // Resolve a harness config-home from its environment variable, falling back
            // to the harness's own default path when the variable is unset or empty.
            string Root(string key, string defaultPath) =>
                string.IsNullOrWhiteSpace(env(key)) ? defaultPath : Path.GetFullPath(env(key));

            // Each root becomes an absolute path only when it comes from an override; defaults
            // stay as combined from home.
            var codex = Root("CODEX_HOME", Path.Combine(home, ".codex"));
            var claude = Root("CLAUDE_CONFIG_DIR", Path.Combine(home, ".claude")); // also roots the Claude Code skill dir
            var cursor = Path.Combine(home, ".cursor");
            var xdg = Root("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            var opencode = Path.Combine(xdg, "opencode");
            // The OpenCode root moves skills and the fallback instruction file, while the config
            // file and AGENTS.md checks stay under the XDG default directory.
            var opencodeRoot = Root("OPENCODE_CONFIG_DIR", opencode);
            // OPENCODE_CONFIG selects the exact config file, independent of the root.
            var opencodeConfig = Root(
                "OPENCODE_CONFIG",
                Path.Combine(opencode, File.Exists(Path.Combine(opencode, "opencode.jsonc")) ? "opencode.jsonc" : "opencode.json"));
            // An AGENTS.md in OpenCode's default config directory is used only if present.
            var opencodeAgentsMd = Path.Combine(opencode, "AGENTS.md");
            // Checked once, so this value decides both the OpenCode instruction path and whether
            // the config has to reference it; the two always agree.
            var opencodeAgentsMdIsUsed = File.Exists(opencodeAgentsMd);
            // Antigravity CLI keeps its configuration under ~/.gemini.
            var gemini = Path.Combine(home, ".gemini");
            // dsh's config home: DSH_HOME, else ~/.dsh; "~" and home-relative paths expanded.
            var dsh = env("DSH_HOME") ?? "";
            // Whitespace-only is treated as unset, as in Root; only "~" and the "~/" or "~\" forms
            // expand, so "~user" is left as it is.
            if (string.IsNullOrWhiteSpace(dsh)) dsh = Path.Combine(home, ".dsh");
            else if (dsh == "~") dsh = home;
            else if (dsh.StartsWith("~/", StringComparison.Ordinal) || dsh.StartsWith("~\\", StringComparison.Ordinal))
                dsh = Path.Combine(home, dsh.Substring(2));
            // Relative paths resolve against the process working directory here, so a DSH_HOME
            // like "dsh" lands under the current directory rather than under home.
            dsh = Path.GetFullPath(dsh);
            // Codex prefers a non-empty AGENTS.override.md over AGENTS.md; an
            // existing empty AGENTS.override.md therefore does NOT hide AGENTS.md.
            var codexOverride = Path.Combine(codex, "AGENTS.override.md");
            // Profiles are built fresh on every call, in a fixed order, and Detected reflects the
            // file system only at the moment of the call.
            return new List<AgentProfile>
            {
                new AgentProfile
                {
                    // Cursor below sets no InstructionPath, so it keeps the empty default; callers
                    // need to treat an empty path as having no instruction file.
                    Id = "codex", Name = "Codex",
                    ConfigPath = Path.Combine(codex, "config.toml"),
                    SkillDirectory = Path.Combine(home, ".agents", "skills", "prisaren-mcp"),
                    InstructionPath = File.Exists(codexOverride)
                        && new FileInfo(codexOverride).Length > 0
                            ? codexOverride
                            : Path.Combine(codex, "AGENTS.md"),
                    Detected = Directory.Exists(codex)
                },
                new AgentProfile
                {
                    Id = "claude", Name = "Claude Code",
                    ConfigPath = string.IsNullOrWhiteSpace(env("CLAUDE_CONFIG_DIR")) ? Path.Combine(home, ".claude.json") : Path.Combine(claude, ".claude.json"),
                    SkillDirectory = Path.Combine(claude, "skills", "prisaren-mcp"),
                    InstructionPath = Path.Combine(claude, "CLAUDE.md"),
                    Detected = Directory.Exists(claude)
                },
                new AgentProfile
                {
                    Id = "cursor", Name = "Cursor",
                    ConfigPath = Path.Combine(cursor, "mcp.json"),
                    SkillDirectory = Path.Combine(cursor, "skills", "prisaren-mcp"),
                    Detected = Directory.Exists(cursor)
                },
                new AgentProfile
                {
                    Id = "opencode", Name = "OpenCode",
                    ConfigPath = opencodeConfig,
                    SkillDirectory = Path.Combine(opencodeRoot, "skills", "prisaren-mcp"),
                    InstructionPath = opencodeAgentsMdIsUsed
                        ? opencodeAgentsMd
                        : Path.Combine(opencodeRoot, "instructions", "prisaren-mcp.md"),
                    InstructionInConfig = !opencodeAgentsMdIsUsed,
                    Detected = Directory.Exists(opencode) || Directory.Exists(opencodeRoot)
                },
                new AgentProfile
                {
                    // Detection keys on the directory the harness itself creates.
                    Id = "agy", Name = "Antigravity CLI (agy)",
                    ConfigPath = Path.Combine(gemini, "config", "mcp_config.json"),
                    SkillDirectory = Path.Combine(gemini, "antigravity-cli", "skills", "prisaren-mcp"),
                    InstructionPath = Path.Combine(gemini, "GEMINI.md"),
                    Detected = Directory.Exists(Path.Combine(gemini, "antigravity-cli"))
                },
                new AgentProfile
                {
                    // DeepSeek Harness extends through a plugin rather than MCP server
                    // registration; its guidance goes into cordis.patch.yml, and it has
                    // no skill directory or instruction file of its own.
                    Id = "dsh", Name = "DeepSeek Harness (dsh)",
                    ConfigPath = Path.Combine(dsh, "cordis.patch.yml"),
                    SkillDirectory = "",
                    InstructionPath = "",
                    PluginDirectory = Path.Combine(dsh, "plugins", "prisaren-ai"),
                    Detected = Directory.Exists(dsh)
                }
            };
        }
    }
}
