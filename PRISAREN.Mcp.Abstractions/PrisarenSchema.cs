using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>Whether an operation is served, and why not when it is not.</summary>
    public sealed class PrisarenCapability
    {
        public static PrisarenCapability Supported { get; } = new PrisarenCapability(PrisarenCapabilityState.Supported, null, null);

        public PrisarenCapability(PrisarenCapabilityState state, string reason, string reasonCode)
        {
            State = state;
            Reason = reason;
            ReasonCode = reasonCode;
        }

        public static PrisarenCapability Block(string reason)
        {
            return new PrisarenCapability(PrisarenCapabilityState.Blocked, reason, null);
        }

        public static PrisarenCapability Block(string reason, string reasonCode)
        {
            return new PrisarenCapability(PrisarenCapabilityState.Blocked, reason, reasonCode);
        }

        public PrisarenCapabilityState State { get; }

        public bool IsSupported { get { return State == PrisarenCapabilityState.Supported; } }

        public string Reason { get; }

        public string ReasonCode { get; }
    }

    /// <summary>The capabilities of a table per operation.</summary>
    public sealed class PrisarenTableCapabilityMap
    {
        public PrisarenTableCapabilityMap(PrisarenCapability read, PrisarenCapability insert, PrisarenCapability update,
            PrisarenCapability delete, PrisarenCapability duplicate)
        {
            Read = read;
            Insert = insert;
            Update = update;
            Delete = delete;
            Duplicate = duplicate;
        }

        public PrisarenCapability Read { get; }
        public PrisarenCapability Insert { get; }
        public PrisarenCapability Update { get; }
        public PrisarenCapability Delete { get; }
        public PrisarenCapability Duplicate { get; }
    }

    /// <summary>A display name of a column in one language.</summary>
    public sealed class PrisarenColumnLabel
    {
        public PrisarenColumnLabel(string language, string text)
        {
            Language = language;
            Text = text;
        }

        public string Language { get; }
        public string Text { get; }
    }

    /// <summary>A column of a table. Immutable; the With… methods return copies.</summary>
    public sealed class PrisarenColumn
    {
        private static readonly IReadOnlyList<string> NoAliases = new string[0];
        private static readonly IReadOnlyList<PrisarenColumnLabel> NoLabels = new PrisarenColumnLabel[0];

        public PrisarenColumn(string name, PrisarenValueKind kind, PrisarenPhysicalType physicalType, string semanticType,
            bool writable, bool readable, int physicalLength, bool nullable,
            object arg9 = null,
            PrisarenValue? defaultValue = null,
            PrisarenCapability capability = null,
            string encoding = null,
            string reference = null,
            IReadOnlyList<string> declaredChoices = null,
            bool loadDerived = false,
            string coveredBy = null,
            PrisarenInsertRole insertRole = default(PrisarenInsertRole))
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Kind = kind;
            PhysicalType = physicalType;
            SemanticType = semanticType;
            Writable = writable;
            Readable = readable;
            PhysicalLength = physicalLength;
            Nullable = nullable;
            DefaultValue = defaultValue;
            UpdateCapability = capability ?? PrisarenCapability.Supported;
            Encoding = encoding;
            Reference = reference;
            DeclaredChoices = declaredChoices;
            LoadDerived = loadDerived;
            CoveredBy = coveredBy;
            InsertRole = insertRole;
            Aliases = NoAliases;
            Labels = NoLabels;
        }

        private PrisarenColumn(PrisarenColumn other, IReadOnlyList<string> aliases, IReadOnlyList<PrisarenColumnLabel> labels)
        {
            Name = other.Name;
            Kind = other.Kind;
            PhysicalType = other.PhysicalType;
            SemanticType = other.SemanticType;
            Writable = other.Writable;
            Readable = other.Readable;
            PhysicalLength = other.PhysicalLength;
            Nullable = other.Nullable;
            DefaultValue = other.DefaultValue;
            UpdateCapability = other.UpdateCapability;
            Encoding = other.Encoding;
            Reference = other.Reference;
            DeclaredChoices = other.DeclaredChoices;
            LoadDerived = other.LoadDerived;
            CoveredBy = other.CoveredBy;
            InsertRole = other.InsertRole;
            Aliases = aliases;
            Labels = labels;
        }

        public string Name { get; }
        public PrisarenValueKind Kind { get; }
        public PrisarenPhysicalType PhysicalType { get; }
        public string SemanticType { get; }
        public bool Writable { get; }
        public bool Readable { get; }
        public int PhysicalLength { get; }
        public bool Nullable { get; }
        public PrisarenValue? DefaultValue { get; }
        public PrisarenCapability UpdateCapability { get; }
        public string Encoding { get; }
        public string Reference { get; }
        public IReadOnlyList<string> DeclaredChoices { get; }
        public bool LoadDerived { get; }
        public string CoveredBy { get; }
        public PrisarenInsertRole InsertRole { get; }
        public IReadOnlyList<string> Aliases { get; }
        public IReadOnlyList<PrisarenColumnLabel> Labels { get; }

        public PrisarenColumn WithAliases(IEnumerable<string> aliases)
        {
            return new PrisarenColumn(this, aliases == null ? NoAliases : aliases.ToArray(), Labels);
        }

        public PrisarenColumn WithLabels(IEnumerable<PrisarenColumnLabel> labels)
        {
            return new PrisarenColumn(this, Aliases, labels == null ? NoLabels : labels.ToArray());
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>A field a table does not serve, with the reason.</summary>
    public sealed class PrisarenAbsentField
    {
        public PrisarenAbsentField(string name, string reason, string reasonCode)
        {
            Name = name;
            Reason = reason;
            ReasonCode = reasonCode;
        }

        public string Name { get; }
        public string Reason { get; }
        public string ReasonCode { get; }
    }

    /// <summary>A table that is not served, with the reason.</summary>
    public sealed class PrisarenAbsentTable
    {
        public PrisarenAbsentTable(string name, string reason, string reasonCode)
        {
            Name = name;
            Reason = reason;
            ReasonCode = reasonCode;
        }

        public string Name { get; }
        public string Reason { get; }
        public string ReasonCode { get; }
    }

    /// <summary>A table of a document. Immutable; the With… methods return copies.</summary>
    public sealed class PrisarenTable
    {
        private static readonly IReadOnlyList<PrisarenAbsentField> NoAbsentFields = new PrisarenAbsentField[0];
        private static readonly IReadOnlyList<PrisarenAbsentTable> NoAbsentTables = new PrisarenAbsentTable[0];

        public PrisarenTable(string name, PrisarenDocumentRole role, IReadOnlyList<PrisarenColumn> columns,
            PrisarenTableCapabilityMap capabilities, string description, IReadOnlyList<string> keyColumns,
            PrisarenKeyKind keyKind, string documentId,
            object arg9 = null, object arg10 = null, object arg11 = null,
            object arg12 = null, object arg13 = null, object arg14 = null)
            : this(name, role, columns, capabilities, description, keyColumns, keyKind, documentId, null, null)
        {
        }

        private PrisarenTable(string name, PrisarenDocumentRole role, IReadOnlyList<PrisarenColumn> columns,
            PrisarenTableCapabilityMap capabilities, string description, IReadOnlyList<string> keyColumns,
            PrisarenKeyKind keyKind, string documentId,
            IReadOnlyList<PrisarenAbsentField> absentFields, IReadOnlyList<PrisarenAbsentTable> absentTables)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Role = role;
            Columns = (columns ?? throw new ArgumentNullException(nameof(columns))).ToArray();
            Capabilities = capabilities;
            Description = description;
            KeyColumns = keyColumns == null ? new string[0] : keyColumns.ToArray();
            KeyKind = keyKind;
            DocumentId = documentId;
            AbsentFields = absentFields == null ? NoAbsentFields : absentFields.ToArray();
            AbsentTables = absentTables == null ? NoAbsentTables : absentTables.ToArray();
        }

        public string Name { get; }
        public PrisarenDocumentRole Role { get; }
        public IReadOnlyList<PrisarenColumn> Columns { get; }
        public PrisarenTableCapabilityMap Capabilities { get; }
        public string Description { get; }
        public IReadOnlyList<string> KeyColumns { get; }
        public PrisarenKeyKind KeyKind { get; }
        public string DocumentId { get; }
        public IReadOnlyList<PrisarenAbsentField> AbsentFields { get; }
        public IReadOnlyList<PrisarenAbsentTable> AbsentTables { get; }

        /// <summary>The position of the named column (case-insensitive), or -1.</summary>
        public int IndexOfColumn(string name)
        {
            for (int i = 0; i < Columns.Count; i++)
            {
                if (string.Equals(Columns[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public PrisarenColumn FindColumn(string name)
        {
            int index = IndexOfColumn(name);
            return index < 0 ? null : Columns[index];
        }

        public PrisarenAbsentField FindAbsentField(string name)
        {
            return AbsentFields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public PrisarenTable WithColumns(IReadOnlyList<PrisarenColumn> columns)
        {
            return new PrisarenTable(Name, Role, columns, Capabilities, Description, KeyColumns, KeyKind, DocumentId,
                AbsentFields, AbsentTables);
        }

        public PrisarenTable WithAbsentFields(IReadOnlyList<PrisarenAbsentField> absentFields)
        {
            return new PrisarenTable(Name, Role, Columns, Capabilities, Description, KeyColumns, KeyKind, DocumentId,
                absentFields, AbsentTables);
        }

        public PrisarenTable WithAbsentTables(IReadOnlyList<PrisarenAbsentTable> absentTables)
        {
            return new PrisarenTable(Name, Role, Columns, Capabilities, Description, KeyColumns, KeyKind, DocumentId,
                AbsentFields, absentTables);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
