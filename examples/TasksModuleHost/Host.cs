using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace TasksModuleHost
{
    /// <summary>
    /// The host's part (the editor's MCP server does it in the product): its own base "tasks" table,
    /// row locators built from key values, reading rows out of a row source, and the prepare / apply
    /// round of one statement.
    /// </summary>
    internal static class Host
    {
        public const string DocumentId = "tasks.data";

        /// <summary>The host's base table of quests: its own two columns, extended by the module.</summary>
        public static PrisarenTable TasksTable()
        {
            return new PrisarenTable("tasks", PrisarenDocumentRole.Editable,
                new[]
                {
                    new PrisarenColumn("quest_id", PrisarenValueKind.Integer, PrisarenPhysicalType.Int32, "Quest id (ATaskTempl.m_ID).", false, true, 0, false),
                    new PrisarenColumn("name", PrisarenValueKind.Text, PrisarenPhysicalType.Text, "Quest name.", false, true, 0, false),
                },
                null, "One row per quest.", new[] { "quest_id" }, PrisarenKeyKind.Composite, DocumentId);
        }

        public static PrisarenRecordLocator QuestRow(int questId, long generation)
        {
            return new PrisarenRecordLocator(DocumentId, "tasks", new[] { "quest_id" },
                new[] { PrisarenValue.FromInt64(questId) }, generation, null);
        }

        /// <summary>Every row of a source as column name → value.</summary>
        public static List<Dictionary<string, PrisarenValue>> Rows(IPrisarenRowSource source, PrisarenTable table)
        {
            var columns = Enumerable.Range(0, table.Columns.Count).ToArray();
            var rows = new List<Dictionary<string, PrisarenValue>>();
            for (int row = 0; row < source.RowCount; row++)
            {
                var cells = new PrisarenValue[columns.Length];
                source.ReadRow(row, columns, cells);
                rows.Add(table.Columns.Select((c, i) => new KeyValuePair<string, PrisarenValue>(c.Name, cells[i]))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
            }
            return rows;
        }

        /// <summary>The locator of the first row a predicate picks, or null.</summary>
        public static PrisarenRecordLocator Locate(IPrisarenRowSource source, PrisarenTable table, Func<Dictionary<string, PrisarenValue>, bool> pick)
        {
            var rows = Rows(source, table);
            int index = rows.FindIndex(r => pick(r));
            return index < 0 ? null : source.GetLocator(index);
        }

        public static PrisarenFieldValue Set(string column, long value) { return new PrisarenFieldValue(column, PrisarenValue.FromInt64(value)); }

        public static PrisarenFieldValue Set(string column, string value) { return new PrisarenFieldValue(column, PrisarenValue.FromString(value)); }

        /// <summary>The statement's own record as the host hands a preparation back to ApplyRecord.</summary>
        public static PrisarenPreparedRecord Record(PrisarenPreparation preparation, PrisarenOperationKind kind)
        {
            return new PrisarenPreparedRecord(preparation.Locator, kind, preparation.Writes);
        }

        public static bool SameBytes(byte[] a, byte[] b) { return a.Length == b.Length && a.SequenceEqual(b); }

        public static ATaskTempl Quest(IEnumerable<ATaskTempl> flat, int id) { return flat.First(q => q.m_ID == id); }
    }
}
