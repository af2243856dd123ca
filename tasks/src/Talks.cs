using System.IO;

namespace tasks
{
    /// <summary>
    /// A dialogue: id, 64-unit text, window count and windows. crypt_key is not stored: the reader sets
    /// it to the owning quest's id, the key its texts are XOR-ed with from v52.
    /// </summary>
    public class talk_proc
    {
        public const int TextWidth = 64;

        public int id_talk;
        public short[] text = new short[TextWidth];
        public int crypt_key;
        public int num_window;
        public window[] windows = new window[0];

        internal void Read(int version, BinaryReader br, int key)
        {
            crypt_key = key;
            id_talk = br.ReadInt32();
            text = TaskIo.Shorts(br, TextWidth);
            num_window = TaskIo.Count(br, int.MaxValue, "num_window");
            windows = new window[num_window];
            for (int i = 0; i < num_window; i++)
            {
                windows[i] = new window();
                windows[i].Read(version, br, key);
            }
        }

        internal void Write(int version, BinaryWriter bw)
        {
            bw.Write(id_talk);
            TaskIo.Shorts(bw, text, TextWidth);
            TaskIo.Fits(windows, num_window, "num_window");
            bw.Write(num_window);
            for (int i = 0; i < num_window; i++) (windows[i] ?? new window()).Write(version, bw);
        }
    }

    /// <summary>A dialogue window: id, parent id (-1 for a root), text of talk_text_len units, options.</summary>
    public class window
    {
        public int id;
        public int id_parent;
        public int talk_text_len;
        public short[] talk_text = new short[0];
        public int crypt_key;
        public int num_option;
        public option[] options = new option[0];

        internal void Read(int version, BinaryReader br, int key)
        {
            crypt_key = key;
            id = br.ReadInt32();
            id_parent = br.ReadInt32();
            talk_text_len = TaskIo.Count(br, ATaskTempl.MaxReasonablePwstrChars, "talk_text_len");
            talk_text = TaskIo.Shorts(br, talk_text_len);
            num_option = TaskIo.Count(br, int.MaxValue, "num_option");
            options = new option[num_option];
            for (int i = 0; i < num_option; i++)
            {
                options[i] = new option();
                options[i].Read(version, br, key);
            }
        }

        internal void Write(int version, BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(id_parent);
            TaskIo.Fits(talk_text, talk_text_len, "talk_text_len");
            bw.Write(talk_text_len);
            TaskIo.Shorts(bw, talk_text, talk_text_len);
            TaskIo.Fits(options, num_option, "num_option");
            bw.Write(num_option);
            for (int i = 0; i < num_option; i++) (options[i] ?? new option()).Write(version, bw);
        }
    }

    /// <summary>
    /// A window option, stored as param (a window id when &gt;= 0, a service code 0x8000xxxx when negative),
    /// a 64-unit text, then id (the order 005's TaskTalkMutator proves an appended option by).
    /// </summary>
    public class option
    {
        public int id;
        public int param;
        public short[] text = new short[talk_proc.TextWidth];
        public int crypt_key;

        internal void Read(int version, BinaryReader br, int key)
        {
            crypt_key = key;
            param = br.ReadInt32();
            text = TaskIo.Shorts(br, talk_proc.TextWidth);
            id = br.ReadInt32();
        }

        internal void Write(int version, BinaryWriter bw)
        {
            bw.Write(param);
            TaskIo.Shorts(bw, text, talk_proc.TextWidth);
            bw.Write(id);
        }
    }
}
