/*
 * Plain data holders. MemoryDetails carries one disk snapshot that Worker fills and ExcuteDb
 * inserts, and drivesdetails carries one Windows drive's sizes.
 */
namespace Rallelor.TMS.ProcessKill.Service.Models
{
    public class MemoryDetails
    {
        /// <summary>
        /// On Windows these hold whole megabytes; on Linux they hold the command output divided by
        /// 1024.
        /// </summary>
        public double UsedSize { get; set; }
        public double AvailableSize { get; set; }
        public double TotalSize { get; set; }
        public string Descriptiondetails { get; set; }

        public string type { get; set; }

        public string datetime { get; set; }

        public string remark { get; set; }
        public string operatingSystem { get;set ; }

        public string ipaddress { get; set; }
    }

    /// <summary>
    /// Sizes in megabytes, filled only by DriveSpaceWindow for ready drives.
    /// </summary>
    public class drivesdetails
    {
        public string drivename { get; set; }
        public double driveTotalsize { get; set; }
        public double driveAvailableSize { get; set; }
        public double driveUsedSize { get; set; }
    }
}
