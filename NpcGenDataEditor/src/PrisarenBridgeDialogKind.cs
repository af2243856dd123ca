/*
 * Names the cases a bridge dialog covers, including connection loss with unsaved edits, and its
 * two answers.
 */
namespace NpcGenDataEditor
{
    internal enum PrisarenBridgeDialogKind
    {
        Startup,
        ConnectionLost,
        ConnectionLostUnsaved,
    }

    internal enum PrisarenBridgeRequiredDialogResult
    {
        Retry,
        Exit,
    }
}
