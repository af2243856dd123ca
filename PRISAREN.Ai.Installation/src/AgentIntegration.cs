using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Ai.Installation
{
    /// <summary>
    /// Writes one harness's PRISAREN MCP files through the caller's transaction (skill copy, server
    /// registration, instruction text, dsh plugin) and records each edit, so Remove takes back
    /// exactly what Install wrote and leaves the user's own content alone.
    /// </summary>
    internal static class AgentIntegration
    {
        private const string ServerName = "prisaren";
        private const string SkillPrefix = "skills/prisaren-mcp/";
        private const string Marker = "<!-- prisaren-mcp -->";

        /// <summary>The form of InstalledAgent.Configuration.</summary>
        private sealed class Record
        {
            [JsonProperty("config")] public List<Edit> Config { get; set; } = new List<Edit>();
            [JsonProperty("configCreated")] public bool ConfigCreated { get; set; }
            [JsonProperty("instruction")] public string Instruction { get; set; }
            [JsonProperty("instructionCreated")] public bool InstructionCreated { get; set; }
        }

        /// <summary>
        /// One edit of the agent config. JSON: Path names the property that was inserted (or the
        /// array an Item was added to) and Value what was written there. dsh: Value is the
        /// cordis.patch.yml entry. Text is the exact text inserted (for TOML, the table appended).
        /// </summary>
        private sealed class Edit
        {
            [JsonProperty("path")] public string[] Path { get; set; }
            [JsonProperty("value")] public JToken Value { get; set; }
            [JsonProperty("item")] public bool Item { get; set; }
            [JsonProperty("text")] public string Text { get; set; }
        }

        internal static InstalledAgent Install(FileTransaction transaction, AgentProfile profile, string staging,
            PackageManifest manifest, string token, int port, string connectionPath)
        {
            var created = new List<string>();
            var record = new Record();
            var agent = new InstalledAgent { Profile = profile, CreatedDirectories = created };
            string url = McpUrlReservation.UrlPrefixFor(port);
            if (profile.Id != "dsh")
            {
                foreach (var file in manifest.Files.Where(f => f.Path.StartsWith(SkillPrefix, StringComparison.Ordinal)))
                {
                    string target = Path.GetFullPath(Path.Combine(profile.SkillDirectory, file.Path.Substring(SkillPrefix.Length).Replace('/', Path.DirectorySeparatorChar)));
                    // A file this install did not write is the user's; it is kept and the install stops.
                    if (transaction.Read(target) != null) throw new InvalidDataException("An unmanaged PRISAREN MCP skill file already exists: " + target);
                    byte[] bytes = File.ReadAllBytes(Path.Combine(staging, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                    transaction.Set(target, bytes);
                    agent.SkillFiles.Add(new PackageFile { Path = target, Size = bytes.Length, Sha256 = file.Sha256 });
                    Created(created, target);
                }
            }

            byte[] original = transaction.Read(profile.ConfigPath);
            record.ConfigCreated = original == null;
            string text = FileTransaction.Decode(original);
            var headers = new JObject { ["Authorization"] = "Bearer " + token };
            switch (profile.Id)
            {
                case "dsh":
                    agent.PluginFiles = DshPlugin.Install(transaction, profile.PluginDirectory);
                    foreach (var file in agent.PluginFiles) Created(created, file.Path);
                    string entry = DshConfig.Entry(profile.PluginDirectory, connectionPath);
                    var patch = DshConfig.Insert(text, entry);
                    text = patch.Text;
                    record.Config.Add(new Edit { Value = entry, Text = Encoding.UTF8.GetString(patch.InsertedBytes) });
                    break;
                case "codex":
                    // config.toml: a table of its own is appended, so the rest of the file stays as written.
                    if (TomlDefinesServer(text)) throw Conflict(profile);
                    string table = (text.Length == 0 ? "" : text.EndsWith("\n", StringComparison.Ordinal) ? "\n" : "\n\n")
                        + "[mcp_servers." + ServerName + "]\nurl = \"" + url + "\"\nhttp_headers = { Authorization = \"Bearer " + token + "\" }\n";
                    text += table;
                    record.Config.Add(new Edit { Text = table });
                    break;
                case "opencode":
                    text = SetJson(text, record, profile, new JObject { ["type"] = "remote", ["url"] = url, ["enabled"] = true, ["headers"] = headers }, "mcp", ServerName);
                    if (profile.InstructionInConfig)
                    {
                        // OpenCode loads only the instruction files its config lists.
                        var item = new JValue(profile.InstructionPath);
                        var instructions = JsonConfig.Get(text, "instructions");
                        if (instructions is JArray list && list.Any(i => JToken.DeepEquals(i, item))) throw Conflict(profile);
                        if (instructions == null) text = SetJson(text, record, profile, new JArray(item), "instructions");
                        else
                        {
                            var edit = JsonConfig.InsertArrayItem(text, item, "instructions");
                            record.Config.Add(new Edit { Path = new[] { "instructions" }, Value = item, Item = true, Text = Encoding.UTF8.GetString(edit.InsertedBytes) });
                            text = edit.Text;
                        }
                    }
                    break;
                case "agy":
                    text = SetJson(text, record, profile, new JObject { ["serverUrl"] = url, ["headers"] = headers }, "mcpServers", ServerName);
                    break;
                case "claude":
                    text = SetJson(text, record, profile, new JObject { ["type"] = "http", ["url"] = url, ["headers"] = headers }, "mcpServers", ServerName);
                    break;
                case "cursor":
                    text = SetJson(text, record, profile, new JObject { ["url"] = url, ["headers"] = headers }, "mcpServers", ServerName);
                    break;
                default:
                    throw new InvalidDataException("Unknown PRISAREN AI agent: " + profile.Id);
            }
            transaction.Text(profile.ConfigPath, text);
            Created(created, profile.ConfigPath);

            if (profile.InstructionPath.Length > 0)
            {
                byte[] instruction = transaction.Read(profile.InstructionPath);
                string current = FileTransaction.Decode(instruction);
                if (current.Contains(Marker)) throw Conflict(profile);
                record.InstructionCreated = instruction == null;
                record.Instruction = (current.Length == 0 ? "" : current.EndsWith("\n", StringComparison.Ordinal) ? "\n" : "\n\n")
                    + Marker + "\n## PRISAREN MCP\n\n"
                    + "While the PRISAREN editor runs it serves the MCP server `" + ServerName + "` at " + url + ".\n"
                    + "Use its tools to read and change PRISAREN data, and follow the `prisaren-mcp` skill"
                    + (profile.SkillDirectory.Length > 0 ? " in " + profile.SkillDirectory : "") + ".\n"
                    + "<!-- /prisaren-mcp -->\n";
                transaction.Text(profile.InstructionPath, current + record.Instruction);
                Created(created, profile.InstructionPath);
            }
            agent.Configuration = JsonConvert.SerializeObject(record);
            return agent;
        }

        internal static void Remove(FileTransaction transaction, InstalledAgent agent)
        {
            var profile = agent.Profile;
            var record = JsonConvert.DeserializeObject<Record>(agent.Configuration) ?? throw new InvalidDataException("Invalid PRISAREN AI agent ownership receipt.");
            foreach (var file in agent.SkillFiles.Concat(agent.PluginFiles ?? Enumerable.Empty<PackageFile>()))
            {
                byte[] current = transaction.Read(file.Path);
                if (current == null) continue;
                // A copied file the user edited is preserved, and nothing is removed.
                if (Hashing.Bytes(current) != file.Sha256) throw new IOException("An edited PRISAREN AI file was preserved: " + file.Path);
                transaction.Set(file.Path, null);
            }

            byte[] config = transaction.Read(profile.ConfigPath);
            if (config != null)
            {
                string text = FileTransaction.Decode(config);
                // Edits are taken back newest first, so each one finds the text it was made in.
                foreach (var edit in record.Config.AsEnumerable().Reverse())
                {
                    if (profile.Id == "dsh") text = RemoveDsh(text, edit);
                    else if (edit.Path == null)
                    {
                        string cut = Cut(text, edit.Text);
                        if (cut != null) text = cut;
                        else if (TomlDefinesServer(text)) throw Conflict(profile);
                    }
                    else text = RemoveJson(text, edit, profile);
                }
                // A config this install created is deleted again once nothing else is in it.
                bool empty = profile.Id == "dsh" ? DshConfig.IsEmpty(text)
                    : record.ConfigCreated && (profile.Id == "codex" ? text.Trim().Length == 0 : Regex.Replace(text, @"\s", "") == "{}");
                transaction.Set(profile.ConfigPath, empty ? null : new UTF8Encoding(false).GetBytes(text));
            }

            if (record.Instruction != null)
            {
                byte[] instruction = transaction.Read(profile.InstructionPath);
                if (instruction != null)
                {
                    string text = FileTransaction.Decode(instruction);
                    string cut = Cut(text, record.Instruction);
                    if (cut == null) { if (text.Contains(Marker)) throw Conflict(profile); }
                    else transaction.Set(profile.InstructionPath, record.InstructionCreated && cut.Length == 0 ? null : new UTF8Encoding(false).GetBytes(cut));
                }
            }
            foreach (var directory in agent.CreatedDirectories ?? Enumerable.Empty<string>()) transaction.DeleteDirectoryIfEmpty(directory);
        }

        /// <summary>
        /// Sets value at path and records the outermost property that did not exist before, so
        /// Remove deletes the objects this edit created along with the value.
        /// </summary>
        private static string SetJson(string text, Record record, AgentProfile profile, JToken value, params string[] path)
        {
            if (JsonConfig.Get(text, path) != null) throw Conflict(profile);
            int depth = 1;
            while (JsonConfig.Get(text, path.Take(depth).ToArray()) != null) depth++;
            var edit = JsonConfig.SetTracked(text, value, path);
            var inserted = path.Take(depth).ToArray();
            record.Config.Add(new Edit { Path = inserted, Value = JsonConfig.Get(edit.Text, inserted), Text = Encoding.UTF8.GetString(edit.InsertedBytes) });
            return edit.Text;
        }

        private static string RemoveJson(string text, Edit edit, AgentProfile profile)
        {
            // The inserted text is cut out as written, which restores the file byte for byte. When
            // the file was reformatted since, the value is removed structurally instead.
            string cut = Cut(text, edit.Text);
            if (cut != null)
            {
                try
                {
                    var after = JsonConfig.Get(cut, edit.Path);
                    if (edit.Item ? Count(after, edit.Value) == Count(JsonConfig.Get(text, edit.Path), edit.Value) - 1 : after == null) return cut;
                }
                catch (InvalidDataException) { }
            }
            var current = JsonConfig.Get(text, edit.Path);
            if (current == null) return text;
            if (!edit.Item)
            {
                if (!JToken.DeepEquals(current, edit.Value)) throw Conflict(profile);
                return JsonConfig.Set(text, null, edit.Path);
            }
            var array = current as JArray ?? throw Conflict(profile);
            var owned = array.Where(i => JToken.DeepEquals(i, edit.Value)).ToArray();
            if (owned.Length == 0) return text;
            if (owned.Length != 1) throw Conflict(profile);
            owned[0].Remove();
            return JsonConfig.Set(text, array, edit.Path);
        }

        private static string RemoveDsh(string text, Edit edit)
        {
            // As for JSON: the inserted text is cut out as written when that leaves no PRISAREN
            // entry behind, otherwise DshConfig removes the entry structurally.
            string cut = Cut(text, edit.Text);
            try { if (cut != null && DshConfig.Remove(cut, (string)edit.Value) == cut) return cut; }
            catch (InvalidDataException) { }
            return DshConfig.Remove(text, (string)edit.Value);
        }

        private static int Count(JToken array, JToken item)
        {
            return array is JArray items ? items.Count(i => JToken.DeepEquals(i, item)) : -1;
        }

        /// <summary>Removes the one occurrence of inserted from text; null when it is absent or not unique.</summary>
        private static string Cut(string text, string inserted)
        {
            if (string.IsNullOrEmpty(inserted)) return null;
            int index = text.IndexOf(inserted, StringComparison.Ordinal);
            return index < 0 || text.IndexOf(inserted, index + 1, StringComparison.Ordinal) >= 0 ? null : text.Remove(index, inserted.Length);
        }

        /// <summary>
        /// True when config.toml already defines the PRISAREN server, as a [mcp_servers.prisaren]
        /// table or as a key inside another table.
        /// </summary>
        private static bool TomlDefinesServer(string text)
        {
            string table = "";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                var header = Regex.Match(line, @"^\[\[?([^\]]+)\]");
                var key = Regex.Match(line, @"^([A-Za-z0-9_\-.""' ]+?)\s*=");
                string name;
                if (header.Success) name = table = TomlKey(header.Groups[1].Value);
                else if (key.Success) name = (table.Length > 0 ? table + "." : "") + TomlKey(key.Groups[1].Value);
                else continue;
                if (name == "mcp_servers." + ServerName || name.StartsWith("mcp_servers." + ServerName + ".", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static string TomlKey(string key)
        {
            return string.Join(".", key.Split('.').Select(p => p.Trim().Trim('"', '\'')));
        }

        /// <summary>Records the directories that do not exist yet on the way to path.</summary>
        private static void Created(List<string> created, string path)
        {
            for (var directory = Path.GetDirectoryName(Path.GetFullPath(path)); directory != null && !Directory.Exists(directory); directory = Path.GetDirectoryName(directory))
                if (!created.Contains(directory, StringComparer.OrdinalIgnoreCase)) created.Add(directory);
        }

        private static InvalidDataException Conflict(AgentProfile profile)
        {
            return new InvalidDataException(profile.Name + " already contains an unmanaged or edited PRISAREN MCP entry. Preserve it and resolve the conflict before changing the installation.");
        }
    }
}
