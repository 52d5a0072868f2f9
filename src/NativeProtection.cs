/*
 * Turns screen-capture exclusion for a window on or off through the Windows
 * SetWindowDisplayAffinity call. Enabling first tries the exclude-from-capture affinity and then
 * falls back to monitor-only affinity. A zero window handle is skipped, and in that case enabling
 * reports false.
 */
using System.Runtime.InteropServices;

namespace SecurePdfViewer;

internal static class NativeProtection
{
    private const uint WdaNone = 0x00000000;
    private const uint WdaMonitor = 0x00000001;
    private const uint WdaExcludeFromCapture = 0x00000011;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public static bool EnableScreenCaptureProtection(IWin32Window window)
    {
        if (window.Handle == IntPtr.Zero)
        {
            return false;
        }

        if (SetWindowDisplayAffinity(window.Handle, WdaExcludeFromCapture))
        {
            return true;
        }

        // The result is false only when both affinity settings are rejected.
        return SetWindowDisplayAffinity(window.Handle, WdaMonitor);
    }

    public static void DisableScreenCaptureProtection(IWin32Window window)
    {
        if (window.Handle == IntPtr.Zero)
        {
            return;
        }

        SetWindowDisplayAffinity(window.Handle, WdaNone);
    }
}
