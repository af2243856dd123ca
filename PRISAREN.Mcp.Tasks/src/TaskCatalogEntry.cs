using System.Collections.Generic;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>One stored member behind a catalog entry: its owner, member, path and concrete path.</summary>
    public sealed class TaskCatalogSource
    {
        public TaskCatalogSource(string owner, string member, string path, string concretePath)
        {
            Owner = owner;
            Member = member;
            Path = path;
            ConcretePath = concretePath;
        }

        public string Owner { get; }
        public string Member { get; }
        public string Path { get; }
        public string ConcretePath { get; }
    }

    /// <summary>One column of the quest catalog: the table it is listed under, its key and the members behind it.</summary>
    public sealed class TaskCatalogEntry
    {
        public TaskCatalogEntry(string table, string key, IReadOnlyList<TaskCatalogSource> sources)
        {
            Table = table;
            Key = key;
            Sources = sources;
        }

        public string Table { get; }
        public string Key { get; }
        public IReadOnlyList<TaskCatalogSource> Sources { get; }
    }
}
