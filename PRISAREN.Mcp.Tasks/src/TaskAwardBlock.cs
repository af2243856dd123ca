using System;
using System.Globalization;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One AWARD_DATA block a quest stores: its outcome, the scale family it sits in, its index
    /// inside that family and what the owning scale keeps beside it.
    /// </summary>
    public sealed class TaskAwardBlock
    {
        public TaskAwardBlock(ATaskTempl quest, TaskAwardOutcome outcome, TaskAwardScaleKind scaleKind, int scaleIndex,
            AWARD_DATA award, double? scaleThreshold, long? triggerItemId, object scale)
        {
            Quest = quest;
            Outcome = outcome;
            ScaleKind = scaleKind;
            ScaleIndex = scaleIndex;
            Award = award;
            ScaleThreshold = scaleThreshold;
            TriggerItemId = triggerItemId;
            Scale = scale;
        }

        public ATaskTempl Quest { get; }
        public int QuestId { get { return Quest.m_ID; } }
        public TaskAwardOutcome Outcome { get; }
        public TaskAwardScaleKind ScaleKind { get; }

        /// <summary>Index inside the scale family; 0 for a normal block.</summary>
        public int ScaleIndex { get; }
        public AWARD_DATA Award { get; }

        /// <summary>The ratio, item count or carrier HP stored beside the entry; null when the scale keeps none.</summary>
        public double? ScaleThreshold { get; }

        /// <summary>The item of an items scale; null for every other family.</summary>
        public long? TriggerItemId { get; }

        /// <summary>The scale object that holds the entry; null for a normal block.</summary>
        public object Scale { get; }

        /// <summary>The quest's award type for this block's outcome (m_ulAwardType_S or m_ulAwardType_F).</summary>
        public long AwardType
        {
            get { return Outcome == TaskAwardOutcome.Success ? Quest.m_ulAwardType_S : Quest.m_ulAwardType_F; }
        }

        /// <summary>
        /// The block's stable path inside its quest: /success or /failure for a normal block, then
        /// the family and the index for a scale entry, e.g. /failure/items/2.
        /// </summary>
        public string Path
        {
            get
            {
                string path = "/" + TaskAwardNames.Outcome(Outcome);
                return ScaleKind == TaskAwardScaleKind.Normal
                    ? path
                    : path + "/" + TaskAwardNames.ScaleKind(ScaleKind) + "/" + ScaleIndex.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>The spellings the award tables and paths use for outcomes and scale families.</summary>
    public static class TaskAwardNames
    {
        public static string Outcome(TaskAwardOutcome outcome)
        {
            return outcome == TaskAwardOutcome.Success ? "success" : "failure";
        }

        public static string ScaleKind(TaskAwardScaleKind kind)
        {
            switch (kind)
            {
                case TaskAwardScaleKind.Normal: return "normal";
                case TaskAwardScaleKind.Ratio: return "ratio";
                case TaskAwardScaleKind.Items: return "items";
                case TaskAwardScaleKind.TaskEvent: return "task_event";
                case TaskAwardScaleKind.CarrierHp: return "carrier_hp";
                case TaskAwardScaleKind.Var: return "var";
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }
    }

    /// <summary>
    /// Whether a quest's award type selects the family a block is stored in.
    /// </summary>
    public static class TaskAwardActivity
    {
        /// <summary>
        /// "yes" when the award type selects the family, "no" when it selects another one, and
        /// "unknown" for types 4 (event points) and 5 (carrier HP), whose delivery is not
        /// established, and for any type not listed here.
        /// </summary>
        public static string Of(long awardType, TaskAwardScaleKind kind)
        {
            TaskAwardScaleKind selected;
            switch (awardType)
            {
                // Type 1 (each) multiplies the normal award, so it selects the normal block too.
                case 0:
                case 1: selected = TaskAwardScaleKind.Normal; break;
                case 2: selected = TaskAwardScaleKind.Ratio; break;
                case 3: selected = TaskAwardScaleKind.Items; break;
                case 6: selected = TaskAwardScaleKind.Var; break;
                default: return "unknown";
            }
            return selected == kind ? "yes" : "no";
        }
    }
}
