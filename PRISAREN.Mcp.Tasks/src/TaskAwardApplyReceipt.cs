/*
 * Carries the outcome of one task-award mutation to its caller: the locator of the touched record,
 * the operation kind, whether the change was applied, and the prepared records that undo it. Only
 * this assembly can construct it, and nothing changes afterwards.
 */
using System.Collections.Generic;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>The understood result of one governed task-award mutation: the movement and its exact inverse.</summary>
    public sealed class TaskAwardApplyReceipt
    {
        internal TaskAwardApplyReceipt(PrisarenRecordLocator locator, PrisarenOperationKind kind, bool applied, IReadOnlyList<PrisarenPreparedRecord> inverse)
        {
            Locator = locator;
            Kind = kind;
            Applied = applied;
            Inverse = inverse;
        }

        public PrisarenRecordLocator Locator { get; }

        public PrisarenOperationKind Kind { get; }

        public bool Applied { get; }

        public IReadOnlyList<PrisarenPreparedRecord> Inverse { get; }
    }
}
