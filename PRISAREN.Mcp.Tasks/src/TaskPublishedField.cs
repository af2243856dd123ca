namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One field the document decodes and serves, named as the table serves it and
    /// pointing at the declaring owner and member it is read from, with the path the record
    /// version places the data at.
    /// </summary>
    public sealed class TaskPublishedField
    {
        internal TaskPublishedField(string table, string column, string owner, string member,
            string path, string scope, TaskFieldMeasurement evidence)
        {
            Table = table;
            Column = column;
            Owner = owner;
            Member = member;
            // The path is the location for the record version the field was measured on, and can
            // differ between versions.
            Path = path;
            // Scope is always null for award fields, which are published from the block itself
            // rather than from a scoped array.
            Scope = scope;
            Evidence = evidence;
        }

        public string Table { get; }
        public string Column { get; }
        public string Owner { get; }
        public string Member { get; }
        public string Path { get; }
        public string Scope { get; }
        public TaskFieldMeasurement Evidence { get; }
    }

    /// <summary>One field the catalog withholds, and why.</summary>
    public sealed class TaskWithheldField
    {
        internal TaskWithheldField(string table, string path, string column,
            TaskFieldState state, string reason)
        {
            Table = table;
            Path = path;
            Column = column;
            State = state;
            Reason = reason;
        }

        /// <summary>The table the field should be served from.</summary>
        public string Table { get; }
        /// <summary>
        /// The stored path of the withheld field, which identifies it even when Column is null.
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// Null when the member has no reviewed SQL name.
        /// </summary>
        public string Column { get; }

        /// <summary>The measured state that keeps the field out of the served column list.</summary>
        public TaskFieldState State { get; }

        public string Reason { get; }
    }
}
