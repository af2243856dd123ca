namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One column of the root task row write surface: its name, the member it is
    /// written through, its declared state and the structural route a write takes.
    /// </summary>
    public sealed class TaskRootWriteColumn
    {
        /// <summary>
        /// Only code inside this assembly can build a column, so every instance comes from the
        /// assembly's own description of the root row; nothing here checks that names are non-null
        /// or that the flags agree.
        /// </summary>
        internal TaskRootWriteColumn(
            string column,
            string member,
            bool published,
            TaskFieldState? state,
            TaskWriteRefusal refusal,
            TaskRootWriteRouteKind route,
            bool packedFlag)
        {
            Column = column;
            Member = member;
            IsPublished = published;
            State = state;
            // IsWritable is derived from this value alone, so passing null marks the column
            // writable whatever its state or route.
            Refusal = refusal;
            // The route is kept even for read-only columns.
            Route = route;
            IsPackedFlag = packedFlag;
        }

        /// <summary>The column's own name.</summary>
        public string Column { get; }

        /// <summary>The member through which the column is written.</summary>
        public string Member { get; }

        /// <summary>True when the Tasks page publishes a label for this column.</summary>
        public bool IsPublished { get; }

        /// <summary>The column's declared three-state, or <c>null</c> when none is
        /// declared.</summary>
        public TaskFieldState? State { get; }

        /// <summary>Why the column is read-only — null when
        /// <see cref="IsWritable"/>.</summary>
        public TaskWriteRefusal Refusal { get; }

        /// <summary>True when no refusal applies to this column.</summary>
        public bool IsWritable => Refusal == null;

        /// <summary>The structural route a write to this column takes.</summary>
        public TaskRootWriteRouteKind Route { get; }

        /// <summary>True for the packed flag word column.</summary>
        public bool IsPackedFlag { get; }
    }
}
