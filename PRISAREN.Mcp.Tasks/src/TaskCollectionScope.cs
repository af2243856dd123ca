using System.Collections.Generic;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One stored list of a records-shaped award collection: its name in the scope column and the
    /// AWARD_DATA arrays whose indices match up, in column order. A null member leaves a hole for
    /// this list.
    /// </summary>
    public sealed class TaskCollectionScope
    {
        public TaskCollectionScope(string name, params string[] members)
        {
            Name = name;
            Members = members ?? new string[0];
        }

        public string Name { get; }
        public IReadOnlyList<string> Members { get; }
    }
}
