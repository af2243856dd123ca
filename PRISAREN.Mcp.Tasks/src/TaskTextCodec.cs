using System;
using System.Globalization;
using System.Text;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// How a task-owned string is stored. Decided per <see cref="TaskTextMember"/>, because the same file
    /// uses all three.
    /// </summary>
    public enum TaskTextEncoding
    {
        /// <summary>One UTF-16 code unit per <c>Int16</c>, XOR-ed with the owner's id.</summary>
        Utf16Xor,

        /// <summary>A UTF-16 code unit per <c>Int16</c>, stored in the clear.</summary>
        Utf16Plain,

        /// <summary>
        /// Raw bytes: every <c>Int16</c> is two code-page 936 bytes, low byte first, stored in the clear.
        /// </summary>
        Gbk,
    }

    /// <summary>
    /// Reads and writes task-owned strings in each of their stored encodings.
    /// </summary>
    public static class TaskTextCodec
    {
        /// <summary>The file version from which UTF-16 text is XOR-ed with its owner's key.</summary>
        public const int XorFromVersion = 52;

        /// <summary>Whether a file of this version stores its XOR-able text XOR-ed.</summary>
        public static bool IsXored(int version) => version >= XorFromVersion;

        /// <summary>
        /// The text a field holds, exactly as the editor shows it: shorts up to the first NUL, decoded.
        /// </summary>
        /// <param name="version">Read only for <see cref="TaskTextEncoding.Utf16Xor"/>; the others ignore it.</param>
        public static string Decode(TaskTextEncoding encoding, int key, short[] stored, int version)
        {
            // Null and empty arrays both read as the empty string, so the result does not tell an
            // absent field from a blank one.
            if (stored == null || stored.Length == 0) return string.Empty;
            // GBK is cut at the first zero byte, not the first zero short, so it takes its own
            // path.
            if (encoding == TaskTextEncoding.Gbk) return DecodeGbk(stored);

            // Below XorFromVersion a Utf16Xor member is read as plain text; Utf16Plain is never
            // XOR-ed.
            bool xored = encoding == TaskTextEncoding.Utf16Xor && IsXored(version);
            // Only the low 16 bits of the key matter: a key of 70000 XORs with 4464 (70000 -
            // 65536).
            short k = (short)key;
            char[] chars = new char[stored.Length];
            int length = 0;
            for (int i = 0; i < stored.Length; i++)
            {
                // The NUL test runs after the XOR, so a stored unit equal to the key ends the
                // text.
                short unit = xored ? (short)(stored[i] ^ k) : stored[i];
                if (unit == 0) break;
                chars[length] = (char)unit;
                length++;
            }

            // A field with no NUL decodes in full; length never exceeds stored.Length.
            return new string(chars, 0, length);
        }

        /// <summary>
        /// Whether anything non-zero sits after the first NUL.
        /// </summary>
        public static bool HasResidue(TaskTextEncoding encoding, int key, short[] stored, int version)
        {
            if (stored == null || stored.Length == 0) return false;

            if (encoding == TaskTextEncoding.Gbk)
            {
                byte[] bytes = GbkBytes(stored);
                // The scan starts on the zero byte itself, so only bytes after it can count as
                // residue.
                int first = Array.IndexOf(bytes, (byte)0);
                // No zero byte means the text fills the field and nothing follows it.
                if (first < 0) return false;
                for (int i = first; i < bytes.Length; i++)
                {
                    if (bytes[i] != 0) return true;
                }

                return false;
            }

            bool xored = encoding == TaskTextEncoding.Utf16Xor && IsXored(version);
            short k = (short)key;
            bool stopped = false;
            for (int i = 0; i < stored.Length; i++)
            {
                // Units are un-XOR-ed first, so padding written as the key counts as zero, not as
                // residue.
                short unit = xored ? (short)(stored[i] ^ k) : stored[i];
                if (stopped && unit != 0) return true;
                if (unit == 0) stopped = true;
            }

            return false;
        }

        /// <summary>The <c>Int16</c>s a fixed member carries, padded to its width.</summary>
        /// <remarks>
        /// Overlong text is refused rather than cut.
        /// </remarks>
        public static short[] EncodeFixed(TaskTextEncoding encoding, int key, string text, int width, int maxChars, int version, string subject)
        {
            if (encoding == TaskTextEncoding.Gbk)
            {
                // For GBK, maxChars is a byte cap and is passed on as EncodeGbk's maxBytes.
                return EncodeGbk(text, width, maxChars, subject);
            }

            Validate(text, maxChars, subject);
            // Units past the text are zero; each member row's width is one more than its cap, so a
            // NUL always follows the text (30 shorts for 29 characters).
            return Pack(encoding, key, text, width, version);
        }

        /// <summary>The <c>Int16</c>s a length-prefixed member carries: the count is the caller's to write.</summary>
        public static short[] EncodePrefixed(int key, string text, bool appendZero, int maxChars, int version, string subject)
        {
            Validate(text, maxChars, subject);
            // With appendZero the array is one unit longer than the text and that last unit is a
            // NUL before the XOR: 5 characters give 6 units.
            return Pack(TaskTextEncoding.Utf16Xor, key, text, text.Length + (appendZero ? 1 : 0), version);
        }

        private static short[] Pack(TaskTextEncoding encoding, int key, string text, int length, int version)
        {
            bool xored = encoding == TaskTextEncoding.Utf16Xor && IsXored(version);
            short k = (short)key;
            short[] units = new short[length];
            for (int i = 0; i < units.Length; i++)
            {
                // Padding is XOR-ed like the text, so in a XOR-ed file each padding unit is stored
                // as the key.
                short unit = i < text.Length ? (short)text[i] : (short)0;
                units[i] = xored ? (short)(unit ^ k) : unit;
            }

            return units;
        }

        /// <summary>
        /// Refuses text longer than <paramref name="maxChars"/>, a NUL, which ends the stored string, and a
        /// lone surrogate, which is not a character.
        /// </summary>
        public static void Validate(string text, int maxChars, string subject)
        {
            if (text == null) throw new ArgumentNullException("text");

            // The cap counts UTF-16 units, so a character outside the BMP uses two of them.
            if (text.Length > maxChars)
            {
                throw Invalid(subject + " holds at most " + maxChars.ToString(CultureInfo.InvariantCulture)
                    + " characters (UTF-16 units); the value has " + text.Length.ToString(CultureInfo.InvariantCulture)
                    + ". Nothing was changed - shorten the text.");
            }

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == 0)
                {
                    throw Invalid(subject + " cannot store the character U+0000 (position " + Position(i)
                        + "): a NUL ends the stored text. Nothing was changed.");
                }

                // A well-formed pair passes as one character; only a half on its own reaches the
                // check below.
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                    continue;
                }

                if (char.IsSurrogate(c))
                {
                    throw Invalid(subject + " cannot store the unpaired surrogate U+" + ((int)c).ToString("X4", CultureInfo.InvariantCulture)
                        + " (position " + Position(i) + "): it is not a character. Nothing was changed.");
                }
            }
        }

        /// <summary>
        /// Positions in messages are 1-based.
        /// </summary>
        private static string Position(int index) { return (index + 1).ToString(CultureInfo.InvariantCulture); }

        // === GBK ===

        /// <summary>
        /// Every <c>Int16</c> is two bytes, low byte first, and the field is cut at the first zero <b>byte</b>.
        /// </summary>
        public static string DecodeGbk(short[] stored)
        {
            byte[] bytes = GbkBytes(stored);
            int limit = Array.IndexOf(bytes, (byte)0);
            if (limit < 0) limit = bytes.Length;
            // Unmappable bytes become replacement characters instead of throwing, so a file
            // written elsewhere still reads.
            return Loose().GetString(bytes, 0, limit);
        }

        /// <summary>
        /// The bytes of a field, as the file holds them: two per <c>Int16</c>, low byte first.
        /// </summary>
        private static byte[] GbkBytes(short[] stored)
        {
            byte[] bytes = new byte[stored.Length * 2];
            for (int i = 0; i < stored.Length; i++)
            {
                // The cast keeps the low 8 bits and the shift supplies the high ones: 0x1234
                // becomes 0x34, 0x12.
                bytes[i * 2] = (byte)stored[i];
                bytes[i * 2 + 1] = (byte)(stored[i] >> 8);
            }

            return bytes;
        }

        /// <returns>
        /// The shorts of a field that holds <paramref name="width"/> of them; the bytes past the text stay zero.
        /// </returns>
        /// <remarks>
        /// A string is refused when it holds a NUL, when a character has no GBK code, and when its bytes
        /// exceed <paramref name="maxBytes"/>. The cap is measured in bytes, so a field of ASCII holds more
        /// characters than a field of Chinese does.
        /// </remarks>
        public static short[] EncodeGbk(string text, int width, int maxBytes, string subject)
        {
            if (text == null) throw new ArgumentNullException("text");

            // Checked before encoding: a NUL ends the stored text.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == 0)
                {
                    throw Invalid(subject + " cannot store the character U+0000 (position " + Position(i)
                        + "): a NUL ends the stored text. Nothing was changed.");
                }
            }

            byte[] encoded;
            try
            {
                // The strict encoder throws on any character code page 936 cannot map, rather than
                // writing a replacement.
                encoded = Strict().GetBytes(text);
            }
            catch (EncoderFallbackException refused)
            {
                // A surrogate pair the code page lacks reports both halves, joined here into one
                // code point.
                string where = refused.CharUnknownHigh != 0
                    ? "U+" + char.ConvertToUtf32(refused.CharUnknownHigh, refused.CharUnknownLow).ToString("X4", CultureInfo.InvariantCulture)
                    : "U+" + ((int)refused.CharUnknown).ToString("X4", CultureInfo.InvariantCulture);
                throw Invalid(subject + " is stored in GBK and cannot represent the character " + where
                    + " (position " + Position(refused.Index)
                    + "). Nothing was changed - use characters GBK has, or leave it out.");
            }

            // Checked after encoding because the cost depends on the characters: an ASCII one
            // takes 1 byte, a Chinese one 2.
            if (encoded.Length > maxBytes)
            {
                throw Invalid(subject + " is stored as GBK and holds at most " + maxBytes.ToString(CultureInfo.InvariantCulture)
                    + " bytes (an ASCII character is 1 byte, a Chinese one 2); the value needs "
                    + encoded.Length.ToString(CultureInfo.InvariantCulture) + ". Nothing was changed.");
            }

            // An odd byte count leaves the high half of the last short zero.
            byte[] bytes = new byte[width * 2];
            // Array.Copy throws if encoded.Length exceeds width * 2, so maxBytes stays below that:
            // the dialog caps 39 bytes in 20 shorts (40 bytes), leaving a zero byte after the
            // text.
            Array.Copy(encoded, bytes, encoded.Length);

            short[] units = new short[width];
            for (int i = 0; i < units.Length; i++)
            {
                // Reassembled low byte first, the inverse of GbkBytes.
                units[i] = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
            }

            return units;
        }

        // Two encodings for one code page: the strict one refuses what it cannot encode, and the loose one
        // keeps reading what a foreign file holds. Both are built from 936 explicitly, so neither depends on
        // Encoding.Default.
        private static readonly object Gate = new object();
        private static Encoding _gbkStrict;
        private static Encoding _gbkLoose;

        private static Encoding Strict() { Prepare(); return _gbkStrict; }
        private static Encoding Loose() { Prepare(); return _gbkLoose; }

        private static void Prepare()
        {
            // Both fields are tested, and tested again under the lock, so concurrent first calls
            // build the pair once.
            if (_gbkStrict != null && _gbkLoose != null) return;
            lock (Gate)
            {
                if (_gbkStrict != null && _gbkLoose != null) return;
                _gbkLoose = Encoding.GetEncoding(936, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
                // Both decode with replacement; only the encoder fallback differs.
                _gbkStrict = Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
            }
        }

        internal static PrisarenOperationException Invalid(string message)
        {
            // Every refusal from this codec is InvalidInput; the codec itself stores nothing.
            return new PrisarenOperationException(PrisarenErrorCode.InvalidInput, message);
        }
    }
}
