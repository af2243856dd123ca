using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The reviewed in-game caption of a task field, as a small embedded read-only table
    /// (task-field-labels.tsv): one row per field key with its localization id and one
    /// caption per language. Captions change only by writing a new version of this table.
    /// </summary>
    public static class TaskFieldLabels
    {
        internal const string Resource = "PRISAREN.Mcp.Tasks.task-field-labels.tsv";

        /// <summary>The three caption languages, in tsv order: ru, en, cn.</summary>
        public static IReadOnlyList<string> Languages { get; } = new[] { "ru", "en", "cn" };

        public static IReadOnlyCollection<TaskFieldLabel> All { get { return Loaded.Value.Values; } }

        public static TaskFieldLabel Find(string key)
        {
            if (key == null) throw new ArgumentNullException("key");

            TaskFieldLabel label;
            return Loaded.Value.TryGetValue(key, out label) ? label : null;
        }

        /// <summary>
        /// Returns the column carrying the reviewed in-game label for a known keyed field.
        /// Unregistered keys pass through unchanged. Translations that equal the internal
        /// name add no information and are dropped rather than published as duplicates.
        /// </summary>
        internal static PrisarenColumn Attach(PrisarenColumn column, string key)
        {
            TaskFieldLabel label = Find(key);
            // An unregistered key returns the same column instance unchanged.
            if (label == null) return column;

            List<PrisarenColumnLabel> extra = new List<PrisarenColumnLabel>();
            for (int i = 0; i < label.Texts.Count; i++)
            {
                string text = label.Texts[i];
                // Empty captions, and captions equal to the column name under an ordinal
                // comparison, are skipped; if every caption is skipped the original column is
                // returned.
                if (text.Length != 0 && !string.Equals(text, column.Name, StringComparison.Ordinal))
                {
                    extra.Add(new PrisarenColumnLabel(Languages[i], text));
                }
            }

            return extra.Count == 0 ? column : column.WithLabels(extra);
        }

        private static Dictionary<string, TaskFieldLabel> Load()
        {
            Dictionary<string, TaskFieldLabel> result = new Dictionary<string, TaskFieldLabel>(StringComparer.Ordinal);
            // Each row is expected to have 2 + Languages.Count cells: the key, the localization
            // id, then one caption per language.
            foreach (string[] row in TaskFieldResources.Rows(Resource, 2 + Languages.Count))
            {
                string[] texts = new string[Languages.Count];
                // Captions are trimmed, so a caption of only whitespace becomes empty and is later
                // dropped by Attach.
                for (int i = 0; i < texts.Length; i++) { texts[i] = row[2 + i].Trim(); }

                // A duplicate key makes Add throw and a malformed id makes int.Parse throw; inside
                // the Lazy, that exception is cached and rethrown on every later use.
                result.Add(row[0], new TaskFieldLabel(row[0], int.Parse(row[1], CultureInfo.InvariantCulture), texts));
            }

            return result;
        }

        /// <summary>
        /// The default Lazy mode is thread-safe, so the table is parsed once, on the first Find,
        /// All or Attach call.
        /// </summary>
        private static readonly Lazy<Dictionary<string, TaskFieldLabel>> Loaded = new Lazy<Dictionary<string, TaskFieldLabel>>(Load);
    }

    /// <summary>One field caption, in Languages order.</summary>
    public sealed class TaskFieldLabel
    {
        internal TaskFieldLabel(string key, int localizationId, string[] texts)
        {
            Key = key;
            LocalizationId = localizationId;
            Texts = texts;
        }

        public string Key { get; }

        public int LocalizationId { get; }

        public IReadOnlyList<string> Texts { get; }
    }
}
