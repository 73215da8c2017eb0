namespace RDS_Knight_Common
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using log4net;

    /// <summary>
    /// Starts a program on the desktop of a user's session, as that user.
    /// </summary>
    public class ProcessStarter
    {
        private static readonly ILog log = LogManager.GetLogger("ProcessStarter");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// A token returned in phToken must be released with CloseHandle.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private int SessionId;
        private string ProcessName;
        private string Path;
        private string Args;

        public ProcessStarter(int sessionId, string processName, string path, string args)
        {
            this.SessionId = sessionId;
            this.ProcessName = processName;
            this.Path = path;
            this.Args = args;
        }

        /// <summary>
        /// A failure is logged, never thrown, so the logon handling goes on.
        /// </summary>
        public void Run()
        {
            try
            {
                IntPtr token;
                if (!WTSQueryUserToken(this.SessionId, out token))
                {
                    log.Error("No user token for session [" + this.SessionId + "], error " + Marshal.GetLastWin32Error());
                    return;
                }

                var startupInfo = new STARTUPINFO()
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = @"winsta0\default"
                };
                PROCESS_INFORMATION processInformation;

                // The command line repeats the quoted path, as the program's own first argument.
                if (CreateProcessAsUser(token, this.Path, "\"" + this.Path + "\" " + this.Args, IntPtr.Zero, IntPtr.Zero, false, 0,
                    IntPtr.Zero, System.IO.Path.GetDirectoryName(this.Path), ref startupInfo, out processInformation))
                {
                    log.Debug(this.ProcessName + " started in session [" + this.SessionId + "]");
                    CloseHandle(processInformation.hThread);
                    CloseHandle(processInformation.hProcess);
                }
                else
                {
                    log.Error(this.ProcessName + " could not be started in session [" + this.SessionId + "], error " + Marshal.GetLastWin32Error());
                }
                CloseHandle(token);
            }
            catch (Exception ex)
            {
                log.Error(this.ProcessName + " could not be started: " + ex.Message);
            }
        }
    }
}
