using System.Collections.Generic;
using Newtonsoft.Json;

namespace PRISAREN.Ai.Installation
{
    /// <summary>
    /// What this exact install wrote: the selected harnesses, the editor that
    /// serves the endpoint and the package that was installed.
    /// </summary>
    public sealed class InstallationReceipt
    {
        /// <summary>
        /// Required on read, so a receipt without a version fails to load instead of being taken as
        /// version 1.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// The three MCP fields are optional, so a receipt stays readable when no endpoint prefix
        /// or reservation was recorded.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string McpUrlPrefix { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string McpReservation { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string McpReservationDetail { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string EditorPath { get; set; } = "";

        /// <summary>
        /// The initialisers give new receipts non-null values; on read, Required.Always still
        /// rejects a null package or agent list.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public PackageManifest Package { get; set; } = new PackageManifest();

        [JsonProperty(Required = Required.Always)]
        public List<InstalledAgent> Agents { get; set; } = new List<InstalledAgent>();
    }

    /// <summary>Progress snapshot of an install.</summary>
    public sealed class InstallProgress
    {
        public string Stage { get; }
        public int Percent { get; }
        /// <summary>
        /// Percent is stored as given, with no range check.
        /// </summary>
        public InstallProgress(string stage, int percent) { Stage = stage; Percent = percent; }
    }
}
