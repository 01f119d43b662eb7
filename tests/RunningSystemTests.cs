/*
 * Tests the live-system path. Here the partition is marked as the running one, so the manager
 * reads the host registry through Microsoft.Win32 instead of the hive files. The constructor
 * writes empty SOFTWARE and SYSTEM hives so the folder has the layout and source paths the manager
 * expects, then fills HKLM and HKCU keys. Dispose drops the cached manager and deletes those keys.
 * xUnit creates a new instance for each test, so every test runs between one setup and one
 * cleanup.
 */
using System;
using System.IO;
using System.Linq;
using DORREVEX.DF.Domain;
using Microsoft.Win32;
using Xunit;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// The running system: Mono's registry, filled by the test, with the hive files in the folder
    /// for the source paths.
    /// </summary>
    public class RunningSystemTests : IDisposable
    {
        /// <summary>
        /// Used by both setup and Dispose, so the same CurrentVersion branch that is written is
        /// also deleted.
        /// </summary>
        private const string Version = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string RunMru = @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU";
        private readonly Partition _Partition;

        public RunningSystemTests()
        {
            var folder = Hives.Folder("Running");
            // Empty hive files give the partition a SYSTEM hive to find, and give the manager the
            // file paths it reports in SourceFilePaths.
            Hives.Write(Path.Combine(folder, "Windows", "System32", "config", "SOFTWARE"), "");
            Hives.Write(Path.Combine(folder, "Windows", "System32", "config", "SYSTEM"), "");
            _Partition = Hives.Partition(folder, EnumOSType.Windows10, true);

            using (var key = Registry.LocalMachine.CreateSubKey(Version))
            {
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("CurrentVersion", "6.3");
                key.SetValue("EditionID", "Professional");
                // Written as a DWORD count of seconds; the operating system test expects it back
                // as 2011-01-09 20:30:56.
                key.SetValue("InstallDate", 1294605056, RegistryValueKind.DWord);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(Version + @"\ProfileList\S-1-5-21-1004336348-1177238915-682003330-1001"))
                key.SetValue("ProfileImagePath", @"C:\Users\bob");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Control\ComputerName\ComputerName"))
                key.SetValue("ComputerName", "LIVE-PC");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Control\Windows"))
                key.SetValue("ShutdownTime", BitConverter.GetBytes(130775904000000000), RegistryValueKind.Binary);
            // This value lives under CurrentControlSet rather than ControlSet001; AMD64 is
            // expected to give OSType "64".
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                key.SetValue("PROCESSOR_ARCHITECTURE", "AMD64");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\services\Spooler"))
            {
                key.SetValue("Start", 2, RegistryValueKind.DWord);
                key.SetValue("DisplayName", "Print Spooler");
                key.SetValue("ImagePath", @"C:\Windows\System32\spoolsv.exe");
            }
            // The RunMRU entry "a" holds the command with a trailing \1, and MRUList orders the
            // letters; the reported CmdText has that suffix removed.
            using (var key = Registry.CurrentUser.CreateSubKey(RunMru))
            {
                key.SetValue("a", @"notepad\1");
                key.SetValue("MRUList", "a");
            }
        }

        /// <summary>
        /// Removing the cached manager first makes the next test's GetRegistryObj build a new one
        /// over the freshly written keys. Passing false to DeleteSubKeyTree skips keys that are
        /// already gone.
        /// </summary>
        public void Dispose()
        {
            RegistryServices.RemoveRegeditObj(_Partition);
            Registry.LocalMachine.DeleteSubKeyTree(Version, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\ControlSet001", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet", false);
            Registry.CurrentUser.DeleteSubKeyTree(RunMru, false);
        }

        [Fact]
        public void OperatingSystemInfoComesFromTheRegistry()
        {
            var info = RegistryServices.GetRegistryObj(_Partition).GetOperaSystemInfo();
            Assert.Equal("Windows 10 Pro", info.ProductName);
            Assert.Equal(new DateTime(2011, 1, 9, 20, 30, 56), info.InstallDate);
            Assert.Equal("LIVE-PC", info.ComputerName);
            Assert.Equal(DateTime.FromFileTime(130775904000000000), info.LastShutDownTime);
            Assert.Equal("64", info.OSType);
            Assert.Contains(info.SourceFilePaths, p => p.EndsWith("SYSTEM"));
        }

        [Fact]
        public void ServicesProfilesAndRunCommands()
        {
            var manager = RegistryServices.GetRegistryObj(_Partition);
            // Spooler is the only service under ControlSet001\services, so exactly one service is
            // reported, with its Start value as text.
            var service = Assert.Single(manager.GetServicesInfo());
            Assert.Equal("Print Spooler", service.ServiceName);
            Assert.Equal("2", service.StartType);
            Assert.Equal(@"C:\Windows\System32\spoolsv.exe", service.ServicePath);

            var user = Assert.Single(manager.GetUserPathInfo());
            Assert.Equal("bob", user.UserName);

            // The HKCU entry is credited to the single user found in ProfileList.
            var command = Assert.Single(manager.GetRunCmdInfo());
            Assert.Equal("notepad", command.CmdText);
            Assert.Equal("bob", command.UserName);
        }

        [Fact]
        public void QueryReadsAKeyOrItsBranch()
        {
            var manager = RegistryServices.GetRegistryObj(_Partition);
            // With true as the third argument, Query returns the key's whole branch as a flat list
            // of full key paths. Without it, Query returns only the key itself, whose single node
            // here holds no values.
            const string key = @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Control";
            // Mono's registry gives subkey names in lower case.
            var branch = manager.Query(key, "", true).NodeCollection.Select(n => n.Key.ToLower()).ToList();
            Assert.Contains((key + @"\ComputerName\ComputerName").ToLower(), branch);
            Assert.Contains((key + @"\Windows").ToLower(), branch);
            Assert.Empty(manager.Query(key).NodeCollection.Single().ItemCollection);
        }

        [Fact]
        public void FastTreeExportsTheRegistryThroughReg()
        {
            // For the running system the fast tree is built from a reg export of the live
            // registry, so node names are compared in lower case here too.
            var tree = RegistryServices.GetFastRegeditTree(_Partition, new Notify()).BuildRegeditTree();
            var machine = tree.Nodes.Single(n => n.NodeText == "HKEY_LOCAL_MACHINE");
            // Walks down one level per name, and each Single requires exactly one matching child.
            var computer = new[] { "system", "controlset001", "control", "computername", "computername" }
                .Aggregate(machine, (node, name) => node.Nodes.Single(n => n.NodeText.ToLower() == name));
            Assert.Equal("LIVE-PC", computer.Nodes.OfType<RegTreeNode>().Single(v => v.Key == "ComputerName").Value);
            var user = tree.Nodes.Single(n => n.NodeText == "HKEY_CURRENT_USER");
            Assert.Contains(user.Nodes, n => n.NodeText.ToLower() == "software");
        }
    }
}
