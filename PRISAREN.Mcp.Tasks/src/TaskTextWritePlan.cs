using System;
using System.Collections.Generic;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One managed task-text value and what it addresses - a string member, or the dispatch value of a
    /// talk's option.
    /// </summary>
    public sealed class TaskTextAddress
    {
        /// <summary>
        /// Window and option are -1 where the address does not reach them, as Talk is for the
        /// quest's own columns.
        /// </summary>
        internal TaskTextAddress(int questId, string table, string column, TaskTextMember member, int talk, int window, int option)
        {
            QuestId = questId;
            Table = table;
            Column = column;
            Member = member;
            Talk = talk;
            Window = window;
            Option = option;
        }

        public int QuestId { get; }
        public string Table { get; }
        public string Column { get; }

        /// <summary>The string member, or <c>null</c> because this is a dispatch value that holds no text.</summary>
        public TaskTextMember Member { get; }

        /// <summary>Whether this address is the window-or-service value rather than a string.</summary>
        public bool Param { get { return Member == null; } }

        /// <summary>The kind of talk the quest holds for it (<see cref="TaskTalkKinds"/>), or <c>-1</c> for the quest's own columns.</summary>
        public int Talk { get; }

        /// <summary>The window the option is shown by, or <c>-1</c>.</summary>
        public int Window { get; }

        public int Option { get; }

        /// <summary>The member or field inside its own row, for the impact path.</summary>
        public string ConcretePath
        {
            get
            {
                // Talk -1 gives no talk prefix; any other value must be below TaskTalkKinds.Count
                // or the indexing throws.
                string talk = Talk < 0 ? string.Empty : TaskTalkKinds.Members[Talk];
                // A param address has no Member, so it is answered before Member.Kind is read.
                if (Param) return talk + ".windows[" + Window.ToString(CultureInfo.InvariantCulture) + "].options[" + Option.ToString(CultureInfo.InvariantCulture) + "].param";

                switch (Member.Kind)
                {
                    case TaskTextKind.TalkText: return talk + ".text";
                    case TaskTextKind.WindowText: return talk + ".windows[" + Window.ToString(CultureInfo.InvariantCulture) + "].talk_text";
                    case TaskTextKind.OptionText: return talk + ".windows[" + Window.ToString(CultureInfo.InvariantCulture) + "].options[" + Option.ToString(CultureInfo.InvariantCulture) + "].text";
                    // Quest texts drop the type from Parser: "ATaskTemplFixedData.m_szName"
                    // becomes "m_szName".
                    default: return Member.Parser.Substring(Member.Parser.IndexOf('.') + 1);
                }
            }
        }

        public override string ToString()
        {
            return Table + "." + Column + " of quest " + QuestId.ToString(CultureInfo.InvariantCulture) + " (" + ConcretePath + ")";
        }
    }

    /// <summary>
    /// Immutable proof for a prepared task-text write: the column writes and the values they address.
    /// </summary>
    public sealed class TaskTextWritePlan
    {
        /// <summary>
        /// The lists are kept as given: Writes in the order they are applied, Addresses as they
        /// were asked for.
        /// </summary>
        internal TaskTextWritePlan(int questId, string table,
            IReadOnlyList<PrisarenPreparedWrite> writes,
            IReadOnlyList<TaskTextAddress> addresses)
        {
            QuestId = questId;
            Table = table;
            Writes = writes;
            Addresses = addresses;
        }

        public int QuestId { get; }
        public string Table { get; }

        /// <summary>The column writes, in the order applied.</summary>
        public IReadOnlyList<PrisarenPreparedWrite> Writes { get; }

        /// <summary>Exactly what the agent asked to be set.</summary>
        public IReadOnlyList<TaskTextAddress> Addresses { get; }
    }
}
