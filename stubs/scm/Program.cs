// Stand-in for the Windows service control manager, which these machines lack. It loads the service
// exe with the exe's own config file as the AppDomain's configuration, starts in the exe's folder,
// creates the service, calls OnStart, delivers each event named on the command line in turn until
// the service asks to stop, waits for the work that the events queued, and last calls OnStop.
//
// Usage: mono scm.exe SERVICE.exe [logon:SESSIONID | command:NUMBER]...
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Scm
{
    public class Program : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            string servicePath = Path.GetFullPath(args[0]);
            var setup = new AppDomainSetup()
            {
                ApplicationBase = Path.GetDirectoryName(servicePath),
                ConfigurationFile = servicePath + ".config"
            };
            AppDomain domain = AppDomain.CreateDomain("service", null, setup);
            var program = (Program)domain.CreateInstanceFromAndUnwrap(typeof(Program).Assembly.Location, typeof(Program).FullName);
            program.Run(servicePath, args.Skip(1).ToArray());
        }

        public void Run(string servicePath, string[] events)
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(servicePath));
            Type serviceType = Assembly.LoadFrom(servicePath).GetTypes()
                .First(type => type.IsSubclassOf(typeof(ServiceBase)) && type.GetConstructor(Type.EmptyTypes) != null);
            var service = (ServiceBase)Activator.CreateInstance(serviceType);

            // Mono's ServiceBase.Stop() sets this event of its host, when there is one, instead of
            // calling OnStop itself: the service asks to stop, and the host stops it.
            var stopRequested = new ManualResetEvent(false);
            typeof(ServiceBase).GetField("stop_event", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, stopRequested);

            Call(service, "OnStart", new object[] { new string[0] });
            foreach (string serviceEvent in events)
            {
                if (stopRequested.WaitOne(0))
                {
                    break;
                }
                string[] parts = serviceEvent.Split(':');
                int number = int.Parse(parts[1]);
                Console.WriteLine("scm: " + serviceEvent);
                // Like the SCM, a handler that throws fails its own event only; the service runs on.
                try
                {
                    if (parts[0] == "logon")
                    {
                        var description = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SessionChangeReason.SessionLogon, number }, null);
                        Call(service, "OnSessionChange", description);
                    }
                    else if (parts[0] == "command")
                    {
                        Call(service, "OnCustomCommand", number);
                    }
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine("scm: " + serviceEvent + " failed: " + ex.InnerException.GetType().FullName + ": " + ex.InnerException.Message);
                }
            }

            // The service hands some work to the thread pool; the SCM gives it up to 30 seconds.
            int available, maximum, ports;
            for (int wait = 0; wait < 300; wait++)
            {
                ThreadPool.GetAvailableThreads(out available, out ports);
                ThreadPool.GetMaxThreads(out maximum, out ports);
                if (available == maximum)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            Call(service, "OnStop");
        }

        private static void Call(ServiceBase service, string name, params object[] arguments)
        {
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
