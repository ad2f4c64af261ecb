/*
 * Adds a Windows network connection by calling WNetAddConnection2W in mpr.dll. The public overload
 * sets only the remote name on a disk-type NETRESOURCE and passes flags 0.
 */
using System.Runtime.InteropServices;

namespace DownloadAgent
{
    public static class Utility
    {
        private const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// Sequential layout with Unicode strings lets this class be marshalled by reference as the
        /// native structure, so the field order must stay as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope = 0;
            public int dwType = RESOURCETYPE_DISK;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string lpLocalName = null;
            public string lpRemoteName = null;
            public string lpComment = null;
            public string lpProvider = null;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string userName, int flags);

        /// <summary>
        /// Returns the native result unchanged: 0 on success, otherwise a Win32 error code.
        /// </summary>
        public static int WNetAddConnection2(string remoteName, string password, string userName)
        {
            NETRESOURCE netResource = new NETRESOURCE();
            netResource.lpRemoteName = remoteName;
            return WNetAddConnection2(netResource, password, userName, 0);
        }
    }
}
