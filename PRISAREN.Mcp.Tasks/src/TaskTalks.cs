using System;
using System.Collections.Generic;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The five procedures a quest can name, in the order the base carries them.
    /// </summary>
    public static class TaskTalkKinds
    {
        public static int Count { get { return Names.Length; } }

        /// <summary>
        /// Names, Members and the cases in Get share one index; reordering one without the others
        /// points a kind at the wrong talk.
        /// </summary>
        public static readonly string[] Names = new[] { "deliver", "unqualified", "deliver_item", "execute", "award" };
        public static readonly string[] Members = new[] { "m_DelvTaskTalk", "m_UnqualifiedTaskTalk", "m_DelvItemTalk", "m_ExeTalk", "m_AwardTalk" };

        /// <summary>The member a kind names; throws past the five the format has.</summary>
        public static tasks.talk_proc Get(tasks.ATaskTempl quest, int kind)
        {
            switch (kind)
            {
                case 0: return quest.m_DelvTaskTalk;
                case 1: return quest.m_UnqualifiedTaskTalk;
                case 2: return quest.m_DelvItemTalk;
                case 3: return quest.m_ExeTalk;
                case 4: return quest.m_AwardTalk;
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        /// <summary>The kind a canonical name names, or <c>-1</c>.</summary>
        public static int IndexOf(string name)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                // Matching ignores case, so "Award" finds kind 4.
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }

            return -1;
        }
    }

    /// <summary>
    /// The negative values a talk's dispatch Int32 may take, named - every non-negative value there is a
    /// window id.
    /// </summary>
    public static class TaskTalkServices
    {
        public const string Window = "window";
        public const string WindowMissing = "window_missing";
        public const string Service = "service";
        public const string ServiceUnknown = "service_unknown";
        public const string QuestId = "quest_id";
        public const string Unused = "unused";
        public const string Unspecified = "unspecified";

        // Ordered by code.
        private static readonly KeyValuePair<uint, string>[] Codes = new[]
        {
            new KeyValuePair<uint, string>(2147483648u, "NPC_TALK"),
            new KeyValuePair<uint, string>(2147483649u, "NPC_SELL"),
            new KeyValuePair<uint, string>(2147483650u, "NPC_BUY"),
            new KeyValuePair<uint, string>(2147483651u, "NPC_REPAIR"),
            new KeyValuePair<uint, string>(2147483652u, "NPC_INSTALL"),
            new KeyValuePair<uint, string>(2147483653u, "NPC_UNINSTALL"),
            new KeyValuePair<uint, string>(2147483654u, "NPC_GIVE_TASK"),
            new KeyValuePair<uint, string>(2147483655u, "NPC_COMPLETE_TASK"),
            new KeyValuePair<uint, string>(2147483656u, "NPC_GIVE_TASK_MATTER"),
            new KeyValuePair<uint, string>(2147483657u, "NPC_SKILL"),
            new KeyValuePair<uint, string>(2147483658u, "NPC_HEAL"),
            new KeyValuePair<uint, string>(2147483659u, "NPC_TRANSMIT"),
            new KeyValuePair<uint, string>(2147483660u, "NPC_TRANSPORT"),
            new KeyValuePair<uint, string>(2147483661u, "NPC_PROXY"),
            new KeyValuePair<uint, string>(2147483662u, "NPC_STORAGE"),
            new KeyValuePair<uint, string>(2147483663u, "NPC_MAKE"),
            new KeyValuePair<uint, string>(2147483664u, "NPC_DECOMPOSE"),
            new KeyValuePair<uint, string>(2147483665u, "TALK_RETURN"),
            new KeyValuePair<uint, string>(2147483666u, "TALK_EXIT"),
            new KeyValuePair<uint, string>(2147483667u, "NPC_STORAGE_PASSWORD"),
            new KeyValuePair<uint, string>(2147483668u, "NPC_IDENTIFY"),
            new KeyValuePair<uint, string>(2147483669u, "TALK_GIVEUP_TASK"),
            new KeyValuePair<uint, string>(2147483670u, "NPC_WAR_TOWERBUILD"),
            new KeyValuePair<uint, string>(2147483671u, "NPC_RESETPROP"),
            new KeyValuePair<uint, string>(2147483672u, "NPC_PETNAME"),
            new KeyValuePair<uint, string>(2147483673u, "NPC_PETLEARNSKILL"),
            new KeyValuePair<uint, string>(2147483674u, "NPC_PETFORGETSKILL"),
            new KeyValuePair<uint, string>(2147483675u, "NPC_EQUIPBIND"),
            new KeyValuePair<uint, string>(2147483676u, "NPC_EQUIPDESTROY"),
            new KeyValuePair<uint, string>(2147483677u, "NPC_EQUIPUNDESTROY"),
            new KeyValuePair<uint, string>(2147483678u, "NPC_ACCOUNT_STORAGE"),
            new KeyValuePair<uint, string>(2147483679u, "NPC_ENGRAVE"),
            new KeyValuePair<uint, string>(2147483680u, "NPC_RANDPROP"),
        };

        /// <summary>The codes the engine's dispatch names, in ascending value, for a lister to hand whole.</summary>
        public static IReadOnlyList<KeyValuePair<uint, string>> All { get { return Codes; } }

        /// <summary>The service a dispatch Int32 commands, or <c>null</c> - every non-negative value is a window id.</summary>
        public static string NameOf(int param)
        {
            // Service codes are the negative Int32 values: cast to uint, -2147483648 is
            // 2147483648, NPC_TALK, and -2147483647 is 2147483649, NPC_SELL.
            if (param >= 0) return null;

            uint raw = unchecked((uint)param);
            // A linear scan, so the lookup does not depend on order; the ascending order is kept
            // for All.
            for (int i = 0; i < Codes.Length; i++)
            {
                if (Codes[i].Key == raw) return Codes[i].Value;
            }

            // A negative value outside the table names no service.
            return null;
        }

        /// <summary>The window a param refers to, or <c>-1</c> - only a non-negative value is a window id.</summary>
        public static int WindowIndexOf(tasks.talk_proc talk, int param)
        {
            // Without a windows array no window can match.
            if (param < 0 || talk.windows == null) return -1;

            for (int i = 0; i < talk.windows.Length; i++)
            {
                // Null entries are skipped, and the first window with the id wins, so a later
                // duplicate is never found.
                if ((object)talk.windows[i] != null && talk.windows[i].id == param) return i;
            }

            return -1;
        }

        /// <summary>
        /// What a param names: an existing or a missing window, or a known or an unknown service.
        /// </summary>
        public static string ParamKind(tasks.talk_proc talk, int param)
        {
            if (param >= 0)
            {
                // A non-negative value no window carries is still a window reference, classed as
                // missing.
                return WindowIndexOf(talk, param) < 0 ? WindowMissing : Window;
            }

            return NameOf(param) == null ? ServiceUnknown : Service;
        }

        /// <summary>What an option's quest id means for the service its param names.</summary>
        public static string IdKind(int param)
        {
            // A window id leaves the option's quest id unread.
            if (param >= 0) return Unused;

            uint raw = unchecked((uint)param);
            // NPC_GIVE_TASK, NPC_COMPLETE_TASK and NPC_GIVE_TASK_MATTER read the id as a quest.
            if (raw >= 2147483654u && raw <= 2147483656u) return QuestId;
            // TALK_RETURN and TALK_EXIT do not read it.
            if (raw == 2147483665u || raw == 2147483666u) return Unused;
            // TALK_GIVEUP_TASK also reads it as a quest.
            if (raw == 2147483669u) return QuestId;
            // Every other service, known or not, is left unspecified rather than guessed.
            return Unspecified;
        }
    }
}
