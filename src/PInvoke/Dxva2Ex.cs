/*
 * Declares dxva2 calls for reading and setting a monitor's brightness through its physical monitor
 * handles. Calls go in this order: GetNumberOfPhysicalMonitorsFromHMONITOR gives the count for an
 * HMONITOR, and an array of that size is passed to GetPhysicalMonitorsFromHMONITOR to be filled.
 * Each entry's hPhysicalMonitor is then used with GetMonitorBrightness or SetMonitorBrightness,
 * and DestroyPhysicalMonitors releases that same array. With SetLastError off, a false return
 * gives no error code through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class Dxva2Ex
    {
        const string Dxva2 = "dxva2.dll";

        [DllImport(Dxva2, EntryPoint = "DestroyPhysicalMonitors", SetLastError = false)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool DestroyPhysicalMonitors(
            [In] uint dwPhysicalMonitorArraySize,
            [In] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

        [DllImport(Dxva2, EntryPoint = "GetNumberOfPhysicalMonitorsFromHMONITOR", SetLastError = false)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(
            [In] IntPtr hMonitor,
            [In, Out] ref uint pdwNumberOfPhysicalMonitors);

        [DllImport(Dxva2, EntryPoint = "GetPhysicalMonitorsFromHMONITOR", SetLastError = false)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool GetPhysicalMonitorsFromHMONITOR(
            [In] System.IntPtr hMonitor,
            [In] uint dwPhysicalMonitorArraySize,
            [Out] Dxva2Ex.PHYSICAL_MONITOR[] pPhysicalMonitorArray);


        /// <summary>
        /// Despite the parameter name, this takes hPhysicalMonitor, not an HMONITOR; the three
        /// values come back through the refs, and a value for SetMonitorBrightness belongs within
        /// the reported minimum and maximum.
        /// </summary>
        [DllImport(Dxva2, EntryPoint = "GetMonitorBrightness", SetLastError = false)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool GetMonitorBrightness(
            [In] System.IntPtr hMonitor,
            [In, Out] ref uint pdwMinimumBrightness,
            [In, Out] ref uint pdwCurrentBrightness,
            [In, Out] ref uint pdwMaximumBrightness);

        [DllImport(Dxva2, EntryPoint = "SetMonitorBrightness", SetLastError = false)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        public static extern bool SetMonitorBrightness(
            [In] System.IntPtr hMonitor,
            [In] uint dwNewBrightness);


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PHYSICAL_MONITOR
        {
            public IntPtr hPhysicalMonitor;

            /// <summary>
            /// Inline fixed buffer of 128 characters; with CharSet.Auto the marshaler picks the
            /// character width, so the struct size follows it.
            /// </summary>
            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPhysicalMonitorDescription;
        }
    }
}
