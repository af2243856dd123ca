using System.Collections.Generic;
using System.Linq;
using PRISAREN.Mcp.Abstractions;
using PRISAREN.Mcp.Tasks;
using tasks;
using TasksModuleHost;
using Xunit;
using static PRISAREN.Mcp.Tasks.Tests.JobTests;

namespace PRISAREN.Mcp.Tasks.Tests
{
    /// <summary>The rules the jobs rest on: data files, version gates, guards, capacity limits.</summary>
    public class RuleTests
    {
        [Fact]
        public void DataFiles_LoadAndNameTheParsersMembers()
        {
            Assert.Equal("item_templ_id", TaskFieldNaming.SqlName("ITEM_WANTED", "m_ulItemTemplId"));
            Assert.True(TaskRootEvidence.IsMeasured(80) && TaskRootEvidence.IsMeasured(219));
            Assert.All(TaskRootEvidence.All, v => Assert.Null(v.BlockedReason));
            // The reviewed tables load (a missing or malformed resource throws here).
            Assert.NotNull(TaskFieldNaming.Overrides);
            Assert.NotNull(TaskFieldAliases.Legacy);
            Assert.NotNull(TaskFieldLabels.All);
        }

        [Fact]
        public void VersionGate_RootColumnsFollowTheParsersLayouts()
        {
            var below80 = TaskRootProjector.ExtendTasksTable(Host.TasksTable(), 79);
            var absent = below80.Table.FindAbsentField("discarded_task");

            Assert.Equal(80, TaskRootFirstVersions.Resolve("discarded_task").FirstVersion);
            Assert.Equal("FIELD_ABSENT", absent.ReasonCode);
            Assert.Contains("tasks v80", absent.Reason);
            Assert.True(TaskRootProjector.ExtendTasksTable(Host.TasksTable(), 80).Handles("discarded_task"));
            Assert.False(TaskRootProjector.ExtendTasksTable(Host.TasksTable(), Below).Handles("needed_task_count"));
        }

        // The measured evidence declares a root table absent only where the parser stores no list of it.
        [Fact]
        public void VersionGate_EveryListTheParserStoresHasItsTable()
        {
            string[] removed = { "task_objectives", "task_reward_items" };
            var notYetStored = new Dictionary<int, string[]>
            {
                [153] = new[] { TaskRootCollections.UnwantedMonsters, TaskRootCollections.VaguePrompts, TaskRootCollections.NewData16, TaskRootCollections.NewData8 },
                [219] = new[] { TaskRootCollections.NewData16, TaskRootCollections.NewData8 },
                [223] = new string[0],
                [236] = new string[0],
            };
            foreach (var version in notYetStored)
            {
                var tables = TaskRootTables.For(version.Key);
                Assert.Equal(removed.Concat(version.Value).OrderBy(n => n), tables.AbsentTables.Select(a => a.Name).OrderBy(n => n));
                Assert.Single(Rows(tables.Tables, tables.Project(Flat(version.Key), Gen).OpenRows, TaskRootCollections.Regions).Where(r => r["quest_id"].AsInt64 == Quests.WolfHunt));
            }
        }

        [Fact]
        public void VersionGate_AwardColumnsBeginWhereTheParserStoresThem()
        {
            Assert.Equal(153, TaskFieldFirstVersions.Find("task_award_titles", "title_id", out bool known));
            Assert.True(known);
            Assert.Equal(219, TaskFieldFirstVersions.Find("task_awards", "history_change_cnt", out _));
            Assert.Equal(236, TaskFieldFirstVersions.Find("task_award_change_keys", "change_key_value2", out _));
        }

        [Fact]
        public void VersionGate_HistoryKeysExistFromV219Only()
        {
            foreach (int version in new[] { Below, Above })
            {
                var tables = TaskRootTables.For(version);
                var rows = Rows(tables.Tables, tables.Project(Flat(version), Gen).OpenRows, TaskRootCollections.ChangeKeys)
                    .Where(r => r["quest_id"].AsInt64 == Quests.Caravan).ToList();
                Assert.Equal(version >= 219 ? 1 : 0, rows.Count);
            }
            var quest = Host.Quest(Flat(Below), Quests.Caravan);
            byte[] before = Quests.Bytes(quest, Below);
            Assert.Throws<PrisarenOperationException>(() => RootRows(TaskRootCollectionsMutator.For(Below), quest, new PrisarenPrepareRequest(TaskRootCollections.ChangeKeys,
                PrisarenOperationKind.Insert, null, new[] { Host.Set("quest_id", quest.m_ID), Host.Set("key_scope", "history") })));
            Assert.Equal(before, Quests.Bytes(quest, Below));
        }

        [Fact]
        public void Guard_AStaleOrForeignTargetIsRefused()
        {
            var quest = Host.Quest(Flat(Above), Quests.WolfHunt);
            byte[] before = Quests.Bytes(quest, Above);

            var foreign = Assert.Throws<PrisarenOperationException>(() => TaskRootMutator.For(Above).Prepare(new TaskRootChangeSet(), quest,
                new PrisarenPrepareRequest("tasks", PrisarenOperationKind.Update, Host.QuestRow(Quests.HerbGathering, Gen), new[] { Host.Set("delv_world", 8) }), Gen));
            Assert.Equal(PrisarenErrorCode.StaleRecord, foreign.Error.Code);

            var talks = TaskTalkMutator.For(Above);
            var receipt = talks.Apply(quest, talks.PlanInsertWindow(quest, "deliver", 2, "Later."));
            quest.m_ulDelvWorld = 9;
            Assert.Throws<PrisarenOperationException>(() => talks.Revert(quest, receipt));
            quest.m_ulDelvWorld = 1;
            talks.Revert(quest, receipt);
            Assert.Equal(before, Quests.Bytes(quest, Above));
        }

        [Fact]
        public void Capacity_AnInsertPastTheLimitIsRefused()
        {
            var quest = Host.Quest(Flat(Below), Quests.WolfHunt);
            var mutator = TaskRootCollectionsMutator.For(Below);
            int limit = mutator.Capacity(TaskRootCollections.WantedMonsters).Limit;
            Assert.Equal(GlobalFunctions.GetMaxMonsterWanted(Below), limit);
            quest.m_MonsterWanted = Enumerable.Range(0, limit).Select(i => new MONSTER_WANTED { m_ulMonsterTemplId = 600 + i }).ToArray();
            quest.m_ulMonsterWanted = limit;
            byte[] before = Quests.Bytes(quest, Below);

            var refused = Assert.Throws<PrisarenOperationException>(() => RootRows(mutator, quest, new PrisarenPrepareRequest(TaskRootCollections.WantedMonsters,
                PrisarenOperationKind.Insert, null, new[] { Host.Set("quest_id", quest.m_ID), Host.Set("monster_templ_id", 700) })));
            Assert.Equal(PrisarenErrorCode.CapacityExceeded, refused.Error.Code);
            Assert.Equal(before, Quests.Bytes(quest, Below));
        }
    }
}
