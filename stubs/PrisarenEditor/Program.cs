// Stand-in for: the PRISAREN elements editor program. Usage:
//   mono PrisarenEditor.exe [items file] [--game N] [--legacy] [editor options such as -gshop]
// Runs until "quit" is typed or the process is stopped; logs every request it answers.
using System;
using System.IO;
using System.Threading;

namespace PrisarenEditorStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items.txt");
            int game = 1;
            bool legacy = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game" && i + 1 < args.Length)
                {
                    game = int.Parse(args[++i]);
                }
                else if (args[i] == "--legacy")
                {
                    legacy = true;
                }
                else if (args[i].StartsWith("-"))
                {
                    Console.WriteLine("option " + args[i]);
                }
                else
                {
                    dataFile = args[i];
                }
            }

            // Without its data file the editor runs with no elements loaded.
            using (StandInEditor editor = new StandInEditor(File.Exists(dataFile) ? dataFile : null, game, legacy))
            {
                editor.Log = Console.Out;
                int count = 0;
                if (editor.Data != null)
                {
                    foreach (var list in editor.Data.Lists)
                    {
                        count += list.Count;
                    }
                }
                Console.WriteLine("PRISAREN stand-in editor: window 0x{0:X}, game {1}, {2} items from {3}", editor.Handle.ToInt64(), game, count, dataFile);
                string line;
                while ((line = Console.ReadLine()) != "quit")
                {
                    if (line == null)
                    {
                        Thread.Sleep(Timeout.Infinite);
                    }
                }
            }
            return 0;
        }
    }
}
