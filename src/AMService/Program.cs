/*
 * Runs the WCF host for AppStoreService.WcfService, either under the service control manager or,
 * with -console, in the foreground until Enter is pressed. Both paths build the ServiceHost from
 * the service type alone, so its endpoints come from the application configuration.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;

namespace AMService
{
    /// <summary>
    /// Hosts the AppStore WCF service: as a Windows service, or as a console program when started with -console
    /// </summary>
    public class Program : ServiceBase
    {
        private ServiceHost host;

        public Program()
        {
            ServiceName = "AMService";
        }

        public static void Main(string[] args)
        {
            if (!args.Contains("-console"))
            {
                Run(new Program());
                return;
            }

            using (var host = new ServiceHost(typeof(AppStoreService.WcfService)))
            {
                host.Open();
                // HostFixture waits for the words "host is open" in this line. Endpoints[0] throws
                // if the configuration declares no endpoint.
                Console.WriteLine($"AppStore Service host is open at {host.Description.Endpoints[0].Address}; press Enter to stop");
                Console.ReadLine();
            }
        }

        protected override void OnStart(string[] args)
        {
            host = new ServiceHost(typeof(AppStoreService.WcfService));
            host.Open();
        }

        protected override void OnStop()
        {
            host.Close();
        }
    }
}
