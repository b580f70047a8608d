/*
 * cbSize must be set to this struct's size before it is passed in.
 */
namespace PInvoke
{
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
