/*
 * Queries Windows display geometry and display identity, and keeps no state between calls. Monitor
 * identity lookup runs in three chained steps. GetMonitorDeviceInfo turns a monitor handle into a
 * device name. FindActiveDisplayDevice walks adapters and their monitors to find the matching
 * active display device. FindMonitorByDevice matches that device's ID against WMI instances to
 * read a flag, a name and a DeviceKind value. The bounds helpers read either the nearest monitor's
 * rectangle or the virtual screen rectangle, and NormalizeMouseMovePoints fetches mouse history
 * and maps its coordinates using the same system metrics.
 */
using System;
using System.Runtime.CompilerServices;
using PInvoke;
using Strings;

namespace App2
{
    static class DisplayUtils
    {
        /// <summary>
        /// Several members share a value (One, OneAlias and OneAlt are all 1), so turning a number
        /// back into a name is ambiguous; comparisons here go by value only.
        /// </summary>
        public enum DeviceKind : long
        {
            MinusTwo = -2,
            MinusOne = -1,
            Zero = 0,
            One = 1,
            Two = 2,
            Three = 3,
            Four = 4,
            Five = 5,
            Six = 6,
            Eight = 8,
            Nine = 9,
            Ten = 10,
            Eleven = 11,
            Twelve = 12,
            Thirteen = 13,
            Fourteen = 14,
            /// <summary>
            /// 2147483648 is 0x80000000, which fits as a positive value only because the underlying
            /// type is long.
            /// </summary>
            HighBit = 2147483648,
            OneAlias = 1,
            OneAlt = 1,
            TwoAlias = 2,
            ThreeAlt = 3,
            ThreeAlias = 3,
        }

        public static RECT GetNearestMonitorBounds(POINT point)
        {
            // MONITOR_DEFAULTTONEAREST returns the closest monitor even when the point lies
            // outside every monitor, so a handle is always obtained.
            var h_monitor = User32.MonitorFromPoint(point, User32.MonitorOptions.MONITOR_DEFAULTTONEAREST);

            // Create fills in the structure's size field, which GetMonitorInfo checks before
            // writing.
            User32.MONITORINFO i_info = User32.MONITORINFO.Create();
            User32.GetMonitorInfo(h_monitor, ref i_info);

            // rcMonitor is the whole monitor area in virtual-screen coordinates, not the work
            // area.
            return i_info.rcMonitor;
        }

        public static unsafe bool FindActiveDisplayDevice(string deviceName, out DISPLAY_DEVICE device)
        {
            var i_adapter = DISPLAY_DEVICE.Create();

            // With no device name, EnumDisplayDevices lists adapters by index until it returns
            // false; the struct is recreated each step so its size field is reset.
            for (uint i = 0; User32.EnumDisplayDevices((char[])null, i, ref i_adapter, 0);
                i_adapter = DISPLAY_DEVICE.Create(), i++)
            {
                DISPLAY_DEVICE i_display = DISPLAY_DEVICE.Create();
                // Passing an adapter name makes the same call list the monitors on that adapter.
                for (uint j = 0; User32.EnumDisplayDevices(
                    i_adapter.DeviceName,
                    j, &i_display, 0);
                    i_display = DISPLAY_DEVICE.Create(), j++)
                {
                    // A match must be attached to the desktop, must not be a mirroring driver, and
                    // must have a name beginning with deviceName; the first such monitor wins.
                    if ((i_display.StateFlags &
                        DisplayDeviceFlags.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP)
                        != 0 &&
                        (i_display.StateFlags &
                        DisplayDeviceFlags.DISPLAY_DEVICE_MIRRORING_DRIVER)
                        == 0 &&
                        new string(i_display.DeviceName).StartsWith(deviceName))
                    {
                        device = i_display;
                        return true;
                    }
                }
            }

            device = default;
            return false;
        }

        public static bool IsPrimaryMonitor(IntPtr h_monitor,
            out (bool bPrimary, string sFriendlyName, DeviceKind eConnection) info)
        {
            // True only when the whole lookup succeeds and eConnection equals HighBit; info is
            // still filled when only the comparison fails.
            return GetMonitorDeviceInfo(h_monitor, out info) &&
                info.eConnection == DeviceKind.HighBit;
        }

        public static unsafe bool GetMonitorDeviceInfo(IntPtr h_monitor,
            out(bool bPrimary, string sFriendlyName, DeviceKind eConnection) info)
        {
            info = default;
            // The && chain stops at the first failing step, leaving info as the default set above;
            // when FindMonitorByDevice is reached, it assigns info itself.
            return User32.GetMonitorInfo(h_monitor, out User32.MONITORINFOEX i_info) &&
                FindActiveDisplayDevice(new string(i_info.DeviceName), out DISPLAY_DEVICE i_display) &&
                FindMonitorByDevice(i_display, out info);
        }

        /// <returns>Success</returns>
        public static unsafe bool FindMonitorByDevice(DISPLAY_DEVICE display, out(bool bPrimary, string sFriendlyName,
            DeviceKind eConnection) info)
        {
            // Takes the second piece of the device ID after splitting on the table string, so the
            // ID must contain that separator at least once for index 1 to exist.
            var instance = new string(display.DeviceID).Split(StringTable.GetString13(), StringSplitOptions.None)[1];
            using (var i_class = new System.Management.ManagementClass(StringTable.GetString27())
            {
                Scope = new System.Management.ManagementScope(StringTable.GetString28())
            })
            using (var i_instances = i_class.GetInstances())
            {
                foreach (System.Management.ManagementBaseObject i_object in i_instances)
                {
                    var s_instanceName = i_object.GetPropertyValue(StringTable.GetString29()) as string;

                    // Each WMI instance name is split the same way, so the two IDs are compared on
                    // that second segment only.
                    if (s_instanceName.Split(StringTable.GetString13(), StringSplitOptions.None)[1] == instance)
                    {
                        // Unboxing requires the property to be a boxed uint; widening it to the
                        // long-based enum keeps 0x80000000 positive, so it can equal HighBit.
                        info = ((bool)i_object.GetPropertyValue(StringTable.GetString30()), s_instanceName,
                            (DeviceKind)(uint)i_object.GetPropertyValue(StringTable.GetString31()));
                        return true;
                    }
                }

                info = default;
                return false;
            }
        }

        /// <summary>
        /// Flag values for GetMouseMovePointsEx; the first is also the default for
        /// NormalizeMouseMovePoints.
        /// </summary>
        private const uint GMMP_USE_DISPLAY_POINTS = 1,
            GMMP_USE_HIGH_RESOLUTION_POINTS = 2;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RECT GetVirtualScreenBounds()
        {
            var w = User32.GetSystemMetrics(User32.SystemMetric.SM_CXVIRTUALSCREEN);
            var h = User32.GetSystemMetrics(User32.SystemMetric.SM_CYVIRTUALSCREEN);
            var l = User32.GetSystemMetrics(User32.SystemMetric.SM_XVIRTUALSCREEN);
            var t = User32.GetSystemMetrics(User32.SystemMetric.SM_YVIRTUALSCREEN);

            // Right and bottom are computed as left plus width and top plus height: with l = -1920
            // and w = 3840 the rectangle spans -1920 to 1920.
            return new RECT {
                left = l,
                right = l + w,
                top = t,
                bottom = t + h,
            };
        }

        public static unsafe int NormalizeMouseMovePoints(
            User32Ex.MOUSEMOVEPOINT point, User32Ex.MOUSEMOVEPOINT* results,
            int bufSize, uint flags = GMMP_USE_DISPLAY_POINTS)
        {
            var w = User32.GetSystemMetrics(User32.SystemMetric.SM_CXVIRTUALSCREEN);
            var h = User32.GetSystemMetrics(User32.SystemMetric.SM_CYVIRTUALSCREEN);
            var l = User32.GetSystemMetrics(User32.SystemMetric.SM_XVIRTUALSCREEN);
            var t = User32.GetSystemMetrics(User32.SystemMetric.SM_YVIRTUALSCREEN);

            int actualHistoryPointCount = 0;
            // Only the low 16 bits of the query point are passed on, so an x of -1 becomes 65535.
            point.x &= 0xffff;
            point.y &= 0xffff;
            // The API reports failure as -1; the loop then does not run and -1 is returned
            // unchanged.
            actualHistoryPointCount = User32Ex.GetMouseMovePointsEx((uint)sizeof(User32Ex.MOUSEMOVEPOINT),
                point, results, bufSize, flags);

            for (int i = 0; i < actualHistoryPointCount; i++)
            {
                switch (flags)
                {
                case GMMP_USE_DISPLAY_POINTS:
                    // Display points come back as unsigned 16-bit values, so anything above 32767
                    // is folded back to a negative coordinate: 65535 becomes -1.
                    if (results[i].x > 32767) results[i].x -= 65536;
                    if (results[i].y > 32767) results[i].y -= 65536;
                    break;
                case GMMP_USE_HIGH_RESOLUTION_POINTS:
                    // Scales with the virtual screen size and offset using integer division: for w
                    // = 1920, l = 0 and x = 1920, (1920 × 1919 − 0) / 1920 = 1919. Any other flags
                    // value leaves the points unchanged.
                    results[i].x = ((results[i].x * (w - 1)) - (l * 65536)) / w;
                    results[i].y = ((results[i].y * (h - 1)) - (t * 65536)) / h;
                    break;
                }
            }

            return actualHistoryPointCount;
        }
    }
}
