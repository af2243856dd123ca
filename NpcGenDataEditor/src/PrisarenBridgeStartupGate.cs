/*
 * Repeats an availability check until it succeeds, returning true, or until the dialog callback
 * returns Exit, returning false.
 */
using System;

namespace NpcGenDataEditor;

internal static class PrisarenBridgeStartupGate
{
    public static bool WaitForBridge(
        Func<bool> isBridgeAvailable,
        Func<PrisarenBridgeRequiredDialogResult> showRequiredDialog)
    {
        if (isBridgeAvailable == null) throw new ArgumentNullException(nameof(isBridgeAvailable));
        if (showRequiredDialog == null) throw new ArgumentNullException(nameof(showRequiredDialog));

        while (true)
        {
            // The check runs before any dialog, so an available bridge never shows it; a check
            // that throws counts as unavailable and leads to the dialog.
            if (IsBridgeAvailable(isBridgeAvailable))
                return true;

            if (showRequiredDialog() == PrisarenBridgeRequiredDialogResult.Exit)
                return false;
        }
    }

    private static bool IsBridgeAvailable(Func<bool> isBridgeAvailable)
    {
        try
        {
            return isBridgeAvailable();
        }
        catch
        {
            return false;
        }
    }
}
