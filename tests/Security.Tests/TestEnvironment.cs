using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using RDS_Knight_Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Each test works in a new folder of its own, the current one, which holds the Windows
    /// stand-in's data (WIN32_STANDIN_DATA) and log. Mono's registry lives in a temporary folder.
    /// </summary>
    static class TestEnvironment
    {
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Machine = Environment.MachineName;
        public static readonly string Repository = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", ".."));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Enter(params string[] standInData)
        {
            string folder = NewFolder();
            Directory.SetCurrentDirectory(folder);
            File.WriteAllLines("win32.txt", standInData);
            Environment.SetEnvironmentVariable("WIN32_STANDIN_DATA", Path.Combine(folder, "win32.txt"));
            Environment.SetEnvironmentVariable("WIN32_STANDIN_LOG", Path.Combine(folder, "win32.log"));
            return folder;
        }

        public static string StandInLog
        {
            get { return File.Exists("win32.log") ? File.ReadAllText("win32.log") : ""; }
        }

        /// <summary>
        /// Written to Mono's registry files at once, for the programs that the tests start.
        /// </summary>
        public static void SetMachineValue(string subKey, string valueName, object value)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(subKey))
            {
                registryKey.SetValue(valueName, value);
                registryKey.Flush();
            }
        }

        public static object GetUserValue(string sid, string key, string name)
        {
            using (RegistryKey registryKey = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\" + key))
            {
                return registryKey == null ? null : registryKey.GetValue(name);
            }
        }

        /// <summary>
        /// A GeoIP.dat whose tree sends 127.0.0.0/8 to the given index of the format's table of
        /// country codes, and every other address to index 0 (no country).
        /// </summary>
        public static void WriteGeoIP(string path, int countryIndex)
        {
            const int CountryBegin = 16776960;
            var database = new MemoryStream();
            for (int bit = 7; bit >= 0; bit--)
            {
                int next = bit == 0 ? CountryBegin + countryIndex : 8 - bit;
                int[] record = ((127 >> bit) & 1) == 1 ? new[] { CountryBegin, next } : new[] { next, CountryBegin };
                foreach (int pointer in record)
                {
                    database.Write(BitConverter.GetBytes(pointer), 0, 3);
                }
            }
            File.WriteAllBytes(path, database.ToArray());
        }

        public static string Run(string fileName, string arguments, Action<ProcessStartInfo> setUp = null, params string[] input)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.GetCurrentDirectory()
            };
            setUp?.Invoke(startInfo);
            using (Process process = Process.Start(startInfo))
            {
                for (int part = 0; part < input.Length; part++)
                {
                    if (part > 0)
                    {
                        process.StandardInput.Flush();
                        System.Threading.Thread.Sleep(500);
                    }
                    process.StandardInput.Write(input[part]);
                }
                process.StandardInput.Close();
                // Read as bytes: the reader behind StandardOutput would drop a byte order mark.
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }
    }

    /// <summary>
    /// The service as the control manager drives it: its protected handlers called in turn.
    /// </summary>
    class ServiceHost
    {
        private static readonly Type ServiceType = Assembly.Load("Service").GetType("RDS_Knight_Service.Service");

        private readonly object service = Activator.CreateInstance(ServiceType);

        public void Start()
        {
            Call("OnStart", new object[] { new string[0] });
        }

        public void Logon(int sessionId)
        {
            Call("OnSessionChange", Activator.CreateInstance(typeof(SessionChangeDescription), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { SessionChangeReason.SessionLogon, sessionId }, null));
        }

        public void Command(int command)
        {
            Call("OnCustomCommand", command);
        }

        public object this[string field]
        {
            get { return ServiceType.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service); }
        }

        /// <summary>
        /// Only a test's own call makes a licence valid; the licence server refuses every key.
        /// </summary>
        public void GiveValidLicense()
        {
            var license = new License();
            typeof(License).GetProperty("IsValid").SetValue(license, true);
            ServiceType.GetField("License", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, license);
        }

        private void Call(string name, params object[] arguments)
        {
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
