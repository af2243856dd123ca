using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using tasks;

namespace TasksModuleHost
{
    /// <summary>
    /// The quests the host works on, built with the parser's own constructors: three quests (two of them
    /// with sub-quests) with texts, a talk, wanted items and monsters, regions and award blocks. Every award
    /// block goes through TaskRecordCodec at the file version, and every quest through the record writer
    /// and reader, so each quest holds exactly what a tasks.data of that version stores.
    /// </summary>
    internal static class Quests
    {
        public const int WolfHunt = 1001, HerbGathering = 2001, Caravan = 3001;

        public static List<ATaskTempl> Build(int version)
        {
            return new[] { WolfHuntQuest(version), HerbGatheringQuest(version), CaravanQuest(version) }
                .Select(quest => Reload(quest, version)).ToList();
        }

        /// <summary>The record bytes of a quest and its sub-quests, as the writer stores them.</summary>
        public static byte[] Bytes(ATaskTempl quest, int version)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream)) quest.Write(version, writer, true);
                return stream.ToArray();
            }
        }

        public static ATaskTempl Reload(ATaskTempl quest, int version)
        {
            using (var reader = new BinaryReader(new MemoryStream(Bytes(quest, version))))
                return new ATaskTempl(version, reader, 0, null, 0, null);
        }

        private static ATaskTempl Quest(int id, string name)
        {
            var quest = new ATaskTempl { m_ID = id };
            quest.Name = name;
            return quest;
        }

        private static short[] Text(int key, string text)
        {
            return TasksConverter.encrypt(key, text, text.Length, true);
        }

        /// <summary>An award block as the record codec stores it at <paramref name="version"/>.</summary>
        private static AWARD_DATA Award(int version, Action<AWARD_DATA> fill)
        {
            var award = new AWARD_DATA();
            fill(award);
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                    TaskRecordCodec.Write(typeof(AWARD_DATA), version, writer, award);
                stream.Position = 0;
                var stored = new AWARD_DATA();
                using (var reader = new BinaryReader(stream)) TaskRecordCodec.Read(typeof(AWARD_DATA), version, reader, stored);
                return stored;
            }
        }

        private static AWARD_ITEMS_CAND Candidate(params int[] items)
        {
            return new AWARD_ITEMS_CAND
            {
                m_ulAwardItems = items.Length,
                m_AwardItems = items.Select(id => new ITEM_WANTED { m_ulItemTemplId = id, m_bCommonItem = true }).ToArray(),
            };
        }

        private static void Keys(AWARD_DATA award, params int[] keys)
        {
            award.m_ulChangeKeyCnt = keys.Length;
            award.m_plChangeKey = keys;
            award.m_plChangeKeyValue = keys.Select(k => k * 10).ToArray();
            award.m_plChangeKeyValue2 = new int[keys.Length];
            award.m_pbChangeType = keys.Select(k => true).ToArray();
        }

        private static talk_proc Talk(int key, string greeting, params string[] windows)
        {
            var talk = new talk_proc { id_talk = key, text = TasksConverter.encrypt(key, greeting, talk_proc.TextWidth, false) };
            talk.windows = windows.Select((text, i) => new window
            {
                id = i + 1,
                id_parent = i == 0 ? -1 : i,
                talk_text = Text(key, text),
                talk_text_len = text.Length + 1,
                num_option = 1,
                // Each window leads to the next; the last one closes the talk (a service code).
                options = new[]
                {
                    new option
                    {
                        id = 0,
                        param = i + 1 < windows.Length ? i + 2 : unchecked((int)0x80000001),
                        text = TasksConverter.encrypt(key, i + 1 < windows.Length ? "Go on." : "Farewell.", talk_proc.TextWidth, false),
                    },
                },
            }).ToArray();
            talk.num_window = talk.windows.Length;
            return talk;
        }

        private static ATaskTempl WolfHuntQuest(int version)
        {
            var quest = Quest(WolfHunt, "Wolf Hunt");
            quest.m_pwstrDescript = Text(WolfHunt, "Thin out the wolves north of the village.");
            quest.m_pwstrOkText = Text(WolfHunt, "The village thanks you.");
            quest.m_DelvTaskTalk = Talk(WolfHunt, "Hunter Oren", "Wolves took our sheep again.", "Bring me five pelts.");
            quest.m_ulItemsWanted = 1;
            quest.m_ItemsWanted = new[] { new ITEM_WANTED { m_ulItemTemplId = 4101, m_bCommonItem = true } };
            quest.m_ulMonsterWanted = 2;
            quest.m_MonsterWanted = new[] { new MONSTER_WANTED { m_ulMonsterTemplId = 501 }, new MONSTER_WANTED { m_ulMonsterTemplId = 502 } };
            quest.m_ulDelvWorld = 1;
            quest.m_ulDelvRegionCnt = 1;
            quest.m_pDelvRegion = new[] { new Task_Region { MapID = 1, zvMin = new ZONE_VERT { v = new[] { 10f, 0f, 10f } }, zvMax = new ZONE_VERT { v = new[] { 90f, 50f, 90f } } } };
            quest.m_Award_S = Award(version, award =>
            {
                award.m_ulCandItems = 2;
                award.m_CandItems = new[] { Candidate(5001, 5002), Candidate(5003) };
                award.m_ulTitleNum = 1;
                award.m_pTitleAward = new[] { new TITLE_AWARD { m_ulTitleID = 77 } };
                Keys(award, 12);
                award.m_ulHistoryChangeCnt = 1;
                award.m_plHistoryChangeKey = new[] { 40 };
                award.m_plHistoryChangeKeyValue = new[] { 1 };
                award.m_plHistoryChangeKeyValue2 = new[] { 0 };
                award.m_pbHistoryChangeType = new[] { false };
            });
            quest.m_Award_F = Award(version, award => Keys(award, 13));
            quest.pSub = new[] { SubQuest(version, 1002, "Wolf Hunt: Pelts", 5101), SubQuest(version, 1003, "Wolf Hunt: Alpha", 5102) };
            quest.m_nSubCount = quest.pSub.Length;
            return quest;
        }

        private static ATaskTempl SubQuest(int version, int id, string name, int item)
        {
            var quest = Quest(id, name);
            quest.m_pwstrDescript = Text(id, name + " - a step of the hunt.");
            quest.m_ulItemsWanted = 1;
            quest.m_ItemsWanted = new[] { new ITEM_WANTED { m_ulItemTemplId = item } };
            quest.m_Award_S = Award(version, award => { award.m_ulCandItems = 1; award.m_CandItems = new[] { Candidate(item + 100) }; });
            return quest;
        }

        private static ATaskTempl HerbGatheringQuest(int version)
        {
            var quest = Quest(HerbGathering, "Herb Gathering");
            quest.m_pwstrDescript = Text(HerbGathering, "Collect healing herbs; more herbs, more pay.");
            quest.m_ExeTalk = Talk(HerbGathering, "Herbalist Mira", "Mind the thorns.");
            quest.m_ulItemsWanted = 1;
            quest.m_ItemsWanted = new[] { new ITEM_WANTED { m_ulItemTemplId = 4201 } };
            quest.m_AwByRatio_S = new AWARD_RATIO_SCALE
            {
                m_Ratios = new[] { 0.5f, 1f },
                m_Awards = new[]
                {
                    Award(version, award => { award.m_ulCandItems = 1; award.m_CandItems = new[] { Candidate(6001) }; }),
                    Award(version, award => { award.m_ulCandItems = 1; award.m_CandItems = new[] { Candidate(6002, 6003) }; }),
                },
            };
            quest.pSub = new[] { SubQuest(version, 2002, "Herb Gathering: Roots", 6101) };
            quest.m_nSubCount = 1;
            return quest;
        }

        private static ATaskTempl CaravanQuest(int version)
        {
            var quest = Quest(Caravan, "Caravan Escort");
            quest.m_pwstrDescript = Text(Caravan, "Escort the caravan to the border.");
            quest.m_AwardTalk = Talk(Caravan, "Merchant Tal", "You kept us alive.");
            quest.HistoryChangeKeyCnt = 1;
            quest.HistoryChangeKey = new[] { 90 };
            quest.HistoryChangeKeyValue = new[] { 1 };
            quest.HistoryChangeKeyValue2 = new[] { 0 };
            quest.HistoryChangeType = new[] { true };
            quest.m_Award_S = Award(version, award => Keys(award, 21, 22));
            quest.AwByCarrierHp_S = new AWARD_CARRIER_HP_SCALE
            {
                AwardCarrierHp = new[] { 50 },
                m_Awards = new[] { Award(version, award => { award.m_ulCandItems = 1; award.m_CandItems = new[] { Candidate(7001) }; }) },
            };
            return quest;
        }
    }
}
