using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The tasks format version each award-block datum begins at, one row per
    /// datum. Both ends of a quest edit refuse a datum a file's own layout
    /// does not carry: a READ names the versions that carry it, so an older
    /// file's zeros never stand in for a value it does not store, and a WRITE
    /// names the layout in the refusal rather than reporting an edit that
    /// found nothing behind the cell.
    /// </summary>
    public static class TaskFieldFirstVersions
    {
        internal const string Resource = "PRISAREN.Mcp.Tasks.task-field-first-versions.tsv";
        internal const string NoAliases = "-";
        internal const char AliasSeparator = '|';

        private static readonly Lazy<IReadOnlyList<TaskFieldFirstVersion>> Loaded =
            new Lazy<IReadOnlyList<TaskFieldFirstVersion>>(Load);
        private static readonly Lazy<Dictionary<string, TaskFieldFirstVersion>> Map =
            new Lazy<Dictionary<string, TaskFieldFirstVersion>>(Index);

        /// <summary>Every datum with the version it begins at, in resource order.</summary>
        public static IReadOnlyList<TaskFieldFirstVersion> All => Loaded.Value;

        /// <summary>
        /// The version a datum begins at, or null with <paramref name="known"/>
        /// false for a name the resource does not spell.
        /// </summary>
        public static int? Find(string table, string column, out bool known)
        {
            // Keys are lower-cased with the invariant culture, so lookups ignore case.
            known = Map.Value.TryGetValue(Key(table, column), out var entry);
            return known ? entry.FirstVersion : (int?)null;
        }

        /// <summary>
        /// The datum a table column reads, whether the name is its own or one
        /// of its aliases. Null for a name the resource does not spell.
        /// </summary>
        public static TaskFieldFirstVersion? Resolve(string table, string name)
        {
            // An exact table and column name is tried first; only after that are aliases scanned
            // linearly, and the first alias match in resource order wins.
            if (Map.Value.TryGetValue(Key(table, name), out var entry)) return entry;
            foreach (var candidate in Loaded.Value)
            {
                if (!string.Equals(candidate.Table, table, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var alias in candidate.Aliases)
                    if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            return null;
        }

        /// <summary>The clause every refusal naming a version-gated datum shares.</summary>
        public static string AbsentReason(int version, int firstVersion)
        {
            var loaded = "this file is v" + version.ToString(CultureInfo.InvariantCulture);
            var comesFrom = "tasks v" + firstVersion.ToString(CultureInfo.InvariantCulture);
            // A version at or above the first version means the file is new enough but its own
            // layout still lacks the datum; otherwise the datum is newer than the file.
            return firstVersion <= version
                ? comesFrom + " stores it; " + loaded + ", whose layout does not"
                : "exists from " + comesFrom + "; " + loaded;
        }

        // ---------------------------------------------------------------- schema

        /// <summary>
        /// Copies a per-version table's columns, declaring below them every
        /// datum the resource names for the table and this version's layout
        /// lacks — each one an explained absence a caller can name, rather
        /// than a column the member list never mentions.
        /// </summary>
        internal static PrisarenTable Declare(PrisarenTable table, int version)
        {
            var absent = new List<PrisarenAbsentField>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fv in Loaded.Value)
            {
                if (!string.Equals(fv.Table, table.Name, StringComparison.OrdinalIgnoreCase)) continue;
                // A column the layout already has is never declared absent.
                if (table.IndexOfColumn(fv.Column) >= 0) continue;
                var reason = AbsentReason(version, fv.FirstVersion);
                // A name is declared only once per table, so a column or alias repeated in the
                // resource gives one absent field.
                if (seen.Add(fv.Column))
                    absent.Add(new PrisarenAbsentField(fv.Column, reason, "FIELD_ABSENT"));
                foreach (var alias in fv.Aliases)
                    if (table.IndexOfColumn(alias) < 0
                        && seen.Add(alias))
                        absent.Add(new PrisarenAbsentField(alias,
                            "it names column '" + fv.Column + "', which " + reason, "FIELD_ABSENT"));
            }
            return absent.Count == 0 ? table : table.WithAbsentFields(absent);
        }

        // ------------------------------------------------------------------- io

        internal static string Key(string table, string column) =>
            table.ToLowerInvariant() + "." + column.ToLowerInvariant();

        private static Dictionary<string, TaskFieldFirstVersion> Index()
        {
            var map = new Dictionary<string, TaskFieldFirstVersion>(StringComparer.Ordinal);
            // A repeated table and column keeps the last row, while All keeps every row in order.
            foreach (var fv in Loaded.Value) map[Key(fv.Table, fv.Column)] = fv;
            return map;
        }

        private static IReadOnlyList<TaskFieldFirstVersion> Load()
        {
            var list = new List<TaskFieldFirstVersion>();
            // Each row has four fields: table, column, first version, and aliases joined by '|' or
            // "-" when there are none.
            foreach (var fields in TaskFieldResources.Rows(Resource, 4))
            {
                var aliases = fields[3] == NoAliases
                    ? Array.Empty<string>()
                    : fields[3].Split(AliasSeparator);
                list.Add(new TaskFieldFirstVersion(fields[0], fields[1],
                    int.Parse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture), aliases));
            }
            return list;
        }
    }

    /// <summary>One datum: the table and column its records call it, the version it begins at, and every other name it is called by.</summary>
    public sealed class TaskFieldFirstVersion
    {
        internal TaskFieldFirstVersion(string table, string column, int firstVersion,
            IReadOnlyList<string> aliases)
        {
            Table = table;
            Column = column;
            FirstVersion = firstVersion;
            Aliases = aliases;
        }

        public string Table { get; }
        public string Column { get; }
        public int FirstVersion { get; }
        public IReadOnlyList<string> Aliases { get; }
    }
}
