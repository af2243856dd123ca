/*
 * Names the load, edit and save states of a document, including failed loads and saves.
 */
namespace NpcGenDataEditor
{
    public enum DocumentStatusKind
    {
        Unloaded,
        Loading,
        Loaded,
        Modified,
        Saving,
        Saved,
        FailedLoad,
        FailedSave,
    }
}
