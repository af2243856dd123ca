namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>How a column is stored in the document. Descriptive only.</summary>
    public enum PrisarenPhysicalType
    {
        Unknown = 0,
        Int8,
        Int16,
        Int32,
        Int64,
        UInt8,
        UInt16,
        UInt32,
        UInt64,
        Float32,
        Float64,
        Double,
        Integer,
        String,
        Text,
        SvnText,
        BinarySignedLittleEndian32,
    }

    /// <summary>The statement kind of a write request. <c>UpdateField</c> is the same kind as <c>Update</c>.</summary>
    public enum PrisarenOperationKind
    {
        Insert,
        Update,
        UpdateField = Update,
        Delete,
        Duplicate,
        Overwrite,
    }

    public enum PrisarenErrorCode
    {
        InternalError = 0,
        InvalidArgument,
        InvalidArguments,
        InvalidParameter,
        InvalidInput,
        InvalidValue,
        NotFound,
        UnknownTable,
        TableNotFound,
        UnknownColumn,
        FieldNotFound,
        FieldAbsent,
        FieldNotWritable,
        FieldUnsupported,
        FieldValueMissing,
        FieldValueInvalid,
        DerivedField,
        ValueOutOfRange,
        TypeMismatch,
        UnknownEnumName,
        Unsupported,
        UnsupportedOperation,
        DocumentFormatUnsupported,
        WriterLimitation,
        UnsafeStructuralWrite,
        IntegrityRisk,
        InconsistentState,
        RuleRejected,
        CapacityExceeded,
        WrongLifecycleState,
        Unavailable,
        SnapshotConflict,
        SnapshotExpired,
        StaleRecord,
        StaleRecordGeneration,
        StaleLocator,
        StaleRevision,
        LocatorExpired,
    }

    /// <summary>What an insert needs from a column. 0 is the neutral role: the value may be given.</summary>
    public enum PrisarenInsertRole
    {
        Optional = 0,
        Never,
        RequiredKey,
        RequiredReadOnly,
        RequiredSource,
        StructuralPositional,
        StructuralLastOrdinal,
        AutomaticReorder,
    }

    public enum PrisarenKeyKind
    {
        Composite,
        Hierarchical,
        Retained,
    }

    public enum PrisarenDocumentRole
    {
        Child,
        ChildCollection,
        Secondary,
        Editable,
    }

    public enum PrisarenCapabilityState
    {
        Supported,
        ReadOnly,
        Blocked,
    }
}
