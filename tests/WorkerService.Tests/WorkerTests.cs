/*
 * Integration tests for the Worker jobs, run against a live MariaDB "crims" schema and real temp
 * folders. Each test gets its own drive folder holding a ServerFiles subfolder. Load rebuilds the
 * shared Helper.Helper.Config from appsettings.json plus those paths and any overrides, then calls
 * SetVariableValue. The tests call Worker methods directly, or start the full host once, and then
 * check log text read back from .txt files under the drive and rows queried from harkdiskdetails.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Helper.Config is static and shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rallelor.TMS.Crims.WorkerService.Tests
{
    /// <summary>
    /// One test a job, against the MariaDB server and the schema that .ci/run sets up. Each test has its
    /// own absolute log Drive and server folder, both under a fresh temp folder.
    /// </summary>
    public class WorkerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a unique temp folder,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string drive = Directory.CreateTempSubdirectory("crims").FullName;
        private readonly string serverFiles;
        private readonly Worker worker = new Worker(NullLogger<Worker>.Instance);

        public WorkerTests()
        {
            serverFiles = Directory.CreateDirectory(Path.Combine(drive, "ServerFiles")).FullName;
            Load();
        }

        public void Dispose() => Directory.Delete(drive, true);

        /// <summary>
        /// Loads appsettings.json as the program does, with this test's folders and the given AppSetting values on top.
        /// </summary>
        private void Load(params (string Key, string Value)[] settings)
        {
            // The drive and server folder keys go in first, so a caller's settings can override
            // them, since a repeated key replaces the earlier value.
            var values = new Dictionary<string, string>
            {
                ["AppSetting:Drive"] = drive,
                ["AppSetting:ServerFilePath"] = serverFiles,
            };
            foreach (var (key, value) in settings)
            {
                values["AppSetting:" + key] = value;
            }
            // The in-memory collection is added after the JSON file, so its values win over
            // appsettings.json.
            Helper.Helper.Config.Configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .AddInMemoryCollection(values)
                .Build();
            // Runs after Configuration is replaced, so values such as Config.ServerFilePath
            // reflect this test's settings.
            Helper.Helper.SetVariableValue();
        }

        /// <summary>
        /// Reads every .txt under the drive, so assertions hold whichever dated or hourly log file
        /// was written.
        /// </summary>
        private string Log() =>
            string.Concat(Directory.GetFiles(drive, "*.txt", SearchOption.AllDirectories).Select(File.ReadAllText));

        private string OldFile()
        {
            string path = Path.Combine(serverFiles, "old.txt");
            File.WriteAllText(path, "");
            // Backdating by two hours puts the file past the one-hour age that DeleteServerFile
            // removes, while a file written now stays under it.
            File.SetCreationTime(path, DateTime.Now.AddHours(-2));
            return path;
        }

        /// <summary>
        /// Opens an unpooled connection as the configured account on the given database.
        /// </summary>
        private static MySqlConnection Open(string database)
        {
            // With pooling off, each connection is its own server session with its own
            // ServerThread, and disposing it really closes that session.
            var builder = new MySqlConnectionStringBuilder(Helper.Helper.Config.ConString) { Database = database, Pooling = false };
            var connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        private static string Query(string sql, string value)
        {
            using var connection = Open("crims");
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@value", value);
            return Convert.ToString(command.ExecuteScalar());
        }

        [Fact]
        public async Task Start_RunsAFirstPassOfBothLoops()
        {
            using var idle = Open("crims");
            string old = OldFile();
            // Lets the idle session sit asleep for over a second before the host starts its first
            // pass.
            Thread.Sleep(1100);
            using IHost host = Program.CreateHostBuilder(new[]
            {
                "--AppSetting:Drive=" + drive, "--AppSetting:ServerFilePath=" + serverFiles,
                "--AppSetting:timeinterval=1", "--AppSetting:Killthread=60", "--AppSetting:Spacethread=60",
            }).Build();
            await host.StartAsync();
            // Polls every 100 ms for at most 300 rounds, about 30 seconds, until both the kill
            // event and a drive-space entry have been logged.
            for (int i = 0; i < 300 && !(Log().Contains("Event Killed " + idle.ServerThread) && Log().Contains("HHD Memory")); i++)
            {
                await Task.Delay(100);
            }
            await host.StopAsync();

            // Shows that command-line arguments given to CreateHostBuilder reach the shared
            // configuration.
            Assert.Equal(serverFiles, Helper.Helper.Config.ServerFilePath);
            Assert.False(File.Exists(old));
            Assert.Contains("Event Killed " + idle.ServerThread, Log());
            Assert.Contains("Ipaddress", Log());
        }

        [Fact]
        public void KillSleepingConnections_KillsOnlyLongIdleSessionsOnItsDatabase()
        {
            using var sleeping = Open("crims");
            using var otherDatabase = Open("information_schema");
            // After 2.1 seconds the first two sessions have idled past the 2-second limit, while
            // the session opened afterwards has not.
            Thread.Sleep(2100);
            using var fresh = Open("crims");

            // The check is at least one, not exactly one, because any other long-idle session on
            // crims may be killed too.
            Assert.True(worker.KillSleepingConnections(2) >= 1);

            Assert.Contains("Event Killed " + sleeping.ServerThread, Log());
            // A killed session fails on its next command, while the information_schema and fresh
            // sessions still answer.
            Assert.Throws<MySqlException>(() => new MySqlCommand("select 1", sleeping).ExecuteScalar());
            Assert.Equal(1, Convert.ToInt32(new MySqlCommand("select 1", otherDatabase).ExecuteScalar()));
            Assert.Equal(1, Convert.ToInt32(new MySqlCommand("select 1", fresh).ExecuteScalar()));
        }

        [Fact]
        public void DeleteServerFile_DeletesFilesOlderThanAnHour()
        {
            string old = OldFile();
            string fresh = Path.Combine(serverFiles, "fresh.txt");
            File.WriteAllText(fresh, "");

            worker.DeleteServerFile(Helper.Helper.Config.ServerFilePath);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            Assert.Contains("File Deletedold.txt, Status=Success", Log());

            // A missing folder is logged as an error instead of throwing.
            worker.DeleteServerFile(Path.Combine(drive, "missing"));
            Assert.Contains("Error while delete the server file", Log());
        }

        [Fact]
        public void CheckDriveSpaceInLinux_InsertsTheSumsOfTheCountedLines()
        {
            string name = "linux-" + Guid.NewGuid().ToString("N");
            // TotalCount 2 means only the first two lines of each list are summed:
            // 10240+20480=30720, 1024+2048=3072 and 9216+18432=27648, which the expected row and
            // log show as 30, 3 and 27.
            Load(("TotalCount", "printf 2"), ("TotalMemory", "printf '10240\\n20480\\n40960\\n'"),
                ("UsedMemory", "printf '1024\\n2048\\n4096\\n'"), ("AvilableMemory", "printf '9216\\n18432\\n36864\\n'"),
                ("PCName", "printf " + name), ("Ipaddress", "printf 'ip-test\\n'"));
            worker.CheckDriveSpaceInLinux();
            Assert.Equal("Server,3,27,Linux,ip-test", Query(
                "select concat_ws(',', Type, UsedSpace, AvailabeSpace, OS, IPAddress) from harkdiskdetails where Description = @value", name));
            Assert.Contains("Total Memory- 30,", Log());

            // A non-numeric count makes the pass fail, and the distinct PCName means the
            // zero-count check sees only this call.
            Load(("TotalCount", "printf x"), ("PCName", "printf " + name + "-bad"));
            worker.CheckDriveSpaceInLinux();
            Assert.Equal("0", Query("select count(*) from harkdiskdetails where Description = @value", name + "-bad"));
            Assert.Contains("Caused Exception While Memory Details", Log());
        }

        [Fact]
        public void DriveSpaceWindow_InsertsAWindowRow()
        {
            const string count = "select count(*) from harkdiskdetails where OS = 'Window' and Description = @value";
            // The database keeps rows between runs, so the test compares against the count taken
            // beforehand.
            int before = Convert.ToInt32(Query(count, Environment.MachineName));

            worker.DriveSpaceWindow();

            Assert.Equal(before + 1, Convert.ToInt32(Query(count, Environment.MachineName)));
            Assert.Contains(" HHD Memory- /", Log());
        }

        [Fact]
        public void WriteLog_AppendsToTheHourlyFileOfTheDay()
        {
            DateTime now = DateTime.Now;
            Worker.WriteLog("a message", false, 0);
            // The log lives at KillCommandServiceLog, then the date, then the hour of day as the
            // file name.
            string file = Path.Combine(drive, "KillCommandServiceLog", now.ToString("yyyy-MM-dd"), now.Hour + ".txt");
            // A false status flag is written as Status=Failed, after a millisecond timestamp.
            Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} \| a message, Status=Failed", File.ReadAllText(file));
        }
    }
}
