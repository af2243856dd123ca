using System.Collections.Generic;

namespace NpcGenDataEditor;

/// <summary>
/// Save-safety rules extracted for tests:
/// 1) v6 spawn entries do not persist Trigger — saving would drop existing triggers.
/// 2) The dirty flag is decided by comparing the serialised file bytes with the last saved bytes.
/// </summary>
internal static class NpcGenSaveGuard
{
    /// <summary>
    /// Versions 0 to 6 have no trigger field, so any trigger in memory is lost when saving in those
    /// formats.
    /// </summary>
    public static bool FileStoresTriggers(int version) => version > 6;

    /// <summary>Duration is stored only by file versions after 7.</summary>
    public static bool FileStoresDuration(int version) => version > 7;

    /// <summary>True if saving would remove trigger data that cannot be persisted (v0–v6 format).</summary>
    public static bool IsLossyV6TriggerSave(int version, int triggerCount) =>
        version <= 6 && triggerCount > 0;

    /// <summary>
    /// Counts triggers whose Duration differs from -1, the value treated as "no duration". A null
    /// list gives 0 and null entries are skipped.
    /// </summary>
    public static int CountTriggersWithDuration(IList<ClassTrigger> triggers)
    {
        if (triggers == null) return 0;
        int n = 0;
        for (int i = 0; i < triggers.Count; i++)
        {
            if (triggers[i] != null && triggers[i].Duration != -1) n++;
        }
        return n;
    }

    /// <summary>True when the loaded file cannot store duration values that exist in memory.</summary>
    public static bool IsLossyDurationSave(int version, int durationValueCount) =>
        !FileStoresDuration(version) && durationValueCount > 0;

    /// <summary>
    /// Equality is decided by the serialised BYTES compared against the exact bytes last saved.
    /// <para>
    /// Unchanged bytes are still dirty when memory holds triggers (v0–v6) or duration
    /// values that the file format cannot store.
    /// </para>
    /// </summary>
    public static bool IsDirty(
        int fileVersion,
        int inMemoryTriggerCount,
        byte[] currentFileFormatBytes,
        byte[] lastSavedFileBytes) =>
        IsDirty(
            fileVersion,
            inMemoryTriggerCount,
            0,
            currentFileFormatBytes,
            lastSavedFileBytes);

    /// <summary>
    /// Null byte arrays count as clean, so a file that has never been saved or serialised never
    /// reports dirty. Matching bytes still count as dirty when memory holds data the format drops,
    /// because a save would not reproduce that data.
    /// </summary>
    public static bool IsDirty(
        int fileVersion,
        int inMemoryTriggerCount,
        int inMemoryDurationCountUnsupportedByFile,
        byte[] currentFileFormatBytes,
        byte[] lastSavedFileBytes)
    {
        if (lastSavedFileBytes == null || currentFileFormatBytes == null) return false;
        if (!SameBytes(currentFileFormatBytes, lastSavedFileBytes)) return true;
        // This has the same meaning as IsLossyV6TriggerSave. Keep the two in step.
        if (fileVersion <= 6 && inMemoryTriggerCount > 0) return true;
        if (IsLossyDurationSave(fileVersion, inMemoryDurationCountUnsupportedByFile)) return true;
        return false;
    }

    /// <summary>
    /// Compares length first, then each byte in order. Two empty arrays compare equal.
    /// </summary>
    static bool SameBytes(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i]) return false;
        }
        return true;
    }
}
