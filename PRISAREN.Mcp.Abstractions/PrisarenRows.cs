using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>
    /// The rows of one table for one operation slice. Column indexes are positions in
    /// <see cref="PrisarenTable.Columns"/>.
    /// </summary>
    public interface IPrisarenRowSource : IDisposable
    {
        string Table { get; }

        int RowCount { get; }

        long DocumentGeneration { get; }

        /// <summary>Reads the listed columns of one row into <paramref name="destination"/>, in the order listed.</summary>
        void ReadRow(int rowIndex, IReadOnlyList<int> columns, PrisarenValue[] destination);

        PrisarenRecordLocator GetLocator(int rowIndex);
    }

    /// <summary>A row source that may not cover the whole document; a null gap means full coverage.</summary>
    public interface IPrisarenCoverageGapSource
    {
        PrisarenCoverageGap CoverageGap { get; }
    }

    /// <summary>A row source that resolves locators it owns; null leaves the locator to other resolvers.</summary>
    public interface IPrisarenGuardedRowSource
    {
        PrisarenGuardedRows ResolveRows(PrisarenRecordLocator locator);
    }

    /// <summary>The part of a document a row source does not cover.</summary>
    public sealed class PrisarenCoverageGap
    {
        public PrisarenCoverageGap(string Text, int CandidateTotal, int SearchableTotal, IReadOnlyList<long> OmittedIdentities)
        {
            this.Text = Text;
            this.CandidateTotal = CandidateTotal;
            this.SearchableTotal = SearchableTotal;
            this.OmittedIdentities = OmittedIdentities ?? new long[0];
        }

        public string Text { get; }
        public int CandidateTotal { get; }
        public int SearchableTotal { get; }
        public IReadOnlyList<long> OmittedIdentities { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>The rows a guarded locator resolved to.</summary>
    public sealed class PrisarenGuardedRows
    {
        public PrisarenGuardedRows(IReadOnlyList<int> rows, int expected)
        {
            Rows = rows ?? throw new ArgumentNullException(nameof(rows));
            Expected = expected;
        }

        public IReadOnlyList<int> Rows { get; }

        /// <summary>How many rows the locator is meant to match.</summary>
        public int Expected { get; }
    }

    /// <summary>Identifies one record of a table by its key values at a document generation.</summary>
    public sealed class PrisarenRecordLocator
    {
        public PrisarenRecordLocator(string documentId, string table, IReadOnlyList<string> keyColumns,
            IReadOnlyList<PrisarenValue> keyValues, long generation, string guard)
        {
            DocumentId = documentId;
            Table = table ?? throw new ArgumentNullException(nameof(table));
            KeyColumns = (keyColumns ?? throw new ArgumentNullException(nameof(keyColumns))).ToArray();
            KeyValues = (keyValues ?? throw new ArgumentNullException(nameof(keyValues))).ToArray();
            Generation = generation;
            Guard = guard;
        }

        public string DocumentId { get; }
        public string Table { get; }
        public IReadOnlyList<string> KeyColumns { get; }
        public IReadOnlyList<PrisarenValue> KeyValues { get; }
        public long Generation { get; }
        public string Guard { get; }

        /// <summary>The record for messages, e.g. <c>task_award_items(quest_id=7, award_path=0)</c>.</summary>
        public string IdentityKey
        {
            get
            {
                var text = new StringBuilder(Table).Append('(');
                for (int i = 0; i < KeyValues.Count; i++)
                {
                    if (i > 0) text.Append(", ");
                    if (i < KeyColumns.Count) text.Append(KeyColumns[i]).Append('=');
                    text.Append(KeyValues[i].ToString());
                }
                return text.Append(')').ToString();
            }
        }

        public override string ToString()
        {
            return IdentityKey;
        }
    }
}
