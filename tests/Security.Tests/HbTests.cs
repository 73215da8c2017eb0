using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests
{
    /// <summary>
    /// hb.exe run as the web server runs a CGI program, with the accounts of the Windows stand-in.
    /// </summary>
    public class HbTests
    {
        private readonly string folder;

        public HbTests()
        {
            folder = Enter(
                "account:" + Machine + ":alice:alice@corp.example:secret:" + Machine + @"\Users,CORP\Sales",
                @"account:CORP:bob:bob@corp.example:hunter2:CORP\Domain Users");
            SetMachineValue(@"SOFTWARE\Digital River", "installpath", folder);
            string files = Path.Combine(folder, "UserDesktop", "files");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "applications.ini"),
                "[Notepad]\nUsers=" + Machine + "\\alice;carol\n[Excel]\nUsers=corp\\sales\n[Paint]\nUsers=bob\n[Word]\nUsers=\n");
            File.WriteAllText(Path.Combine(files, "servers.ini"), "[srv1]\nUsers=ALICE\n[srv2]\nUsers=CORP\\Domain Users\n");
        }

        /// <summary>
        /// A POST sends each part of the body in turn, with a pause between them.
        /// </summary>
        private static string Hb(string query, params string[] body)
        {
            string output = Run("mono", Path.Combine(Output, "hb.exe"), startInfo =>
            {
                startInfo.EnvironmentVariables["REQUEST_METHOD"] = body.Length == 0 ? "GET" : "POST";
                startInfo.EnvironmentVariables["QUERY_STRING"] = query;
                startInfo.EnvironmentVariables["CONTENT_LENGTH"] = Encoding.UTF8.GetByteCount(string.Concat(body)).ToString();
            }, body);
            const string Header = "Content-Type: text/html; charset=utf-8\r\n\r\n";
            Assert.StartsWith(Header, output);
            return output.Substring(Header.Length);
        }

        [Fact]
        public void LoadBalancing_AnswersTheServiceChoiceOrOff()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            SetMachineValue(@"SOFTWARE\Digital River\JWTS", "PortSvce", port.ToString());

            Assert.Equal("loadbalancing-off", Hb("action=lb&l=alice"));

            using (Process service = Process.Start(new ProcessStartInfo("python3",
                Path.Combine(Repository, "stubs", "loadbalancer", "loadbalancer.py") + " " + port + " srv1 srv2") { UseShellExecute = false }))
            {
                try
                {
                    for (int wait = 0; wait < 50 && Hb("action=lb&l=alice&d=CORP") == "loadbalancing-off"; wait++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    string first = Hb("action=lb&l=alice&d=CORP");
                    Assert.Contains(first, new[] { "srv1", "srv2" });
                    Assert.NotEqual(first, Hb("action=lb&l=alice&d=CORP"));
                }
                finally
                {
                    service.Kill();
                }
            }
        }

        [Fact]
        public void Login_AnswersOkOrTheFailureCode()
        {
            Assert.Equal("ok", Hb("l=alice&p=secret"));
            Assert.Equal("ok", Hb("l=BOB&d=corp&p=hunter2&action=unknown"));
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));
            Assert.Equal("/l2", Hb("l=bob&p=hunter2"));
            Assert.Equal("/l2", Hb("p=secret"));
        }

        [Fact]
        public void Login_ResolvesWebCredentialsAndUpn()
        {
            File.WriteAllText(folder + @"\UserDesktop\files\webcredentials.ini",
                "[webalice]\nWinUser=alice\nWebPassword=webpw\nWinPassword=secret\n");

            Assert.Equal("ok", Hb("l=@WebAlice&p=webpw"));
            Assert.Equal("/l2", Hb("l=@webalice&p=secret"));
            Assert.Equal("ok", Hb("l=bob@corp.example&p=hunter2"));
            Assert.Equal("/l2", Hb("l=nobody@corp.example&p=hunter2"));
        }

        private static void WriteLockout(int failures, TimeSpan sinceFirstFailure, TimeSpan? sinceFirstLockout)
        {
            Directory.CreateDirectory("lockout");
            File.WriteAllText(Path.Combine("lockout", Machine + "__alice.csv"), string.Format("{0}\\alice;{1};{2:O};{3}",
                Machine, failures, DateTime.UtcNow - sinceFirstFailure, sinceFirstLockout == null ? "" : (DateTime.UtcNow - sinceFirstLockout.Value).ToString("O")));
        }

        [Fact]
        public void Lockout_LocksAtTheLimitUntilThePeriodEnds()
        {
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));
            Assert.Equal("/l1", Hb("l=alice&p=wrong"));
            Assert.Equal("/l1", Hb("l=alice&p=secret"));

            // Past the interval, but still within the period that began at the lockout.
            WriteLockout(3, TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(20));
            Assert.Equal("/l1", Hb("l=alice&p=secret"));

            // Past the period: the right password gets in and clears the count.
            WriteLockout(3, TimeSpan.FromMinutes(40), TimeSpan.FromMinutes(31));
            Assert.Equal("ok", Hb("l=alice&p=secret"));
            Assert.False(File.Exists(Path.Combine("lockout", Machine + "__alice.csv")));
        }

        [Fact]
        public void Lockout_CountsOnlyWithinTheIntervalAndUntilASuccess()
        {
            WriteLockout(2, TimeSpan.FromMinutes(16), null);
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));

            Assert.Equal("ok", Hb("l=alice&p=secret"));
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));
            Assert.Equal("/l2", Hb("l=alice&p=wrong"));
            Assert.Equal("/l1", Hb("l=alice&p=wrong"));
        }

        [Fact]
        public void Assigned_ListsTheApplicationsOfTheUserAndTheirGroups()
        {
            Assert.Equal("Notepad\nExcel\n", Hb("action=assigned&l=alice&p=secret"));
            Assert.Equal("Paint\n", Hb("action=mobileassigned&l=bob&d=CORP&p=hunter2"));
            Assert.Equal("/l2", Hb("action=appspreview&l=alice&p=wrong"));
        }

        [Fact]
        public void AssignedServers_ListsTheServersOfTheUserAndTheirGroups()
        {
            Assert.Equal("srv1\n", Hb("action=srvassigned&l=alice&p=secret"));
            Assert.Equal("srv2\n", Hb("action=srvassigned&l=bob@corp.example&p=hunter2"));
        }

        [Fact]
        public void CorporatePortal_ListsApplicationsThenServers()
        {
            Assert.Equal("Notepad\nExcel\nsrv1\n", Hb("action=cp&l=alice&p=secret"));
            Assert.Equal("/l2", Hb("action=cp&l=alice"));
        }

        [Fact]
        public void RemoteApp_StoresTheLaunchLineForOneFetch()
        {
            Assert.Equal("/l2", Hb("", "action=remoteapppost&id=x1&user=alice&psw=wrong&app=notepad"));
            Assert.Equal("ok", Hb("", "action=remoteapppost&id=../x1&user=alice&psw=secret&app=notepad&s=srv1"));

            Assert.Equal("-user alice -psw secret -app notepad -s srv1 ", Hb("action=remoteappget&id=x1"));
            Assert.Equal("Error", Hb("action=remoteappget&id=x1"));

            // A body that arrives in two parts, and values with spaces and quotes.
            Assert.Equal("ok", Hb("", "action=remoteapppost&id=x2&user=alice&psw=secret", "&app=C%3a%5cMy+Apps%5c&title=say+%22hi%22"));
            Assert.Equal("-user alice -psw secret -app \"C:\\My Apps\\\\\" -title \"say \\\"hi\\\"\" ", Hb("action=remoteappget&id=x2"));
        }
    }
}
