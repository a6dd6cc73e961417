using System;
using System.Runtime.InteropServices;

namespace FileWatcherService.Helpers
{
    /// <summary>
    /// Opens a UNC share with explicit credentials (Windows network API, netapi32.dll NetUseAdd / NetUseDel);
    /// the connection is removed on Dispose. LastError holds the Win32 error code of the last call.
    /// </summary>
    public class UNCAccessWithCredentials : IDisposable
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct USE_INFO_2
        {
            internal string ui2_local;
            internal string ui2_remote;
            internal string ui2_password;
            internal uint ui2_status;
            internal uint ui2_asg_type;
            internal uint ui2_refcount;
            internal uint ui2_usecount;
            internal string ui2_username;
            internal string ui2_domainname;
        }

        [DllImport("NetApi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint NetUseAdd(string UncServerName, uint Level, ref USE_INFO_2 Buf, out uint ParmError);

        [DllImport("NetApi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint NetUseDel(string UncServerName, string UseName, uint ForceCond);

        private bool disposed = false;
        private string sUNCPath;
        private string sUser;
        private string sPassword;
        private string sDomain;
        private int iLastError;

        public int LastError => iLastError;

        /// <summary>Connects to the share; true on success, else LastError is set.</summary>
        public bool NetUseWithCredentials(string UNCPath, string User, string Domain, string Password)
        {
            sUNCPath = UNCPath;
            sUser = User;
            sPassword = Password;
            sDomain = Domain;
            return NetUseWithCredentials();
        }

        private bool NetUseWithCredentials()
        {
            try
            {
                var useinfo = new USE_INFO_2
                {
                    ui2_remote = sUNCPath,
                    ui2_username = sUser,
                    ui2_domainname = sDomain,
                    ui2_password = sPassword,
                    ui2_asg_type = 0,
                    ui2_usecount = 1
                };
                uint returncode = NetUseAdd(null, 2, ref useinfo, out _);
                iLastError = (int)returncode;
                return returncode == 0;
            }
            catch
            {
                iLastError = Marshal.GetLastWin32Error();
                return false;
            }
        }

        /// <summary>Removes the connection; true on success.</summary>
        public bool NetUseDelete()
        {
            try
            {
                uint returncode = NetUseDel(null, sUNCPath, 2);
                iLastError = (int)returncode;
                return returncode == 0;
            }
            catch
            {
                iLastError = Marshal.GetLastWin32Error();
                return false;
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                if (sUNCPath != null) NetUseDelete();
                disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        ~UNCAccessWithCredentials()
        {
            Dispose();
        }
    }
}
