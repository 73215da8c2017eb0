namespace RDS_Knight_Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.InteropServices;
    using log4net;
    using RDS_Knight_Common.GeoIP;

    /// <summary>
    /// Homeland protection: blocks the addresses of other countries than the allowed ones that are
    /// connected to the RDP port or to a watched process.
    /// </summary>
    public class Homeland
    {
        private static readonly ILog log = LogManager.GetLogger("Homeland");

        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const int MIB_TCP_STATE_ESTAB = 5;
        private const uint ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Addresses and ports are in network byte order, the port in the low 16 bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public int dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public int dwOwningPid;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// For each established IPv4 connection whose local port is the RDP port or whose process is
        /// watched, an address of a country that is not allowed is added to blockedAddresses (when
        /// given) and, when mustBlock, blocked by a firewall inbound rule. An address with no country
        /// is left alone.
        /// </summary>
        public static void CheckTCPConnectionAndBlockIncomingOnesFrom(List<string> allowedCountryCodes, LookupService geoIP,
            ushort port, List<string> watchedProcesses, List<string> blockedAddresses, bool mustBlock)
        {
            try
            {
                var checkedAddresses = new List<string>();
                foreach (MIB_TCPROW_OWNER_PID row in GetTcpTable())
                {
                    ushort localPort = (ushort)IPAddress.NetworkToHostOrder((short)row.dwLocalPort);
                    if (row.dwState != MIB_TCP_STATE_ESTAB
                        || (localPort != port && !watchedProcesses.Contains(GetProcessName(row.dwOwningPid))))
                    {
                        continue;
                    }

                    var address = new IPAddress(row.dwRemoteAddr);
                    if (checkedAddresses.Contains(address.ToString()))
                    {
                        continue;
                    }
                    checkedAddresses.Add(address.ToString());

                    Country country = geoIP.GetCountry(address);
                    if ((country != null) && (!allowedCountryCodes.Contains(country.getCode())))
                    {
                        log.Info("Connection from [" + address + "] (" + country.getCode() + ") on port [" + localPort + "] is not allowed.");
                        if (blockedAddresses != null)
                        {
                            blockedAddresses.Add(address.ToString());
                        }
                        if (mustBlock)
                        {
                            Block(address.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This runs on a pool thread, where an exception would end the service.
                log.Error("Homeland protection failed: " + ex);
            }
        }

        private static List<MIB_TCPROW_OWNER_PID> GetTcpTable()
        {
            var rows = new List<MIB_TCPROW_OWNER_PID>();
            int size = 0;
            IntPtr table = IntPtr.Zero;
            try
            {
                uint result = GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
                // The table can grow between the calls, so the size is asked again until it fits.
                while (result == ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeHGlobal(table);
                    table = Marshal.AllocHGlobal(size);
                    result = GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
                }
                if (result != 0)
                {
                    log.Error("The TCP table could not be read, error " + result);
                    return rows;
                }

                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                for (int i = 0; i < count; i++)
                {
                    rows.Add((MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(table + 4 + i * rowSize, typeof(MIB_TCPROW_OWNER_PID)));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
            return rows;
        }

        private static string GetProcessName(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return process.ProcessName;
                }
            }
            catch (Exception)
            {
                // The process has ended, or its id could not be had (0).
                return null;
            }
        }

        /// <summary>
        /// One Windows Firewall inbound rule per address, named after it.
        /// </summary>
        private static void Block(string address)
        {
            var startInfo = new ProcessStartInfo("netsh",
                "advfirewall firewall add rule name=\"" + address + "\" dir=in action=block remoteip=" + address)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process netsh = Process.Start(startInfo))
            {
                netsh.WaitForExit();
                log.Info("Address [" + address + "] blocked (netsh exit code " + netsh.ExitCode + ").");
            }
        }
    }
}
