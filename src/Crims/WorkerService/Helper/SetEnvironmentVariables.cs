/*
 * Copies the AppSetting section of the host configuration into static string properties that the
 * worker threads read. Program stores the host configuration in Config.Configuration before the
 * host starts. SetVariableValue must run after that and before any reader. Values stay raw
 * strings, and each user parses them itself.
 */
using Microsoft.Extensions.Configuration;
using System.Runtime.InteropServices;

namespace Rallelor.TMS.Crims.WorkerService.Helper
{
    /// <summary>
    /// Config is nested inside this class, which is why callers reach it as Helper.Helper.Config.
    /// </summary>
    class Helper
    {
        /// <summary>
        /// A missing key leaves its property null, because GetSection(...).Value returns null for
        /// an absent key.
        /// </summary>
        public static void SetVariableValue()
        {
            IConfigurationSection Section= Helper.Config.Configuration.GetSection("AppSetting");
            Helper.Config.ConString = Section.GetSection("dbConnection").Value;
            Helper.Config.timeinterval= Section.GetSection("timeinterval").Value;
            Helper.Config.Killthreed = Section.GetSection("Killthread").Value;
            Helper.Config.Spacethreed = Section.GetSection("Spacethread").Value;
            // This must follow the dbConnection read: string.Format puts the two fixed values into
            // the {0} and {1} slots of the configured connection string, and a string with no
            // slots comes back unchanged.
            Helper.Config.ConString = string.Format(Helper.Config.ConString,"<db-user>","<db-password>");
            Helper.Config.Total= Section.GetSection("TotalMemory").Value;
            Helper.Config.Used= Section.GetSection("UsedMemory").Value;
            Helper.Config.Avilable= Section.GetSection("AvilableMemory").Value;
            Helper.Config.PCName = Section.GetSection("PCName").Value;
            Helper.Config.Ipaddress = Section.GetSection("Ipaddress").Value;
            Helper.Config.logDrive = Section.GetSection("Drive").Value;
            // The separator comes from the running OS, not from configuration. WriteLog and
            // CreateDirectory build and split paths with it.
            Helper.Config.Seperator = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/" : "\\";
            Helper.Config.ServerFilePath = Section.GetSection("ServerFilePath").Value;
            Helper.Config.TotalCount= Section.GetSection("TotalCount").Value;
        }


    /// <summary>
    /// Shared mutable state that is written once at startup and then read by both worker threads
    /// without locking.
    /// </summary>
    public static class Config
    {
        public static IConfiguration Configuration { get; set; }
        public static string ConString { get; set; }
        public static string timeinterval { get; set; }
        public static string Killthreed { get; set; }
        public static string Spacethreed { get; set; }
        public static string Total { get; set; }
        public static string Used { get; set; }
        public static string Avilable { get; set; }
        public static string PCName { get; set; }
        public static string Ipaddress { get; set; }
        public static string logDrive { get; set; }
        public static string Seperator { get; set; }
        public static string ServerFilePath { get; set; }
            public static string TotalCount { get; set; }

    }
}
}
