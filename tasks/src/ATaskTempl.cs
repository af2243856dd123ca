using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace tasks
{
    /// <summary>
    /// One quest record with its sub-quests. A record is the body (the fixed data, the four
    /// length-prefixed texts and the five talks), an Int32 sub-quest count and the sub-quests, each a
    /// record of the same form. It stores no length of its own (005 proves its edits on these bytes).
    /// </summary>
    public class ATaskTempl : ATaskTemplFixedData
    {
        /// <summary>The most units a length-prefixed text may hold.</summary>
        public const int MaxReasonablePwstrChars = 262144;

        public short[] m_pwstrDescript = new short[0];
        public short[] m_pwstrOkText = new short[0];
        public short[] m_pwstrNoText = new short[0];
        /// <summary>Stored from v80.</summary>
        public short[] m_pwstrTribute = new short[0];

        public talk_proc m_DelvTaskTalk = new talk_proc();
        public talk_proc m_UnqualifiedTaskTalk = new talk_proc();
        public talk_proc m_DelvItemTalk = new talk_proc();
        public talk_proc m_ExeTalk = new talk_proc();
        public talk_proc m_AwardTalk = new talk_proc();

        /// <summary>The number of sub-quests the reader found; the writer takes pSub's length.</summary>
        public int m_nSubCount;
        public ATaskTempl[] pSub = new ATaskTempl[0];

        /// <summary>
        /// The body could not be decoded at the version. Runtime state, never stored; a record has no
        /// length to be skipped by, so the reader refuses such a record and never sets it.
        /// </summary>
        public bool IsOpaqueRecord;

        private bool _adjusted;

        /// <summary>
        /// The record's texts carry byte counts instead of unit counts in their length prefix; the
        /// writer keeps that form so the record saves byte for byte.
        /// </summary>
        public bool HasAdjustedPwstrLayout { get { return _adjusted; } }

        public ATaskTempl()
        {
        }

        /// <summary>
        /// Reads one record and its sub-quests. <paramref name="realignment"/> is null or a sequence from
        /// <see cref="BeginPwstrRealignmentSequenceFor"/>: while it is active, a record whose id the seed
        /// holds is tried in the seed's text layout first.
        /// </summary>
        public ATaskTempl(int version, BinaryReader br, int depth, ILogger logger, int index, object realignment)
        {
            long start = br.BaseStream.Position;
            int id = br.ReadInt32();
            var sequence = realignment as PwstrRealignmentSequence;
            bool adjustedFirst = sequence != null && sequence.AdjustedFor(id);

            // Each text layout is read from the record's start.
            ATaskTempl decoded = Decode(version, br, start, adjustedFirst) ?? Decode(version, br, start, !adjustedFirst);
            if (decoded == null)
                throw new InvalidDataException("Quest " + id + " (depth " + depth + ", index " + index + ") does not decode at version " + version + ".");
            CopyFrom(decoded);
            if (_adjusted && logger != null)
                logger.LogWarning("Quest {Id} (depth {Depth}, index {Index}): texts read with byte-count prefixes.", id, depth, index);

            m_nSubCount = TaskIo.Count(br, int.MaxValue, "m_nSubCount");
            pSub = new ATaskTempl[m_nSubCount];
            for (int i = 0; i < m_nSubCount; i++)
                pSub[i] = new ATaskTempl(version, br, depth + 1, logger, i, realignment);
        }

        /// <summary>Writes the record and, when saveSubQuests, its sub-quests (otherwise a count of 0).</summary>
        public void Write(int version, BinaryWriter bw, bool saveSubQuests)
        {
            bw.Write(Encode(version, _adjusted));

            ATaskTempl[] subs = saveSubQuests && pSub != null ? pSub : new ATaskTempl[0];
            bw.Write(subs.Length);
            foreach (ATaskTempl sub in subs)
                (sub ?? new ATaskTempl()).Write(version, bw, true);
        }

        /// <summary>
        /// Captures the text layout of the seed and its sub-quests by quest id, so that re-reading their
        /// bytes takes the layout the live records were read in.
        /// </summary>
        public static object BeginPwstrRealignmentSequenceFor(ATaskTempl seed)
        {
            var sequence = new PwstrRealignmentSequence();
            var stack = new Stack<ATaskTempl>();
            if (seed != null) stack.Push(seed);
            while (stack.Count > 0)
            {
                ATaskTempl quest = stack.Pop();
                sequence.Layouts[quest.m_ID] = quest._adjusted;
                if (quest.pSub != null)
                    foreach (ATaskTempl sub in quest.pSub)
                        if (sub != null) stack.Push(sub);
            }
            return sequence;
        }

        /// <summary>Ends a sequence; null (no seed) is accepted.</summary>
        public static void EndPwstrRealignmentSequence(object seq)
        {
            var sequence = seq as PwstrRealignmentSequence;
            if (sequence != null) sequence.Active = false;
        }

        private static ATaskTempl Decode(int version, BinaryReader br, long start, bool adjusted)
        {
            var quest = new ATaskTempl();
            try
            {
                br.BaseStream.Position = start;
                quest.Read(version, br);
                quest.m_pwstrDescript = ReadPwstr(br, adjusted);
                quest.m_pwstrOkText = ReadPwstr(br, adjusted);
                quest.m_pwstrNoText = ReadPwstr(br, adjusted);
                if (version >= 80) quest.m_pwstrTribute = ReadPwstr(br, adjusted);
                foreach (talk_proc talk in quest.Talks()) talk.Read(version, br, quest.m_ID);
            }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            quest._adjusted = adjusted;
            return quest;
        }

        private byte[] Encode(int version, bool adjusted)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
                {
                    base.Write(version, bw);
                    WritePwstr(bw, m_pwstrDescript, adjusted);
                    WritePwstr(bw, m_pwstrOkText, adjusted);
                    WritePwstr(bw, m_pwstrNoText, adjusted);
                    if (version >= 80) WritePwstr(bw, m_pwstrTribute, adjusted);
                    foreach (talk_proc talk in Talks()) (talk ?? new talk_proc()).Write(version, bw);
                }
                return ms.ToArray();
            }
        }

        private talk_proc[] Talks()
        {
            return new[] { m_DelvTaskTalk, m_UnqualifiedTaskTalk, m_DelvItemTalk, m_ExeTalk, m_AwardTalk };
        }

        /// <summary>WriteChars_pwstr's reader: an Int32 count (units, or bytes in the adjusted layout), then the units.</summary>
        private static short[] ReadPwstr(BinaryReader br, bool adjusted)
        {
            int prefix = br.ReadInt32();
            if (adjusted && prefix % 2 != 0) throw new InvalidDataException("Odd byte count " + prefix + ".");
            int units = adjusted ? prefix / 2 : prefix;
            if (units < 0 || units > MaxReasonablePwstrChars)
                throw new InvalidDataException("Text length " + units + " is outside 0.." + MaxReasonablePwstrChars + ".");
            short[] text = TaskIo.Shorts(br, units);
            return text;
        }

        private static void WritePwstr(BinaryWriter bw, short[] text, bool adjusted)
        {
            int units = TaskIo.Length(text);
            bw.Write(adjusted ? units * 2 : units);
            TaskIo.Shorts(bw, text, units);
        }

        private void CopyFrom(ATaskTempl other)
        {
            for (Type type = typeof(ATaskTempl); type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(this, field.GetValue(other));
        }

        /// <summary>The seed's text layouts by quest id, consulted while active.</summary>
        private sealed class PwstrRealignmentSequence
        {
            public readonly Dictionary<int, bool> Layouts = new Dictionary<int, bool>();
            public bool Active = true;

            public bool AdjustedFor(int id)
            {
                bool adjusted;
                return Active && Layouts.TryGetValue(id, out adjusted) && adjusted;
            }
        }
    }
}
