using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using tasks;
using Xunit;

namespace tasks.Tests
{
    public class CodecTests
    {
        public static IEnumerable<object[]> Versions()
        {
            foreach (int v in new[] { 40, 52, 80, 120, 140, 146, 147, 153, 156, 176, 187, 218, 219, 223, 227, 236, 242, 247 })
                yield return new object[] { v };
        }

        [Theory]
        [MemberData(nameof(Versions))]
        public void QuestWithSubQuestsTextsTalksAndAwardsRoundTripsByteForByte(int version)
        {
            ATaskTempl quest = Quest(100, version);
            quest.pSub = new[] { Quest(101, version), Quest(102, version) };
            quest.pSub[1].pSub = new[] { Quest(103, version) };

            byte[] written = Write(quest, version);
            ATaskTempl read = Read(written, version, null, out long consumed);

            Assert.Equal(written.Length, consumed);
            Assert.Equal(written, Write(read, version));
            Assert.False(read.IsOpaqueRecord);
            Assert.Equal("Quest 100", read.Name);
            Assert.Equal(new[] { 101, 102 }, read.pSub.Select(s => s.m_ID));
            Assert.Equal(2, read.m_nSubCount);
            Assert.Equal(103, read.pSub[1].pSub.Single().m_ID);
            Assert.Equal("Go north.", Clear(read.pSub[0].m_pwstrDescript, 101, version));
            window child = read.m_DelvTaskTalk.windows[1];
            Assert.Equal(100, child.crypt_key);
            Assert.Equal("Fine.", Clear(child.talk_text, child.crypt_key, version));
            Assert.Equal("Bye", Clear(child.options.Single().text, 100, version));
            Assert.Equal(2, read.m_Award_S.m_CandItems[0].m_AwardItems.Length);
            Assert.Equal(2, read.m_AwByRatio_S.m_Awards.Length);
            Assert.Equal(0.5f, read.m_AwByRatio_S.m_Ratios[1]);
        }

        // A member set on a record of the version before its first one leaves the bytes as they were;
        // from its first version on it is stored.
        public static IEnumerable<object[]> Gates()
        {
            yield return new object[] { "DiscardedTask", 80 };
            yield return new object[] { "m_ulDelvWorld", 80 };
            yield return new object[] { "TaskEventChar", 140 };
            yield return new object[] { "SpecialParameters", 146 };
            yield return new object[] { "CompleteTaskIDsSpace", 153 };
            yield return new object[] { "Dialog", 156 };
            yield return new object[] { "unk176", 176 };
            yield return new object[] { "AwByCarrierHp_S", 219 };
            yield return new object[] { "NewValue223_6", 223 };
            yield return new object[] { "NewValue227_1", 227 };
            yield return new object[] { "m_plChangeKeyValue2", 236 };
            yield return new object[] { "NewChangeKeyCnt", 242 };
            yield return new object[] { "UnknownCompletion247_1", 247 };
        }

        private static readonly Dictionary<string, Action<ATaskTempl>> GateBase = new Dictionary<string, Action<ATaskTempl>>
        {
            { "CompleteTaskIDsSpace", q => { Special(q, 6); q.SpecialParameters.CompleteTaskCount = 1; q.SpecialParameters.CompleteTaskIDs = new[] { 4 }; } },
            { "unk176", q => Special(q, 1) },
            { "m_plChangeKeyValue2", q => { q.m_ulChangeKeyCnt = 1; q.m_plChangeKey = new[] { 1 }; } },
        };

        private static readonly Dictionary<string, Action<ATaskTempl>> GateChange = new Dictionary<string, Action<ATaskTempl>>
        {
            { "DiscardedTask", q => q.DiscardedTask = true },
            { "m_ulDelvWorld", q => q.m_ulDelvWorld = 7 },
            { "TaskEventChar", q => q.TaskEventChar[0] = 65 },
            { "SpecialParameters", q => Special(q, 1) },
            { "CompleteTaskIDsSpace", q => q.SpecialParameters.CompleteTaskIDsSpace = new[] { 9 } },
            { "Dialog", q => q.Dialog[0] = 0x4241 },
            { "unk176", q => q.SpecialParameters.unk176 = new[] { 9 } },
            { "AwByCarrierHp_S", q => q.AwByCarrierHp_S.m_Awards = new[] { new AWARD_DATA() } },
            { "NewValue223_6", q => { q.NewValue223_6 = 1; q.NewData16 = new[] { new NEW_DATA16() }; } },
            { "NewValue227_1", q => q.NewValue227_1 = 1 },
            { "m_plChangeKeyValue2", q => q.m_plChangeKeyValue2 = new[] { 9 } },
            { "NewChangeKeyCnt", q => { q.m_Award_S.NewChangeKeyCnt = 1; q.m_Award_S.NewChangeKey = new[] { 3 }; } },
            { "UnknownCompletion247_1", q => { q.UnknownCompletion247_1 = 1; q.UnknownCompletion247Records = new byte[20]; } },
        };

        [Theory]
        [MemberData(nameof(Gates))]
        public void MemberOutsideItsVersionGateIsNotStored(string member, int first)
        {
            foreach (int version in new[] { first - 1, first })
            {
                var plain = new ATaskTempl { m_ID = 5 };
                var changed = new ATaskTempl { m_ID = 5 };
                if (GateBase.TryGetValue(member, out Action<ATaskTempl> setBase)) { setBase(plain); setBase(changed); }
                GateChange[member](changed);

                bool same = Write(plain, version).SequenceEqual(Write(changed, version));
                Assert.True(same == (version < first), member + " at v" + version + (same ? " not stored" : " stored"));
            }
        }

        // As the measurement does: each zero byte of a default award block is set to 1 over zero padding;
        // the counts whose 0 -> 1 makes the reader consume more are the ones the version stores.
        [Theory]
        [MemberData(nameof(Versions))]
        public void CountGrowsItsArrayOnRead(int version)
        {
            byte[] start = Standalone(typeof(AWARD_DATA), version, new AWARD_DATA());
            var fields = typeof(AWARD_DATA).GetFields().Where(f => f.FieldType == typeof(int)).ToArray();
            var grown = new SortedSet<string>();
            for (int at = 0; at < start.Length; at++)
            {
                byte[] bytes = new byte[start.Length + 16384];
                start.CopyTo(bytes, 0);
                bytes[at] = 1;
                var award = new AWARD_DATA();
                try
                {
                    using (var ms = new MemoryStream(bytes))
                    {
                        TaskRecordCodec.Read(typeof(AWARD_DATA), version, new BinaryReader(ms), award);
                        if (ms.Position <= start.Length) continue;
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException) { continue; }
                grown.UnionWith(fields.Where(f => (int)f.GetValue(award) == 1).Select(f => f.Name));
            }

            var expected = new SortedSet<string> { "m_ulCandItems", "m_ulChangeKeyCnt" };
            if (version >= 80) { expected.Add("m_ulSummonedMonsters"); expected.Add("m_ulExpCnt"); }
            if (version >= 140) expected.Add("m_ulTaskCharCnt");
            if (version >= 146) expected.Add("m_ulPQRankingAwardCnt");
            if (version >= 153) { expected.Add("m_ulTitleNum"); expected.Add("m_ulDisplayKeyCnt"); }
            if (version >= 176) expected.Add("PersonChangeKeyCnt");
            if (version >= 219) expected.Add("m_ulHistoryChangeCnt");
            if (version >= 223) expected.Add("AwardFactionTarget");
            if (version >= 242) expected.Add("NewChangeKeyCnt");
            if (version >= 247) expected.Add("m_uiGroupNum");
            Assert.Equal(expected, grown);
        }

        [Fact]
        public void SpecialParameterCountsAreTheTypedEntriesValuesAndTheWriterRefusesMisfits()
        {
            var quest = new ATaskTemplFixedData();
            Special(quest, 3, 6);
            quest.SpecialParameters.UseItemCount = 2;
            quest.SpecialParameters.UseItemIDs = new[] { 7, 8, 9 };

            byte[] bytes = Standalone(typeof(ATaskTemplFixedData), 247, quest);
            var back = new ATaskTemplFixedData();
            using (var ms = new MemoryStream(bytes))
                TaskRecordCodec.Read(typeof(ATaskTemplFixedData), 247, new BinaryReader(ms), back);

            Assert.Equal(new[] { 2, 0 }, back.SpecialParameters.ParameterValues);
            Assert.Equal(new[] { 7, 8 }, back.SpecialParameters.UseItemIDs);
            Assert.Equal(2, back.SpecialParametersCount);
            Assert.False(SPECIAL_PARAMETERS.CheckParameter(146, 9));
            // The writer refuses a count beyond the ids it holds, and a type the version does not store.
            quest.SpecialParameters.UseItemCount = 4;
            Assert.Throws<InvalidDataException>(() => Standalone(typeof(ATaskTemplFixedData), 247, quest));
            Special(quest, 12);
            Assert.Throws<InvalidDataException>(() => Standalone(typeof(ATaskTemplFixedData), 222, quest));
        }

        [Fact]
        public void UndecodableRecordIsRefused()
        {
            var quest = new ATaskTempl { m_ID = 77, pSub = new[] { new ATaskTempl { m_ID = 78 } } };
            byte[] bytes = Write(quest, 247);
            // The record ends before its last talk: no text layout decodes it, and it has no length to be skipped by.
            byte[] broken = bytes.Take(bytes.Length / 4).ToArray();

            Assert.Throws<InvalidDataException>(() => Read(broken, 247, null, out _));
        }

        [Fact]
        public void ByteCountedTextsAreReadAdjustedAndTheSeedKeepsTheLayout()
        {
            var quest = new ATaskTempl { m_ID = 9, m_pwstrDescript = new short[] { 1, 2, 3 } };
            byte[] bytes = Write(quest, 247);
            byte[] prefixed = BitConverter.GetBytes(3).Concat(new short[] { 1, 2, 3 }.SelectMany(BitConverter.GetBytes)).ToArray();
            int at = Enumerable.Range(0, bytes.Length - prefixed.Length).First(i => bytes.Skip(i).Take(prefixed.Length).SequenceEqual(prefixed));
            BitConverter.GetBytes(6).CopyTo(bytes, at);

            ATaskTempl read = Read(bytes, 247, null, out _);
            Assert.True(read.HasAdjustedPwstrLayout);
            Assert.Equal(new short[] { 1, 2, 3 }, read.m_pwstrDescript);
            Assert.Equal(bytes, Write(read, 247));

            // Empty texts decode either way: the seed decides, and its layout stays.
            read.m_pwstrDescript = new short[0];
            byte[] empty = Write(read, 247);
            Assert.False(Read(empty, 247, null, out _).HasAdjustedPwstrLayout);
            Assert.True(Read(empty, 247, read, out _).HasAdjustedPwstrLayout);
        }

        [Fact]
        public void EncryptPadsAndXorsWithTheLowKeyBits()
        {
            short[] units = TasksConverter.encrypt(70000, "Ab", 4, true);
            Assert.Equal(5, units.Length);
            Assert.Equal((short)('A' ^ 4464), units[0]);
            Assert.Equal((short)4464, units[4]);
            Assert.Equal("Ab", TasksConverter.decrypt(70000, units));
        }

        private static ATaskTempl Quest(int id, int version)
        {
            int key = version >= 52 ? id : 0;
            var q = new ATaskTempl { m_ID = id, m_bHasSign = true, m_bTeamwork = true, DiscardedTask = true };
            q.m_szName = TasksConverter.encrypt(key, "Quest " + id, 30, false);
            q.m_pszSignature = TasksConverter.encrypt(key, "Sig", 30, false);
            q.TaskEventChar[0] = 0x41;
            q.Dialog[0] = 0x4241;
            q.m_pwstrDescript = TasksConverter.encrypt(key, "Go north.", 9, true);
            q.m_pwstrOkText = TasksConverter.encrypt(key, "Yes", 3, false);
            q.m_pwstrTribute = TasksConverter.encrypt(key, "Thanks", 6, true);
            q.m_ulPremise_Task_Count = 2; q.m_ulPremise_Tasks[0] = id + 1; q.m_ulPremise_Tasks[1] = id + 2;
            q.m_ulMutexTaskCount = 1; q.m_ulMutexTasks[0] = 3; q.MutexTaskSpace[0] = 1;
            q.NeededTaskCount = 1; q.NeededTask[0] = 4;
            q.m_ulOccupations = 2; q.m_Occupations[0] = 1; q.m_Occupations[1] = 9;
            q.m_ulTimetable = 1; q.m_tmType[0] = 2;
            q.m_tmStart = new[] { new task_tm { year = 2020, month = 1 } }; q.m_tmEnd = new[] { new task_tm { year = 2021 } };
            q.m_ulItemsWanted = 2; q.m_ItemsWanted = new[] { new ITEM_WANTED { m_ulItemTemplId = 11 }, new ITEM_WANTED { m_ulItemTemplId = 12, m_bCommonItem = true } };
            q.m_ulSubmitItemsWanted = 1; q.m_SubmitItemsWanted = Items(13); q.m_ulPremItems = 1; q.m_PremItems = Items(14);
            q.m_ulGivenItems = 1; q.m_GivenItems = Items(15); q.m_ulGivenCmnCount = 1; q.m_ulHomeItemsWanted = 1; q.m_HomeItemsWanted = Items(16);
            q.m_ulMonsterWanted = 1; q.m_MonsterWanted = new[] { new MONSTER_WANTED { m_ulMonsterTemplId = 21 } };
            q.m_ulMonsterUnwanted = 1; q.m_MonsterUnwanted = new[] { new MONSTER_WANTED() };
            q.m_ulMonsterContribCnt = 1; q.m_MonstersContrib = new[] { new MONSTER_WANTED() };
            q.m_ulPlayerWanted = 1; q.m_PlayerWanted = new[] { new PLAYER_WANTED { m_Requirements = { m_ulOccupations = 1023 } } };
            q.m_ulTeamMemsWanted = 2; q.m_TeamMemsWanted = new[] { new TEAM_MEM_WANTED(), new TEAM_MEM_WANTED { m_ulOccupation = 3 } };
            q.m_ulDelvWorld = 1; q.m_ulDelvRegionCnt = 1;
            q.m_pDelvRegion = new[] { new Task_Region { MapID = 1, zvMin = { v = new[] { -1f, -2f, -3f } }, zvMax = { v = new[] { 1f, 2f, 3f } } } };
            q.m_ulReachSiteCnt = 1; q.m_pReachSite = new[] { new Task_Region() }; q.m_iPremTitleNumTotal = 2; q.m_PremTitles = new[] { 5, 6 };
            q.PropMonsterSummonedCnt = 1; q.PropMonsterSummoned.m_Monsters[0].m_ulMonsterTemplId = 31;
            q.m_ulVaguePromptNumbers = 1; q.m_pVaguePromptInfos = new[] { new VAGUE_PROMPT_INFO { m_fRadius = 2f } };
            q.TaskEventMonsterCount = 1; q.TaskEventMonsterData = new[] { new TASK_EVENT_TARGET { m_ulTemplId = 61 } };
            q.TaskEventMineCount = 1; q.TaskEventMineData = new[] { new TASK_EVENT_TARGET() };
            q.TaskEventTaskCount = 1; q.TaskEventTaskData = new[] { new TASK_EVENT_TARGET() };
            q.m_ulChangeKeyCnt = 1; q.m_plChangeKey = new[] { 1 }; q.m_plChangeKeyValue = new[] { 2 }; q.m_plChangeKeyValue2 = new[] { 3 }; q.m_pbChangeType = new[] { true };
            q.PersonChangeKeyCnt = 1; q.PersonChangeKey = new[] { 4 }; q.HistoryChangeKeyCnt = 1; q.HistoryChangeKey = new[] { 5 };
            Special(q, version >= 153 ? new[] { 0, 3, 6, 14 } : new[] { 0, 3, 6 });
            q.SpecialParameters.UseItemCount = 2; q.SpecialParameters.UseItemIDs = new[] { 7, 8 };
            q.SpecialParameters.CompleteTaskCount = 1; q.SpecialParameters.CompleteTaskIDs = new[] { 9 }; q.SpecialParameters.CompleteTaskIDsSpace = new[] { 1 };
            q.NewValue223_6 = 1; q.NewData16 = new[] { new NEW_DATA16 { Value4 = 4 } }; q.NewValue223_8 = 1; q.NewData8 = new[] { new NEW_DATA8() };
            q.NewValue227_1 = 1; q.m_ulGivenRelicCount = 1; q.m_GivenRelicItems = Items(17);
            q.NewValue227_2 = 1; q.m_ulGivenDongluCmnCount = 1; q.m_GivenDongluRegions = new[] { new Task_Region { MapID = 2 } };
            q.UnknownCompletion247_1 = 1; q.UnknownCompletion247Records = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

            q.m_Award_S = Award();
            q.m_AwByRatio_S = new AWARD_RATIO_SCALE { m_Awards = new[] { Award(), new AWARD_DATA() }, m_Ratios = new[] { 0.25f, 0.5f } };
            q.m_AwByItems_F = new AWARD_ITEMS_SCALE { m_ulItemId = 3000000000, m_Awards = new[] { Award() }, m_Counts = new[] { 4 } };
            q.AwByTaskEventRatio_S = new AWARD_RATIO_SCALE { m_Awards = new[] { Award() }, m_Ratios = new[] { 1f } };
            q.AwByCarrierHp_S = new AWARD_CARRIER_HP_SCALE { m_Awards = new[] { Award() }, AwardCarrierHp = new[] { 50 } };
            q.AwByVar_F = new AWARD_VAR_SCALE { m_Awards = new[] { Award() } };

            q.m_DelvTaskTalk = new talk_proc
            {
                id_talk = 1, text = TasksConverter.encrypt(key, "Hello", 64, false), num_window = 2,
                windows = new[]
                {
                    new window { id = 1, id_parent = -1, talk_text = TasksConverter.encrypt(key, "Hi", 2, true), talk_text_len = 3, num_option = 1,
                        options = new[] { new option { id = 1, param = 2, text = TasksConverter.encrypt(key, "More", 64, false) } } },
                    new window { id = 2, id_parent = 1, talk_text = TasksConverter.encrypt(key, "Fine.", 5, true), talk_text_len = 6, num_option = 1,
                        options = new[] { new option { id = 1, param = unchecked((int)0x80000001), text = TasksConverter.encrypt(key, "Bye", 64, false) } } },
                },
            };
            return q;
        }

        private static ITEM_WANTED[] Items(int id) { return new[] { new ITEM_WANTED { m_ulItemTemplId = id } }; }

        private static AWARD_DATA Award()
        {
            var a = new AWARD_DATA { m_ulCandItems = 1 };
            a.m_CandItems = new[] { new AWARD_ITEMS_CAND { m_bRandChoose = true, m_ulAwardItems = 2,
                m_AwardItems = new[] { new ITEM_WANTED { m_ulItemTemplId = 41 }, new ITEM_WANTED { m_ulItemTemplId = 42 } } } };
            a.m_ulSummonedMonsters = 1;
            a.m_SummonedMonsters.m_Monsters = new[] { new MONSTERS_SUMMONED { m_ulMonsterTemplId = 51, m_ulMonsterNum = 1, m_fSummonProb = 1f } };
            a.m_ulPQRankingAwardCnt = 1; a.m_PQRankingAward.m_RankingAward = new[] { new RANKING_AWARD { m_ulAwardItemId = 71 } };
            a.m_ulTitleNum = 1; a.m_pTitleAward = new[] { new TITLE_AWARD { m_ulTitleID = 81 } };
            a.AwardFactionTarget = 1; a.AwardFactionTargetData = new[] { new FACTION_TARGET { FactionTargetId = 91 } };
            a.m_ulChangeKeyCnt = 1; a.m_plChangeKey = new[] { 1 }; a.PersonChangeKeyCnt = 1; a.PersonChangeKey = new[] { 2 };
            a.NewChangeKeyCnt = 1; a.NewChangeKey = new[] { 3 }; a.m_ulHistoryChangeCnt = 1; a.m_plHistoryChangeKey = new[] { 4 };
            a.m_ulDisplayKeyCnt = 2; a.m_plDisplayKey = new[] { 1, 2 };
            a.m_ulExpCnt = 1; a.m_pszExp = new[] { "a+b".ToCharArray() };
            a.m_ulTaskCharCnt = 1; a.m_pTaskChar = new[] { new short[] { 0x48, 0x69 } };
            a.m_uiGroupNum = 2; a.m_uiNumPerGroup = 1; a.RandomDialogGroups = new[] { new[] { new short[] { 0x41 } }, new[] { new short[] { 0x42 } } };
            return a;
        }

        private static void Special(ATaskTemplFixedData quest, params int[] types)
        {
            quest.SpecialParameters.ParameterTypes = types;
            quest.SpecialParameters.ParameterValues = types.Select(t => 1).ToArray();
            quest.SpecialParameters.unk176 = types.Select(t => 0).ToArray();
        }

        private static string Clear(short[] units, int key, int version)
        {
            return TasksConverter.decrypt(version >= 52 ? key : 0, units);
        }

        private static byte[] Write(ATaskTempl quest, int version)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) quest.Write(version, bw, true);
                return ms.ToArray();
            }
        }

        private static ATaskTempl Read(byte[] bytes, int version, ATaskTempl seed, out long consumed)
        {
            using (var ms = new MemoryStream(bytes))
            using (var br = new BinaryReader(ms))
            {
                object sequence = seed == null ? null : ATaskTempl.BeginPwstrRealignmentSequenceFor(seed);
                try
                {
                    ATaskTempl quest = new ATaskTempl(version, br, 0, null, 0, sequence);
                    consumed = ms.Position;
                    return quest;
                }
                finally { ATaskTempl.EndPwstrRealignmentSequence(sequence); }
            }
        }

        private static byte[] Standalone(Type type, int version, object graph)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) TaskRecordCodec.Write(type, version, bw, graph);
                return ms.ToArray();
            }
        }
    }
}
