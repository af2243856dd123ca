using System;
using System.IO;
using System.Linq;
using tasks;

// Writes a quest with one sub-quest, a talk and an award at the version given (default 247), reads the
// bytes back and writes them again, and prints what came back.
internal static class Program
{
    private static int Main(string[] args)
    {
        int version = args.Length > 0 ? int.Parse(args[0]) : 247;
        int key = version >= TasksConverter.XorFromVersion ? 1 : 0;
        var quest = new ATaskTempl { m_ID = 1, m_pwstrDescript = TasksConverter.encrypt(key, "Bring two apples.", 17, true) };
        quest.m_szName = TasksConverter.encrypt(key, "Apples", 30, false);
        quest.m_ulItemsWanted = 1;
        quest.m_ItemsWanted = new[] { new ITEM_WANTED { m_ulItemTemplId = 3044 } };
        quest.m_Award_S.m_ulCandItems = 1;
        quest.m_Award_S.m_CandItems = new[] { new AWARD_ITEMS_CAND { m_ulAwardItems = 1, m_AwardItems = new[] { new ITEM_WANTED { m_ulItemTemplId = 11208 } } } };
        quest.m_DelvTaskTalk.num_window = 1;
        quest.m_DelvTaskTalk.windows = new[] { new window { id = 1, id_parent = -1, talk_text = TasksConverter.encrypt(key, "Hungry?", 7, true), talk_text_len = 8 } };
        quest.pSub = new[] { new ATaskTempl { m_ID = 2, m_szName = TasksConverter.encrypt(version >= 52 ? 2 : 0, "Pick them", 30, false) } };

        byte[] first = Write(quest, version);
        ATaskTempl back;
        using (var br = new BinaryReader(new MemoryStream(first)))
            back = new ATaskTempl(version, br, 0, null, 0, null);
        byte[] second = Write(back, version);

        Console.WriteLine("version {0}: {1} bytes, rewritten identical: {2}", version, first.Length, first.SequenceEqual(second));
        Console.WriteLine("quest {0} '{1}': {2}", back.m_ID, back.Name, TasksConverter.decrypt(key, back.m_pwstrDescript));
        Console.WriteLine("  wants item {0}, awards item {1}", back.m_ItemsWanted[0].m_ulItemTemplId, back.m_Award_S.m_CandItems[0].m_AwardItems[0].m_ulItemTemplId);
        Console.WriteLine("  talk window: '{0}' (crypt_key {1})", TasksConverter.decrypt(key, back.m_DelvTaskTalk.windows[0].talk_text), back.m_DelvTaskTalk.windows[0].crypt_key);
        Console.WriteLine("  sub-quest {0} '{1}'", back.pSub[0].m_ID, back.pSub[0].Name);
        return first.SequenceEqual(second) ? 0 : 1;
    }

    private static byte[] Write(ATaskTempl quest, int version)
    {
        using (var ms = new MemoryStream())
        {
            using (var bw = new BinaryWriter(ms)) quest.Write(version, bw, true);
            return ms.ToArray();
        }
    }
}
