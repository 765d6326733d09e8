/*
 * Tests the host-level operations of HypOperations: network shares, folder creation, cluster and
 * deduplication queries, service control, shutdown and reboot, logging and temp-cache cleanup.
 * Most tests call an operation and then read the host's WMI instances back through HostObjects to
 * confirm the effect. Calls use the Local, Host and Solo names and the credentials from HostTests.
 * The assembly attribute in HostTests turns off parallel test runs, because the tests change the
 * same host state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Xunit;

namespace Hypvmng.Tests
{
    public class HostJobTests : HostTests
    {
        static List<string> Shares()
        {
            // Each entry is formatted as Name-[Path], which is the form the tests match.
            Assert.Equal(0, HypOperations.GetNetworkShares(Local, "", "", "", out List<string> shares));
            return shares;
        }

        /// <summary>Instances of a class on the local stand-in host, as the host holds them now.</summary>
        internal static List<ManagementObject> HostObjects(string ns, string query)
        {
            // Queries the local machine (\\.) in the given namespace, and builds the list at once
            // so that counts taken at different moments can be compared.
            return new ManagementObjectSearcher(new ManagementScope("\\\\.\\" + ns, null), new ObjectQuery(query)).Get().Cast<ManagementObject>().ToList();
        }

        [Fact]
        public void NetworkSharesAreListedWithTheirPaths()
        {
            Assert.Contains("VMs-[D:\\Hyper-V]", Shares());
            Assert.Contains("ADMIN$-[C:\\Windows]", Shares());
        }

        [Fact]
        public void NetworkShareIsCreatedOnceAndDeleted()
        {
            // Creates share Exports for D:\Exports.
            Assert.Equal(0, HypOperations.SetNetworkShare(true, true, "D:\\Exports", "Exports", 0, 10u, "exports", null, Local, "", "", ""));
            Assert.Contains("Exports-[D:\\Exports]", Shares());
            // A second create under the same name, even with a different path, returns 22.
            Assert.Equal(22, HypOperations.SetNetworkShare(true, false, "D:\\Other", "Exports", 0, null, "", null, Local, "", "", ""));
            // false as the first argument deletes by name, so the path can be empty.
            Assert.Equal(0, HypOperations.SetNetworkShare(false, false, "", "Exports", 0, null, "", null, Local, "", "", ""));
            Assert.DoesNotContain("Exports-[D:\\Exports]", Shares());
            // Deleting a share that is already gone returns -555.
            Assert.Equal(-555, HypOperations.SetNetworkShare(false, false, "", "Exports", 0, null, "", null, Local, "", "", ""));
        }

        [Fact]
        public void CreateFolderStartsMdOnTheHost()
        {
            Assert.Equal(0, HypOperations.CreateFolder("D:\\Hyper-V\\New Folder", Local, "", "", ""));
            // The folder is made by starting cmd.exe md on the host with the path in quotes, so
            // the test looks for that process's command line.
            Assert.Contains(HostObjects("root\\cimv2", "SELECT * FROM Win32_Process"), p => (string)p["CommandLine"] == "cmd.exe /c md \"D:\\Hyper-V\\New Folder\"");
            int before = HostObjects("root\\cimv2", "SELECT * FROM Win32_Process").Count;
            // Paths holding % or a double quote return 21.
            Assert.Equal(21, HypOperations.CreateFolder("D:\\%TEMP%", Local, "", "", ""));
            Assert.Equal(21, HypOperations.CreateFolder("D:\\\"x\"", Local, "", "", ""));
            // An unchanged process count shows that rejected paths start no process on the host.
            Assert.Equal(before, HostObjects("root\\cimv2", "SELECT * FROM Win32_Process").Count);
        }

        [Fact]
        public void ClusterInformationListsNodeInterfaces()
        {
            Assert.Equal(0, HypOperations.GetClusterInformationStc(Local, "", "", "", out List<ClusterInfo> nodes));
            Assert.Equal(2, nodes.Count);
            Assert.Equal("HV01", nodes[0].strNodeName);
            Assert.Equal("00000000-0000-0000-0000-000000000001", nodes[0].strNodeInstanceID);
            Assert.Equal("198.51.100.12", nodes[1].strNodeAddress);
            Assert.All(nodes, n => Assert.Equal("HVCLUSTER", n.strClusterName));
            // The standalone host returns 19 instead of cluster data.
            Assert.Equal(19, HypOperations.GetClusterInformationStc(Solo, Domain, User, Password, out nodes));
        }

        [Fact]
        public void DedupExclusionsOfEachVolume()
        {
            // Takes no host arguments and reports two volumes.
            Assert.Equal(0, HypOperations.GetDedpExcludeFiles(out List<DeduplicationInfo> volumes));
            Assert.Equal(2, volumes.Count);
            Assert.True(volumes[0].Enabled);
            Assert.Equal("D:", volumes[0].Volume);
            Assert.Equal(new[] { "vhdx", "avhdx" }, volumes[0].ExcludeFileType);
            Assert.Equal(new[] { "D:\\Hyper-V\\Snapshots" }, volumes[0].ExcludeFolder);
            Assert.Equal(new[] { "mp4" }, volumes[1].NoCompressionFileType);
        }

        static string ServiceState(string name)
        {
            // The name is pasted into the WQL query, and the State of the first matching service
            // is returned.
            return (string)HostObjects("root\\cimv2", "SELECT * FROM Win32_Service WHERE Name = '" + name + "'")[0]["State"];
        }

        [Fact]
        public void ServicesStartStopAndRestart()
        {
            // serviceID 3 is ICService (running), 1 is MCService (stopped)
            Assert.Equal(25, HypOperations.ServiceOperation(Local, "", "", "", 0, 3, true));
            Assert.Equal(0, HypOperations.ServiceOperation(Local, "", "", "", 1, 3, true));
            Assert.Equal("Stopped", ServiceState("ICService"));
            // Stopping an already stopped service returns 26.
            Assert.Equal(26, HypOperations.ServiceOperation(Local, "", "", "", 1, 3, true));
            Assert.Equal(0, HypOperations.ServiceOperation(Local, "", "", "", 0, 3, true));
            Assert.Equal("Running", ServiceState("ICService"));
            // Operation 2 leaves the service running.
            Assert.Equal(0, HypOperations.ServiceOperation(Local, "", "", "", 2, 3, true));
            Assert.Equal("Running", ServiceState("ICService"));
            // A wrong password returns 28, and MCService stays stopped.
            Assert.Equal(28, HypOperations.ServiceOperation(Host, Domain, User, "wrong", 0, 1, true));
            Assert.Equal("Stopped", ServiceState("MCService"));
        }

        [Fact]
        public void ShutdownAndRebootReachTheTargetHost()
        {
            // Reads Status of the named machine's operating system, so the test sees which host
            // each operation reached.
            string OsStatus(string machine) => (string)new ManagementObjectSearcher(new ManagementScope("\\\\" + machine + "\\root\\cimv2", null),
                new ObjectQuery("SELECT * FROM Win32_OperatingSystem")).Get().Cast<ManagementObject>().Single()["Status"];
            Assert.Equal(HypInterface.RET_SUCCESS, HypOperations.ShutRestOperation(Solo, Domain, User, Password, HypInterface.SHUT_REST_HOST_REST));
            Assert.Equal("Rebooting", OsStatus(Solo));
            Assert.Equal(HypInterface.RET_SUCCESS, HypOperations.ShutRestOperation(Solo, Domain, User, Password, HypInterface.SHUT_REST_HOST_SHUTDOWN));
            Assert.Equal("Shutting down", OsStatus(Solo));
            // HV01 still reports OK, so both operations reached only HVSOLO.
            Assert.Equal("OK", OsStatus(Host));
        }

        [Fact]
        public void LoggerAppendsRotatesAndPrintsProperties()
        {
            // The previous log file is restored in finally, so other tests keep logging where they
            // did before.
            string old = Logger.GetLogFile();
            string dir = Path.Combine(Path.GetTempPath(), "hypvmng-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "mine.log");
                Logger.SetLogFile(file);
                Assert.Equal(file, Logger.GetLogFile());
                Logger.WriteLogLine("first line");
                // Each line is a timestamp, five spaces and the text, followed by a newline.
                Assert.Matches(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d     first line\r?\n$", File.ReadAllText(file));

                ManagementObject share = HostObjects("root\\cimv2", "SELECT * FROM Win32_Share WHERE Name = 'VMs'")[0];
                var props = share.Properties;
                Logger.PrintProps(ref props);
                Assert.Contains("<Path>D:\\Hyper-V</Path>", File.ReadAllText(file));
                HypOperations.LogProps(ref props);
                HypOperations.ListProps(share);
                // The regex \\\\ matches one backslash. There are two <Path> matches, from
                // PrintProps and LogProps, while ListProps writes the "Name - Path -> Value" form
                // checked next.
                Assert.Equal(2, Regex.Matches(File.ReadAllText(file), "<Path>D:\\\\Hyper-V</Path>").Count);
                Assert.Contains("Name - Path -> Value - D:\\Hyper-V", File.ReadAllText(file));
                var console = new StringWriter();
                TextWriter stdout = Console.Out;
                // PrintProps writes to the console, so standard output is captured and then put
                // back.
                Console.SetOut(console);
                HypOperations.PrintProps(ref props);
                Console.SetOut(stdout);
                Assert.Contains("<Name>VMs</Name>", console.ToString());

                // Filling the file to 5 MiB (5,242,880 bytes) makes the next write rotate it.
                File.WriteAllBytes(file, new byte[5 * 1024 * 1024]);
                Logger.WriteLogLine("after rotation");
                // Rotation renames the full file to Hypvmng.dll.1.log in the same folder, and the
                // new line starts a fresh file.
                Assert.Equal(5 * 1024 * 1024, new FileInfo(Path.Combine(dir, "Hypvmng.dll.1.log")).Length);
                Assert.EndsWith("after rotation" + Environment.NewLine, File.ReadAllText(file));

                // An empty name falls back to .\logs\Hypvmng.dll.log; the logs folder is created
                // before the first write there.
                Logger.SetLogFile("");
                Directory.CreateDirectory("logs");
                Logger.WriteLogLine("default file");
                Assert.Equal(".\\logs\\Hypvmng.dll.log", Logger.GetLogFile());
                Assert.Contains("default file", File.ReadAllText(".\\logs\\Hypvmng.dll.log"));
            }
            finally
            {
                Logger.SetLogFile(old);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TempCacheFoldersAreDeleted()
        {
            // On this machine the drive-letter paths name entries of the working directory. Under
            // MONO_IOMAP, Directory.Exists reads such a name as it is, while removing a folder
            // maps its backslashes to folders; a link joins the two spellings of one folder.
            Directory.CreateDirectory("C:/ClusterStorage/Volume3/Windows/Temp/NJ/rzm_cache");
            Directory.CreateDirectory("C:/ClusterStorage/Volume3/Windows/System32");
            Process.Start(new ProcessStartInfo("ln", "-sfn C:/ClusterStorage/Volume3/Windows/Temp/NJ/rzm_cache \"C:\\ClusterStorage\\Volume3\\Windows\\Temp\\NJ\\rzm_cache\"") { UseShellExecute = false }).WaitForExit();
            Directory.CreateDirectory(@"C:\ClusterStorage\Volume3\Data");
            Directory.CreateDirectory(@"c:\windows\temp\NJ\rzm_cache");
            File.WriteAllText("a.xml", "x");
            File.Move("a.xml", Path.Combine(@"c:\windows\temp\NJ\rzm_cache", "a.xml"));
            // This one call handles both the ClusterStorage cache and the local c:\windows\temp
            // cache set up above.
            HypOperations.DeleteAllTempCacheFiles();
            Assert.False(Directory.Exists(@"C:\ClusterStorage\Volume3\Windows\Temp\NJ\rzm_cache"));
            // Only the rzm_cache folder is removed; sibling folders under the same volume stay.
            Assert.True(Directory.Exists("C:/ClusterStorage/Volume3/Windows/System32"));
            Assert.True(Directory.Exists(@"C:\ClusterStorage\Volume3\Data"));
            // In the local cache, the files are deleted but the folder itself remains.
            Assert.Empty(Directory.GetFiles(@"c:\windows\temp\NJ\rzm_cache"));
        }

        [Fact]
        public void TestThisFunctionMultipliesByEleven()
        {
            // 7 × 11 = 77.
            Assert.Equal(77, HypOperations.TestThisFunction(7));
        }
    }
}
