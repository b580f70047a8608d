/*
 * Declares kernel32 calls that open a process and read its app package identity: full name, family
 * name, app user model ID, package ID and install path. These package calls return a Win32 error
 * code instead of setting the last error, with zero meaning success. Most take a length by ref:
 * given too small a buffer, they fail with an insufficient-buffer code and write the needed
 * length, so callers size the buffer and call again. A handle from OpenProcess is closed with
 * CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PInvoke
{
    public static class Kernel32Ex
    {
        /// <summary>
        /// Returned by the package queries for a process that is not running as a packaged app.
        /// </summary>
        public const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern IntPtr OpenProcess(uint processAccess, bool bInheritHandle, int processId);


        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern bool CloseHandle(IntPtr hObject);

        public enum AppxPkgArch : uint
        {
            x86 = 0,
            Arm = 5,
            x64 = 9,
            Neutral = 0xB,
            Arm64 = 0xC
        }

        /// <summary>
        /// Matches the native PACKAGE_ID layout at 4-byte packing; the four string fields are
        /// pointers into the buffer the struct came from, so they are read, for example with
        /// Marshal.PtrToStringUni, while that buffer is still alive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct PACKAGE_ID
        {
            public uint reserved;
            public AppxPkgArch processorArchitecture;
            public ushort VersionRevision;
            public ushort VersionBuild;
            public ushort VersionMinor;
            public ushort VersionMajor;
            public IntPtr name;
            public IntPtr publisher;
            public IntPtr resourceId;
            public IntPtr publisherId;
        }

        /// <summary>
        /// Entries GetPackageInfo writes into its buffer; the path and name fields likewise point
        /// into that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct PACKAGE_INFO
        {
            public int reserved;
            public int flags;
            public IntPtr path;
            public IntPtr packageFullName;
            public IntPtr packageFamilyName;
            public PACKAGE_ID packageId;
        }

        /// <summary>
        /// Opens a reference that GetPackageInfo reads and ClosePackageInfo must release.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int OpenPackageInfoByFullName(string packageFullName, int reserved, out IntPtr packageInfoReference);

        /// <summary>
        /// On success, count holds the number of full names and each packageFullNames slot points
        /// into buffer; a first call with null pointers reports the needed count and bufferLength.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern unsafe int FindPackagesByPackageFamily(string packageFamilyName, int packageFilters, ref int count, IntPtr* packageFullNames, ref int bufferLength, char* buffer, int* packageProperties);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int GetPackageInfo(IntPtr packageInfoReference, int flags, ref int bufferLength, IntPtr buffer, out int count);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int ClosePackageInfo(IntPtr packageInfoReference);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int GetPackageFullName(IntPtr hProcess, ref int packageFullNameLength, StringBuilder fullName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int GetApplicationUserModelId(IntPtr hProcess, ref int applicationUserModelIDLength, StringBuilder applicationUserModelID);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern unsafe int GetApplicationUserModelId(IntPtr hProcess, ref int applicationUserModelIDLength, char* applicationUserModelID);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int GetApplicationUserModelId(IntPtr hProcess, ref int applicationUserModelIDLength, char[] applicationUserModelID);

        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern unsafe int GetPackageId(IntPtr hProcess, ref uint bufferLength, byte* buffer);

        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern unsafe int GetPackageFamilyName(IntPtr hProcess, ref uint packageFamilyNameLength, char* packageFamilyName);

        /// <summary>
        /// packageId is the byte buffer filled by GetPackageId.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern unsafe int GetPackagePath(byte* packageId, uint reserved, ref uint pathLength, char* path);
    }
}
