using System;
using System.IO;

namespace tasks
{
    /// <summary>One block of the record layout that reads and writes itself for a file version.</summary>
    internal interface ITaskBlock
    {
        void Read(int version, BinaryReader br);
        void Write(int version, BinaryWriter bw);
    }

    /// <summary>
    /// The primitive steps of the layout: little-endian Int32/Single/Int16, bools as one byte,
    /// counts as Int32 that allocate their arrays on read, fixed arrays as their slots.
    /// </summary>
    internal static class TaskIo
    {
        /// <summary>A count is refused when negative, above its cap, or larger than the bytes left.</summary>
        public static int Count(BinaryReader br, int cap, string what)
        {
            int count = br.ReadInt32();
            if (count < 0 || count > cap)
                throw new InvalidDataException(what + " count " + count + " is outside 0.." + cap + ".");
            Stream s = br.BaseStream;
            if (s.CanSeek && count > s.Length - s.Position)
                throw new InvalidDataException(what + " count " + count + " exceeds the " + (s.Length - s.Position) + " bytes left.");
            return count;
        }

        public static bool Bool(BinaryReader br) { return br.ReadByte() != 0; }

        public static void Bool(BinaryWriter bw, bool value) { bw.Write((byte)(value ? 1 : 0)); }

        public static T[] Blocks<T>(int version, BinaryReader br, int count) where T : ITaskBlock, new()
        {
            var items = new T[count];
            for (int i = 0; i < count; i++)
            {
                items[i] = new T();
                items[i].Read(version, br);
            }
            return items;
        }

        /// <summary>Refuses to write a count outside 0 and the length of the array it counts.</summary>
        public static void Fits(Array items, int count, string what)
        {
            if (count < 0 || count > Length(items))
                throw new InvalidDataException(what + " " + count + " does not fit the " + Length(items) + " elements held.");
        }

        /// <summary>Writes the first count elements; a null element is written as a new one.</summary>
        public static void Blocks<T>(int version, BinaryWriter bw, T[] items, int count) where T : class, ITaskBlock, new()
        {
            Fits(items, count, typeof(T).Name + " count");
            for (int i = 0; i < count; i++)
                (items[i] ?? new T()).Write(version, bw);
        }

        public static int[] Ints(BinaryReader br, int count)
        {
            var values = new int[count];
            for (int i = 0; i < count; i++) values[i] = br.ReadInt32();
            return values;
        }

        /// <summary>Writes count values; missing ones (a shorter parallel or fixed array) as 0.</summary>
        public static void Ints(BinaryWriter bw, int[] values, int count)
        {
            for (int i = 0; i < count; i++) bw.Write(values != null && i < values.Length ? values[i] : 0);
        }

        public static float[] Floats(BinaryReader br, int count)
        {
            var values = new float[count];
            for (int i = 0; i < count; i++) values[i] = br.ReadSingle();
            return values;
        }

        public static void Floats(BinaryWriter bw, float[] values, int count)
        {
            for (int i = 0; i < count; i++) bw.Write(values != null && i < values.Length ? values[i] : 0f);
        }

        public static bool[] Bools(BinaryReader br, int count)
        {
            var values = new bool[count];
            for (int i = 0; i < count; i++) values[i] = Bool(br);
            return values;
        }

        public static void Bools(BinaryWriter bw, bool[] values, int count)
        {
            for (int i = 0; i < count; i++) Bool(bw, values != null && i < values.Length && values[i]);
        }

        public static short[] Shorts(BinaryReader br, int count)
        {
            var values = new short[count];
            for (int i = 0; i < count; i++) values[i] = br.ReadInt16();
            return values;
        }

        /// <summary>Writes exactly count units: a shorter array is padded with 0, a longer one cut.</summary>
        public static void Shorts(BinaryWriter bw, short[] values, int count)
        {
            for (int i = 0; i < count; i++) bw.Write(values != null && i < values.Length ? values[i] : (short)0);
        }

        public static char[] Chars(BinaryReader br, int count)
        {
            var values = new char[count];
            for (int i = 0; i < count; i++) values[i] = (char)br.ReadUInt16();
            return values;
        }

        public static void Chars(BinaryWriter bw, char[] values, int count)
        {
            for (int i = 0; i < count; i++) bw.Write(values != null && i < values.Length ? (ushort)values[i] : (ushort)0);
        }

        public static int Length(Array array) { return array == null ? 0 : array.Length; }
    }
}
