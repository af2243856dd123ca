using System;
using System.IO;

namespace tasks
{
    /// <summary>
    /// Standalone coding of the blocks that are measured on their own: the fixed data of a quest
    /// (without texts, talks or sub-quests) and one award block.
    /// </summary>
    public static class TaskRecordCodec
    {
        public static bool Supports(Type type)
        {
            return type == typeof(ATaskTemplFixedData) || type == typeof(AWARD_DATA);
        }

        public static void Write(Type type, int version, BinaryWriter w, object graph)
        {
            if (type == typeof(ATaskTemplFixedData)) ((ATaskTemplFixedData)graph).Write(version, w);
            else if (type == typeof(AWARD_DATA)) ((AWARD_DATA)graph).Write(version, w);
            else throw new NotSupportedException(type + " has no standalone codec.");
        }

        /// <summary>Fills graph (a new instance of type) from the reader.</summary>
        public static void Read(Type type, int version, BinaryReader r, object graph)
        {
            if (type == typeof(ATaskTemplFixedData)) ((ATaskTemplFixedData)graph).Read(version, r);
            else if (type == typeof(AWARD_DATA)) ((AWARD_DATA)graph).Read(version, r);
            else throw new NotSupportedException(type + " has no standalone codec.");
        }
    }
}
