using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks;
using tasks;
using TasksModuleHost;
using Xunit;

namespace PRISAREN.Mcp.Tasks.Tests
{
    /// <summary>One test per job of the module, through its public entry points, on the example's quests.</summary>
    public class JobTests
    {
        internal const int Below = 187, Above = 223;
        internal const long Gen = 1;

        internal static List<ATaskTempl> Flat(int version) { return TaskGraphInventory.Flatten(Quests.Build(version)); }

        internal static List<Dictionary<string, PrisarenValue>> Rows(IReadOnlyList<PrisarenTable> tables, Func<string, IPrisarenRowSource> open, string table)
        {
            using (var source = open(table)) return Host.Rows(source, tables.First(t => t.Name == table));
        }

        [Fact]
        public void RootTable_PublishesMeasuredColumnsAndReadsQuestCells()
        {
            var quest = Host.Quest(Flat(Below), Quests.WolfHunt);
            var extension = TaskRootProjector.ExtendTasksTable(Host.TasksTable(), Below);

            Assert.Equal(2 + extension.Appended.Count, extension.Table.Columns.Count);
            Assert.True(extension.TryRead(quest, "delv_world", out var world));
            Assert.Equal(1, world.AsInt64);
            Assert.True(TaskRootProjector.ExtendTasksTable(Host.TasksTable(), Above).Handles("needed_task_count"));
        }

        [Fact]
        public void RootCollections_ProjectRowsWithTheirLocators()
        {
            var tables = TaskRootTables.For(Below);
            var projection = tables.Project(Flat(Below), Gen);
            var rows = Rows(tables.Tables, projection.OpenRows, TaskRootCollections.WantedMonsters);

            Assert.Equal(new long[] { 501, 502 }, rows.Where(r => r["quest_id"].AsInt64 == Quests.WolfHunt).Select(r => r["monster_templ_id"].AsInt64));
            using (var source = projection.OpenRows(TaskRootCollections.WantedMonsters))
                Assert.Equal(new[] { "quest_id", "monster_index" }, source.GetLocator(0).KeyColumns);
        }

        [Fact]
        public void AwardTables_MeasureAwardDataAtRunTimeAndListEveryBlock()
        {
            var projection = TaskGraphProjector.ProjectAwardTables(Flat(Above), Above, Gen);
            var awards = Rows(projection.Tables, projection.OpenRows, "task_awards");
            var items = Rows(projection.Tables, projection.OpenRows, "task_award_items");

            Assert.True(TaskFieldEvidence.Awards.IsMeasured(Above));
            Assert.Contains(awards, r => r["quest_id"].AsInt64 == Quests.HerbGathering && r["award_path"].AsString == "/success/ratio/1");
            Assert.Contains(awards, r => r["quest_id"].AsInt64 == Quests.Caravan && r["award_path"].AsString == "/success/carrier_hp/0");
            Assert.Contains(items, r => r["award_path"].AsString == "/success/ratio/1" && r["item_templ_id"].AsInt64 == 6003);
        }

        [Fact]
        public void TextTables_DecodeNamesDescriptionsAndTalks()
        {
            var projection = TaskTextProjector.Project(Flat(Above), Above, Gen);
            var texts = Rows(projection.Tables, projection.OpenRows, "task_texts");
            var windows = Rows(projection.Tables, projection.OpenRows, "task_talk_windows");

            Assert.Contains(texts, r => r["name"].AsString == "Wolf Hunt: Alpha");
            Assert.Contains(texts, r => r["description"].AsString == "Escort the caravan to the border.");
            Assert.Contains(windows, r => r["talk_kind"].AsString == "deliver" && r["text"].AsString == "Bring me five pelts.");
        }

        [Fact]
        public void Catalog_ListsTablesAndClassifiesMembers()
        {
            Assert.Contains(TaskRootCatalog.Entries, e => e.Table == TaskRootCollections.WantedItems);
            Assert.Equal(TaskRootCollections.WantedItems, TaskRootInventory.Classify("m_ItemsWanted").Group);
            Assert.Contains(TaskGraphInventory.AwardColumns, c => c.Name == "m_ulCandItems");
        }

        [Fact]
        public void RootCellEdit_AppliesAndRevertsToTheSameBytes()
        {
            var quest = Host.Quest(Flat(Below), Quests.WolfHunt);
            var mutator = TaskRootMutator.For(Below);
            byte[] before = Quests.Bytes(quest, Below);
            var plan = new TaskRootChangeSet();

            var preparation = mutator.Prepare(plan, quest, new PrisarenPrepareRequest("tasks", PrisarenOperationKind.Update, Host.QuestRow(quest.m_ID, Gen), new[] { Host.Set("delv_world", 8) }), Gen);
            var receipt = mutator.ApplyRecord(plan, quest, Host.Record(preparation, PrisarenOperationKind.Update), Gen);
            Assert.Equal(8, quest.m_ulDelvWorld);
            mutator.Revert(quest, receipt, Gen);
            Assert.Equal(before, Quests.Bytes(quest, Below));
        }

        internal static TaskRootCollectionsApplyReceipt RootRows(TaskRootCollectionsMutator mutator, ATaskTempl quest, PrisarenPrepareRequest request)
        {
            var plan = new TaskRootCollectionsChangeSet();
            var preparation = mutator.Prepare(plan, quest, request, Gen);
            return mutator.ApplyRecord(plan, quest, Host.Record(preparation, request.Kind), Gen);
        }

        [Fact]
        public void RootCollectionEdits_InsertUpdateDeleteAndRevert()
        {
            var quest = Host.Quest(Flat(Below), Quests.WolfHunt);
            var mutator = TaskRootCollectionsMutator.For(Below);
            byte[] before = Quests.Bytes(quest, Below);
            const string table = TaskRootCollections.WantedMonsters;
            PrisarenRecordLocator second;
            using (var source = TaskRootTables.For(Below).Project(new[] { quest }, Gen).OpenRows(table)) second = source.GetLocator(1);

            var insert = RootRows(mutator, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Insert, null, new[] { Host.Set("quest_id", quest.m_ID), Host.Set("monster_templ_id", 503) }));
            Assert.Equal(new[] { 501, 502, 503 }, quest.m_MonsterWanted.Select(m => m.m_ulMonsterTemplId));
            mutator.Revert(quest, insert, Gen);
            var update = RootRows(mutator, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Update, second, new[] { Host.Set("monster_templ_id", 599) }));
            Assert.Equal(599, quest.m_MonsterWanted[1].m_ulMonsterTemplId);
            mutator.Revert(quest, update, Gen);
            var delete = RootRows(mutator, quest, new PrisarenPrepareRequest(table, PrisarenOperationKind.Delete, second, null));
            Assert.Equal(1, quest.m_ulMonsterWanted);
            mutator.Revert(quest, delete, Gen);
            Assert.Equal(before, Quests.Bytes(quest, Below));
        }

        [Fact]
        public void AwardCellEdit_AppliesAndItsInverseRestoresTheBytes()
        {
            var quest = Host.Quest(Flat(Above), Quests.WolfHunt);
            PrisarenRecordLocator row;
            using (var source = TaskGraphProjector.ProjectAwardTables(new[] { quest }, Above, Gen).OpenRows("task_award_items")) row = source.GetLocator(1);
            var mutator = TaskGraphMutator.For(Above);
            byte[] before = Quests.Bytes(quest, Above);

            var plan = mutator.Plan(quest, row.Table, row.KeyColumns, row.KeyValues, new[] { Host.Set("item_templ_id", 5999) });
            var receipt = mutator.Apply(quest, row.Table, row.KeyColumns, row.KeyValues, plan.Writes);
            Assert.Equal(5999, quest.m_Award_S.m_CandItems[0].m_AwardItems[1].m_ulItemTemplId);
            mutator.Apply(quest, row.Table, row.KeyColumns, row.KeyValues, receipt.Inverse);
            Assert.Equal(before, Quests.Bytes(quest, Above));
        }

        internal static TaskAwardApplyReceipt AwardRows(TaskCollectionMutator mutator, ATaskTempl quest, PrisarenPrepareRequest request)
        {
            var plan = new TaskAwardChangeSet();
            var preparation = mutator.Prepare(plan, quest, request, Gen);
            return mutator.ApplyRecord(plan, quest, Host.Record(preparation, request.Kind), Gen);
        }

        [Fact]
        public void AwardChildRows_InsertDeleteAndRevert()
        {
            var quest = Host.Quest(Flat(Above), Quests.WolfHunt);
            var mutator = TaskCollectionMutator.For(Above);
            byte[] before = Quests.Bytes(quest, Above);
            PrisarenRecordLocator first;
            using (var source = TaskGraphProjector.ProjectAwardTables(new[] { quest }, Above, Gen).OpenRows("task_award_items")) first = source.GetLocator(0);

            var insert = AwardRows(mutator, quest, new PrisarenPrepareRequest("task_award_items", PrisarenOperationKind.Insert, null, new[]
                { Host.Set("quest_id", quest.m_ID), Host.Set("award_path", "/success"), Host.Set("cand_index", 1), Host.Set("item_templ_id", 5004) }));
            Assert.Equal(new[] { 5003, 5004 }, quest.m_Award_S.m_CandItems[1].m_AwardItems.Select(i => i.m_ulItemTemplId));
            mutator.Revert(quest, insert, Gen);
            var delete = AwardRows(mutator, quest, new PrisarenPrepareRequest("task_award_items", PrisarenOperationKind.Delete, first, null));
            Assert.Equal(new[] { 5002 }, quest.m_Award_S.m_CandItems[0].m_AwardItems.Select(i => i.m_ulItemTemplId));
            mutator.Revert(quest, delete, Gen);
            Assert.Equal(before, Quests.Bytes(quest, Above));

            // A plan that removes a candidate entry and then a row nested in it: the row goes with its entry.
            PrisarenRecordLocator candidate;
            using (var source = TaskGraphProjector.ProjectAwardTables(new[] { quest }, Above, Gen).OpenRows("task_award_candidates")) candidate = source.GetLocator(0);
            var plan = new TaskAwardChangeSet();
            mutator.Prepare(plan, quest, new PrisarenPrepareRequest(candidate.Table, PrisarenOperationKind.Delete, candidate, null), Gen);
            Assert.Empty(mutator.Prepare(plan, quest, new PrisarenPrepareRequest("task_award_items", PrisarenOperationKind.Delete, first, null), Gen).Records);
        }

        [Fact]
        public void TextEdit_AppliesAndReverts()
        {
            var quest = Host.Quest(Flat(Above), Quests.HerbGathering);
            var mutator = TaskTextMutator.For(Above);
            byte[] before = Quests.Bytes(quest, Above);
            var keys = new[] { "quest_id" };
            var values = new[] { PrisarenValue.FromInt64(quest.m_ID) };

            var plan = mutator.Plan(quest, "task_texts", keys, values, new[] { Host.Set("description", "Collect herbs.") }, null);
            var receipt = mutator.Apply(quest, "task_texts", keys, values, plan.Writes);
            Assert.Equal("Collect herbs.", TasksConverter.decrypt(quest.m_ID, quest.m_pwstrDescript));
            mutator.Revert(quest, receipt);
            Assert.Equal(before, Quests.Bytes(quest, Above));
        }

        [Fact]
        public void TalkApiEdit_InsertsWindowAndOptionAndReverts()
        {
            var quest = Host.Quest(Flat(Above), Quests.WolfHunt);
            var mutator = TaskTalkMutator.For(Above);
            byte[] before = Quests.Bytes(quest, Above);

            var window = mutator.Apply(quest, mutator.PlanInsertWindow(quest, "deliver", 1, "How many?"));
            var option = mutator.Apply(quest, mutator.PlanAppendOption(quest, "deliver", 1, 1, null, "Back."));
            Assert.Equal(3, quest.m_DelvTaskTalk.num_window);
            Assert.Equal("Back.", TasksConverter.decrypt(quest.m_ID, quest.m_DelvTaskTalk.windows[1].options[0].text));
            mutator.Revert(quest, option);
            mutator.Revert(quest, window);
            Assert.Equal(before, Quests.Bytes(quest, Above));
        }

        [Fact]
        public void TalkRequestEdit_InsertsAnOptionRowAndReverts()
        {
            var quest = Host.Quest(Flat(Above), Quests.WolfHunt);
            var mutator = TaskTalkSqlMutator.For(Above);
            byte[] before = Quests.Bytes(quest, Above);
            var plan = new TaskTalkChangeSet();
            var request = new PrisarenPrepareRequest("task_talk_options", PrisarenOperationKind.Insert, null, new[]
                { Host.Set("quest_id", quest.m_ID), Host.Set("talk_kind", "deliver"), Host.Set("window_index", 1), Host.Set("param", 1), Host.Set("text", "Again?") });

            var receipt = mutator.ApplyRecord(plan, quest, Host.Record(mutator.Prepare(plan, quest, request, Gen), PrisarenOperationKind.Insert), Gen);
            Assert.Equal(2, quest.m_DelvTaskTalk.windows[1].num_option);
            mutator.Revert(quest, receipt.Talk);
            Assert.Equal(before, Quests.Bytes(quest, Above));
        }

        [Fact]
        public void RefusedEdit_ComesBackWithItsCodeAndLeavesTheQuest()
        {
            var quest = Host.Quest(Flat(Above), Quests.WolfHunt);
            byte[] before = Quests.Bytes(quest, Above);

            var refused = Assert.Throws<PrisarenOperationException>(() => TaskTextMutator.For(Above).Plan(quest, "task_texts",
                new[] { "quest_id" }, new[] { PrisarenValue.FromInt64(quest.m_ID) }, new[] { Host.Set("quest_name", "Renamed") }, null));
            Assert.Equal("DERIVED_FIELD", refused.Error.ReasonCode);
            Assert.Equal(before, Quests.Bytes(quest, Above));
        }
    }
}
