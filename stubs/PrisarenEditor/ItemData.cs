// Stand-in for: the elements data the PRISAREN elements editor has loaded; here read from a small
// text file of rows "type;id;name;class" (see items.txt).
using System;
using System.Collections.Generic;
using System.IO;

namespace PrisarenEditorStandIn
{
    public sealed class Item
    {
        public int List;
        public int Id;
        public string Name;
        public int Class;
    }

    public sealed class ItemData
    {
        // The editor's lists; list index i holds the items of type i + 1 (UdE.ItemType values).
        public static readonly string[] ListNames = { "Item", "Monster", "NPC", "Mine", "Task" };

        public readonly List<Item>[] Lists = new List<Item>[ListNames.Length];
        public readonly Dictionary<int, string> Classes = new Dictionary<int, string>();
        public readonly Dictionary<int, KeyValuePair<string, int>> Settings = new Dictionary<int, KeyValuePair<string, int>>();

        public static ItemData Load(string path)
        {
            ItemData data = new ItemData();
            for (int i = 0; i < data.Lists.Length; i++)
            {
                data.Lists[i] = new List<Item>();
            }
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                lineNumber++;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split(';');
                int id, cls;
                if (parts.Length != 4 || !int.TryParse(parts[1], out id) || !int.TryParse(parts[3], out cls))
                {
                    throw new FormatException(path + ":" + lineNumber + ": expected type;id;name;class");
                }
                string type = parts[0].Trim(), name = parts[2].Trim();
                int list = Array.FindIndex(ListNames, n => string.Equals(n, type, StringComparison.OrdinalIgnoreCase));
                if (list >= 0)
                {
                    data.Lists[list].Add(new Item { List = list, Id = id, Name = name, Class = cls });
                }
                else if (string.Equals(type, "Class", StringComparison.OrdinalIgnoreCase))
                {
                    data.Classes[id] = name;
                }
                else if (string.Equals(type, "Setting", StringComparison.OrdinalIgnoreCase))
                {
                    data.Settings[id] = new KeyValuePair<string, int>(name, cls);
                }
                else
                {
                    throw new FormatException(path + ":" + lineNumber + ": unknown type " + type);
                }
            }
            return data;
        }

        // Type 0 searches every list.
        public Item Find(int type, int id)
        {
            for (int list = 0; list < this.Lists.Length; list++)
            {
                if (type == 0 || type == list + 1)
                {
                    Item item = this.Lists[list].Find(i => i.Id == id);
                    if (item != null)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public Item At(int list, int index)
        {
            if (list < 0 || list >= this.Lists.Length || index < 0 || index >= this.Lists[list].Count)
            {
                return null;
            }
            return this.Lists[list][index];
        }

        public IEnumerable<Item> OfType(int type)
        {
            for (int list = 0; list < this.Lists.Length; list++)
            {
                if (type == 0 || type == list + 1)
                {
                    foreach (Item item in this.Lists[list])
                    {
                        yield return item;
                    }
                }
            }
        }
    }
}
