/*
 * Declares the Win32 constants, P/Invoke signatures and structure used to register for
 * device-arrival notifications and to call WinINet session options and cookie lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VELNORA.Win32
{
    /// <summary>
    /// Windows API declarations the program calls.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// WM_DEVICECHANGE is the message a registered window receives; DBT_DEVICEARRIVAL is its
        /// wParam value when a device is added.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVICEARRIVAL = 0x8000;

        public static class Messages
        {
            public const int INTERNET_OPTION_END_BROWSER_SESSION = 42;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr filter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);

        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(int hInternet, int option, string buffer, int length);

        /// <summary>
        /// size is in/out: it passes the capacity of data in characters and receives the length
        /// actually needed.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InternetGetCookie(string url, string cookieName, StringBuilder data, ref int size);
    }

    /// <summary>
    /// The sequential Unicode layout mirrors the native structure. dbcc_size must hold its
    /// marshaled size before it is passed as a notification filter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;

        /// <summary>
        /// The name is marshaled inline as a fixed 255-character buffer, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string dbcc_name;
    }
}
