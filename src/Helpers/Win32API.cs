using System;
using System.Runtime.InteropServices;

namespace _tellaLio.Helpers
{
    internal static class Win32API
    {
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// The struct that lParam of WM_COPYDATA points to; lpData carries the sender's text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
    }
}
