using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalvazo
{
    /// <summary>
    /// The Windows calls that the library makes: they run on Windows only.
    /// </summary>
    public static class SafeNativeMethods
    {
        /// <summary>
        /// The CSIDL of a special folder, as SHGetFolderPathW takes it.
        /// </summary>
        public enum FolderID
        {
            CSIDL_COMMON_PROGRAMS = 0x0017,
            CSIDL_APPDATA = 0x001a,
            CSIDL_COMMON_APPDATA = 0x0023,
            CSIDL_MYPICTURES = 0x0027,
            CSIDL_COMMON_DOCUMENTS = 0x002e
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFolderPathW(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("wininet.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);
    }
}
