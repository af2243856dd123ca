/*
 * Loads, once and on first use, a three-column table of task columns with the version each first
 * appeared in and its aliases. Resolve looks a name up as an exact column first, then among
 * aliases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRISAREN.Mcp.Tasks {
    public static class TaskRootFirstVersions {
        internal const string Resource = "PRISAREN.Mcp.Tasks.task-root-first-versions.tsv";

        static readonly Lazy<IReadOnlyList<TaskFieldFirstVersion>> Loaded =
            new Lazy<IReadOnlyList<TaskFieldFirstVersion>>(Load);
        /// <summary>
        /// Built from the loaded list, so first use of the map also triggers the load.
        /// </summary>
        static readonly Lazy<Dictionary<string, TaskFieldFirstVersion>> Map =
            new Lazy<Dictionary<string, TaskFieldFirstVersion>>(Index);

        public static IReadOnlyList<TaskFieldFirstVersion> All { get { return Loaded.Value; } }

        // Exact column first, alias second.
        public static TaskFieldFirstVersion Resolve(string name) {
            // A null name throws here rather than being looked up.
            if (name == null) { throw new ArgumentNullException("name"); }
            TaskFieldFirstVersion exact;
            // Column lookup ignores case because the map uses an OrdinalIgnoreCase comparer.
            if (Map.Value.TryGetValue(name, out exact)) { return exact; }
            // The alias scan goes in load order, so an alias shared by two rows resolves to the
            // earlier one.
            foreach (TaskFieldFirstVersion field in Loaded.Value) {
                foreach (string alias in field.Aliases) {
                    if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase)) { return field; }
                }
            }
            return null;
        }

        static Dictionary<string, TaskFieldFirstVersion> Index() {
            var map = new Dictionary<string, TaskFieldFirstVersion>(StringComparer.OrdinalIgnoreCase);
            foreach (TaskFieldFirstVersion field in Loaded.Value) {
                // Indexer assignment means a column repeated in the table keeps its last row.
                map[field.Column] = field;
            }
            return map;
        }

        static IReadOnlyList<TaskFieldFirstVersion> Load() {
            var fields = new List<TaskFieldFirstVersion>();
            foreach (string[] row in TaskFieldResources.Rows(Resource, 3)) {
                // A lone "-" marks a row with no aliases; otherwise aliases are separated by '|'.
                string[] aliases = row[2] == "-" ? new string[0] : row[2].Split('|');
                fields.Add(new TaskFieldFirstVersion(
                    "tasks",
                    row[0],
                    int.Parse(row[1], CultureInfo.InvariantCulture),
                    aliases));
            }
            return fields;
        }
    }
}
