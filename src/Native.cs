/*
 * Declares Win32 entry points and constants for reading memory status and system times, finding
 * and raising a top-level window, trimming a process's working set, and querying or emptying the
 * Recycle Bin. The structs are marshalled in sequential field order to match the native layouts,
 * so their fields must not be reordered or retyped. A handle from OpenProcess is meant to be
 * passed to EmptyWorkingSet and then released with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace PureCleaner
{
    internal static class Native
    {
        /// <summary>
        /// Access rights for OpenProcess; EmptyWorkingSet needs a handle opened with both the query
        /// and the set-quota rights.
        /// </summary>
        internal const uint PROCESS_QUERY_INFORMATION = 0x0400;
        internal const uint PROCESS_SET_QUOTA = 0x0100;

        /// <summary>
        /// Flags for SHEmptyRecycleBin's dwFlags, combined with bitwise OR to suppress the
        /// confirmation dialog, the progress UI and the sound.
        /// </summary>
        internal const uint SHERB_NOCONFIRMATION = 0x00000001;
        internal const uint SHERB_NOPROGRESSUI = 0x00000002;
        internal const uint SHERB_NOSOUND = 0x00000004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Must be set to the marshalled size of this struct before GlobalMemoryStatusEx is
            /// called, or the call fails.
            /// </summary>
            internal uint dwLength;
            internal uint dwMemoryLoad;
            internal ulong ullTotalPhys;
            internal ulong ullAvailPhys;
            internal ulong ullTotalPageFile;
            internal ulong ullAvailPageFile;
            internal ulong ullTotalVirtual;
            internal ulong ullAvailVirtual;
            internal ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool BringWindowToTop(IntPtr hWnd);

        [StructLayout(LayoutKind.Sequential)]
        internal struct FILETIME
        {
            /// <summary>
            /// Two 32-bit halves of one 64-bit count of 100-nanosecond intervals; the full value is
            /// the high part shifted left 32 bits plus the low part.
            /// </summary>
            internal uint dwLowDateTime;
            internal uint dwHighDateTime;
        }

        [DllImport("kernel32.dll")]
        internal static extern bool GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);

        /// <summary>
        /// Returns IntPtr.Zero on failure; a non-zero handle must be released with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("psapi.dll", SetLastError = true)]
        internal static extern bool EmptyWorkingSet(IntPtr hProcess);

        [StructLayout(LayoutKind.Sequential)]
        internal struct SHQUERYRBINFO
        {
            /// <summary>
            /// Must hold the struct's marshalled size before SHQueryRecycleBin; that call returns
            /// an HRESULT where 0 means success.
            /// </summary>
            internal int cbSize;
            internal long i64Size;
            internal long i64NumItems;
        }

        [DllImport("shell32.dll")]
        internal static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);
    }
}
