/*
 * One color table entry, in blue, green, red, reserved byte order.
 */
namespace PInvoke
{
    public struct RGBQUAD
    {
        public byte rgbBlue;

        public byte rgbGreen;

        public byte rgbRed;

        public byte rgbReserved;
    }
}
