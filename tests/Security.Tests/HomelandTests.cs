using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RDS_Knight_Common;
using RDS_Knight_Common.GeoIP;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests
{
    /// <summary>
    /// A connection from 127.0.0.1 to a port of this process, checked against a GeoIP.dat that
    /// places 127.0.0.0/8 in Germany (index 56) or in no country (index 0).
    /// </summary>
    public class HomelandTests
    {
        private static readonly List<string> Unwatched = new List<string>() { "" };

        private static List<string> Check(int countryIndex, string allowed, ushort port, List<string> watchedProcesses, bool mustBlock = false)
        {
            WriteGeoIP("GeoIP.dat", countryIndex);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (TcpClient server = listener.AcceptTcpClient())
            {
                var blocked = new List<string>();
                Homeland.CheckTCPConnectionAndBlockIncomingOnesFrom(new List<string>(allowed.Split(';')),
                    new LookupService("GeoIP.dat", LookupService.GEOIP_MEMORY_CACHE),
                    port == 0 ? (ushort)((IPEndPoint)listener.LocalEndpoint).Port : port, watchedProcesses, blocked, mustBlock);
                listener.Stop();
                return blocked;
            }
        }

        public HomelandTests()
        {
            Enter();
        }

        [Fact]
        public void AddressOfACountryNotAllowed_IsBlockedByAFirewallRule()
        {
            string path = System.Environment.GetEnvironmentVariable("PATH");
            System.Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository, "stubs", "netsh") + ":" + path);
            System.Environment.SetEnvironmentVariable("NETSH_LOG", Path.GetFullPath("netsh.log"));
            try
            {
                Assert.Equal(new[] { "127.0.0.1" }, Check(56, "FR;US", 0, Unwatched, true));
                Assert.Equal("advfirewall firewall add rule name=127.0.0.1 dir=in action=block remoteip=127.0.0.1\n", File.ReadAllText("netsh.log"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void AddressesAllowedOrWithoutCountryOrOnOtherPorts_AreLeftAlone()
        {
            Assert.Empty(Check(56, "FR;DE", 0, Unwatched));
            Assert.Empty(Check(0, "FR", 0, Unwatched));
            Assert.Empty(Check(56, "FR", 1, Unwatched));
            Assert.Equal(new[] { "127.0.0.1" }, Check(56, "FR", 1, new List<string>() { Process.GetCurrentProcess().ProcessName }));
        }
    }
}
