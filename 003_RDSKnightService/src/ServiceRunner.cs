using System.ComponentModel;
using System.ServiceProcess;

namespace RDS_Knight_Service
{
    [DesignerCategory("Code")]
    class ServiceRunner : ServiceBase
    {
        /// <summary>
        /// In a console session, start and stop run directly in the same process, with no service
        /// control manager. The wait keeps the service alive until a key is pressed.
        /// </summary>
        protected static void Startup(string[] args, ServiceRunner instance, bool interactiveWait)
        {
            if (instance == null)
            {
                throw new System.ArgumentNullException("instance");
            }

            if (System.Environment.UserInteractive)
            {
                instance.OnStart(args);
                if (interactiveWait)
                {
                    System.Console.WriteLine("Press any key to stop service");
                    System.Console.ReadKey();
                }
                instance.OnStop();
            }
            else
            {
                // Blocks until the service control manager stops the service.
                Run(instance);
            }
        }
    }
}
