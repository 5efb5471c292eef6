// Stand-in for the central sync web service, which can't be had here: hosts ISyncService over
// basicHttpBinding at the address its App.config names, on the table map and rows in the folder
// given as its argument (else the folder beside it).
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using SyncClientService.SyncService;

namespace SyncServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
            var host = new ServiceHost(new SyncServer(folder), new Uri(ConfigurationManager.AppSettings["Address"]));
            host.AddServiceEndpoint(typeof(ISyncService), new BasicHttpBinding(), "");
            host.Open();
            Console.WriteLine($"Sync server stand-in listening on {ConfigurationManager.AppSettings["Address"]}, data in {folder}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
