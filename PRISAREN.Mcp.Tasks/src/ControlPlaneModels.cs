using System;

namespace PRISAREN.Mcp.Tasks
{
	public enum TaskFieldExclusionKind
	{
		Pointer,
		RawTwin,
		Count,
		NeverSerialized,
		DerivedCount,
		CompiledForm,
		PackedBlob,
		TextTwin,
		FixedCount,
		Uninterpreted
	}

	/// <summary>
	/// Members take values 0, 1, 2 and onward in declaration order, so inserting or reordering them
	/// changes any stored or cast numbers.
	/// </summary>
	public enum TaskFieldState
	{
		Writable,
		Narrow,
		Unsafe,
		Derived,
		Count,
		Absent,
		Blocked,
		Alias,
		Mixed,
		Present = Writable, // consumers' names for declared states: stored and round-trips
		Stored = Writable,
		Width = Writable
	}

	internal enum TaskCountRole
	{
		Count,
		Mirror,
		Gate
	}

	public enum TaskRootArrayKind
	{
		Counted,
		Fixed,
		Padded,
		Presence,
		Json,
		Accompanying = Counted // the consumers' name for the arrays that share one count
	}

	/// <summary>
	/// These are const strings, so other assemblies copy the values in at compile time and need
	/// rebuilding after a change.
	/// </summary>
	public static class TaskWriteRefusalCodes
	{
		public const string FieldAbsent = "FIELD_ABSENT";
		public const string FieldOpaque = "FIELD_OPAQUE";
		public const string FieldWriteUnproven = "FIELD_WRITE_UNPROVEN";
		public const string WriterUnsafe = "WRITER_UNSAFE";
		public const string DerivedField = "DERIVED_FIELD";
		public const string CapacityExceeded = "CAPACITY_EXCEEDED";
	}

	public enum TaskRootMemberClass
	{
		ScalarColumn,
		FlattenedStruct,
		FixedTuple,
		Collection,
		Text,
		Dialogue,
		TreeEdge,
		Excluded
	}

	public enum TaskRootWriteRouteKind
	{
		/// <summary>
		/// None is value zero, so an unset field of this type reads as None.
		/// </summary>
		None,
		Catalog,
		Legacy
	}

#if TASKS_DUPLICATE_TEXT_ENUMS // TaskTextKind and TaskTextEncoding are declared in TaskTextMember.cs and TaskTextCodec.cs
	public enum TaskTextKind
	{
		Name,
		Signature,
		Description,
		OkText,
		NoText,
		Tribute,
		Dialog,
		EventChar,
		TalkText,
		WindowText,
		OptionText
	}

	public enum TaskTextEncoding
	{
		Utf16Xor,
		Utf16Plain,
		Gbk
	}
#endif

	public enum TaskCollectionShape
	{
		Structs,
		Records,
		Text
	}

	public enum TaskAwardScaleKind
	{
		Normal,
		Ratio,
		Items,
		TaskEvent,
		CarrierHp,
		Var
	}

	public enum TaskAwardOutcome
	{
		/// <summary>
		/// Success is value zero, so an uninitialised outcome reads as Success.
		/// </summary>
		Success,
		Failure
	}

	public enum TaskTalkOperation
	{
		InsertWindow,
		AppendOption,
		RemoveOption,
		RemoveWindow
	}

	public static class TaskTalkRefusalCodes
	{
		public const string StructureNotServed = "STRUCTURE_NOT_SERVED";
		public const string WindowIdTaken = "WINDOW_ID_TAKEN";
	}

	public enum TaskCapacitySource
	{
		EditorLimit,
		MeasuredRoundTrip
	}
}

namespace PRISAREN.Mcp.Tasks.Measurement
{
	/// <summary>
	/// The order and names differ from TaskFieldState: Alias is third here, WritableNarrow stands
	/// for Narrow, and there is no Mixed. Convert between the two by name, not by numeric cast.
	/// </summary>
	internal enum FieldState
	{
		Writable,
		WritableNarrow,
		Alias,
		Unsafe,
		Derived,
		Count,
		Absent,
		Blocked
	}

	internal enum NodeKind
	{
		Leaf,
		Array,
		Object
	}
}
