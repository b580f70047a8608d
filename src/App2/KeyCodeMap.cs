using Avalonia.Input;

namespace App2
{
    static class KeyCodeMap
    {
        /// <summary>
        /// The Windows virtual-key code of an Avalonia key, as the keyboard hook reports it.
        /// </summary>
        public static int ToVirtualKey(Key key) => Avalonia.Win32.Input.KeyInterop.VirtualKeyFromKey(key);
    }
}
