using System.Runtime.InteropServices;

namespace AppUpdater;

/// <summary>Hands a process's idle memory pages back to the system (Windows only; callers catch the failure elsewhere).</summary>
public static class NativeTrim
{
    /// <summary>Trims the working set of the process behind <paramref name="process"/>.</summary>
    [DllImport("psapi.dll", SetLastError = true)]
    public static extern bool EmptyWorkingSet(IntPtr process);
}
