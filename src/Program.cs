using System.ServiceProcess;

namespace Obrotro.RemotePC.Service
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
                new NighthawkSvc() 
            };
            // Runs the single service; ServiceBase.Run returns only after the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
