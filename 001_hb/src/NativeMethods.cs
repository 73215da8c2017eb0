/*
 * Declares P/Invoke signatures for Windows session enumeration and querying, user logon, account
 * and SID lookup, process bitness, and a group lookup in two architecture-specific DLLs, plus the
 * structures and enums those calls marshal.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace hb 
{
    internal static class NativeMethods 
    {
        /// <summary>
        /// On success, ppSessionInfo points to pCount WTS_SESSION_INFO records, and that buffer
        /// must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            UInt32 Reserved,
            UInt32 Version,
            ref IntPtr ppSessionInfo,
            ref UInt32 pCount);
        
        /// <summary>
        /// ppBuffer receives memory allocated by the API, which is also released with
        /// WTSFreeMemory; pBytesReturned gives its size in bytes.
        /// </summary>
        [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            uint sessionId,
            WTSInfoClass wtsInfoClass,
            ref IntPtr ppBuffer,
            ref uint pBytesReturned);
        
        [DllImport("WtsApi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// On success, phToken holds a handle that must be closed with CloseHandle; SetLastError
        /// lets Marshal.GetLastWin32Error report why a logon failed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool LogonUser(String pszUsername, String pszDomain, String pszPassword,
            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        /// <summary>
        /// Both imports bind the same GetGroupsOf export, each from its own DLL, so a caller must
        /// pick the one matching the process bitness; the StringBuilder is passed as a writable
        /// buffer, so its capacity must be set before the call.
        /// </summary>
        [DllImport("groups.dll", EntryPoint = "GetGroupsOf", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        internal static extern bool GetGroupsOf_x86(StringBuilder groups, string login);

        [DllImport("groups_x64.dll", EntryPoint = "GetGroupsOf", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        internal static extern bool GetGroupsOf_x64(StringBuilder groups, string login);

        /// <summary>
        /// If the sid or domain buffer is too small, the call fails and writes the needed sizes
        /// into sidLength and domainLength, which allows a second call with larger buffers.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool LookupAccountName(
            string systemName, string accountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] sid, ref int sidLength,
            StringBuilder domain, ref int domainLength, out int use);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool LookupAccountSid(string systemName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] sid, StringBuilder name, ref int nameLength, StringBuilder domain, ref int domainLength, out int use);
    }

    /// <summary>
    /// Field order mirrors the native WTS_SESSION_INFO layout, so records can be read straight from
    /// the enumeration buffer.
    /// </summary>
    internal struct WTS_SESSION_INFO
    {
        public UInt32 SessionID;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pWinStationName;

        public WTSSessionState State;
    }

    /// <summary>
    /// Order mirrors the native WTS_CONNECTSTATE_CLASS values, with Active as 0.
    /// </summary>
    internal enum WTSSessionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadowing,
        Disconnected,
        Idle,
        Listening,
        Resetting,
        Down,
        Initializing
    }

    /// <summary>
    /// Members are positional: their implicit values 0, 1, 2 and onward must match the native
    /// WTS_INFO_CLASS, so none may be inserted or reordered.
    /// </summary>
    internal enum WTSInfoClass
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSClientInfo,
        WTSSessionInfo
    }
}
