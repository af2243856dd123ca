/*
 * Reads the owner window handle and the document path from command-line arguments and checks
 * whether the editor bridge can be reached. The two argument readers scan the same array
 * independently, and TryActivate wraps IsAvailable so that any exception becomes false.
 */
using System;
using Serilog;

namespace NpcGenDataEditor;

internal static class PrisarenBridge
{
    public static nint GetPrisarenHandle(string[] args)
    {
        if (args == null) return IntPtr.Zero;
        // Stops one before the end because the flag needs a value after it; a flag followed by
        // zero or non-numeric text is passed over and the scan goes on.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "-prisaren-hwnd", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(args[i + 1], out long handle)
                && handle != 0)
            {
                return new IntPtr(handle);
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns the first non-blank argument that does not start with "-". The value after -prisaren-hwnd
    /// is skipped so a handle is never taken as the path.
    /// </summary>
    public static string GetDocumentPath(string[] args)
    {
        if (args == null) return "";
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "-prisaren-hwnd", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the flag's value even if it is not a valid handle, so it is never returned
                // as the path.
                i++;
            }
            else if (!string.IsNullOrWhiteSpace(args[i]) && !args[i].StartsWith("-", StringComparison.Ordinal))
            {
                return args[i];
            }
        }
        return "";
    }

    public static bool IsAvailable(nint prisarenHandle)
    {
        // The flag on UdE.API is set on every call, before either query.
        UdE.API.bActivateAPI = true;
        // With a handle the answer comes from TryPinElementsEditor for that window; without one it
        // comes from IsElementsEditorRunning.
        if (prisarenHandle != IntPtr.Zero)
        {
            return UdE.API.TryPinElementsEditor(prisarenHandle);
        }
        return UdE.API.IsElementsEditorRunning;
    }

    public static bool TryActivate(nint prisarenHandle)
    {
        try
        {
            return IsAvailable(prisarenHandle);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "PRISAREN bridge availability check failed");
            return false;
        }
    }
}
