using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class User32Ex
    {
        /// <summary>
        /// One point of the mouse's recent path; time is in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEMOVEPOINT
        {
            public int x;
            public int y;
            public uint time;
            public nuint dwExtraInfo;
        }

        /// <summary>
        /// Fills up to nBufPoints points, newest first, from the one that matches lppt; returns
        /// how many, or -1.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern unsafe int GetMouseMovePointsEx(uint cbSize, MOUSEMOVEPOINT lppt, MOUSEMOVEPOINT* lpptBuf, int nBufPoints, uint resolution);
    }
}
