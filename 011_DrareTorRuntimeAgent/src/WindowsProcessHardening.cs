/*
 * On Windows, sets the process error mode so that critical errors, general protection faults and
 * file-open failures go back to the calling code instead of showing a system dialog; on other
 * platforms it does nothing.
 */
using System.Runtime.InteropServices;

namespace DrareTor.Runtime.Agent;

internal static class WindowsProcessHardening
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;

    [DllImport("kernel32.dll", EntryPoint = "GetErrorMode")]
    private static extern uint GetErrorMode();

    [DllImport("kernel32.dll", EntryPoint = "SetErrorMode")]
    private static extern uint SetErrorMode(uint mode);

    public static void SuppressSystemErrorDialogs()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // ORs the three flags into the current mode instead of replacing it, so any flags already
        // set stay in place.
        _ = SetErrorMode(
            GetErrorMode() |
            SemFailCriticalErrors |
            SemNoGpFaultErrorBox |
            SemNoOpenFileErrorBox);
    }
}
