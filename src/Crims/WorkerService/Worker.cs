/*
 * Runs two endless background loops inside a hosted service. One loop lists the MySQL server's
 * connections and kills those that have sat in the Sleep state on the configured database past a
 * threshold, then waits Killthread minutes. The other deletes files older than an hour from
 * ServerFilePath, gathers disk totals (DriveInfo on Windows, configured bash commands on Linux),
 * inserts them as a row into harkdiskdetails, then waits Spacethread minutes. Both depend on
 * SetVariableValue having filled Helper.Config, and both write through WriteLog's locked hourly
 * file log, which swallows its own errors.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using Rallelor.TMS.Crims.WorkerService.Helper;
using Rallelor.TMS.ProcessKill.Service.Models;

using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace Rallelor.TMS.Crims.WorkerService
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// Static so that every caller of the static WriteLog, including both loop threads, shares
        /// the same lock.
        /// </summary>
        private static readonly object LogLock = new object();
        
        /// <summary>
        /// To intiliazse the condtructor
        /// </summary>
        /// <param name="logger"></param>
        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        
        /// <summary>
        /// ExecuteAsync
        /// Create/start thandles 
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Must run before the threads start, because both loops parse their intervals and
            // settings from Helper.Config.
            Helper.Helper.SetVariableValue();
            // These are plain threads rather than awaited tasks, so ExecuteAsync returns right
            // after starting them. IsBackground lets the process exit without waiting for their
            // endless loops.
            Thread thread = new Thread(SleepProcess);
            thread.IsBackground = true;
            thread.Start();

            Thread memorythread = new Thread(Configuresystem);
            memorythread.IsBackground = true;
            memorythread.Start();

        }

        /// <summary>
        /// Execute server file configuration and harkddisk detail  
        /// </summary>
        public void Configuresystem()
        {
             // Read once, so the wait between passes is fixed at startup. The value is in minutes;
             // for example, 30 gives one pass every half hour.
             int tempSpaceThreadDuration = Convert.ToInt32(Helper.Helper.Config.Spacethreed);
            while (true)
            {

                
                // Catching here keeps the loop alive: a failed pass is logged and tried again
                // after the next sleep.
                try
                {
                    DeleteServerFile(Helper.Helper.Config.ServerFilePath);

                    // The two checks are independent, so on an OS that is neither, only the file
                    // cleanup runs.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        CheckDriveSpaceInLinux();
                    }
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        DriveSpaceWindow();
                    }


                }
                catch (Exception ex)
                {
                    WriteLog("Exception Found while excute " + ex, false, 0);
                }

                // Every x Min
                Thread.Sleep(TimeSpan.FromMinutes(tempSpaceThreadDuration));
            }

        }

        /// <summary>
        /// Sleep the process by given minutes
        /// </summary>
        public void SleepProcess()
        {
            // Read once at startup, like the space interval; it is the number of minutes between
            // kill passes.
            int tempKillThreadDuration = Convert.ToInt32(Helper.Helper.Config.Killthreed);
            // loop in background
            while (true)
            {
                //convert string to int32 using convert method
                var tempTimeInterval = Convert.ToInt32(Helper.Helper.Config.timeinterval);
                //Kill ProcessThread 
                KillSleepingConnections(tempTimeInterval);




                // Thread wait time 
                Thread.Sleep(TimeSpan.FromMinutes(tempKillThreadDuration));
            }
            

        }

        /// <summary>
        /// Delete the Server File Folder
        /// </summary>
        public void DeleteServerFile(string path)
        {
            try
            {
                // path stores the path of the folder whose files
                // are deleted after certain time
                string[] files = Directory.GetFiles(path);


                // Only top-level files of the folder are checked, and subfolders are left alone.
                // Any exception ends the rest of this pass through the catch below.
                foreach (string filename in files)
                {
                    // Create an object of class FileInfo of System.IO namespace for
                    // getting details like Name, Date created etc for the particular file
                    FileInfo fileinfo = new FileInfo(filename);

                    // CreationTime is property
                    // of FileInfo class which tells the date time of creation of the file
                    DateTime createtime = fileinfo.CreationTime;


                    // The cutoff is recomputed for each file from the local clock. A file created
                    // one hour ago or earlier is deleted: at 10:30, a file from 09:30 goes and one
                    // from 09:31 stays.
                    DateTime res = DateTime.Now.AddHours(-1);


                    // Compares Datetime
                    // if file was uploaded or created before 
                    // the given datetime then delete
                    if (createtime <= res)
                    {
                        // storing name of file in variable
                        var FileName = fileinfo.Name;

                        File.Delete(Path.Combine(path, FileName));

                        WriteLog("File Deleted" + FileName, true, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Error while delete the server file" + ex, false, 0);
            }


        }


        /// <summary>
        /// Kill process by database command
        /// </summary>
        /// <param name="iMinSecondsToExpire"></param>
        /// <returns></returns>
        public int KillSleepingConnections(int iMinSecondsToExpire)
        {
            // Returns every connection this account may see, with Id, Command, Time (seconds spent
            // in the current state), db and Host columns.
            var showlist = "show processlist";
            var sleepingIds = new ArrayList();
            var sleepingIdsAndDbs = new ArrayList();


            /// Create connection from application.json setting.
            MySqlConnection conn =
                new MySqlConnection(Helper.Helper.Config.ConString);
            MySqlCommand cmd =
                new MySqlCommand(showlist, conn);
            MySqlDataReader read = null;


            // Taken from the connection string before Open, so only connections on the same
            // default schema are candidates.
            string currentDb = conn.Database;

            try
            {
                conn.Open();
                read = cmd.ExecuteReader();
                while (read.Read())
                {
                    int id = Convert.ToInt32(read["Id"].ToString());
                    string command = read["Command"].ToString();

                    int expiration = Convert.ToInt32(read["Time"].ToString()
                        );
                    // A NULL db reads as DBNull, whose ToString is empty, so such rows match only
                    // when the connection string names no database.
                    string Database = read["db"].ToString();

                    string host = read["Host"].ToString();
                    // Example: with a threshold of 300, a row with Id 42, Command Sleep and Time
                    // 600 on the same db is selected. The row for this connection shows Command
                    // Query and is not picked.
                    if ((command == "Sleep") && (expiration >= iMinSecondsToExpire)
                        && (id > 0) && (Database == currentDb))
                    {
                        sleepingIds.Add(id);
                        sleepingIdsAndDbs.Add(Database + "/" + expiration.ToString()
                            + "/" + command + "/" +
                            host.Split(":")[0]);




                    }
                }
                // The reader must be closed before the same connection can run the kill commands,
                // because MySQL allows only one open reader per connection.
                read.Close();
                // Reuses cmd with new text. If one kill throws, for example because that
                // connection already ended, control jumps to the catch and the remaining ids are
                // skipped.
                foreach (int sleepingId in sleepingIds)
                {
                    showlist = "kill " + sleepingId.ToString();
                    cmd.CommandText = showlist;
                    cmd.ExecuteNonQuery();
                    WriteLog("Event Killed " + sleepingId.ToString(), true, 0);
                }

            }
            catch (Exception ex)
            {
                WriteLog("The Exception Caused in kill Process:" + ex, false, 0);
            }
            finally
            {
                // This cleanup also covers an exception thrown while reading or killing.
                if ((read != null) && (!read.IsClosed))
                {
                    read.Close();
                }
                if ((conn != null) && (conn.State == System.Data.ConnectionState.Open))
                {
                    conn.Close();
                }


            }


            // Counts every selected id, whether or not its kill ran. SleepProcess ignores this
            // result.
            return sleepingIds.Count;

        }

        #region On Dirve Exceess


        
        /// <summary>
        /// Check Drive space in Window
        /// </summary>
        /// <returns></returns>
        public int DriveSpaceWindow()
        {


            // Accumulates the machine-wide totals across every ready drive.
            MemoryDetails mem = new MemoryDetails();
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();

                // Local function that appends "name used/total" in GB to remark and adds the MB
                // figures to the totals; Convert.ToInt32 rounds each figure to a whole number.
                void assign(drivesdetails dataDrive)
                {
                    mem.remark += dataDrive.drivename
                                 + Math.Round(dataDrive.driveUsedSize / 1024, 2) +
                                 "/" + Math.Round(dataDrive.driveTotalsize / 1024, 2) + ",";

                    mem.TotalSize += Convert.ToInt32(dataDrive.driveTotalsize);
                    mem.AvailableSize += Convert.ToInt32(dataDrive.driveAvailableSize);
                    mem.UsedSize += Convert.ToInt32(dataDrive.driveUsedSize);


                }

                foreach (var drive in drives)
                {

                    drivesdetails driveDetials = new drivesdetails();
                    // Drives that are not ready, such as an empty removable drive, are skipped
                    // entirely.
                    if (drive.IsReady)
                    {
                        // Bytes divided by 1048576 (1024 × 1024) give megabytes. A 256 GB drive
                        // with 100 GB free gives total 262144, free 102400 and used 159744, and
                        // adds C:\156/256, to remark.
                        driveDetials.driveUsedSize = Math.Round((drive.TotalSize - drive.TotalFreeSpace) / 1048576.00, 2);
                        driveDetials.driveTotalsize = Math.Round(drive.TotalSize / 1048576.00, 2);
                        driveDetials.driveAvailableSize = Math.Round(drive.TotalFreeSpace / 1048576.00, 2);
                        driveDetials.drivename = drive.Name;
                        assign(driveDetials);

                    }


                }

                var HostName = System.Net.Dns.GetHostName();
                var Entry = System.Net.Dns.GetHostByName(HostName);
                // An empty address list makes the index below -1. That throws into the catch, so
                // no row is stored for this pass.
                var ipArr = Entry.AddressList;
                mem.Descriptiondetails = System.Environment.MachineName;
                // Takes the second address the host name resolves to, or the only one.
                mem.ipaddress = ipArr[Math.Min(1, ipArr.Length - 1)].ToString();
                mem.type = "Server";
                mem.operatingSystem = "Window";
                // Sortable local time as text, stored through a string parameter.
                mem.datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                WriteLog(" HHD Memory- "+ mem.remark+", IPAddress "+ mem.ipaddress+",", true, 0);
                // The log line is written before the insert, so a logged snapshot may still fail
                // to reach the database.
                ExcuteDb(mem);
            }
            catch (Exception ex)
            {
                WriteLog(" Caused Exception While Memory Details- " + ex, false, 0);
            }




            // Always 0, and Configuresystem ignores it.
            return 0;



        }


        /// <summary>
        /// Check Drive space in Linux
        /// </summary>
        public void CheckDriveSpaceInLinux()
        {
            MemoryDetails mem = new MemoryDetails();


            try
            {

                // Runs a configured command through bash -c and returns its whole standard output.
                // The command is wrapped in double quotes, so the configured text must not contain
                // an unescaped double quote of its own.
                string runCommand(string Command)
                {
                    string result = "";
                    using Process process = new Process()
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"" + Command + "\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true,

                        }

                    };

                    process.Start();
                    // Output is read to the end before WaitForExit, so a child process that fills
                    // the pipe cannot stall the wait.
                    result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return result;
                }


                // Each of these settings is a shell command. TotalCount prints how many entries to
                // read, and Total, Used and Avilable each print one number per line in matching
                // order.
                string count = runCommand(Helper.Helper.Config.TotalCount);
                string totalsize = runCommand(Helper.Helper.Config.Total);
                string used = runCommand(Helper.Helper.Config.Used);
                string availablesize = runCommand(Helper.Helper.Config.Avilable);
                string pcName=runCommand(Helper.Helper.Config.PCName);
                string ipaddress = runCommand(Helper.Helper.Config.Ipaddress);
                // Line i of each output is parsed with the current culture and divided once by
                // 1024 through checkstatus. For example, a count of 2 with totals 1048576 and
                // 2097152 gives 3072. Surrounding whitespace such as a trailing newline parses
                // fine, but fewer lines than the count throws and nothing is stored.
                for (int i = 0; i < Convert.ToInt32(count); i++)
                {
                    mem.TotalSize += checkstatus(Convert.ToDecimal(totalsize.Split("\n")[i]));
                    mem.AvailableSize += checkstatus(Convert.ToDecimal(availablesize.Split("\n")[i]));
                    mem.UsedSize += checkstatus(Convert.ToDecimal(used.Split("\n")[i]));

                }
                // Trim drops the trailing newline that the commands print.
                mem.Descriptiondetails = pcName.Trim();
                mem.type = "Server";
                mem.operatingSystem = "Linux";
                mem.ipaddress = ipaddress.Trim();
                mem.datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // remark is never set on this path, so ExcuteDb stores an empty string for it.
                ExcuteDb(mem);

                WriteLog(" HHD Memory Total Memory- "+ mem.TotalSize + ", Used Memory- "+mem.UsedSize+" , Avialable Memory- "+mem.AvailableSize+", Ipaddress"+ mem.ipaddress+",", true, 0);


            }
            catch (Exception ex)
            {
                WriteLog(" Caused Exception While Memory Details- "+ex, false, 0);
            }


        }



        /// <summary>
        /// Log details in the given drive
        /// </summary>
        /// <param name="message"></param>
        /// <param name="IsSuccess"></param>
        /// <param name="OpertionType"></param>
        public static void WriteLog(string message, bool IsSuccess = true, int OpertionType = 0)
        {
            // One writer at a time, so the two worker threads neither truncate nor overwrite each other's lines.
            lock (LogLock)
            try
            {
                // Everything here runs inside the lock and an empty catch, so a logging failure is
                // dropped silently and never reaches the caller.
                string actionName = "";
                // Only operation type 0 names a folder. Any other value leaves that path segment
                // empty.
                if (OpertionType == 0)
                {
                    actionName = "KillCommandServiceLog";

                }
                //Add Config / get configration from json.
                string CreateDirctoryWithDate = (Helper.Helper.Config.logDrive == null ? "D:\\\\" : Helper.Helper.Config.logDrive) + Helper.Helper.Config.Seperator + actionName + Helper.Helper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
                // The folder is Drive, then KillCommandServiceLog, then the yyyy-MM-dd date,
                // joined with the OS separator; when Drive is unset, a fixed Windows drive path is
                // used instead. CreateDirectory builds it one level at a time.
                if (!Directory.Exists(CreateDirctoryWithDate))
                {
                    CreateDirectory(CreateDirctoryWithDate);
                }

                // One file per hour, named by the unpadded hour, such as 9.txt or 14.txt.
                string filePath = CreateDirctoryWithDate + Helper.Helper.Config.Seperator +DateTime.Now.Hour.ToString() + ".txt";
                if (!File.Exists(filePath))
                {
                    using (File.Create(filePath))
                    {

                    }
                }

                // FileShare.ReadWrite lets outside readers open the file while it is written.
                using (FileStream file = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Each entry starts with a line break, followed by HH:mm:ss.fff, the message,
                    // and Success or Failed taken from IsSuccess.
                    StreamWriter LogFileWriter = new StreamWriter(file);
                    LogFileWriter.Write(Environment.NewLine);
                    LogFileWriter.Write(DateTime.Now.ToString("HH:mm:ss.fff"));
                    LogFileWriter.Write(" | " + message + ", Status=" + (IsSuccess ? "Success" : "Failed"));
                    LogFileWriter.Flush();
                    LogFileWriter.Close();
                }



            }
            catch (Exception ex)
            { }

        }

        /// <summary>
        /// Create the directory in the given 
        /// </summary>
        /// <param name="Path"></param>
        public static void CreateDirectory(string Path)
        {
            // create directory with given path
            try
            {
                // Splits the path on the OS separator and creates each prefix in turn. On Linux,
                // /var/log/x gives an empty first segment, whose create attempt fails in the inner
                // catch, and then /var, /var/log and /var/log/x.
                string[] folders = Path.Split(Helper.Helper.Config.Seperator);

                if (folders.Length > 0)
                {
                    // null until the first segment; an absolute path's first segment is empty,
                    // so the next one is joined to the root.
                    string currentPath = null;
                    foreach (string folder in folders)
                    {
                        // Each level has its own catch, so a level that cannot be created, such as
                        // a drive root, does not stop the deeper levels.
                        try
                        {
                            currentPath = currentPath != null ? (currentPath + Helper.Helper.Config.Seperator + folder) : folder;
                            if (!Directory.Exists(currentPath))
                            {
                                Directory.CreateDirectory(currentPath);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }


        
        /// <summary>
        /// Excute Sql Query based on given command
        /// </summary>
        /// <param name="details"></param>
        public void ExcuteDb(MemoryDetails details)
        {
            // Parameterised insert of one snapshot row. TotalSize is not among the columns.
            string query = "insert into harkdiskdetails(Type,Description,IPAddress,UsedSpace,AvailabeSpace,OS,Remarks,Datetime)values("
                   + "@Type,@Description,@IPAddress,@UsedSpace,@AvailabeSpace,@OS,@Remarks,@Datetime); "
                + " ";

            try
            {

                using (MySqlConnection connection = new MySqlConnection(Helper.Helper.Config.ConString))
                {
                    connection.Open();
                    MySqlCommand command = connection.CreateCommand();
                    // The single insert runs in an explicit transaction, which is committed only
                    // after ExecuteNonQuery succeeds.
                    MySqlTransaction transaction = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = transaction;
                    try
                    {
                        command.CommandText = query;
                        command.Parameters.AddWithValue("@Type", details.type ?? string.Empty);
                        command.Parameters.AddWithValue("@Description", details.Descriptiondetails ?? string.Empty);
                        command.Parameters.AddWithValue("@IPAddress", details.ipaddress ?? string.Empty);
                        // Numbers are sent as text formatted with the current culture.
                        command.Parameters.AddWithValue("@UsedSpace", details.UsedSize.ToString());
                        command.Parameters.AddWithValue("@AvailabeSpace", details.AvailableSize.ToString());
                        command.Parameters.AddWithValue("@OS", details.operatingSystem ?? string.Empty);
                        command.Parameters.AddWithValue("@Remarks", details.remark ?? string.Empty);
                        command.Parameters.AddWithValue("@Datetime", details.datetime ?? string.Empty);
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rolls back, logs, then rethrows so the outer catch logs the same failure
                        // again. No exception leaves ExcuteDb.
                        transaction.Rollback();
                        WriteLog(" Caused Exception While Excute Query- " + e, false, 0);
                        throw e;
                    }
                }
            }
            catch (Exception e)
            {
                // Also catches failures of Open itself, such as an unreachable server.
                WriteLog(" Caused Exception While Connection- " + e, false, 0);
                WriteLog(e.ToString(), false, 0);
            }


        }


        /// <summary>
        /// Converte bytes value in to GB
        /// </summary>
        /// <param name="value"></param>
        /// <param name="repeat"></param>
        /// <returns></returns>
        private static double calculateInGB(decimal value, int repeat = 1)
        {
            // Divides by 1024 repeat times and rounds to two decimals. For example, 1536 with
            // repeat 1 gives 1.5, and 1073741824 with repeat 3 gives 1.
            double val = Convert.ToDouble(value);
            for (int i = 1; i <= repeat; i++)
            {
                val /= 1024;
            }

            return Math.Round(val, 2);
        }


        
        /// <summary>
        /// Computing value to convert byte to GB
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static double checkstatus(decimal value)
        {
            double result = 0;
            // Either branch divides once by 1024, so 512 gives 0.5 and 2048 gives 2.
            if (value >= 1024)
            {
                result = calculateInGB(value, 1);
            }
            else
            {
                result = calculateInGB(value, 1);
            }

            return result;
        }

        #endregion On drive Exceess

    }




}
