/*
 * Holds a fixed register of task-record members that must not be edited directly, built once when
 * the class is first used. Build fills a list through small helpers that each fix a kind and a
 * reason text, and Index keys that list by "owner.member" for lookup. Find and both IsExcluded
 * overloads read only that index, while All exposes the rows in build order. The register never
 * changes after type initialization, so every lookup sees the same rows.
 */
using System;
using System.Collections.Generic;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// One entry of the exclusions register: a member of an owner type that is kept out of
    /// the normal writable path, with its kind and reason.
    /// </summary>
    public sealed class TaskFieldExclusion
    {
        /// <summary>
        /// Internal, so rows come only from the builders below; belowVersion defaults to 0, which
        /// the version-aware check treats as "excluded on every version".
        /// </summary>
        internal TaskFieldExclusion(string owner, string member, TaskFieldExclusionKind kind, string reason, int belowVersion = 0)
        {
            Owner = owner;
            Member = member;
            Kind = kind;
            Reason = reason;
            BelowVersion = belowVersion;
        }

        /// <summary>
        /// A type name given as a string, not a Type; together with Member it forms the lookup key,
        /// so it must match the owner names callers pass exactly.
        /// </summary>
        public string Owner { get; }

        public string Member { get; }

        public TaskFieldExclusionKind Kind { get; }

        public string Reason { get; }

        /// <summary>
        /// 0 when unconditional; otherwise the exclusion holds only for layouts below this
        /// version.
        /// </summary>
        public int BelowVersion { get; }
    }

    /// <summary>
    /// The register as data, one row per encoding-level exclusion the on-disk format
    /// imposes: raw integral twins of booleans, count slots, declared-but-absent members,
    /// compiled-form arrays, encrypted text twins, pointer slots, and packed or
    /// uninterpreted blobs.
    /// </summary>
    public static class TaskFieldExclusions
    {
        /// <summary>
        /// These owner strings are the owner part of every key built in this class; a caller asking
        /// with a different spelling or casing gets no match.
        /// </summary>
        private const string Award = "AWARD_DATA";
        private const string Root = "ATaskTemplFixedData";
        private const string Quest = "ATaskTempl";

        /// <summary>
        /// Rows appear in the order Build added them: AWARD_DATA members, its nested blocks, then
        /// root pointers, counts, twins and blobs.
        /// </summary>
        public static IReadOnlyList<TaskFieldExclusion> All { get { return Entries; } }

        /// <summary>
        /// Builds the same "owner.member" key as Index and matches it ordinally, so case matters;
        /// for example ("AWARD_DATA", "m_ulCandItems") finds the Count row and an unknown pair
        /// returns null.
        /// </summary>
        public static TaskFieldExclusion Find(string owner, string member)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            if (member == null) throw new ArgumentNullException("member");

            TaskFieldExclusion entry;
            return ByKey.TryGetValue(owner + "." + member, out entry) ? entry : null;
        }

        /// <summary>True when the field is outside the normal writable path.</summary>
        public static bool IsExcluded(string owner, string member)
        {
            // Ignores BelowVersion: a version-conditioned row counts as excluded here even on
            // layouts where the version-aware overload says it is not.
            return Find(owner, member) != null;
        }

        /// <summary>Version-aware form: honors BelowVersion-conditioned rows.</summary>
        public static bool IsExcluded(string owner, string member, int version)
        {
            // Worked case for the NeededTaskCount row (BelowVersion 219): version 218 gives 218 <
            // 219, so true; version 219 gives false. Rows with BelowVersion 0 are excluded for any
            // version.
            TaskFieldExclusion entry = Find(owner, member);

            return entry != null && (entry.BelowVersion == 0 || version < entry.BelowVersion);
        }

        // AWARD_DATA exclusions, then its nested blocks, then the root record.
        private static TaskFieldExclusion[] Build()
        {
            // Collects rows in call order; this order is what All returns, while lookups depend
            // only on the keys.
            List<TaskFieldExclusion> list = new List<TaskFieldExclusion>();

            // Each name here becomes a Pointer row owned by AWARD_DATA with the same fixed reason
            // text.
            foreach (string member in new string[] { "m_CandItemsPointer", "m_MonstersPointer", "m_RankingAwardPointer"
                , "m_ulChangeKeyPointer", "m_plChangeKeyValuePointer", "m_pbChangeTypePointer"
                , "m_plHistoryChangeKeyPointer", "m_plHistoryChangeKeyValuePointer", "m_pbHistoryChangeTypePointer"
                , "m_ulDisplayKeyCntPointer"
                , "m_pszExpPointer", "m_pExpArrPointer", "m_pTaskCharPointer", "m_pTitleAwardPointer", "AwardFactionTargetDataPointer" })
            {
                list.Add(new TaskFieldExclusion(Award, member, TaskFieldExclusionKind.Pointer, "Pointer slot of the original C struct as it was serialized; it carries no quest data.", 0));
            }

            // Two raw members map to the same boolean; each gets its own row because the key uses
            // the raw member name, not the boolean.
            Twin(list, "m_ucExpandRealmLevelMaxRaw", "m_bExpandRealmLevelMax");
            Twin(list, "m_iExpandRealmLevelMaxRawInt", "m_bExpandRealmLevelMax");
            Twin(list, "m_ucTrigCtrlRaw", "m_bTrigCtrl");
            Twin(list, "m_ucUseLevCoRaw", "m_bUseLevCo");
            Twin(list, "m_ucDivorceRaw", "m_bDivorce");
            Twin(list, "m_ucSendMsgRaw", "m_bSendMsg");
            Twin(list, "m_ucAwardDeathRaw", "m_bAwardDeath");
            Twin(list, "m_ucAwardDeathWithLossRaw", "m_bAwardDeathWithLoss");
            Twin(list, "m_ucAwardSkillRaw", "m_bAwardSkill");
            Twin(list, "m_ucMultiRaw", "m_bMulti");
            Twin(list, "m_ucCreateHomeRaw", "m_bCreateHome");
            Twin(list, "AwardLeaveCarrierRaw", "AwardLeaveCarrier");
            Twin(list, "SubmitRankScoreRaw", "SubmitRankScore");

            // Count defaults the owner to AWARD_DATA; the second argument is only used in the
            // reason text, not in any key.
            Count(list, "m_ulCandItems", "m_CandItems");
            Count(list, "m_ulSummonedMonsters", "m_SummonedMonsters");
            Count(list, "m_ulPQRankingAwardCnt", "m_PQRankingAward");
            Count(list, "m_ulChangeKeyCnt", "m_plChangeKey and its parallel arrays");
            Count(list, "PersonChangeKeyCnt", "PersonChangeKey and its parallel arrays");
            Count(list, "NewChangeKeyCnt", "NewChangeKey and its parallel arrays");
            Count(list, "m_ulHistoryChangeCnt", "m_plHistoryChangeKey and its parallel arrays");
            Count(list, "m_ulDisplayKeyCnt", "m_plDisplayKey");
            Count(list, "m_ulExpCnt", "m_pszExp and m_pExpArr");
            Count(list, "m_ulTaskCharCnt", "m_pTaskChar");
            Count(list, "m_ulTitleNum", "m_pTitleAward");
            Count(list, "AwardFactionTarget", "AwardFactionTargetData");
            Count(list, "m_uiGroupNum", "RandomDialogGroups (outer dimension)");
            Count(list, "m_uiNumPerGroup", "RandomDialogGroups (inner dimension)");
            // The reason is passed verbatim, unlike Twin and Count, which compose theirs.
            Never(list, "NewValue236_2", "Declared on the parser type; measured Absent on every supported version.");

            // Added directly rather than through a helper because no builder produces the
            // CompiledForm kind for the AWARD_DATA owner.
            list.Add(new TaskFieldExclusion(Award, "m_pExpArr", TaskFieldExclusionKind.CompiledForm, "Token array the editor's expression analyser compiles from m_pszExp (64 slots per expression). The field is the expression text; this copy is rebuilt from it.", 0));

            // AWARD_ITEMS_CAND block.
            Twin(list, "m_ucRandChooseRaw", "m_bRandChoose", "AWARD_ITEMS_CAND");
            // The trailing owner argument moves these rows under the nested block's name, so the
            // same member name can appear under several owners without a key clash.
            Count(list, "m_ulAwardItems", "m_AwardItems", "AWARD_ITEMS_CAND");
            Never(list, "m_ulAwardCmnItems", "Declared on the parser type; measured Absent on every supported version.", "AWARD_ITEMS_CAND");
            Never(list, "m_ulAwardTskItems", "Declared on the parser type; measured Absent on every supported version.", "AWARD_ITEMS_CAND");

            // ITEM_WANTED / RANKING_AWARD / AWARD_PQ_RANKING / AWARD_MONSTERS_SUMMONED.
            Twin(list, "m_ucCommonItemRaw", "m_bCommonItem", "ITEM_WANTED");
            // Same member as the ITEM_WANTED row above; the different owner keeps the
            // "owner.member" keys distinct.
            Twin(list, "m_ucCommonItemRaw", "m_bCommonItem", "RANKING_AWARD");
            Twin(list, "m_ucAwardByProfRaw", "m_bAwardByProf", "AWARD_PQ_RANKING");
            // Mirror has no default owner, so each call must name the block explicitly.
            Mirror(list, "m_ulRankingAwardNum", "m_RankingAward", "AWARD_PQ_RANKING");
            Mirror(list, "m_ulMonsterNum", "m_Monsters", "AWARD_MONSTERS_SUMMONED");

            // The order of these four calls only shapes All; Find works the same whatever order
            // they run in.
            RootPointers(list);
            RootCounts(list);
            RootTwins(list);
            RootBlobs(list);

            return list.ToArray();
        }

        /// <summary>
        /// Same reason text as the AWARD_DATA pointer rows, but the owner is explicit so root and
        /// nested types can share it.
        /// </summary>
        private static void Pointer(List<TaskFieldExclusion> list, string member, string owner)
        {
            list.Add(new TaskFieldExclusion(owner, member, TaskFieldExclusionKind.Pointer, "Pointer slot of the original C struct as it was serialized; it carries no quest data.", 0));
        }

        private static void RootPointers(List<TaskFieldExclusion> list)
        {
            // Several names here also appear as AWARD_DATA pointers; the Root owner makes them
            // separate rows.
            foreach (string member in new string[] { "AwByCarrierHp_FPointer", "AwByCarrierHp_SPointer", "AwByTaskEventRatio_FPointer", "AwByTaskEventRatio_SPointer", "AwByVar_FPointer", "AwByVar_SPointer", "SpecialParametersPointer", "TaskEventMineDataPointer", "TaskEventMonsterDataPointer", "TaskEventTaskDataPointer", "m_AwByItems_FPointer", "m_AwByItems_SPointer", "m_AwByRatio_FPointer", "m_AwByRatio_SPointer", "m_Award_FPointer", "m_Award_SPointer", "m_GivenItemsPointer", "m_HomeItemsWantedPointer", "m_ItemsWantedPointer", "m_MonsterWantedPointer", "m_MonstersContribPointer", "m_PlayerWantedPointer", "m_PremItemsPointer", "m_PremTitlesPointer", "m_TeamMemsWantedPointer", "m_pDelvRegionPointer", "m_pEnterRegionPointer", "m_pExpArrPointer", "m_pLeaveRegionPointer", "m_pLeaveSitePointer", "m_pPQExpArrPointer", "m_pReachSitePointer", "m_pTaskCharPointer", "m_pbChangeTypePointer", "m_plChangeKeyPointer", "m_plChangeKeyValuePointer", "m_pszExpPointer", "m_pszPQExpPointer", "m_pszSignaturePointer", "m_tmEndPointer", "m_tmStartPointer" })
            {
                Pointer(list, member, Root);
            }
            // The SPECIAL_PARAMETERS trio belongs to a different owner, not ATaskTemplFixedData.
            Pointer(list, "UseItemIDsPointer", "SPECIAL_PARAMETERS");
            Pointer(list, "CompleteTaskIDsPointer", "SPECIAL_PARAMETERS");
            Pointer(list, "CompleteTaskIDsSpacePointer", "SPECIAL_PARAMETERS");
        }

        private static void RootCounts(List<TaskFieldExclusion> list)
        {
            // Every member in this list gets the same generic "its array" wording, since one call
            // covers them all.
            foreach (string member in new string[] { "m_ulTimetable", "m_ulDelvRegionCnt", "m_ulEnterRegionCnt", "m_ulLeaveRegionCnt", "m_ulChangeKeyCnt", "PersonChangeKeyCnt", "HistoryChangeKeyCnt", "m_ulPQExpCnt", "m_ulMonsterContribCnt", "PropMonsterSummonedCnt", "m_ulVaguePromptNumbers", "m_ulPremItems", "m_ulGivenItems", "m_ulTeamMemsWanted", "m_iPremTitleNumTotal", "NewValue223_6", "NewValue223_8", "m_ulMonsterUnwanted", "UnknownCompletion247_1", "m_ulPlayerWanted", "m_ulMonsterWanted", "m_ulItemsWanted", "m_ulReachSiteCnt", "m_ulLeaveSiteCnt", "m_ulExpCnt", "PersonExpCnt", "HistoryExpCnt", "m_ulTaskCharCnt", "PersonTaskCharCnt", "HistoryTaskCharCnt", "m_ulHomeItemsWanted", "TaskEventMonsterCount", "TaskEventMineCount", "TaskEventTaskCount", "m_ulSubmitItemsWanted" })
            {
                Count(list, member, "its array", Root);
            }
            // Owned by ATaskTempl, not the fixed-data record, so lookups must use that owner.
            Count(list, "m_nSubCount", "pSub; it follows the child tree and is never set on its own.", Quest);
            Count(list, "UseItemCount", "SpecialParameters.UseItemIDs; the tagged list is the field (D-ROOT-2).", "SPECIAL_PARAMETERS");
            Count(list, "CompleteTaskCount", "SpecialParameters.CompleteTaskIDs; the tagged list is the field (D-ROOT-2).", "SPECIAL_PARAMETERS");

            // Added without a BelowVersion, so both IsExcluded overloads report it excluded on
            // every version, whatever the reason text says about layouts.
            Count(list, "NewValue227_1", "m_GivenRelicItems on layouts 242+ (a plain int below); it follows that collection.", Root);
            Count(list, "NewValue227_2", "m_GivenDongluRegions on layouts 242+ (a plain int below); it follows that collection.", Root);
            Count(list, "m_ulGivenRelicCount", "m_GivenRelicItems (a legacy mirror the writer recomputes on v247).", Root);
            Count(list, "m_ulGivenDongluCmnCount", "m_GivenDongluRegions (a legacy mirror the writer recomputes on v247).", Root);

            // The stored counts are taken as truth by the reader.
            foreach (string member in new string[] { "m_ulPremise_Task_Count", "m_ulOccupations", "m_ulMutexTaskCount" })
            {
                // FixedCount marks stored lengths of fixed arrays, as distinct from the Count kind
                // used for variable collections.
                list.Add(new TaskFieldExclusion(Root, member, TaskFieldExclusionKind.FixedCount, "Stored length of its fixed array; the reader takes it as truth and the native adapter re-derives it from nonzero slots, so it is never set on its own.", 0));
            }
            // Excluded only below v219; from v219 on the member is not a count.
            list.Add(new TaskFieldExclusion(Root, "NeededTaskCount", TaskFieldExclusionKind.FixedCount, "Stored length of NeededTask[*] on layouts below v219; on v219+ the member is not a count (real records hold ids under a stored 0 and values past the 20 slots) and is published as the column needed_task_count.", 219));

            // DerivedCount, the same kind Mirror produces, marks a length the writer does not use.
            list.Add(new TaskFieldExclusion(Root, "SpecialParametersCount", TaskFieldExclusionKind.DerivedCount, "Length of SpecialParameters.ParameterTypes: a copy the reader fills from the stored count and the writer ignores; the rows of that collection are the count.", 0));
        }

        /// <summary>
        /// Owners differ per row: name and signature belong to the fixed-data record, the dialog
        /// texts to ATaskTempl.
        /// </summary>
        private static void RootTwins(List<TaskFieldExclusion> list)
        {
            // Encrypted text twins.
            TextTwin(list, "m_szName", "Name", Root);
            TextTwin(list, "m_pszSignature", "Signature", Root);
            TextTwin(list, "m_pwstrDescript", "Descript", Quest);
            TextTwin(list, "m_pwstrOkText", "OkText", Quest);
            TextTwin(list, "m_pwstrNoText", "NoText", Quest);
            TextTwin(list, "m_pwstrTribute", "Tribute", Quest);

            // These CompiledForm rows are all owned by the fixed-data record, separately from the
            // AWARD_DATA m_pExpArr row.
            foreach (string member in new string[] { "m_pExpArr", "PersonExpArr", "HistoryExpArr", "m_pPQExpArr" })
            {
                list.Add(new TaskFieldExclusion(Root, member, TaskFieldExclusionKind.CompiledForm, "Token array the editor's expression analyser compiles from the matching expression text. The field is the expression text; this copy is rebuilt from it.", 0));
            }
        }

        /// <summary>Ciphertext of the field's text; the writer never sets it apart from the field.</summary>
        private static void TextTwin(List<TaskFieldExclusion> list, string member, string text, string owner)
        {
            // Builds the reason from the field name, e.g. ("m_szName", "Name") gives "On-disk
            // encrypted storage of Name, kept for byte-exact saves; the field is Name.".
            list.Add(new TaskFieldExclusion(owner, member, TaskFieldExclusionKind.TextTwin, "On-disk encrypted storage of " + text + ", kept for byte-exact saves; the field is " + text + ".", 0));
        }

        private static void RootBlobs(List<TaskFieldExclusion> list)
        {
            // Added directly because no builder produces the PackedBlob or Uninterpreted kinds.
            list.Add(new TaskFieldExclusion(Root, "CombinedSwitches", TaskFieldExclusionKind.PackedBlob, "Packed switch word: the 173 managed bools are the fields (measured per version in a5-switch-bitmap.md); the raw word is never a column.", 0));
            list.Add(new TaskFieldExclusion(Root, "UnknownCompletion247Records", TaskFieldExclusionKind.Uninterpreted, "20-byte records with no established meaning (ATaskTemplFixedData.cs:405-409).", 0));

            // Runtime decode state of the loaded parser instance, not quest data.
            Never(list, "IsOpaqueRecord", "Runtime decode state of the loaded record, not quest data.", Quest);
        }

        // ---- builders -------------------------------------------------------

        private static void Twin(List<TaskFieldExclusion> list, string member, string boolean, string owner = Award)
        {
            // Composes the reason from the boolean's name, e.g. ("m_ucMultiRaw", "m_bMulti") gives
            // "On-disk value of m_bMulti, kept for byte-exact saves; the field is m_bMulti.".
            list.Add(new TaskFieldExclusion(owner, member, TaskFieldExclusionKind.RawTwin, "On-disk value of " + boolean + ", kept for byte-exact saves; the field is " + boolean + ".", 0));
        }

        private static void Count(List<TaskFieldExclusion> list, string member, string array, string owner = Award)
        {
            // For ("m_ulCandItems", "m_CandItems") the reason reads "Length or presence gate of
            // m_CandItems; it follows that collection and is never set on its own.".
            list.Add(new TaskFieldExclusion(owner, member, TaskFieldExclusionKind.Count, "Length or presence gate of " + array + "; it follows that collection and is never set on its own.", 0));
        }

        private static void Mirror(List<TaskFieldExclusion> list, string member, string array, string owner)
        {
            list.Add(new TaskFieldExclusion(owner, member, TaskFieldExclusionKind.DerivedCount, "Length of " + array + ": a copy the reader fills from the block's count and the writer ignores (on a few versions the count itself); the rows of that collection are the count.", 0));
        }

        private static void Never(List<TaskFieldExclusion> list, string member, string reason, string owner = Award)
        {
            // Used for members that never reach the stored bytes; the caller supplies the full
            // reason.
            list.Add(new TaskFieldExclusion(owner, member, TaskFieldExclusionKind.NeverSerialized, reason, 0));
        }

        private static Dictionary<string, TaskFieldExclusion> Index(TaskFieldExclusion[] entries)
        {
            // Ordinal comparison here must agree with the key format Find builds, or lookups would
            // miss rows.
            Dictionary<string, TaskFieldExclusion> result = new Dictionary<string, TaskFieldExclusion>(StringComparer.Ordinal);
            foreach (TaskFieldExclusion entry in entries)
            {
                // Add throws on a repeated "owner.member" key; because this runs in a static
                // initializer, the type then fails to initialize and every member of the class
                // becomes unusable.
                result.Add(entry.Owner + "." + entry.Member, entry);
            }

            return result;
        }

        /// <summary>
        /// Static initializers run in textual order, so Entries must stay declared before ByKey;
        /// otherwise Index would receive null and type initialization would fail.
        /// </summary>
        private static readonly TaskFieldExclusion[] Entries = Build();

        /// <summary>
        /// Built from the same array All returns, so the index and the list always hold the same
        /// rows.
        /// </summary>
        private static readonly Dictionary<string, TaskFieldExclusion> ByKey = Index(Entries);
    }
}
