using System;
using System.Globalization;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// What the write surface says about a datum it does not write, so every
    /// path that refuses a write refuses for one reason and words it alike.
    /// </summary>
    internal static class TaskWriteRules
    {
        public const string RestOfGraphPackage = "A5";
        public const string StructurePackage = "A4";

        /// <summary>
        /// The refusal for a coordinate the measurements exclude. Null when
        /// the measured state does not exclude a write.
        /// </summary>
        public static TaskWriteRefusal? ByState(int version, string table, string column,
            TaskFieldMeasurement measured)
        {
            // The subject names the table, the column, the measured path and the version, so
            // refusals for different leaves can be told apart.
            var subject = table + "." + column + " (" + measured.Path + ") on " + TaskCatalogText.At(version);
            switch (measured.State)
            {
                case TaskFieldState.Derived:
                    return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                        subject + " is filled by the reader from other bytes and the writer does not take it "
                        + "from this member (" + Sentence(measured.Detail) + "). "
                        + "Change the value it is derived from.");
                case TaskFieldState.Count:
                    return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                        subject + " is a count or presence gate: it changes only together with its collection, "
                        + "by a structural edit (package A4), never as a number on its own.");
                case TaskFieldState.Absent:
                    // An absent state passes no first version, so that refusal stops at naming the
                    // layout.
                    return Absent(version, table, column, null);
                // Every other state leaves the write to the caller's own checks.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The column the target version's layout does not carry at all. It
        /// names the version the datum first exists at whenever the caller
        /// passes one, rather than stopping at "not in this version".
        /// </summary>
        public static TaskWriteRefusal Absent(int version, string table, string column, int? firstVersion)
        {
            var subject = table + "." + column + " does not exist in the " + TaskCatalogText.At(version)
                + " layout, so there is nothing to write.";
            // The clause is added only when a first version is passed, and it is worded by
            // AbsentReason.
            if (firstVersion != null)
                subject += " It " + TaskFieldFirstVersions.AbsentReason(version, firstVersion.Value) + ".";
            return new TaskWriteRefusal("FIELD_ABSENT", PrisarenErrorCode.NotFound,
                subject + " List the columns of the loaded version with prisaren_describe_schema(table='"
                + table + "').");
        }

        /// <summary>
        /// The writer's refusal for a quest whose record is opaque: only its
        /// id and probed name are decoded, so it has no rows to write.
        /// </summary>
        public static TaskWriteRefusal Opaque(int questId, string table)
        {
            return new TaskWriteRefusal("FIELD_OPAQUE", PrisarenErrorCode.DerivedField,
                "Quest " + questId.ToString(CultureInfo.InvariantCulture) + " is an opaque record: only its id "
                + "and probed name are decoded, it has no rows in " + table + ", and no field of it can be "
                + "written until the parser decodes the record.");
        }

        /// <summary>
        /// The writer's refusal for a record whose fixed part did not end
        /// where the layout says it should: the parser realigned the cursor,
        /// the record is saved back byte for byte, and the fields the decoded
        /// table names do not sit where the layout declares them, so a write
        /// could land on other bytes.
        /// </summary>
        public static TaskWriteRefusal Realigned(int version, int questId, string table)
        {
            return new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.DerivedField,
                "Quest " + questId.ToString(CultureInfo.InvariantCulture) + " is a record the parser realigned while "
                + "loading (" + TaskCatalogText.At(version) + "): the fixed part of the record is not the "
                + "length the layout gives it, so the decoded fields of " + table + " do not sit where the "
                + "layout declares them and a write could land on other bytes. The record is saved back byte "
                + "for byte, but no field of it is written until the parser decodes it without realignment.");
        }

        /// <summary>
        /// The identity the rows were decoded under. Changing
        /// <c>quest_id</c> re-encrypts the quest's name, description and
        /// dialogue and is not a scalar write. <c>quest_name</c> is a copy of
        /// the quest's name and <c>active</c> is computed from the quest's
        /// award type; any other identity column is the row's position.
        /// </summary>
        public static TaskWriteRefusal Identity(string table, string column)
        {
            // The identity columns are compared without regard to case; any other name is taken as
            // a position column.
            if (string.Equals(column, "quest_id", StringComparison.OrdinalIgnoreCase))
                return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                    table + ".quest_id identifies the row. Changing a quest id re-encrypts the quest's name, "
                    + "description and dialogue and is not a scalar write (package A5).");
            if (string.Equals(column, "quest_name", StringComparison.OrdinalIgnoreCase))
                return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                    table + ".quest_name is a copy of the quest's name. Write the name on the tasks table or "
                    + "on task_texts.name.");
            if (string.Equals(column, "active", StringComparison.OrdinalIgnoreCase))
                return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                    table + ".active is computed from the quest's award type "
                    + "(m_ulAwardType_S/_F); it is not stored on the award block. The award type "
                    + "is a quest-level field (package A5).");
            return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                table + "." + column + " is part of the row's position inside the quest. "
                + "A position changes only by adding, removing or reordering entries (package A4).");
        }

        /// <summary>
        /// The refusal for a listing column that repeats the enclosing entry
        /// rather than being a field of it. There is no second place to write
        /// the same number, and writing one of the pair would leave the save
        /// disagreeing with itself.
        /// </summary>
        public static TaskWriteRefusal Copy(string table, string column, string sourceTable, string sourceColumn)
        {
            return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                table + "." + column + " repeats " + sourceTable + "." + sourceColumn
                + " of the enclosing entry on every row. Write " + sourceTable + "." + sourceColumn
                + " once instead.");
        }

        /// <summary>
        /// The refusal for a write aimed at a section the award block does
        /// not have: the writer would drop the value and the column would
        /// read 0 there, so nothing is changed.
        /// </summary>
        public static TaskWriteRefusal NotStoredHere(int version, string table, string column, int questId,
            string awardPath, string? collectionTable)
        {
            // With no collection table the column heads its own section; with one it lives in the
            // section that holds those entries.
            var holds = collectionTable == null
                ? "the section of the award block it heads"
                : "the section of the award block that holds its " + collectionTable + " entries";
            return new TaskWriteRefusal("WRITER_UNSAFE", PrisarenErrorCode.DerivedField,
                table + "." + column + " is stored on " + TaskCatalogText.At(version) + " only inside " + holds + ". "
                + "Block " + awardPath + " of quest " + questId.ToString(CultureInfo.InvariantCulture)
                + " has no such section, so the writer drops the value and the column reads 0 there. "
                + "Nothing was changed. "
                + (collectionTable == null ? "Add an entry to that collection" : "Add an entry to " + collectionTable)
                + " first (structural edit, package A4), then write this column."
            );
        }

        /// <summary>The refusal for an addressing path the mutator's table does not contain.</summary>
        public static TaskWriteRefusal Excluded(string table, string name, TaskFieldExclusion exclusion)
        {
            // The exclusion's reason is placed after the colon as written.
            return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.DerivedField,
                "'" + name + "' (" + exclusion.Owner + "." + exclusion.Member + ") is not a writable field of " + table + ": "
                + exclusion.Reason);
        }
        /// <summary>
        /// The refusal for a text member: scalar writes cover numbers and
        /// flags only, so a fixed-width text buffer is not written.
        /// </summary>
        public static TaskWriteRefusal Text(int version, string table, string column)
        {
            return new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.DerivedField,
                table + "." + column + " is text in a fixed-width buffer. Scalar writes cover numbers and "
                + "flags only, so no write of it is served on " + TaskCatalogText.At(version) + ".");
        }

        private static string Sentence(string detail)
        {
            // The detail is placed inside a sentence of the refusal, so its
            // own trailing period is dropped rather than a double stop left
            // in the middle of it.
            return string.IsNullOrEmpty(detail) ? "no detail was recorded" : detail!.TrimEnd('.', ' ');
        }
    }
}
