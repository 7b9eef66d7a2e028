/*
 * Declares the WinINet call that reports whether the machine has an internet connection.
 */
using System.Runtime.InteropServices;

namespace VideoBrowser
{
    internal static class NativeMethods
    {
        [DllImport("wininet.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool InternetGetConnectedState(ref uint lpdwFlags, int dwReserved);
    }
}
