using System.Runtime.InteropServices;

namespace App2
{
    static partial class WindowHelper
    {
        public sealed partial class AppPackage
        {
            /// <summary>
            /// The system's package manifest factory (a COM class of Windows; none here).
            /// </summary>
            [ComImport]
            [Guid("5842A140-FF9F-4166-8F5C-62F5B7B0C781")]
            private class AppxFactory
            {
            }
        }
    }
}
