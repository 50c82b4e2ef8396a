using System.ServiceProcess;

namespace LogonTimerService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun; 
            ServicesToRun = new ServiceBase[] 
            { 
                new LogonTimerService() 
            };
            // Runs the service under the service control manager; blocks until it stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
