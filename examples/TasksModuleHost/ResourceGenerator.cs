using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PRISAREN.Mcp.Tasks;
using PRISAREN.Mcp.Tasks.Measurement;

namespace TasksModuleHost
{
    /// <summary>
    /// `TasksModuleHost --regenerate &lt;Resources folder&gt;`: writes the module's generated tables from
    /// its own code. task-field-names.tsv keeps every name already published and adds a name for each
    /// key the schemas ask for (TaskFieldNaming.DeriveAll per owner, rendered by TaskFieldNaming.Render);
    /// task-root-evidence.tsv and task-root-first-versions.tsv come from Measurement/RootProbe run
    /// against the tasks parser at the first version of each of its layouts.
    /// </summary>
    internal static class ResourceGenerator
    {
        /// <summary>The first version of each tasks layout (the gates of tasks/src/ATaskTemplFixedData.cs
        /// and AWARD_DATA.cs), with v52 (XOR-ed texts) as the base.</summary>
        internal static readonly int[] LayoutVersions = { 52, 80, 120, 140, 146, 147, 153, 156, 176, 187, 219, 223, 227, 236, 242, 247 };

        public static int Run(string folder, int[] versions = null)
        {
            versions = versions ?? LayoutVersions;
            Directory.CreateDirectory(folder);
            var names = WriteNames(Path.Combine(folder, "task-field-names.tsv"));
            WriteFieldFirstVersions(Path.Combine(folder, "task-field-first-versions.tsv"), names, versions);

            var probe = new RootProbe(progress: (v, message) => Console.Error.WriteLine("v" + v + ": " + message));
            var types = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ShapeNode node in probe.Shape.LeafNodes) types[node.Norm] = node.Type.Name;
            var measured = new List<VersionMeasurement>();
            foreach (int version in versions)
            {
                var measurement = probe.Measure(version);
                foreach (string note in measurement.Notes) Console.Error.WriteLine("v" + version + " note: " + note);
                measured.Add(measurement);
                GC.Collect();
            }
            WriteEvidence(Path.Combine(folder, "task-root-evidence.tsv"), measured, types);
            WriteRootFirstVersions(Path.Combine(folder, "task-root-first-versions.tsv"), measured, names);
            return 0;
        }

        /// <summary>Every key a schema looks a SQL name up by, grouped by owner.</summary>
        private static SortedDictionary<string, List<string>> Keys()
        {
            var keys = new List<string>();
            foreach (var member in TaskRootSchema.Candidates(int.MaxValue)) keys.Add(TaskRootInventory.RootOwner + "." + member.Name);
            foreach (var member in TaskGraphInventory.AwardColumns) keys.Add(member.Owner + "." + member.Name);
            foreach (var collection in TaskRootCollections.All) keys.AddRange(collection.Unnamed);
            foreach (var collection in TaskAwardCollections.All)
                foreach (var column in collection.Columns) keys.Add(column.Key);

            var byOwner = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string key in keys.Distinct())
            {
                if (TaskFieldNaming.FrozenMap.ContainsKey(key)) continue;
                int dot = key.IndexOf('.');
                string owner = key.Substring(0, dot);
                if (!byOwner.TryGetValue(owner, out var members)) byOwner[owner] = members = new List<string>();
                members.Add(key.Substring(dot + 1));
            }
            return byOwner;
        }

        private static Dictionary<string, string> WriteNames(string file)
        {
            var names = new Dictionary<string, string>(TaskFieldNaming.FrozenMap.ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal);
            var text = new StringBuilder();
            text.Append("# The frozen ledger of published SQL names (read by TaskFieldNaming.SqlName).\n");
            text.Append("# Columns (tab-separated): key (Owner.member) <TAB> sql name. A published name never changes;\n");
            text.Append("# `TasksModuleHost --regenerate` keeps these lines and adds names for new keys only.\n");
            var lines = new List<string>();
            foreach (var pair in TaskFieldNaming.FrozenMap)
                lines.Add(pair.Key + "\t" + pair.Value + "\n");
            foreach (var owner in Keys())
            {
                var reserved = TaskFieldNaming.FrozenMap.Where(p => p.Key.StartsWith(owner.Key + ".", StringComparison.Ordinal)).Select(p => p.Value).ToList();
                var derived = TaskFieldNaming.DeriveAll(owner.Value, reserved);
                foreach (var pair in derived) names[owner.Key + "." + pair.Key] = pair.Value;
                lines.AddRange(TaskFieldNaming.Render(owner.Key, derived).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l + "\n"));
            }
            foreach (string line in lines.OrderBy(l => l, StringComparer.Ordinal)) text.Append(line);
            File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
            return names;
        }

        private static string Cell(string text)
        {
            return (text ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void WriteEvidence(string file, List<VersionMeasurement> measured, Dictionary<string, string> types)
        {
            // Rows that are the same on several versions share one line with the versions joined by '|'.
            var rows = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var version in measured)
            {
                var cells = new List<string>();
                if (version.BlockedReason != null)
                    cells.Add("@blocked\t\t\t\t\t\t" + Cell(version.BlockedReason));
                foreach (var norm in version.ByNorm.Values.OrderBy(n => n.Norm, StringComparer.Ordinal))
                    cells.Add(string.Join("\t", norm.Norm, norm.Member, types.TryGetValue(norm.Norm, out var type) ? type : string.Empty,
                        norm.StateName, string.Join("|", norm.Others), norm.Conditional ? "1" : "0", Cell(norm.Detail)));
                foreach (string row in cells)
                {
                    if (!rows.TryGetValue(row, out var versions)) { rows[row] = versions = new List<int>(); order.Add(row); }
                    versions.Add(version.Version);
                }
            }
            var text = new StringBuilder();
            text.Append("# Measured root of ATaskTemplFixedData per tasks version (read by TaskRootEvidence).\n");
            text.Append("# Generated by `TasksModuleHost --regenerate` through Measurement/RootProbe; do not edit by hand.\n");
            text.Append("# Columns: versions ('|'-joined) <TAB> norm <TAB> member <TAB> type <TAB> state <TAB> others ('|'-joined) <TAB> conditional (1/0) <TAB> detail.\n");
            foreach (string row in order.OrderBy(r => r.Substring(0, r.IndexOf('\t')), StringComparer.Ordinal).ThenBy(r => rows[r][0]))
                text.Append(string.Join("|", rows[row].Select(v => v.ToString(CultureInfo.InvariantCulture)))).Append('\t').Append(row).Append('\n');
            File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Each root column that some measured layouts lack, with the first layout that stores it.</summary>
        private static void WriteRootFirstVersions(string file, List<VersionMeasurement> measured, Dictionary<string, string> names)
        {
            var text = new StringBuilder();
            text.Append("# The tasks version each quest-root column begins at (read by TaskRootFirstVersions).\n");
            text.Append("# Generated by `TasksModuleHost --regenerate` from the RootProbe measurements: the first measured layout that stores the member.\n");
            text.Append("# Columns: column <TAB> first version <TAB> aliases ('|'-joined, '-' for none).\n");
            foreach (var member in TaskRootSchema.Candidates(int.MaxValue))
            {
                if (!names.TryGetValue(TaskRootInventory.RootOwner + "." + member.Name, out string column)) continue;
                var stored = measured.Where(v => v.BlockedReason == null && v.ByNorm.TryGetValue(member.Path, out var n)
                    && n.State.HasValue && n.State.Value != FieldState.Absent).Select(v => v.Version).ToList();
                if (stored.Count == 0 || stored[0] == measured[0].Version) continue;
                text.Append(column).Append('\t').Append(stored[0].ToString(CultureInfo.InvariantCulture)).Append("\t-\n");
            }
            File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Each award-area column (task_awards and its child tables) that some layouts lack, with the
        /// first layout whose AWARD_DATA measurement (TaskFieldEvidence.Awards) reaches one of its sources.
        /// </summary>
        private static void WriteFieldFirstVersions(string file, Dictionary<string, string> names, int[] versions)
        {
            var evidence = versions.Select(v => TaskFieldEvidence.Awards.Measure(v)).ToList();
            int First(IEnumerable<string> paths)
            {
                foreach (var measured in evidence)
                    foreach (string path in paths)
                    {
                        var field = measured.Find(path);
                        if (field != null && field.State != TaskFieldState.Absent) return measured.Version;
                    }
                return int.MaxValue;
            }

            var text = new StringBuilder();
            text.Append("# The tasks version each award-area column begins at (read by TaskFieldFirstVersions).\n");
            text.Append("# Generated by `TasksModuleHost --regenerate` from the AWARD_DATA measurements: the first measured layout that stores the member.\n");
            text.Append("# Columns: table <TAB> column <TAB> first version <TAB> aliases ('|'-joined, '-' for none).\n");
            void Row(string table, string column, int first)
            {
                if (column == null || first == int.MaxValue || first == versions[0]) return;
                text.Append(table).Append('\t').Append(column).Append('\t').Append(first.ToString(CultureInfo.InvariantCulture)).Append("\t-\n");
            }
            foreach (var member in TaskGraphInventory.AwardColumns)
                Row(TaskAwardsSchema.TableName, names.TryGetValue(member.Owner + "." + member.Name, out var name) ? name : null, First(new[] { member.Path }));
            foreach (var collection in TaskAwardCollections.All)
                foreach (var column in collection.Columns)
                {
                    if (column.Copy || !names.TryGetValue(column.Key, out var name)) continue;
                    Row(collection.Table, column.Prefix == null ? name : column.Prefix + "_" + name, First(column.Sources.Select(s => s.Path)));
                }
            File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
        }
    }
}
