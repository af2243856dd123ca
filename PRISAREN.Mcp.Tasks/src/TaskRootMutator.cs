/*
 * Resolves, checks and carries out writes to the scalar quest columns of the tasks table for one
 * game version, against the in-memory quest records that the version's binary parser produces. At
 * construction, Build maps every candidate member to a Target and registers its names and aliases,
 * and Refusal settles once whether each target may be written. Plan and Prepare work out the
 * changed values, prove them on detached parses through Verify, and stage them in a
 * TaskRootChangeSet so later statements of one transaction see earlier ones. ApplyRecord and Apply
 * write the live record, compare its bytes before and after, undo every member on failure, and
 * return inverse records that Revert replays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using PRISAREN.Mcp.Abstractions;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The quest columns served from the game's own field catalog of <c>ATaskTempl</c>.
    /// </summary>
    public sealed class TaskRootMutator
    {
        /// <summary>
        /// Table name used in every error message and in the Details map attached to refusals.
        /// </summary>
        private const string Table = "tasks";
        private const string QuestIdColumn = "quest_id";

        /// <summary>
        /// Member name whose stored bool is the opposite of its published 0/1 value; the Target
        /// constructor sets Inverted from it and ToStored flips it.
        /// </summary>
        private const string InvertedPath = "DiscardedTask";

        private readonly TaskRootSchema _schema;
        /// <summary>
        /// Every name a target answers to, without regard to case: column, schema aliases, member
        /// spelling, legacy aliases, quest_id, and the names of excluded members. Name keeps the
        /// first target registered for each name.
        /// </summary>
        private readonly Dictionary<string, Target> _byName;
        /// <summary>
        /// Only the targets built from the version's candidate members, in build order;
        /// refusal-only targets for excluded members are reachable by name through _byName but are
        /// not in this list.
        /// </summary>
        private readonly List<Target> _targets;

        /// <summary>
        /// The writer of the quest catalog of <paramref name="version"/>.
        /// It holds no state of a game after it is built.
        /// </summary>
        internal TaskRootMutator(int version)
            : this(version, TaskRootSchema.For(version), TaskRootEvidence.Projectable(version)) { }

        /// <summary>
        /// Builds all targets eagerly, so after construction the instance is only read. Overrides,
        /// keyed by member name, replace the version evidence for those members.
        /// </summary>
        internal TaskRootMutator(
            int version,
            TaskRootSchema schema,
            TaskRootVersionEvidence evidence,
            IReadOnlyDictionary<string, TaskRootFieldEvidence> overrides = null)
        {
            Version = version;
            _schema = schema;
            _byName = new Dictionary<string, Target>(StringComparer.OrdinalIgnoreCase);
            _targets = new List<Target>();
            Build(evidence, overrides);
        }

        /// <summary>
        /// One mutator per version, shared through the static Cache; GetOrAdd may run the factory
        /// more than once under contention but returns a single stored instance.
        /// </summary>
        public static TaskRootMutator For(int version) => Cache.GetOrAdd(version, v => new TaskRootMutator(v));

        public int Version { get; }
        public bool IsAvailable => _schema.IsAvailable;
        public string UnavailableReason => _schema.UnavailableReason;

        /// <summary>
        /// Every column that can ever be addressed, owned or refused, so that the name of a refused
        /// column is answered with its reason instead of being omitted.
        /// </summary>
        public IReadOnlyList<TaskRootWriteColumn> Columns
        {
            get
            {
                // A new list is built on each call, so callers may keep or change it freely.
                var result = new List<TaskRootWriteColumn>(_targets.Count);
                foreach (var target in _targets)
                {
                    // The route kind is decided by the canonical column alone, the same test Route
                    // applies once an alias has been resolved.
                    result.Add(new TaskRootWriteColumn(
                        target.Column,
                        target.Member.Name,
                        target.Field != null,
                        target.Evidence?.State,
                        target.Refusal,
                        TaskRootWriteRules.LegacyOwned.ContainsKey(target.Column) ? TaskRootWriteRouteKind.Legacy : TaskRootWriteRouteKind.Catalog,
                        target.Packed));
                }
                return result;
            }
        }

        public TaskRootWriteRoute Route(string column)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }
            // A legacy-owned name wins even when no target is found: the route then carries the
            // name as given, and replaced comes from the legacy rules.
            if (TaskRootWriteRules.LegacyOwned.TryGetValue(column, out var replaced))
            {
                var legacy = Find(column);
                return new TaskRootWriteRoute(TaskRootWriteRouteKind.Legacy, legacy?.Column ?? column, replaced);
            }

            // An alias resolves to its target here, so the second legacy check below runs against
            // the canonical column, e.g. a legacy alias of a catalog column still routes Legacy.
            var target = Find(column);
            if (target == null)
            {
                return new TaskRootWriteRoute(TaskRootWriteRouteKind.None, null, null);
            }
            return TaskRootWriteRules.LegacyOwned.TryGetValue(target.Column, out replaced)
                ? new TaskRootWriteRoute(TaskRootWriteRouteKind.Legacy, target.Column, replaced)
                : new TaskRootWriteRoute(TaskRootWriteRouteKind.Catalog, target.Column);
        }

        /// <summary>
        /// Route ignores refusals, so a refused catalog column is still handled here; Plan then
        /// throws its refusal through Require instead of dropping it silently.
        /// </summary>
        public bool Handles(string column) => column != null && Route(column).Kind == TaskRootWriteRouteKind.Catalog;

        /// <summary>
        /// Returns null for null or unknown names, Supported when the target has no refusal, and
        /// the refusal's capability otherwise.
        /// </summary>
        public PrisarenCapability WriteCapability(string column) =>
            (column == null ? null : Find(column)) is { } target
                ? target.Refusal?.ToCapability() ?? PrisarenCapability.Supported : null;

        /// <summary>
        /// The stored table of <paramref name="extension"/> with the appended columns of this
        /// catalog carrying their write capability.
        /// </summary>
        /// <remarks>
        /// Each appended column is matched to its catalog target <b>by name</b>, not by position.
        /// </remarks>
        public PrisarenTable PublishWrites(TaskRootExtension extension)
        {
            if (extension == null)
            {
                throw new ArgumentNullException(nameof(extension));
            }
            if (extension.Schema.Version != Version)
            {
                throw new ArgumentException("The extension belongs to another tasks version.", nameof(extension));
            }

            // Only the columns the extension appended are rewritten; its stored columns pass
            // through unchanged even when a target shares their name.
            var appended = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in extension.Appended)
            {
                appended.Add(field.Column);
            }

            var columns = new List<PrisarenColumn>(extension.Table.Columns.Count);
            foreach (var column in extension.Table.Columns)
            {
                // Matching goes through _byName, so an appended column also matches a target
                // registered under one of its aliases.
                var target = appended.Contains(column.Name) ? Find(column.Name) : null;
                if (target == null)
                {
                    columns.Add(column);
                    continue;
                }

                // Writability and capability both come from the refusal alone; every other
                // property of the stored column is copied as it stands.
                var capability = target.Refusal?.ToCapability() ?? PrisarenCapability.Supported;
                columns.Add(new PrisarenColumn(
                    column.Name,
                    column.Kind,
                    column.PhysicalType,
                    column.SemanticType,
                    target.Refusal == null,
                    column.Readable,
                    column.PhysicalLength,
                    column.Nullable,
                    null,
                    column.DefaultValue,
                    capability,
                    column.Encoding,
                    column.Reference,
                    column.DeclaredChoices,
                    column.LoadDerived,
                    column.CoveredBy,
                    column.InsertRole).WithLabels(column.Labels).WithAliases(column.Aliases));
            }
            return extension.Table.WithColumns(columns);
        }

        public TaskRootWritePlan Plan(
            ATaskTempl quest,
            IReadOnlyList<PrisarenFieldValue> values,
            IReadOnlyList<PrisarenFieldValue> currentValues = null,
            TaskRootChangeSet plan = null)
        {
            if (quest == null)
            {
                throw new ArgumentNullException(nameof(quest));
            }
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            // Opaque records are refused before any value is converted.
            Gate(quest);

            // Edits staged by earlier statements of the same change set for this quest, empty when
            // planning alone.
            var staged = plan == null ? Array.Empty<Edit>() : plan.For(quest.m_ID);

            var edits = new List<Edit>(values.Count);
            var writes = new List<PrisarenPreparedWrite>(values.Count);
            // Duplicates are found by Target, so two aliases of one column in a single write are
            // rejected together with repeated names.
            var assigned = new HashSet<Target>();
            for (var i = 0; i < values.Count; i++)
            {
                var target = Require(values[i].Column);
                if (!assigned.Add(target))
                {
                    // The message adds the alias clause only when the name given differs from the
                    // canonical column.
                    throw Invalid(target.Column, $"Column '{target.Column}' of {Table} is assigned more than once in one write" +
                        (string.Equals(target.Column, values[i].Column, StringComparison.OrdinalIgnoreCase) ? "." : $" ('{values[i].Column}' is another name of it)."));
                }

                // Conversion and range checks run before the old value is looked up, so a bad
                // value fails even when it would be unchanged.
                var stored = ToStored(quest.m_ID, target, values[i].Value, out var physical);
                // The old value comes first from the read side's current values, then from the
                // latest staged edit, then from the live record; e.g. a column set to 5 by an
                // earlier statement compares against 5, not the on-disk value.
                var old = Current(currentValues, target) ?? (StagedValue(staged, target) ?? target.Read(quest));
                // A null old value means the member does not exist in this record, which is
                // refused rather than written.
                if (old.IsNull)
                {
                    throw TaskRootWriteRules.NotInRecord(quest.m_ID, target.Column, target.Member.Name).ToException(Table, target.Column);
                }

                // Every assigned column becomes an edit, changed or not, so Verify serializes the
                // full assignment; only changed values become writes.
                edits.Add(new Edit(target, stored, physical));
                if (!physical.Equals(old))
                {
                    writes.Add(new PrisarenPreparedWrite(target.Column, old, physical, physical));
                }
            }

            // A write that changes nothing skips verification and staging and returns an empty
            // plan.
            if (writes.Count > 0)
            {
                // The live record's bytes feed both detached parses in Verify; the first edit's
                // target only labels any error raised.
                Verify(quest, staged, edits, Serialize(quest, edits[0].Target));
                // Staging happens only after verification succeeds, so a failed statement leaves
                // the change set as it was.
                plan?.Stage(quest.m_ID, edits);
            }
            return new TaskRootWritePlan(quest.m_ID, writes);
        }

        /// <summary>
        /// The catalog-owned subset of a quest UPDATE with this row's stable physical locator.
        /// </summary>
        public PrisarenPreparation Prepare(
            TaskRootChangeSet plan,
            ATaskTempl quest,
            PrisarenPrepareRequest request,
            long generation)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }
            if (quest == null)
            {
                throw new ArgumentNullException(nameof(quest));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // Only UPDATE is planned here; inserts and deletes are refused with no effects.
            if (request.Kind != PrisarenOperationKind.Update)
            {
                throw new PrisarenOperationException(new PrisarenError(
                    PrisarenErrorCode.WriterLimitation,
                    $"The quest field catalog plans UPDATE of tasks only; a {request.Kind} is " +
                    "planned by the owner of the document.",
                    Details(null), null, PrisarenEffects.None));
            }

            // Without a locator the row cannot be tied to a quest, so the request is reported
            // stale rather than invalid.
            var locator = request.Locator ?? throw Stale(
                "An UPDATE of tasks needs the row's locator.");
            if (request.TargetIsPlanLocal)
            {
                throw Stale(
                    "The quest was created by this plan and is not in the document yet; " +
                    "its fields are set by the statement that creates it.");
            }
            // The locator's quest_id has to match the resolved record before any value is planned.
            RequireQuest(quest, locator);

            // Columns not routed to this catalog are left out silently here, since other owners
            // handle them in the same UPDATE.
            var values = new List<PrisarenFieldValue>(request.Values.Count);
            foreach (var value in request.Values)
            {
                if (Handles(value.Column))
                {
                    values.Add(value);
                }
            }

            // Passing the change set lets this statement see the edits of earlier statements and
            // stage its own for later ones.
            var write = Plan(quest, values, request.CurrentValues, plan);
            // The locator carries the caller's generation; its keys and guard are kept.
            return new PrisarenPreparation(Stamp(locator, generation), write.Writes);
        }

        /// <summary>
        /// Applies the catalog-owned writes of an already validated record rewrite to the supplied
        /// quest store object.
        /// </summary>
        public TaskRootApplyReceipt ApplyRecord(
            TaskRootChangeSet changeSet,
            ATaskTempl quest,
            PrisarenPreparedRecord record,
            long generation)
        {
            if (changeSet == null)
            {
                throw new ArgumentNullException(nameof(changeSet));
            }
            if (quest == null)
            {
                throw new ArgumentNullException(nameof(quest));
            }
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            // Only UPDATE records are applied; anything else throws before the quest is touched.
            if (record.Kind != PrisarenOperationKind.Update)
            {
                throw new PrisarenOperationException(
                    PrisarenErrorCode.WriterLimitation,
                    $"A {record.Kind} record of {Table} is not applied by the quest field catalog.");
            }
            RequireQuest(quest, record.Locator);

            // Writes owned by other routes are dropped so the same record can be handed to every
            // owner.
            var writes = new List<PrisarenPreparedWrite>(record.Writes.Count);
            foreach (var write in record.Writes)
            {
                if (Handles(write.Column))
                {
                    writes.Add(write);
                }
            }

            var locator = Stamp(record.Locator, generation);
            // requireBefore makes each column hold the prepared old value, so a quest changed
            // since the preview is refused as stale.
            var applied = Apply(quest, writes, requireBefore: true);

            var inverse = new List<PrisarenPreparedWrite>(applied.Count);
            foreach (var write in applied)
            {
                // Each inverse swaps old and new: it expects the applied value and restores the
                // previous one, e.g. 3→7 becomes 7→3.
                inverse.Add(new PrisarenPreparedWrite(write.Column, write.PhysicalNewValue, write.OldValue, write.OldValue));
            }

            var inverses = new List<PrisarenPreparedRecord>();
            // A record with no applied writes yields no inverse record at all.
            if (inverse.Count > 0)
            {
                inverses.Add(new PrisarenPreparedRecord(locator, PrisarenOperationKind.Update, inverse));
            }
            return new TaskRootApplyReceipt(locator, applied, inverses);
        }

        public IReadOnlyList<PrisarenPreparedWrite> Apply(ATaskTempl quest, IReadOnlyList<PrisarenPreparedWrite> writes) =>
            Apply(quest, writes, requireBefore: false);

        public void Revert(ATaskTempl quest, TaskRootApplyReceipt receipt, long generation)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }
            foreach (var inverse in receipt.Inverse)
            {
                // Each inverse goes through ApplyRecord with a fresh change set, so the quest must
                // still hold the values the forward write left or the revert is refused as stale.
                ApplyRecord(new TaskRootChangeSet(), quest, inverse, generation);
            }
        }

        private IReadOnlyList<PrisarenPreparedWrite> Apply(
            ATaskTempl quest,
            IReadOnlyList<PrisarenPreparedWrite> writes,
            bool requireBefore)
        {
            if (quest == null)
            {
                throw new ArgumentNullException(nameof(quest));
            }
            if (writes == null)
            {
                throw new ArgumentNullException(nameof(writes));
            }

            var applied = new List<PrisarenPreparedWrite>(writes.Count);
            // Nothing is gated or verified for an empty batch; an opaque record with no writes is
            // accepted.
            if (writes.Count == 0)
            {
                return applied;
            }

            Gate(quest);

            var edits = new List<Edit>(writes.Count);
            // All writes are converted and checked before the first member is touched, so a bad
            // entry leaves the record unchanged.
            for (var i = 0; i < writes.Count; i++)
            {
                var target = Require(writes[i].Column);
                // The physical form is recomputed and discarded; the prepared PhysicalNewValue is
                // what the edit carries.
                var stored = ToStored(quest.m_ID, target, writes[i].PhysicalNewValue, out _);
                var now = target.Read(quest);
                if (now.IsNull)
                {
                    throw TaskRootWriteRules.NotInRecord(quest.m_ID, target.Column, target.Member.Name).ToException(Table, target.Column);
                }

                // Only ApplyRecord asks for this check; the public Apply writes whatever the
                // record holds now.
                if (requireBefore && !now.Equals(writes[i].OldValue))
                {
                    throw Stale($"{Table}.{target.Column} of quest {quest.m_ID.ToString(CultureInfo.InvariantCulture)} holds " +
                        $"{now.ToString()}, but the write was prepared against {writes[i].OldValue.ToString()}. " +
                        "The quest changed after the preview; preview the change again.");
                }
                edits.Add(new Edit(target, stored, writes[i].PhysicalNewValue));
            }

            // The live bytes are captured before any write so they can be compared with the
            // serialization after it.
            var before = Serialize(quest, edits[0].Target);
            // Proves the edits on detached parses first; no staged edits apply, since the live
            // record already holds everything earlier applied.
            Verify(quest, Array.Empty<Edit>(), edits, before);

            // Boxed values read before each write, used to restore members in reverse order if
            // anything below throws.
            var saved = new List<KeyValuePair<Target, object>>(edits.Count);
            try
            {
                foreach (var edit in edits)
                {
                    // The read-side old value of this column, recorded in the applied write and
                    // later inverted by ApplyRecord.
                    var old = edit.Target.Read(quest);
                    // The boxed value at the member's own type, which the write delegate can take
                    // back unchanged on rollback.
                    saved.Add(new KeyValuePair<Target, object>(edit.Target, edit.Target.Stored(quest)));
                    edit.Target.Member.Write(quest, edit.Stored);
                    applied.Add(new PrisarenPreparedWrite(edit.Target.Column, old, edit.Physical, edit.Physical));
                }

                var after = Serialize(quest, edits[0].Target);
                // Only edits that changed their value may touch bytes; Changed pairs applied and
                // edits by index, which holds since one applied write is added per edit in order.
                var finding = CompareBytes(before, after, Changed(applied, edits));
                if (finding != null)
                {
                    throw Unsafe(edits[0].Target, quest.m_ID, $"the live quest record did not change the way its verified draft did: {finding}");
                }
            }
            catch (Exception)
            {
                // Restores in reverse order of writing, covering exactly the members written
                // before the failure, then rethrows the original exception.
                for (var i = saved.Count - 1; i >= 0; i--)
                {
                    saved[i].Key.Member.Write(quest, saved[i].Value);
                }
                throw;
            }
            return applied;
        }

        /// <summary>
        /// The edits whose applied write actually changed the value of their column.
        /// </summary>
        private static List<Edit> Changed(List<PrisarenPreparedWrite> applied, List<Edit> edits)
        {
            // Relies on applied and edits having the same length and order, as Apply builds them.
            var changed = new List<Edit>(edits.Count);
            for (var i = 0; i < edits.Count; i++)
            {
                if (!applied[i].OldValue.Equals(applied[i].PhysicalNewValue))
                {
                    changed.Add(edits[i]);
                }
            }
            return changed;
        }

        /// <summary>
        /// Case-insensitive lookup through every registered name; returns null for unknown names.
        /// </summary>
        private Target Find(string column) => _byName.TryGetValue(column, out var target) ? target : null;

        private Target Require(string column)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }
            // Unknown names are reported with the version and the schema-listing hint.
            if (Find(column) is not { } target)
            {
                throw new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.UnknownColumn,
                    $"Table '{Table}' has no quest field '{column}' on {TaskCatalogText.At(Version)}. " +
                    "List its columns with prisaren_describe_schema(table='tasks').", Details(column), null, PrisarenEffects.None));
            }
            // A known but refused column throws its own refusal, such as identity, tree link or
            // absent in this version.
            if (target.Refusal != null)
            {
                throw target.Refusal.ToException(Table, target.Column);
            }
            return target;
        }

        private void Build(TaskRootVersionEvidence evidence, IReadOnlyDictionary<string, TaskRootFieldEvidence> overrides)
        {
            // Names of members that link quests into the tree; writing them is refused as
            // structural.
            var structural = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in TaskRootInventory.TreeEdgeColumns)
            {
                structural.Add(member.Name);
            }

            // When the schema is unavailable or the evidence is missing or blocked, every target
            // gets null evidence and Refusal falls through to the field and write checks.
            var projectable = _schema.IsAvailable && evidence != null && evidence.BlockedReason == null;
            // Schema fields and withheld fields are indexed so each candidate member finds its
            // published column if it has one.
            var fieldByMember = new Dictionary<string, TaskRootField>(StringComparer.Ordinal);
            foreach (var field in _schema.Fields)
            {
                fieldByMember[field.Member.Name] = field;
            }
            var withheldByKey = new Dictionary<string, TaskRootWithheldField>(StringComparer.Ordinal);
            foreach (var withheld in _schema.Withheld)
            {
                withheldByKey[withheld.Key] = withheld;
            }

            foreach (var member in TaskRootSchema.Candidates(Version))
            {
                fieldByMember.TryGetValue(member.Name, out var field);
                var key = "ATaskTempl." + member.Name;
                // Column choice: the schema field's column, else the withheld field's column, else
                // a name derived from the qualified member key.
                var column = field != null ? field.Column
                    : withheldByKey.TryGetValue(key, out var withheld) ? withheld.Column
                    : TaskFieldNaming.SqlName(key);
                // A member with no column name gets no target and no names.
                if (column == null)
                {
                    continue;
                }

                TaskRootFieldEvidence fieldEvidence = null;
                if (projectable)
                {
                    // An override for the member replaces what the version evidence says about its
                    // path.
                    if (overrides == null || !overrides.TryGetValue(member.Name, out fieldEvidence))
                    {
                        fieldEvidence = evidence.Find(member.Path);
                    }
                }

                // The two identity member names are treated as structural and refused first in
                // Refusal.
                var isIdentity = member.Name == "m_ID" || member.Name == "ID";
                var target = new Target(column, member, field, fieldEvidence,
                    structural: isIdentity || structural.Contains(member.Name));
                // The refusal is decided once here; Refusal may also set range, packed or mirror
                // data on the target.
                target.Refusal = Refusal(target, isIdentity, structural.Contains(member.Name));

                _targets.Add(target);
                // Registration order decides conflicts, since Name keeps the first target: the
                // column, then schema aliases, member spelling, legacy aliases and quest_id.
                Name(column, target);
                if (field != null)
                {
                    foreach (var alias in field.Definition.Aliases)
                    {
                        Name(alias, target);
                    }
                }
                Name(TaskFieldAliases.MemberSpelling(member.Name), target);
                foreach (var legacy in TaskFieldAliases.Legacy)
                {
                    if (string.Equals(legacy.Table, Table, StringComparison.Ordinal) &&
                        string.Equals(legacy.Column, column, StringComparison.Ordinal))
                    {
                        Name(legacy.Alias, target);
                    }
                }
                // Only the m_ID member also answers to quest_id, the name locators use.
                if (isIdentity && member.Name == "m_ID")
                {
                    Name(QuestIdColumn, target);
                }
            }

            // Native tasks columns, used below so a derived name of an excluded member never
            // claims one of them.
            var owned = new HashSet<string>(TaskRootCatalog.NativeTasksColumns, StringComparer.OrdinalIgnoreCase);
            foreach (var exclusion in TaskFieldExclusions.All)
            {
                // Exclusions of the two record owners apply; a BelowVersion of 0 applies to every
                // version, otherwise only to versions below it.
                if (exclusion.Owner == "ATaskTempl" || exclusion.Owner == "ATaskTemplFixedData")
                {
                    if (exclusion.BelowVersion == 0 || Version < exclusion.BelowVersion)
                    {
                        // A refusal-only target with no member: Name registers it, but it never
                        // joins _targets, so it is answered by name without being listed.
                        var target = new Target(exclusion.Member, null, null, null, structural: true)
                        {
                            Refusal = TaskWriteRules.Excluded(Table, exclusion.Member, exclusion)
                        };
                        Name(exclusion.Member, target);
                        var derived = TaskFieldNaming.Derive(exclusion.Member);
                        if (!owned.Contains(derived))
                        {
                            Name(derived, target);
                        }
                    }
                }
            }
        }

        private void Name(string name, Target target)
        {
            // Null and empty names are ignored, and an already-registered name keeps its first
            // target.
            if (!string.IsNullOrEmpty(name) && !_byName.ContainsKey(name))
            {
                _byName.Add(name, target);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: identity, tree link,
        /// never-writable, absent, derived or count state, no published field, no write delegate. A
        /// null result means the column is writable.
        /// </summary>
        private TaskWriteRefusal Refusal(Target target, bool identity, bool edge)
        {
            var column = target.Column;
            var member = target.Member;
            if (identity)
            {
                return TaskRootWriteRules.Identity(column);
            }
            if (edge)
            {
                return TaskRootWriteRules.TreeLink(column, member.Name);
            }

            // A member can be refused by name regardless of its evidence.
            var reason = TaskRootWriteRules.NeverWritableReason(member.Name);
            if (reason != null)
            {
                return TaskRootWriteRules.Never(column, member.Name, reason);
            }

            var evidence = target.Evidence;
            if (evidence != null && evidence.State == TaskFieldState.Absent)
            {
                // The first version that has the column is looked up in the root table, then the
                // shared field table, for the message.
                var introduced = TaskRootFirstVersions.Resolve(column) ?? TaskFieldFirstVersions.Resolve(Table, column);
                return TaskWriteRules.Absent(Version, Table, column, introduced?.FirstVersion);
            }

            if (evidence != null)
            {
                switch (evidence.State)
                {
                    // A narrow field is writable but gets a range; ToStored enforces it and Verify
                    // maps writer rejections to it.
                    case TaskFieldState.Narrow when TaskRootWriteRules.TryNarrowRange(
                        evidence.Detail, out var minimum, out var maximum, out var storedAs):
                        target.HasRange = true;
                        target.Minimum = minimum;
                        target.Maximum = maximum;
                        target.StoredAs = storedAs;
                        break;
                    case TaskFieldState.Alias:
                        // Both flags start true only when there are other paths, then each path
                        // must pass its test; e.g. others ["CombinedSwitches"] sets bits, ["X[*]"]
                        // with X a collection sets mirrors.
                        var bits = evidence.Others.Count > 0;
                        var mirrors = evidence.Others.Count > 0;
                        foreach (var other in evidence.Others)
                        {
                            bits &= IsSwitchWord(other);
                            mirrors &= IsCollectionPath(other);
                        }
                        // Switch-word aliasing takes precedence over mirrors, and marks the target
                        // packed only when the member is a bool.
                        if (bits)
                        {
                            if (member.Type == typeof(bool))
                            {
                                target.Packed = true;
                            }
                        }
                        else if (mirrors)
                        {
                            // The mirrored paths let Verify accept a change there when it equals
                            // the written value.
                            foreach (var other in evidence.Others)
                            {
                                target.Mirrors.Add(other);
                            }
                        }
                        break;
                    // Derived and count members are refused by their state rule.
                    case TaskFieldState.Derived:
                    case TaskFieldState.Count:
                        return TaskRootWriteRules.ByState(Version, column, evidence);
                }
            }

            // A member with evidence but no published field is still refused, so only published
            // columns are written.
            if (target.Field == null)
            {
                return new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.WriterLimitation,
                    $"tasks.{column} ({member.Path}) is not a published column on {TaskCatalogText.At(Version)}, " +
                    "so no write of it is served.");
            }
            // A member with no write delegate cannot hold a new value in the record.
            if (member.Write == null)
            {
                return new TaskWriteRefusal("DERIVED_FIELD", PrisarenErrorCode.WriterLimitation,
                    $"tasks.{column} ({member.Path}) is a member the parser only reads: nothing assigns it on write, " +
                    "so no value given here would reach the file.");
            }
            return null;
        }

        /// <summary>
        /// Matches the packed switch word path with or without the collection marker.
        /// </summary>
        private static bool IsSwitchWord(string path) => path == "CombinedSwitches[*]" || path == "CombinedSwitches";

        private static bool IsCollectionPath(string path)
        {
            // A marker at index 0 has no stem and a missing marker gives -1; both mean no
            // collection.
            var index = path.IndexOf("[*]", StringComparison.Ordinal);
            if (index <= 0)
            {
                return false;
            }
            var stem = TaskRootInventory.Classify(path.Substring(0, index));
            return stem != null && stem.Class == TaskRootMemberClass.Collection;
        }

        private void Gate(ATaskTempl quest)
        {
            // Opaque records are refused before any conversion or read.
            if (quest.IsOpaqueRecord)
            {
                throw TaskWriteRules.Opaque(quest.m_ID, Table).ToException(Table);
            }
        }

        /// <summary>
        /// The locator of a row of <c>tasks</c> identifies the quest by <c>quest_id</c>; the
        /// runtime record resolved for it has to be that same quest.
        /// </summary>
        private static void RequireQuest(ATaskTempl quest, PrisarenRecordLocator locator)
        {
            // Keys and values are walked together up to the shorter list; the first quest_id
            // column decides.
            for (var i = 0; i < locator.KeyColumns.Count && i < locator.KeyValues.Count; i++)
            {
                if (!string.Equals(locator.KeyColumns[i], QuestIdColumn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A non-integer key or one naming another quest is stale, e.g. a locator for quest
                // 12 applied to record 15.
                if (locator.KeyValues[i].Kind != PrisarenValueKind.Integer ||
                    locator.KeyValues[i].AsInt64 != quest.m_ID)
                {
                    throw Stale($"The row belongs to quest {locator.KeyValues[i].ToString()}, but the " +
                        $"record resolved for it is quest {quest.m_ID.ToString(CultureInfo.InvariantCulture)}.");
                }
                return;
            }
            // A locator with no quest_id key is refused as stale.
            throw Stale($"A row of {Table} is identified by '{QuestIdColumn}', which the locator does not carry.");
        }

        /// <summary>
        /// Copies the locator, replacing only the generation.
        /// </summary>
        private static PrisarenRecordLocator Stamp(PrisarenRecordLocator locator, long generation) =>
            new PrisarenRecordLocator(locator.DocumentId, locator.Table, locator.KeyColumns, locator.KeyValues,
                generation, locator.Guard);

        /// <summary>The physical value of the column before a prepare: the read side's resolution.</summary>
        private static PrisarenValue? Current(IReadOnlyList<PrisarenFieldValue> current, Target target)
        {
            // Matches only the canonical column name, without regard to case; the first match is
            // returned.
            if (current != null)
            {
                for (var i = 0; i < current.Count; i++)
                {
                    if (string.Equals(current[i].Column, target.Column, StringComparison.OrdinalIgnoreCase))
                    {
                        return current[i].Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The value of the column as an earlier statement of the same transaction leaves it,
        /// which is what an UPDATE sees there and not what is on disk.
        /// </summary>
        private static PrisarenValue? StagedValue(IReadOnlyList<Edit> staged, Target target)
        {
            // Scans from the end so the latest staged edit of the column wins; targets compare by
            // reference, which holds because one mutator builds them all.
            for (var i = staged.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(staged[i].Target, target))
                {
                    return staged[i].Physical;
                }
            }
            return null;
        }

        /// <summary>
        /// The stored form of the field member and its physical form.
        /// </summary>
        private object ToStored(int questId, Target target, PrisarenValue value, out PrisarenValue physical)
        {
            // The inverted member accepts only boolean or integer 0/1 and stores the opposite: 1
            // is stored as false, 0 as true, while the physical value stays the number given.
            if (target.Inverted)
            {
                long bit;
                // A boolean true counts as 1.
                if (value.Kind == PrisarenValueKind.Boolean)
                {
                    bit = value.AsBool ? 1 : 0;
                }
                else if (value.Kind == PrisarenValueKind.Integer && (value.AsInt64 == 0 || value.AsInt64 == 1))
                {
                    bit = value.AsInt64;
                }
                else
                {
                    throw Invalid(target.Column, $"Column '{target.Column}' of {Table} accepts only 0 or 1; " +
                        $"the value supplied is {value.Kind} {value.ToString()}.");
                }
                physical = PrisarenValue.FromInt64(bit);
                return bit == 0;
            }

            // All other members go through the shared task field conversion, addressed by quest,
            // table, column and member.
            var address = new TaskFieldAddress(questId, Table, target.Column, string.Empty,
                null, null, null, null, target.Member.Name, target.Member.Type, false, false);
            var stored = TaskGraphMutator.ToStored(Version, address, value, out physical);
            // The range applies only to integer physical values; e.g. a range of 0 to 255 refuses
            // 300 before any serialization.
            if (target.HasRange && physical.Kind == PrisarenValueKind.Integer &&
                (physical.AsInt64 < target.Minimum || physical.AsInt64 > target.Maximum))
            {
                throw Invalid(target.Column, RangeText(target, physical));
            }
            return stored;
        }

        private string RangeText(Target target, PrisarenValue physical) =>
            $"Column '{target.Column}' of {Table} is stored on {TaskCatalogText.At(Version)} as {target.StoredAs} and accepts " +
            $"{target.Minimum.ToString(CultureInfo.InvariantCulture)} to {target.Maximum.ToString(CultureInfo.InvariantCulture)}; " +
            $"the value supplied is {physical.ToString()}.";

        /// <summary>
        /// Applies the staged edits of the same transaction and the new edits to detached parses
        /// of the record, and requires the edited record to read back with the written values and
        /// to differ from the staged one only in the written fields.
        /// </summary>
        private void Verify(ATaskTempl quest, IReadOnlyList<Edit> staged, List<Edit> edits, byte[] live)
        {
            // The first edit's target labels every verification failure not tied to one column.
            var target = edits[0].Target;
            var questId = quest.m_ID;

            // Two parses of the same bytes are independent objects.
            ATaskTempl mutated;
            // mutated receives only the staged edits and changed the staged plus the new ones, so
            // their comparison isolates this statement.
            ATaskTempl changed;
            try
            {
                mutated = Parse(live, quest);
                changed = Parse(live, quest);
            }
            catch (Exception exception) when (exception is not PrisarenOperationException)
            {
                throw new TaskWriteRefusal("FIELD_WRITE_UNPROVEN", PrisarenErrorCode.WriterLimitation,
                    $"The write of {Where(target, questId)} fails verification: the quest record does not read " +
                    $"back from its own serialization on {TaskCatalogText.At(Version)} " +
                    $"({exception.GetType().Name}: {exception.Message}), so no edit of it can be verified. " +
                    "Nothing was changed.").ToException(Table, target.Column);
            }

            // Staged edits go into both copies, so neither copy sees the on-disk values of columns
            // an earlier statement set.
            foreach (var edit in staged)
            {
                edit.Target.Member.Write(mutated, edit.Stored);
                edit.Target.Member.Write(changed, edit.Stored);
            }
            foreach (var edit in edits)
            {
                edit.Target.Member.Write(changed, edit.Stored);
            }

            byte[] changedBytes;
            try
            {
                // A writer failure here means the edited record cannot be emitted at all.
                changedBytes = Serialize(changed, target);
            }
            catch (Exception exception)
            {
                // A narrow column rejected by the writer is reported as the field's range rather
                // than as a writer that cannot serialize.
                if (exception is PrisarenOperationException)
                {
                    // The last narrow edit in the list is reported when several are present.
                    Edit narrow = null;
                    foreach (var edit in edits)
                    {
                        if (edit.Target.Evidence?.State == TaskFieldState.Narrow)
                        {
                            narrow = edit;
                        }
                    }
                    if (narrow != null)
                    {
                        throw Invalid(narrow.Target.Column,
                            $"Column '{narrow.Target.Column}' of {Table} is stored narrower than its type on " +
                            $"{TaskCatalogText.At(Version)} ({TaskRootWriteRules.Sentence(narrow.Target.Evidence.Detail)}). " +
                            $"The writer rejects {narrow.Physical.ToString()}: the value is outside the range this version stores.");
                    }
                }
                // Any other writer failure, including an operation exception with no narrow edit,
                // is reported as unsafe.
                throw Unsafe(target, questId, $"the writer rejects the edited record: {exception.Message}");
            }
            // The serialization of the staged-only copy, the baseline the final byte comparison
            // uses.
            var written = Serialize(mutated, target);

            ATaskTempl reparsed;
            // Without staged edits, mutated was parsed from the live bytes and serves as its own
            // reparse.
            ATaskTempl reparsedStaged = mutated;
            try
            {
                reparsed = Parse(changedBytes, changed);
                // Reparsing the staged copy is needed only when staged edits changed it from the
                // live bytes.
                if (staged.Count > 0)
                {
                    reparsedStaged = Parse(written, mutated);
                }
            }
            catch (Exception exception) when (exception is not PrisarenOperationException)
            {
                throw Unsafe(target, questId, $"the edited record does not read back ({exception.GetType().Name}: {exception.Message})");
            }

            var changedNow = new List<Edit>(edits.Count);
            var packed = 0;
            // packed counts packed flags that changed against the staged copy; Verify later
            // compares it with the switch-word bits that flipped.
            for (var i = 0; i < edits.Count; i++)
            {
                var current = edits[i].Target.Read(reparsed);
                if (!current.Equals(edits[i].Physical))
                {
                    // A conditional member that does not read back sits under a gate, such as a
                    // count or parent member, that is closed in this record.
                    if (edits[i].Target.Evidence is { Conditional: true })
                    {
                        throw TaskRootWriteRules.GateClosed(Version, questId, edits[i].Target.Column,
                            edits[i].Target.Member.Name, GateOf(edits[i].Target))
                            .ToException(Table, edits[i].Target.Column);
                    }
                    // A packed flag that does not read back has no bit in the switch word this
                    // version writes.
                    if (edits[i].Target.Packed)
                    {
                        throw Unsafe(edits[i].Target, questId,
                            "the flag has no bit in the packed switch word the writer emits for this version: " +
                            $"the writer drops it and the column reads back as {current.ToString()} instead of {edits[i].Physical.ToString()}");
                    }
                    throw Unsafe(edits[i].Target, questId,
                        $"tasks.{edits[i].Target.Column} reads back as {current.ToString()} instead of {edits[i].Physical.ToString()}");
                }

                // The same column in the copy that carries only the staged edits.
                var inPlan = edits[i].Target.Read(reparsedStaged);
                // Only edits that differ from the staged copy count as changed now; a value that
                // repeats a staged one adds no difference.
                if (!inPlan.Equals(edits[i].Physical))
                {
                    changedNow.Add(edits[i]);
                    if (edits[i].Target.Packed)
                    {
                        packed++;
                    }
                }
            }

            // Differences between the two reparsed images, staged-only versus staged-plus-new.
            var imageDifferences = TaskRootImage.Diff(reparsedStaged, reparsed, 64, out _);
            var mask = 0;
            foreach (var difference in imageDifferences)
            {
                // A difference on the path of a written member is expected.
                if (Written(changedNow, difference))
                {
                    continue;
                }
                // A change of the switch word is counted bit by bit against the packed flags written.
                if (IsSwitchWord(difference.Norm) && packed > 0)
                {
                    // The XOR of the word before and after gives the flipped bits, e.g. 5 then 7
                    // flips one bit, matching one packed flag.
                    mask += TaskRootBytes.PopCount(Convert.ToInt32(difference.Before, CultureInfo.InvariantCulture) ^
                                                   Convert.ToInt32(difference.After, CultureInfo.InvariantCulture));
                    continue;
                }
                // A change of a mirrored collection path is accepted only when its new value
                // equals the written stored value.
                if (Mirrored(changedNow, difference))
                {
                    continue;
                }
                // Any other difference means the writer changed something not asked for.
                throw Unsafe(target, questId, $"{difference} although it was not written");
            }
            // Exactly one flipped bit per packed flag written; this also fails when packed flags
            // changed but the word did not.
            if (mask != packed)
            {
                throw Unsafe(target, questId,
                    $"{mask.ToString(CultureInfo.InvariantCulture)} bit(s) of the packed switch word changed for " +
                    $"{packed.ToString(CultureInfo.InvariantCulture)} written flag(s); every written flag is exactly one bit and no other bit may change");
            }

            // Last, the raw bytes of the two serializations must differ only inside the changed
            // fields.
            var finding = CompareBytes(written, changedBytes, changedNow);
            if (finding != null)
            {
                throw Unsafe(target, questId, finding);
            }
        }

        private static bool Written(List<Edit> changed, TaskRootImageDifference difference)
        {
            foreach (var edit in changed)
            {
                // Written members are matched by exact member name against the difference path.
                if (string.Equals(edit.Target.Member.Name, difference.Path, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Mirrored(List<Edit> changed, TaskRootImageDifference difference)
        {
            foreach (var edit in changed)
            {
                // Equals compares the boxed stored value with the difference's after value.
                if (edit.Target.Mirrors.Contains(difference.Norm) &&
                    Equals(difference.After, edit.Stored))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The changed bytes of the serialized record, required to be exactly the changed fields
        /// of the edit and nothing else: no grown or shrunk record, and a changed value only
        /// inside the field it targets.
        /// </summary>
        private static string CompareBytes(byte[] before, byte[] after, List<Edit> changed)
        {
            // Totals over the changed edits: widest field, summed width, bool count and packed
            // count, handed to the size check and the flag checks.
            var widest = 0;
            var written = 0;
            var flags = 0;
            var bits = 0;
            foreach (var edit in changed)
            {
                var width = TaskRootBytes.StoredWidth(edit.Target.Member.Type);
                widest = Math.Max(widest, width);
                written += width;
                if (edit.Target.Member.Type == typeof(bool))
                {
                    flags++;
                }
                if (edit.Target.Packed)
                {
                    bits++;
                }
            }

            // Width 1 is the floor, so an all-zero-width edit list still passes a positive width.
            var size = TaskWriteVerification.CompareBytes(before, after, changed.Count, Math.Max(widest, 1), written);
            if (size != null)
            {
                return size;
            }
            // The flag checks apply only when every changed edit is a bool and there is at least
            // one.
            if (flags != changed.Count || flags == 0)
            {
                return null;
            }

            // Counts differing bytes and, through the out value, differing bits.
            var done = TaskRootBytes.DifferingBytes(before, after, out var differingBits);
            // All flags packed: one bit each, e.g. two packed flags must flip exactly two bits.
            if (bits == flags)
            {
                return differingBits != flags
                    ? $"{differingBits.ToString(CultureInfo.InvariantCulture)} bit(s) of the serialized record differ for " +
                      $"{flags.ToString(CultureInfo.InvariantCulture)} written packed flag(s); each flag is exactly one bit"
                    : null;
            }
            // All flags unpacked: one byte each. A mix of packed and unpacked flags passes after
            // the size check.
            return bits == 0 && done != flags
                ? $"{done.ToString(CultureInfo.InvariantCulture)} byte(s) of the serialized record differ for " +
                  $"{flags.ToString(CultureInfo.InvariantCulture)} written flag(s); each flag is exactly one byte"
                : null;
        }

        /// <summary>The name of the member or collection a member of this path hangs off.</summary>
        private static string GateOf(Target target)
        {
            // Only the part before the first dot is classified; its count member names the gate in
            // the refusal.
            var path = target.Member.Name;
            var dot = path.IndexOf('.');
            var stem = TaskRootInventory.Classify(dot < 0 ? path : path.Substring(0, dot));
            return stem?.CountMember;
        }

        /// <summary>
        /// The serialization of one quest record for this version.
        /// </summary>
        private byte[] Serialize(ATaskTempl quest, Target target)
        {
            try
            {
                // leaveOpen keeps the stream readable after the writer is disposed, and disposing
                // flushes the writer before ToArray.
                using var memory = new MemoryStream();
                using (var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true))
                {
                    // Writes this mutator's version, so the bytes match what that version's parser
                    // reads.
                    quest.Write(Version, writer, true);
                }
                return memory.ToArray();
            }
            catch (Exception exception) when (exception is not PrisarenOperationException)
            {
                // Operation exceptions pass as thrown; any other becomes an unsafe-write refusal.
                throw Unsafe(target, quest.m_ID, $"the quest record cannot be serialized for {TaskCatalogText.At(Version)} " +
                    $"({exception.GetType().Name}: {exception.Message})");
            }
        }

        private ATaskTempl Parse(byte[] bytes, ATaskTempl seed = null)
        {
            // A read-only view over the given bytes; the array is not changed.
            using var memory = new MemoryStream(bytes, writable: false);
            using var reader = new BinaryReader(memory);
            // The realignment sequence of the seed record is carried into the parse.
            var sequence = seed == null ? null : tasks.ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
            // Ends the realignment sequence even when the parse throws.
            try
            {
                return new ATaskTempl(Version, reader, 0, null, 0, sequence);
            }
            finally
            {
                tasks.ATaskTempl.EndPwstrRealignmentSequence(sequence);
            }
        }

        private static string Where(Target target, int questId) =>
            $"quest {questId.ToString(CultureInfo.InvariantCulture)} tasks.{target.Column}";

        /// <summary>
        /// Every verification failure is reported with the WRITER_UNSAFE code and as a writer
        /// limitation.
        /// </summary>
        private PrisarenOperationException Unsafe(Target target, int questId, string finding) =>
            new TaskWriteRefusal("WRITER_UNSAFE", PrisarenErrorCode.WriterLimitation,
                $"The write of {Where(target, questId)} was applied to a detached copy of the quest and did not " +
                $"verify on {TaskCatalogText.At(Version)}: {finding}. Nothing was changed: this record could not be written safely; report it rather than retrying.")
                .ToException(Table, target.Column);

        private static Dictionary<string, string> Details(string column)
        {
            // Every error built here carries the plan phase and the table, plus the field when a
            // column is given.
            var details = new Dictionary<string, string>(StringComparer.Ordinal) { ["phase"] = "plan", ["table"] = Table };
            if (column != null)
            {
                details["field"] = column;
            }
            return details;
        }

        private static PrisarenOperationException Invalid(string column, string message) =>
            new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.InvalidArguments, message, Details(column), null, PrisarenEffects.None));

        private static PrisarenOperationException Stale(string message) =>
            new PrisarenOperationException(new PrisarenError(PrisarenErrorCode.StaleRecord, message, Details(null), null, PrisarenEffects.None));

        /// <summary>
        /// Instances shared by For, keyed by version.
        /// </summary>
        private static readonly ConcurrentDictionary<int, TaskRootMutator> Cache = new();

        /// <summary>
        /// One addressable column: its member, published field, evidence, refusal, and the range,
        /// packing and mirror data that Refusal sets.
        /// </summary>
        internal sealed class Target
        {
            public Target(string column, TaskScalarMember<ATaskTempl> member, TaskRootField field,
                TaskRootFieldEvidence evidence, bool structural)
            {
                Column = column;
                MemberOrNull = member;
                Field = field;
                Evidence = evidence;
                Structural = structural;
                // Refusal-only targets have no member and are never inverted.
                Inverted = member != null && member.Name == InvertedPath;
            }

            public string Column { get; }
            public TaskScalarMember<ATaskTempl> MemberOrNull { get; }
            /// <summary>
            /// Throws for refusal-only targets, which Require stops before this is reached.
            /// </summary>
            public TaskScalarMember<ATaskTempl> Member => MemberOrNull ?? throw new InvalidOperationException(
                $"'{Column}' is not a scalar column.");
            public TaskRootField Field { get; }
            public TaskRootFieldEvidence Evidence { get; }
            public bool Structural { get; }
            public bool Inverted { get; }
            /// <summary>
            /// Set once during Build; null means writable.
            /// </summary>
            public TaskWriteRefusal Refusal { get; set; }
            /// <summary>A flag stored as a bit of the packed switch word.</summary>
            public bool Packed { get; set; }
            /// <summary>The collection paths the catalog publishes as copies of this member.</summary>
            public HashSet<string> Mirrors { get; } = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Range bounds, checked only when HasRange is set.
            /// </summary>
            public bool HasRange { get; set; }
            public long Minimum { get; set; }
            public long Maximum { get; set; }
            public string StoredAs { get; set; } = string.Empty;

            /// <summary>
            /// Reads through the published field when there is one, so comparisons use the read
            /// side's value.
            /// </summary>
            public PrisarenValue Read(ATaskTempl quest) => Field != null ? Field.Read(quest) : Member.Read(quest);

            /// <summary>The member's current value, boxed at its own type — which is what the write delegate takes.</summary>
            public object Stored(ATaskTempl quest)
            {
                var value = Member.Read(quest);
                var type = Member.Type;
                var underlying = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                // Floats narrow from double; unsigned 64-bit reinterprets the bits of either
                // integer kind; other types convert from the signed integer.
                object boxed = Type.GetTypeCode(underlying) switch
                {
                    TypeCode.Boolean => value.AsBool,
                    TypeCode.Single => (float)value.AsDouble,
                    TypeCode.Double => value.AsDouble,
                    TypeCode.UInt64 => unchecked((ulong)(value.Kind == PrisarenValueKind.UnsignedInteger
                        ? (long)value.AsUInt64 : value.AsInt64)),
                    _ => Convert.ChangeType(value.AsInt64, underlying, CultureInfo.InvariantCulture),
                };
                // Enums are boxed at their own type, e.g. an enum over byte becomes that enum, not
                // a byte.
                return type.IsEnum ? Enum.ToObject(type, boxed) : boxed;
            }
        }

        /// <summary>
        /// One planned column change: the target, the boxed value for its write delegate, and the
        /// physical value the read side should then see.
        /// </summary>
        internal sealed class Edit
        {
            public Edit(Target target, object stored, PrisarenValue physical)
            {
                Target = target;
                Stored = stored;
                Physical = physical;
            }

            public Target Target { get; }
            public object Stored { get; }
            public PrisarenValue Physical { get; }
        }
    }
}
