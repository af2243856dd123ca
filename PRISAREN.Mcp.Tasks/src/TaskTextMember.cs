using System.Globalization;
using System.Text;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// What kind of string a member holds.
    /// </summary>
    public enum TaskTextKind
    {
        /// <summary>The name the game lists the task under.</summary>
        Name,

        /// <summary>Who awards it; stored only while the quest has a signature.</summary>
        Signature,

        /// <summary>The mission text.</summary>
        Description,

        /// <summary>The line given back when it is completed.</summary>
        OkText,

        /// <summary>The line given when it is refused.</summary>
        NoText,

        /// <summary>The tribute text (<c>m_pwstrTribute</c>).</summary>
        Tribute,

        /// <summary>
        /// The dialog line, stored as GBK bytes and not encrypted.
        /// </summary>
        Dialog,

        /// <summary>
        /// The event line, stored as plain UTF-16 and not encrypted.
        /// </summary>
        EventChar,

        /// <summary>A line the NPC speaks (<c>talk_proc.text</c>).</summary>
        TalkText,

        /// <summary>A dialogue window's own <c>talk_text</c>.</summary>
        WindowText,

        /// <summary>A line an option shows.</summary>
        OptionText,
    }

    /// <summary>
    /// One independently readable member of the task catalogue: what it costs the file and how it is read.
    /// </summary>
    public sealed class TaskTextMember
    {
        /// <summary>
        /// Built only inside this assembly, so the rows in TaskTextMembers are the one catalogue.
        /// </summary>
        internal TaskTextMember(TaskTextKind kind, string table, string column, string parser, TaskTextEncoding encoding,
            int width, int maxChars, bool appendZero, int firstVersion, string evidence)
        {
            Kind = kind;
            Table = table;
            Column = column;
            Parser = parser;
            Encoding = encoding;
            Width = width;
            MaxChars = maxChars;
            AppendZero = appendZero;
            FirstVersion = firstVersion;
            Evidence = evidence;
        }

        public TaskTextKind Kind { get; }
        public string Table { get; }
        public string Column { get; }

        /// <summary>The owning type and member, as <c>Type.member</c>.</summary>
        public string Parser { get; }

        public TaskTextEncoding Encoding { get; }

        /// <summary><c>0</c> for a length-prefixed member, whose cost is the value's own.</summary>
        public int Width { get; }

        /// <summary>
        /// A byte cap for a GBK member, a UTF-16 unit cap for the others.
        /// </summary>
        public int MaxChars { get; }
        /// <summary>
        /// Only for length-prefixed members: one NUL unit follows the text and is part of the
        /// stored length.
        /// </summary>
        public bool AppendZero { get; }

        /// <summary>
        /// The first version this member exists at. Below it the field is <b>not in the file at all</b>.
        /// </summary>
        /// <remarks>156 for the dialog, 140 for the event line, 0 for the rest.</remarks>
        public int FirstVersion { get; }

        /// <summary>
        /// Named evidence for the sizes in the row.
        /// </summary>
        public string Evidence { get; }

        /// <summary>
        /// Width 0 marks a length-prefixed member.
        /// </summary>
        public bool IsFixedWidth { get { return Width > 0; } }

        /// <summary>
        /// FirstVersion 0 makes a member present at every non-negative version.
        /// </summary>
        public bool ExistsIn(int version) { return version >= FirstVersion; }

        public string Describe()
        {
            string what;
            switch (Encoding)
            {
                case TaskTextEncoding.Utf16Plain:
                    what = Width.ToString(CultureInfo.InvariantCulture) + " UTF-16 shorts, not encrypted; at most " + MaxChars.ToString(CultureInfo.InvariantCulture) + " characters";
                    break;
                case TaskTextEncoding.Gbk:
                    what = "GBK bytes in " + Width.ToString(CultureInfo.InvariantCulture)
                        + " shorts, not encrypted; at most " + MaxChars.ToString(CultureInfo.InvariantCulture) + " bytes";
                    break;
                // The default branch describes Utf16Xor, the one encoding XOR-ed from
                // XorFromVersion.
                default:
                    what = (IsFixedWidth ? Width.ToString(CultureInfo.InvariantCulture) + " UTF-16 shorts" : "length-prefixed UTF-16 shorts" + (AppendZero ? " with a terminating NUL" : string.Empty))
                        + ", XOR-ed with the owner's id (files from v" + TaskTextCodec.XorFromVersion.ToString(CultureInfo.InvariantCulture)
                        + "); at most " + MaxChars.ToString(CultureInfo.InvariantCulture) + " characters";
                    break;
            }

            return Parser + ": " + what + ". The value is the text up to the first NUL, as the editor shows it.";
        }
    }
}
