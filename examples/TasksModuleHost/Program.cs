using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks;
using tasks;

namespace TasksModuleHost
{
    /// <summary>
    /// Runs every job of the MCP tasks module the way its host does, on the quests of
    /// <see cref="Quests"/> at v219 and v223 (the first versions of two layouts), and prints short results.
    /// `--regenerate &lt;folder&gt;` instead rewrites the module's generated data files.
    /// </summary>
    internal static class Program
    {
        private static readonly int[] Versions = { 219, 223 };
        private const long Generation = 1;

        private static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--regenerate")
                return ResourceGenerator.Run(args[1], args.Length > 2 ? args[2].Split(',').Select(int.Parse).ToArray() : null);
            int failures = 0;
            foreach (int version in Versions)
            {
                Console.WriteLine("=== tasks v" + version + " ===");
                var quests = Quests.Build(version);
                var flat = TaskGraphInventory.Flatten(quests);
                Console.WriteLine("quests: " + quests.Count + " roots, " + flat.Count + " with sub-quests");
                failures += Job("1 root table", () => RootTable(version, flat));
                failures += Job("2 root collections", () => RootCollections(version, flat));
                failures += Job("3 award tables", () => AwardTables(version, flat));
                failures += Job("4 text tables", () => TextTables(version, flat));
                failures += Job("5 catalog", () => Catalog());
                failures += Job("6a root cell edit", () => RootCellEdit(version, flat));
                failures += Job("6b root collection edits", () => RootCollectionEdits(version, flat));
                failures += Job("6c award cell edit", () => AwardCellEdit(version, flat));
                failures += Job("6d award child rows", () => AwardRowEdits(version, flat));
                failures += Job("6e text edit", () => TextEdit(version, flat));
                failures += Job("6f talk (API form)", () => TalkEdit(version, flat));
                failures += Job("6g talk (request form)", () => TalkSqlEdit(version, flat));
                failures += Job("7 refused edit", () => RefusedEdit(version, flat));
            }
            Console.WriteLine(failures == 0 ? "all jobs ran" : failures + " job(s) failed");
            return failures == 0 ? 0 : 1;
        }

        private static int Job(string name, Action run)
        {
            Console.WriteLine("-- " + name);
            try { run(); return 0; }
            catch (Exception ex) { Console.WriteLine("   FAILED: " + ex.GetType().Name + ": " + ex.Message); return 1; }
        }

        private static void Say(string text) { Console.WriteLine("   " + text); }

        private static string Show(Dictionary<string, PrisarenValue> row, params string[] columns)
        {
            return string.Join(", ", columns.Where(row.ContainsKey).Select(c => c + "=" + row[c]));
        }

        // 1. TaskRootProjector.ExtendTasksTable on the host's tasks table, then cells.
        private static void RootTable(int version, List<ATaskTempl> flat)
        {
            TaskRootExtension extension = TaskRootProjector.ExtendTasksTable(Host.TasksTable(), version);
            var schema = extension.Schema;
            Say("evidence v" + version + ": measured=" + TaskRootEvidence.IsMeasured(version) + ", projected from v" + TaskRootEvidence.Projectable(version).Version);
            Say("tasks: " + extension.Table.Columns.Count + " columns (" + extension.Appended.Count + " appended), "
                + schema.Withheld.Count + " withheld, " + extension.Table.AbsentFields.Count + " declared absent");
            var quest = Host.Quest(flat, Quests.WolfHunt);
            Say("quest " + quest.m_ID + ": " + string.Join(", ", extension.Appended.Take(4).Select(f => f.Column + "=" + Read(extension, quest, f.Column))));
            var absent = extension.Table.AbsentFields.FirstOrDefault(f => f.ReasonCode == "FIELD_ABSENT") ?? extension.Table.AbsentFields.FirstOrDefault();
            if (absent != null) Say("withheld " + absent.Name + " [" + absent.ReasonCode + "]: " + absent.Reason);
            Say("needed_task_count " + (extension.Handles("needed_task_count") ? "published" : "not published") + " on v" + version);
        }

        private static string Read(TaskRootExtension extension, ATaskTempl quest, string column)
        {
            return extension.TryRead(quest, column, out PrisarenValue value) ? value.ToString() : "?";
        }

        // 2. TaskRootTables.For(v).DeclareOn / Project, then OpenRows, ReadRow, GetLocator.
        private static void RootCollections(int version, List<ATaskTempl> flat)
        {
            TaskRootTables tables = TaskRootTables.For(version);
            PrisarenTable declared = tables.DeclareOn(Host.TasksTable());
            TaskRootTablesProjection projection = tables.Project(flat, Generation);
            Say(tables.Tables.Count + " tables, " + tables.AbsentTables.Count + " absent on v" + version + "; tasks declares " + declared.AbsentTables.Count + " absent tables");
            Say("absent: " + string.Join("; ", tables.AbsentTables.Take(3).Select(a => a.Name + " (" + a.Reason + ")")));
            Say("rows: " + string.Join(", ", tables.Tables.Where(t => projection.RowCount(t.Name) > 0).Select(t => t.Name + "=" + projection.RowCount(t.Name))));
            var table = tables.FindChild(TaskRootCollections.WantedItems).Table;
            using (IPrisarenRowSource rows = projection.OpenRows(table.Name))
            {
                var first = Host.Rows(rows, table)[0];
                Say(table.Name + "[0]: " + Show(first, "quest_id", "item_list", "item_index", "item_templ_id", "common_item"));
                Say("locator: " + rows.GetLocator(0) + " guard " + rows.GetLocator(0).Guard);
            }
            foreach (string name in new[] { TaskRootCollections.WantedMonsters, TaskRootCollections.Regions })
            {
                var child = tables.FindChild(name).Table;
                using (IPrisarenRowSource rows = projection.OpenRows(child.Name))
                    Say(child.Name + " of " + Quests.WolfHunt + ": " + string.Join("; ", Host.Rows(rows, child).Where(r => r["quest_id"].AsInt64 == Quests.WolfHunt)
                        .Select(r => string.Join(", ", r.Where(c => c.Key != "quest_id").Take(4).Select(c => c.Key + "=" + c.Value)))));
            }
        }

        // 3. Award tables with AWARD_DATA evidence measured at run time.
        private static void AwardTables(int version, List<ATaskTempl> flat)
        {
            bool before = TaskFieldEvidence.Awards.IsMeasured(version);
            TaskAwardsProjection awards = TaskGraphProjector.ProjectAwards(flat, version, Generation);
            TaskAwardTablesProjection tables = TaskGraphProjector.ProjectAwardTables(flat, version, Generation);
            Say("AWARD_DATA measured before: " + before + ", after: " + TaskFieldEvidence.Awards.IsMeasured(version));
            Say("task_awards: " + awards.RowCount + " blocks; rows: " + string.Join(", ", tables.Tables.Where(t => tables.RowCount(t.Name) > 0).Select(t => t.Name + "=" + tables.RowCount(t.Name))));
            using (IPrisarenRowSource rows = awards.OpenRows())
                Say("award paths of " + Quests.HerbGathering + ": " + string.Join(" ", Host.Rows(rows, awards.Table)
                    .Where(r => r["quest_id"].AsInt64 == Quests.HerbGathering).Select(r => r["award_path"] + "(" + r["active"] + ")")));
            var absent = tables.Tables[0].AbsentTables;
            Say("absent award tables: " + (absent.Count == 0 ? "none" : string.Join("; ", absent.Select(a => a.Name + ": " + a.Reason))));
        }

        // 4. TaskTextProjector.Project.
        private static void TextTables(int version, List<ATaskTempl> flat)
        {
            TaskTextTablesProjection texts = TaskTextProjector.Project(flat, version, Generation);
            Say("rows: " + string.Join(", ", texts.Tables.Select(t => t.Name + "=" + texts.RowCount(t.Name))));
            var table = texts.Tables.First(t => t.Name == "task_texts");
            using (IPrisarenRowSource rows = texts.OpenRows(table.Name))
                foreach (var row in Host.Rows(rows, table).Take(2)) Say(Show(row, "quest_id", "name", "description"));
            var windows = texts.Tables.First(t => t.Name == "task_talk_windows");
            using (IPrisarenRowSource rows = texts.OpenRows(windows.Name))
                Say("window: " + Show(Host.Rows(rows, windows)[0], "quest_id", "talk_kind", "window_index", "text"));
        }

        // 5. The catalog and inventories.
        private static void Catalog()
        {
            var entries = TaskRootCatalog.Entries;
            Say("catalog: " + entries.Count + " entries, e.g. " + entries[0].Table + " <- " + string.Join(", ", entries[0].Sources.Take(2).Select(s => s.Path)));
            Say("root inventory: " + TaskRootInventory.Classifications.Count + " members; m_ItemsWanted is " + TaskRootInventory.Classify("m_ItemsWanted").Class
                + " in " + TaskRootInventory.Classify("m_ItemsWanted").Group + "; " + TaskRootInventory.RootColumns.Count + " root columns");
            Say("graph inventory: " + TaskGraphInventory.AwardScalars.Count + " award scalars, " + TaskGraphInventory.AwardColumns.Count + " award columns");
        }

        // 6a. Root cells: TaskRootMutator.
        private static void RootCellEdit(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            var mutator = TaskRootMutator.For(version);
            var extension = TaskRootProjector.ExtendTasksTable(Host.TasksTable(), version);
            var writable = mutator.PublishWrites(extension).Columns.Where(c => c.Writable && c.Kind == PrisarenValueKind.Integer).Select(c => c.Name).ToList();
            Say("writable: " + string.Join(", ", writable));
            string column = writable.FirstOrDefault(c => c == "leave_region_world") ?? writable[0];
            long old = extension.TryRead(quest, column, out var value) ? value.AsInt64 : 0;
            byte[] before = Quests.Bytes(quest, version);
            var plan = new TaskRootChangeSet();
            var preparation = mutator.Prepare(plan, quest, new PrisarenPrepareRequest("tasks", PrisarenOperationKind.Update,
                Host.QuestRow(quest.m_ID, Generation), new[] { Host.Set(column, old == 0 ? 1 : 0) }), Generation);
            var receipt = mutator.ApplyRecord(plan, quest, Host.Record(preparation, PrisarenOperationKind.Update), Generation);
            Say("tasks." + column + " of " + quest.m_ID + ": " + old + " -> " + Read(extension, quest, column) + " (" + receipt.Applied.Count + " write)");
            mutator.Revert(quest, receipt, Generation);
            Say("reverted: " + Read(extension, quest, column) + ", bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        // 6b. Root collection INSERT / UPDATE / DELETE: TaskRootCollectionsMutator.
        private static void RootCollectionEdits(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            var mutator = TaskRootCollectionsMutator.For(version);
            string table = TaskRootCollections.WantedItems;
            Say("capacity of " + table + "/wanted: " + mutator.Capacity(table, "wanted").Limit);
            byte[] before = Quests.Bytes(quest, version);
            RootCollectionRound(mutator, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Insert, null,
                new[] { Host.Set("quest_id", quest.m_ID), Host.Set("item_list", "wanted"), Host.Set("item_templ_id", 4102) }));
            var rows = TaskRootTables.For(version).Project(new[] { quest }, Generation);
            var schema = TaskRootTables.For(version).FindChild(table).Table;
            PrisarenRecordLocator first;
            using (var source = rows.OpenRows(table)) first = Host.Locate(source, schema, r => r["item_list"].AsString == "wanted");
            RootCollectionRound(mutator, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Update, first, new[] { Host.Set("item_templ_id", 4199) }));
            RootCollectionRound(mutator, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Delete, first, null));
            RootCollectionRound(mutator, quest, new PrisarenPrepareRequest(TaskRootCollections.Regions, PrisarenOperationKind.Insert, null,
                new[] { Host.Set("quest_id", quest.m_ID), Host.Set("region_kind", "delv") }), q => q.m_pDelvRegion.Length + " delv region(s)");
            Say("bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        private static void RootCollectionRound(TaskRootCollectionsMutator mutator, ATaskTempl quest, PrisarenPrepareRequest request, Func<ATaskTempl, string> show = null)
        {
            show = show ?? (q => "wanted items " + string.Join(" ", q.m_ItemsWanted.Select(i => i.m_ulItemTemplId)));
            string items = show(quest);
            var plan = new TaskRootCollectionsChangeSet();
            var preparation = mutator.Prepare(plan, quest, request, Generation);
            var receipt = mutator.ApplyRecord(plan, quest, Host.Record(preparation, request.Kind), Generation);
            string applied = show(quest);
            mutator.Revert(quest, receipt, Generation);
            Say((request.Kind == PrisarenOperationKind.Insert ? "INSERT " : request.Kind == PrisarenOperationKind.Delete ? "DELETE " : "UPDATE ") + (request.Locator?.ToString() ?? request.Table) + ": [" + items + "] -> [" + applied
                + "], reverted to [" + show(quest) + "]");
        }

        // 6c. Award cells: TaskGraphMutator plan / apply, undone with the receipt's inverse writes.
        private static void AwardCellEdit(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            var tables = TaskGraphProjector.ProjectAwardTables(new[] { quest }, version, Generation);
            var schema = tables.Tables.First(t => t.Name == "task_award_items");
            PrisarenRecordLocator row;
            using (var source = tables.OpenRows(schema.Name)) row = source.GetLocator(0);
            var mutator = TaskGraphMutator.For(version);
            byte[] before = Quests.Bytes(quest, version);
            var plan = mutator.Plan(quest, schema.Name, row.KeyColumns, row.KeyValues, new[] { Host.Set("item_templ_id", 5999) });
            var receipt = mutator.Apply(quest, schema.Name, row.KeyColumns, row.KeyValues, plan.Writes);
            Say(row + ": item " + string.Join(", ", receipt.Applied.Select(w => w.OldValue + " -> " + w.NewValue)));
            mutator.Apply(quest, schema.Name, row.KeyColumns, row.KeyValues, receipt.Inverse);
            Say("reverted; bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        // 6d. Award child rows: TaskCollectionMutator with a TaskAwardChangeSet.
        private static void AwardRowEdits(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            var mutator = TaskCollectionMutator.For(version);
            const string table = "task_award_items";
            Say("capacity of " + table + ": " + mutator.Capacity(table).Limit);
            byte[] before = Quests.Bytes(quest, version);
            var plan = new TaskAwardChangeSet();
            var request = new PrisarenPrepareRequest(table, PrisarenOperationKind.Insert, null, new[]
            {
                Host.Set("quest_id", quest.m_ID), Host.Set("award_path", "/success"), Host.Set("cand_index", 1), Host.Set("item_templ_id", 5004),
            });
            var preparation = mutator.Prepare(plan, quest, request, Generation);
            var receipt = mutator.ApplyRecord(plan, quest, Host.Record(preparation, PrisarenOperationKind.Insert), Generation);
            Say("insert " + receipt.Locator + ": group 1 holds " + quest.m_Award_S.m_CandItems[1].m_AwardItems.Length + " items");
            mutator.Revert(quest, receipt, Generation);
            var tables = TaskGraphProjector.ProjectAwardTables(new[] { quest }, version, Generation);
            PrisarenRecordLocator row;
            using (var source = tables.OpenRows(table)) row = source.GetLocator(0);
            plan = new TaskAwardChangeSet();
            preparation = mutator.Prepare(plan, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Delete, row, null), Generation);
            receipt = mutator.ApplyRecord(plan, quest, Host.Record(preparation, PrisarenOperationKind.Delete), Generation);
            Say("delete " + row + ": group 0 holds " + quest.m_Award_S.m_CandItems[0].m_AwardItems.Length + " item(s)");
            mutator.Revert(quest, receipt, Generation);
            Say("reverted; bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        // 6e. Texts: TaskTextMutator.
        private static void TextEdit(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.HerbGathering);
            var mutator = TaskTextMutator.For(version);
            byte[] before = Quests.Bytes(quest, version);
            var keys = new[] { "quest_id" };
            var values = new[] { PrisarenValue.FromInt64(quest.m_ID) };
            var plan = mutator.Plan(quest, "task_texts", keys, values, new[] { Host.Set("name", "Herb Harvest") }, null);
            var receipt = mutator.Apply(quest, "task_texts", keys, values, plan.Writes);
            Say("name: " + string.Join(", ", receipt.Applied.Select(w => w.OldValue + " -> " + w.NewValue)) + "; quest.Name = " + quest.Name);
            mutator.Revert(quest, receipt);
            Say("reverted: " + quest.Name + "; bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        // 6f. Talk windows and options, API form: TaskTalkMutator.
        private static void TalkEdit(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            var mutator = TaskTalkMutator.For(version);
            byte[] before = Quests.Bytes(quest, version);
            var window = mutator.Apply(quest, mutator.PlanInsertWindow(quest, "deliver", 1, "How many wolves are there?"));
            var option = mutator.Apply(quest, mutator.PlanAppendOption(quest, "deliver", 0, 3, null, "Ask about the pack."));
            Say("deliver talk: " + quest.m_DelvTaskTalk.num_window + " windows, window 0 has " + quest.m_DelvTaskTalk.windows[0].num_option + " options");
            mutator.Revert(quest, option);
            mutator.Revert(quest, window);
            Say("reverted: " + quest.m_DelvTaskTalk.num_window + " windows; bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        // 6g. Talk tables through prepare/apply requests: TaskTalkSqlMutator.
        private static void TalkSqlEdit(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            var mutator = TaskTalkSqlMutator.For(version);
            byte[] before = Quests.Bytes(quest, version);
            var plan = new TaskTalkChangeSet();
            var request = new PrisarenPrepareRequest("task_talk_options", PrisarenOperationKind.Insert, null, new[]
            {
                Host.Set("quest_id", quest.m_ID), Host.Set("talk_kind", "deliver"), Host.Set("window_index", 1), Host.Set("param", 1), Host.Set("text", "Where is their den?"),
            });
            var preparation = mutator.Prepare(plan, quest, request, Generation);
            var receipt = mutator.ApplyRecord(plan, quest, Host.Record(preparation, PrisarenOperationKind.Insert), Generation);
            Say("insert " + receipt.Locator + ": window 1 has " + quest.m_DelvTaskTalk.windows[1].num_option + " options");
            mutator.Revert(quest, receipt.Talk);
            Say("reverted; bytes restored: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }

        // 7. A write the rules refuse comes back as a PrisarenOperationException and changes nothing.
        private static void RefusedEdit(int version, List<ATaskTempl> flat)
        {
            var quest = Host.Quest(flat, Quests.WolfHunt);
            byte[] before = Quests.Bytes(quest, version);
            try
            {
                TaskTextMutator.For(version).Plan(quest, "task_texts", new[] { "quest_id" }, new[] { PrisarenValue.FromInt64(quest.m_ID) },
                    new[] { Host.Set("quest_name", "Renamed") }, null);
                Say("not refused!");
            }
            catch (PrisarenOperationException ex)
            {
                Say("refused " + ex.Error.Code + (ex.Error.ReasonCode == null ? "" : " [" + ex.Error.ReasonCode + "]") + ": " + ex.Message);
            }
            Say("quest unchanged: " + Host.SameBytes(before, Quests.Bytes(quest, version)));
        }
    }
}
