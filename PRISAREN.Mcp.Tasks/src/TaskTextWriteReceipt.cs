using System;
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// What a task-text write did: the writes applied, the writes that invert them, and the
    /// per-value restores used to withdraw it.
    /// </summary>
    public sealed class TaskTextWriteReceipt
    {
        internal TaskTextWriteReceipt(int questId, string table,
            IReadOnlyList<PrisarenPreparedWrite> applied, IReadOnlyList<PrisarenPreparedWrite> inverse,
            IReadOnlyList<TaskTextRestore> restores, byte[] beforeDigest)
        {
            QuestId = questId;
            Table = table;
            Applied = applied;
            Inverse = inverse;
            Restores = restores;
            BeforeDigest = beforeDigest;
        }

        public int QuestId { get; }
        public string Table { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Applied { get; }
        public IReadOnlyList<PrisarenPreparedWrite> Inverse { get; }

        /// <summary>
        /// How to put each changed value back if the write has to be withdrawn.
        /// </summary>
        internal IReadOnlyList<TaskTextRestore> Restores { get; }

        internal byte[] BeforeDigest { get; }
    }

    /// <summary>What a value held before a write, so withdrawing the write restores that.</summary>
    internal sealed class TaskTextRestore
    {
        /// <summary>
        /// A string address leaves storedInt and storedId null; a dispatch value carries its
        /// previous Int32, and a service one its previous id as well.
        /// </summary>
        public TaskTextRestore(TaskTextAddress address, short[] stored, bool hadSign,
            int? storedInt = null, int? storedId = null)
        {
            Address = address;
            Stored = stored;
            // Kept apart from the shorts because a signature is stored only while the quest has
            // one, so restoring the text alone would not restore whether it is there.
            HadSign = hadSign;
            StoredInt = storedInt;
            StoredId = storedId;
        }

        public TaskTextAddress Address { get; }

        /// <summary>The column's shorts before the write, for a string.</summary>
        public short[] Stored { get; }

        /// <summary>The dispatch value's Int32 before the write, for a window-or-service address; otherwise <c>null</c>.</summary>
        public int? StoredInt { get; }

        /// <summary>The id before the write, for a service address; otherwise <c>null</c>.</summary>
        public int? StoredId { get; }

        /// <summary>Whether a signature was part of the quest before the write.</summary>
        public bool HadSign { get; }
    }
}
