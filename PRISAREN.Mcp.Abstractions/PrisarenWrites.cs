using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>A column and its value.</summary>
    public sealed class PrisarenFieldValue
    {
        public PrisarenFieldValue(string column, PrisarenValue value)
        {
            Column = column ?? throw new ArgumentNullException(nameof(column));
            Value = value;
        }

        public string Column { get; }
        public PrisarenValue Value { get; }

        public override string ToString()
        {
            return Column + "=" + Value.ToString();
        }
    }

    /// <summary>One statement (insert, update, delete …) the host asks a module to prepare.</summary>
    public sealed class PrisarenPrepareRequest
    {
        public PrisarenPrepareRequest(string table, PrisarenOperationKind kind, PrisarenRecordLocator locator,
            IReadOnlyList<PrisarenFieldValue> values, IReadOnlyList<PrisarenFieldValue> currentValues = null,
            bool targetIsPlanLocal = false)
        {
            Table = table ?? throw new ArgumentNullException(nameof(table));
            Kind = kind;
            Locator = locator;
            Values = values == null ? new PrisarenFieldValue[0] : values.ToArray();
            CurrentValues = currentValues == null ? new PrisarenFieldValue[0] : currentValues.ToArray();
            TargetIsPlanLocal = targetIsPlanLocal;
        }

        public string Table { get; }
        public PrisarenOperationKind Kind { get; }

        /// <summary>The target row; null for an insert.</summary>
        public PrisarenRecordLocator Locator { get; }

        public IReadOnlyList<PrisarenFieldValue> Values { get; }

        /// <summary>The physical values of the target row before this statement, as the read side resolved them.</summary>
        public IReadOnlyList<PrisarenFieldValue> CurrentValues { get; }

        /// <summary>The target row was created earlier in the same plan and is not in the document yet.</summary>
        public bool TargetIsPlanLocal { get; }
    }

    /// <summary>The change of one column.</summary>
    public sealed class PrisarenPreparedWrite
    {
        public PrisarenPreparedWrite(string column, PrisarenValue oldValue, PrisarenValue newValue, PrisarenValue? physicalNewValue)
        {
            Column = column ?? throw new ArgumentNullException(nameof(column));
            OldValue = oldValue;
            NewValue = newValue;
            PhysicalNewValue = physicalNewValue ?? newValue;
        }

        public string Column { get; }
        public PrisarenValue OldValue { get; }

        /// <summary>The value as requested.</summary>
        public PrisarenValue NewValue { get; }

        /// <summary>The value as it is stored; the requested value when no other was given.</summary>
        public PrisarenValue PhysicalNewValue { get; }

        /// <summary>The write leaves the stored value as it was.</summary>
        public bool IsNoOp { get { return OldValue.Equals(PhysicalNewValue); } }
    }

    /// <summary>The writes to one record.</summary>
    public sealed class PrisarenPreparedRecord
    {
        public PrisarenPreparedRecord(PrisarenRecordLocator locator, PrisarenOperationKind kind,
            IReadOnlyList<PrisarenPreparedWrite> writes, bool implied = false)
        {
            Locator = locator ?? throw new ArgumentNullException(nameof(locator));
            Kind = kind;
            Writes = writes == null ? new PrisarenPreparedWrite[0] : writes.ToArray();
            Implied = implied;
        }

        public PrisarenRecordLocator Locator { get; }
        public PrisarenOperationKind Kind { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Writes { get; }

        /// <summary>
        /// The record is brought along by the requested statement (rows nested in a removed entry,
        /// block values it cleared) rather than being the statement itself or its undo.
        /// </summary>
        public bool Implied { get; }
    }

    /// <summary>A note the host shows beside a prepared statement.</summary>
    public sealed class PrisarenFinding
    {
        public PrisarenFinding(string code, string message, object arg3 = null, object arg4 = null, object arg5 = null)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; }
        public string Message { get; }

        public override string ToString()
        {
            return Code + ": " + Message;
        }
    }

    /// <summary>The prepared form of one statement: the writes to its target and further records.</summary>
    public sealed class PrisarenPreparation
    {
        public PrisarenPreparation(PrisarenRecordLocator locator, IReadOnlyList<PrisarenPreparedWrite> writes,
            IReadOnlyList<PrisarenPreparedRecord> records = null, IReadOnlyList<PrisarenFinding> findings = null,
            object arg5 = null)
        {
            Locator = locator;
            Writes = writes == null ? new PrisarenPreparedWrite[0] : writes.ToArray();
            Records = records == null ? new PrisarenPreparedRecord[0] : records.ToArray();
            Findings = findings == null ? new PrisarenFinding[0] : findings.ToArray();
        }

        public PrisarenRecordLocator Locator { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Writes { get; }
        public IReadOnlyList<PrisarenPreparedRecord> Records { get; }
        public IReadOnlyList<PrisarenFinding> Findings { get; }
    }
}
