using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Rallelor.TMS.Crims.WorkerService
{
    /// <summary>
    /// Program Entry 
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Builds and runs the host
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // Run blocks until the host stops; both worker loops run on background threads and end
            // with the process.
            CreateHostBuilder(args).Build().Run();
        }


        /// <summary>
        /// Creates the host builder running as a window service
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args).UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    // ConfigureServices runs during Build(), before any hosted service starts, so
                    // the worker always finds the configuration set here.
                    Helper.Helper.Config.Configuration = hostContext.Configuration;
                    // UseWindowsService has no effect outside a Windows service context, so the
                    // same host also runs on Linux or from a console.
                    services.AddHostedService<Worker>();
                });
    }
}
