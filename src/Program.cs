/*
 * Hosts one SyncClient as a Windows service process.
 */
using System.ServiceProcess;

namespace SyncClientService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new SyncClient() };

            // Run blocks until the service control manager stops the service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
