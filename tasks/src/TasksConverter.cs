using System.Text;

namespace tasks
{
    /// <summary>
    /// The quest text cipher: each UTF-16 unit XOR-ed with the low 16 bits of the owner key (the quest id
    /// or a talk's crypt_key). Files from v52 store their texts this way.
    /// </summary>
    public static class TasksConverter
    {
        /// <summary>The first file version whose texts are XOR-ed.</summary>
        public const int XorFromVersion = 52;

        /// <summary>
        /// The units of text XOR-ed with key: length units (text cut or padded with NUL), one more NUL
        /// when appendZero. Padding is XOR-ed too.
        /// </summary>
        public static short[] encrypt(int key, string text, int length, bool appendZero)
        {
            text = text ?? string.Empty;
            short k = (short)key;
            var units = new short[appendZero ? length + 1 : length];
            for (int i = 0; i < units.Length; i++)
                units[i] = (short)((i < length && i < text.Length ? (short)text[i] : (short)0) ^ k);
            return units;
        }

        /// <summary>The text of units XOR-ed with key, up to the first unit that decodes to NUL.</summary>
        public static string decrypt(int key, short[] units)
        {
            if (units == null) return string.Empty;
            short k = (short)key;
            var text = new StringBuilder(units.Length);
            foreach (short unit in units)
            {
                char c = (char)(unit ^ k);
                if (c == '\0') break;
                text.Append(c);
            }
            return text.ToString();
        }
    }
}
