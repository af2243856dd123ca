/*
 * Catalogues the eleven task-owned strings as TaskTextMember rows indexed by TaskTextKind, and
 * routes reads, residue checks and stores to the matching field of a quest, talk, window or
 * option. Read and HasResidue take a row's encoding, a key from Key and the shorts from Stored,
 * and hand all three to TaskTextCodec, while Store puts prepared shorts back in place. Members is
 * indexed by casting a kind to int, so its rows must stay in the enum's declaration order.
 * ResidueOfQuest walks only the quest-level kinds and passes null for the talk, window and option.
 */
using System;
using System.Collections.Generic;
using tasks;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// The assembled catalogue of task-owned strings: one member per <see cref="TaskTextKind"/>, in its order.
    /// </summary>
    public static class TaskTextMembers
    {
        /// <summary>
        /// The first file version carrying the dialog line.
        /// </summary>
        public const int DialogFirstVersion = 156;

        /// <summary>
        /// The first file version carrying the event line.
        /// </summary>
        public const int EventCharFirstVersion = 140;

        /// <summary>The most characters a length-prefixed quest text may hold.</summary>
        public const int PwstrMax = 262144;

        /// <summary>
        /// The eight quest-level kinds share TextsTable; talk, window and option texts each have
        /// their own table, and all three use the column "text".
        /// </summary>
        public const string TextsTable = "task_texts";
        public const string TalksTable = "task_talks";
        public const string WindowsTable = "task_talk_windows";
        public const string OptionsTable = "task_talk_options";

        public static IReadOnlyList<TaskTextMember> All { get { return Members; } }

        /// <summary>
        /// Indexes by enum value: TaskTextKind.Dialog is 6, and row 6 is the dialog row. A value
        /// outside the enum throws IndexOutOfRangeException from the array.
        /// </summary>
        public static TaskTextMember Of(TaskTextKind kind) { return Members[(int)kind]; }

        /// <summary>
        /// Both names match case-insensitively. The table is what tells the three "text" columns
        /// apart, so a column alone is ambiguous.
        /// </summary>
        public static TaskTextMember Find(string table, string column)
        {
            foreach (TaskTextMember member in Members)
            {
                if (string.Equals(member.Table, table, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(member.Column, column, StringComparison.OrdinalIgnoreCase)) return member;
            }

            // No row matched that table and column pair.
            return null;
        }

        /// <summary>
        /// A Width of 0 marks a length-prefixed row. Fixed UTF-16 rows allow one character fewer
        /// than their width, leaving a short for the NUL, for example 30 shorts and 29 characters.
        /// Dialog's 39 is a byte cap inside 20 shorts, which is 40 bytes. WindowText allows
        /// PwstrMax - 1 characters with appendZero set, so text plus NUL fits in PwstrMax shorts.
        /// </summary>
        private static readonly TaskTextMember[] Members = new TaskTextMember[]
        {
            new TaskTextMember(TaskTextKind.Name, TextsTable, "name", "ATaskTemplFixedData.m_szName",
                TaskTextEncoding.Utf16Xor, 30, 29, false, 0,
                "30 shorts (GlobalData.MAX_TASK_NAME_LEN), Name getter/setter = TasksConverter.decrypt/encrypt(m_ID); editor box MaxLength 29 (MainWindow.Designer.cs)"),
            new TaskTextMember(TaskTextKind.Signature, TextsTable, "signature", "ATaskTemplFixedData.m_pszSignature",
                TaskTextEncoding.Utf16Xor, 30, 29, false, 0,
                "30 shorts stored only while m_bHasSign (ReadATaskTemplFixedData / WriteReadATaskTemplFixedData); the editor sets m_bHasSign from the text (ChangeTaskParameters.cs, textBox_m_pszSignature)"),
            new TaskTextMember(TaskTextKind.Description, TextsTable, "description", "ATaskTempl.m_pwstrDescript",
                TaskTextEncoding.Utf16Xor, 0, PwstrMax, false, 0,
                "Int32 count + shorts (WriteChars_pwstr), Descript setter = encrypt(m_ID, value, value.Length, false); reader cap MaxReasonablePwstrChars"),
            new TaskTextMember(TaskTextKind.OkText, TextsTable, "ok_text", "ATaskTempl.m_pwstrOkText",
                TaskTextEncoding.Utf16Xor, 0, PwstrMax, false, 0,
                "same as the description (OkText setter)"),
            new TaskTextMember(TaskTextKind.NoText, TextsTable, "no_text", "ATaskTempl.m_pwstrNoText",
                TaskTextEncoding.Utf16Xor, 0, PwstrMax, false, 0,
                "same as the description (NoText setter)"),
            new TaskTextMember(TaskTextKind.Tribute, TextsTable, "tribute", "ATaskTempl.m_pwstrTribute",
                TaskTextEncoding.Utf16Xor, 0, PwstrMax, false, 0,
                "same as the description (Tribute setter)"),
            new TaskTextMember(TaskTextKind.Dialog, TextsTable, "dialog", "ATaskTemplFixedData.Dialog",
                TaskTextEncoding.Gbk, 20, 39, false, DialogFirstVersion,
                "20 shorts (GlobalData.MAX_DIALOG_LEN) read and written for version >= 156; editor TasksConverter.ShortsToGbkString / GbkStringToShorts(text, 20), box MaxLength 39"),
            new TaskTextMember(TaskTextKind.EventChar, TextsTable, "event_char", "ATaskTemplFixedData.TaskEventChar",
                TaskTextEncoding.Utf16Plain, 30, 29, false, EventCharFirstVersion,
                "30 shorts read and written for version >= 140; editor TasksConverter.ShortsToUnicodeString / UnicodeStringToShorts(text, 30), box MaxLength 29"),
            new TaskTextMember(TaskTextKind.TalkText, TalksTable, "text", "talk_proc.text",
                TaskTextEncoding.Utf16Xor, 64, 63, false, 0,
                "64 shorts, talk_proc.DialogText = encrypt(crypt_key, value, 64, false); editor box MaxLength 63"),
            new TaskTextMember(TaskTextKind.WindowText, WindowsTable, "text", "window.talk_text",
                TaskTextEncoding.Utf16Xor, 0, PwstrMax - 1, true, 0,
                "window.talk_text_len + that many shorts, window.talktext = encrypt(crypt_key, value, value.Length, true) and talk_text_len = array length"),
            new TaskTextMember(TaskTextKind.OptionText, OptionsTable, "text", "option.text",
                TaskTextEncoding.Utf16Xor, 64, 63, false, 0,
                "64 shorts, option.optiontext = encrypt(crypt_key, value, 64, false); editor box MaxLength 63"),
        };

        /// <summary>The shorts a member holds.</summary>
        public static short[] Stored(TaskTextKind kind, ATaskTempl quest, talk_proc talk, window window, option option)
        {
            // Talk, window and option are dereferenced only for their own kinds, so a quest-level
            // kind may be read with those three null. The returned array may itself be null, which
            // Decode treats as empty.
            switch (kind)
            {
                case TaskTextKind.Name: return quest.m_szName;
                case TaskTextKind.Signature: return quest.m_pszSignature;
                case TaskTextKind.Description: return quest.m_pwstrDescript;
                case TaskTextKind.OkText: return quest.m_pwstrOkText;
                case TaskTextKind.NoText: return quest.m_pwstrNoText;
                case TaskTextKind.Tribute: return quest.m_pwstrTribute;
                case TaskTextKind.Dialog: return quest.Dialog;
                case TaskTextKind.EventChar: return quest.TaskEventChar;
                case TaskTextKind.TalkText: return talk.text;
                case TaskTextKind.WindowText: return window.talk_text;
                case TaskTextKind.OptionText: return option.text;
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        /// <summary>
        /// The key a member is XOR-ed with: its talk's, its window's or its option's, and the quest's own id
        /// for the quest's texts.
        /// </summary>
        public static int Key(TaskTextKind kind, ATaskTempl quest, talk_proc talk, window window, option option)
        {
            // Every quest-level kind falls to m_ID, including Dialog and EventChar, whose
            // encodings never read the key. The codec keeps only the low 16 bits of whatever is
            // returned.
            switch (kind)
            {
                case TaskTextKind.TalkText: return talk.crypt_key;
                case TaskTextKind.WindowText: return window.crypt_key;
                case TaskTextKind.OptionText: return option.crypt_key;
                default: return quest.m_ID;
            }
        }

        /// <summary>What a field holds as the engine and the shipped editor read it, at a file version.</summary>
        public static string Read(TaskTextKind kind, ATaskTempl quest, talk_proc talk, window window, option option, int version)
        {
            // The version matters only for Utf16Xor rows: below version 52 the shorts are decoded
            // without removing the XOR.
            return TaskTextCodec.Decode(Members[(int)kind].Encoding,
                Key(kind, quest, talk, window, option), Stored(kind, quest, talk, window, option), version);
        }

        /// <summary>Whether a field carries bytes after its NUL - see <see cref="TaskTextCodec.HasResidue"/>.</summary>
        public static bool HasResidue(TaskTextKind kind, ATaskTempl quest, talk_proc talk, window window, option option, int version)
        {
            return TaskTextCodec.HasResidue(Members[(int)kind].Encoding,
                Key(kind, quest, talk, window, option), Stored(kind, quest, talk, window, option), version);
        }

        /// <summary>Puts a prepared value in its place; a window's text length is set with it.</summary>
        internal static void Store(TaskTextKind kind, ATaskTempl quest, talk_proc talk, window window, option option,
            short[] units)
        {
            // The caller must already have packed the units to the row's width or prefixed length
            // and encoding. This method checks nothing.
            switch (kind)
            {
                case TaskTextKind.Name: quest.m_szName = units; return;
                // Only the shorts are replaced here. m_bHasSign is left unchanged, so whether the
                // signature is stored remains the caller's to set.
                case TaskTextKind.Signature: quest.m_pszSignature = units; return;
                case TaskTextKind.Description: quest.m_pwstrDescript = units; return;
                case TaskTextKind.OkText: quest.m_pwstrOkText = units; return;
                case TaskTextKind.NoText: quest.m_pwstrNoText = units; return;
                case TaskTextKind.Tribute: quest.m_pwstrTribute = units; return;
                case TaskTextKind.Dialog: quest.Dialog = units; return;
                case TaskTextKind.EventChar: quest.TaskEventChar = units; return;
                case TaskTextKind.TalkText: talk.text = units; return;
                // The length is set from the array so the count written before the shorts matches
                // them, including the trailing NUL when AppendZero padded one in.
                case TaskTextKind.WindowText: window.talk_text = units; window.talk_text_len = units.Length; return;
                case TaskTextKind.OptionText: option.text = units; return;
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        /// <summary>
        /// The columns of a quest's own texts that carry bytes after their first NUL, comma-separated; empty
        /// when none does. Members the file version does not hold, and an absent signature, are skipped.
        /// </summary>
        public static string ResidueOfQuest(ATaskTempl quest, int version)
        {
            string found = string.Empty;
            // The bound relies on EventChar being the last quest-level kind. Kinds 0 through 7 are
            // the quest's own texts, and the talk, window and option kinds come after it.
            for (int i = 0; i <= (int)TaskTextKind.EventChar; i++)
            {
                TaskTextKind kind = (TaskTextKind)i;
                TaskTextMember member = Members[i];

                // A member the file version lacks has no bytes to inspect. At version 150, for
                // example, Dialog (from 156) is skipped but EventChar (from 140) is checked.
                if (!member.ExistsIn(version)) continue;
                // Without m_bHasSign the signature shorts are not part of the file, so any residue
                // in them would be meaningless.
                if (kind == TaskTextKind.Signature && !quest.m_bHasSign) continue;
                // Passing null is safe because Key and Stored never touch the talk, window or
                // option for these kinds. Two hits give "name,description", and no hit leaves the
                // empty string.
                if (HasResidue(kind, quest, null, null, null, version)) found = found.Length == 0 ? member.Column : found + "," + member.Column;
            }

            return found;
        }
    }
}
