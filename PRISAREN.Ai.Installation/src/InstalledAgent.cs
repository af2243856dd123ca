using System.Collections.Generic;
using Newtonsoft.Json;

namespace PRISAREN.Ai.Installation
{
    /// <summary>
    /// What one install wrote for one harness: the profile it was written for, the copied skill
    /// and plugin files with their hashes, the exact configuration edits and the directories it
    /// created. Uninstall removes exactly this.
    /// </summary>
    public sealed class InstalledAgent
    {
        [JsonProperty(Required = Required.Always)]
        public AgentProfile Profile { get; set; } = new AgentProfile();

        [JsonProperty(Required = Required.Always)]
        public List<PackageFile> SkillFiles { get; set; } = new List<PackageFile>();

        /// <summary>Null for harnesses that take no plugin.</summary>
        [JsonProperty(Required = Required.Default)]
        public List<PackageFile> PluginFiles { get; set; }

        /// <summary>The configuration and instruction edits, as AgentIntegration records them.</summary>
        [JsonProperty(Required = Required.Always)]
        public string Configuration { get; set; } = "";

        [JsonProperty(Required = Required.Default)]
        public List<string> CreatedDirectories { get; set; }
    }
}
