/*
 * Sizes are in bytes: bytesReturned divided by four is the ID count, and a full array may mean it
 * was too small.
 */
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class PsapiEx
    {
        [DllImport("Psapi.dll", SetLastError = true)]
        public static extern bool EnumProcesses([In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)] uint[] processIds, uint arraySize, [MarshalAs(UnmanagedType.U4)] out uint bytesReturned);
    }
}
