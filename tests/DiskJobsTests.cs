/*
 * Runs the trace jobs of a RegeditManager against the shared Windows 7 fixture and checks the
 * records they return. Many tests assert a single result where the fixture holds a second entry
 * the job must skip. Each test builds its manager from the fixture's Partition. The last test also
 * drives a Regedit cache directly, checking that a cache built over a wider branch answers queries
 * for keys inside it.
 */
using System;
using System.IO;
using System.Linq;
using DORREVEX.DF.Domain;
using Xunit;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// xUnit builds one DiskFixture for every class in the "disk" collection, so the hives are
    /// written once. Fixtures.cs turns off parallel runs, so tests sharing the folder never run at
    /// the same time.
    /// </summary>
    [CollectionDefinition("disk")]
    public class DiskCollection : ICollectionFixture<DiskFixture>
    {
    }

    /// <summary>
    /// The trace jobs on an examined Windows 7 partition, read through toolkit\RegFileExport.exe.
    /// </summary>
    [Collection("disk")]
    public class DiskJobsTests
    {
        private readonly DiskFixture _Disk;
        private readonly RegeditManager _Manager;

        /// <summary>
        /// xUnit calls this for each test, so every test gets its own manager over the one fixture.
        /// </summary>
        public DiskJobsTests(DiskFixture disk)
        {
            _Disk = disk;
            _Manager = RegistryServices.GetRegistryObj(disk.Partition);
        }

        [Fact]
        public void OperatingSystemInfoComesFromSoftwareAndSystem()
        {
            var info = _Manager.GetOperaSystemInfo();
            Assert.Equal("Windows 7 Ultimate", info.ProductName);
            Assert.Equal("6.1", info.CurrentVersion);
            Assert.Equal("Ultimate", info.EditionID);
            Assert.Equal("Service Pack 1", info.CSDVersion);
            Assert.Equal("alice", info.RegisteredOwner);
            Assert.Equal(new DateTime(2011, 1, 9, 20, 30, 56), info.InstallDate);
            Assert.Equal("EVIDENCE-PC", info.ComputerName);
            // FromFileTime converts to local time, so this expectation follows the zone of the
            // machine running the test.
            Assert.Equal(DateTime.FromFileTime(130775904000000000), info.LastShutDownTime);
            Assert.Contains(info.SourceFilePaths, p => p.EndsWith("SOFTWARE"));
        }

        [Fact]
        public void NetworkAdapterHasItsInterfaceSettings()
        {
            // The plain adapter, which has no Connection key, must not be listed.
            var adapter = Assert.Single(_Manager.GetNetWorkInfo());
            Assert.Equal("Local Area Connection", adapter.Name);
            Assert.Equal(@"PCI\VEN_8086&DEV_100F", adapter.ID);
            Assert.Equal(1, adapter.EnableDhcp);
            Assert.Equal("192.0.2.23", adapter.DhcpIpAddress);
            Assert.Equal("192.0.2.1", adapter.DhcpDefaultGateway);
            Assert.Equal("255.255.255.0", adapter.DhcpSubnetMask);
        }

        [Fact]
        public void TimeZoneIsFoundByItsKeyName()
        {
            var zone = Assert.Single(_Manager.GetTimeZoneInfo());
            Assert.Equal("China Standard Time", zone.Std);
            Assert.StartsWith("(UTC+08:00) Beijing", zone.Display);
        }

        [Fact]
        public void OnlyDevicesWithAHardwareIdAreHardware()
        {
            // LEGACY_NOHW has no HardwareID and must not be listed.
            var device = Assert.Single(_Manager.GetHardWareInfo());
            Assert.Equal(@"USB\VID_0781&PID_5567&REV_0100", device.DeviceId);
            Assert.Equal("USB Mass Storage Device", device.DeviceDesc);
            Assert.Equal("Compatible USB storage device", device.DeviceMfg);
            Assert.Equal("USBSTOR", device.Service);
        }

        [Fact]
        public void InstalledSoftwareSkipsEntriesWithoutDisplayName()
        {
            // The KB2533623 Uninstall entry has no DisplayName and must be skipped.
            var app = Assert.Single(_Manager.GetInstallSoftWare());
            Assert.Equal("7-Zip 9.20", app.Name);
            Assert.Equal("9.20.00.0", app.VersionDesc);
            Assert.Equal("2015-06-01", app.InstallDate);
            Assert.Equal(@"C:\Program Files\7-Zip\", app.InstallPath);
            Assert.Equal("Igor Pavlov", app.Publisher);
        }

        [Fact]
        public void VisiblePatchHasInstallTimeAndResolvedInstaller()
        {
            // Package_hidden has Visibility 1 and is left out.
            var patch = Assert.Single(_Manager.GetSystemPatchInfo());
            Assert.StartsWith("Package_for_KB2533623", patch.DisplayName);
            // The FILETIME is 2015-06-01 00:00 UTC; the expected 08:00 is eight hours on, matching
            // the hive's UTC+08:00 zone.
            Assert.Equal(new DateTime(2015, 6, 1, 8, 0, 0), patch.InstalledDate);
            // The hive holds a SID here; the name is the last folder of that SID's profile path.
            Assert.Equal("alice", patch.InstallUser);
            Assert.Equal(@"C:\Windows\servicing\Packages", patch.InstalledLocation);
        }

        [Fact]
        public void ServicesTakeNamesAndDescriptionsFromMuiCache()
        {
            // Only Dhcp is expected: NoStart lacks a Start value, DhcpServer is empty, and
            // Dhcp\Parameters is a subkey of a service.
            var service = Assert.Single(_Manager.GetServicesInfo());
            // The DisplayName is an @dll,-100 resource string, looked up in alice's MuiCache.
            Assert.Equal("DHCP Client", service.ServiceName);
            Assert.Equal("Registers and updates IP addresses.", service.ServiceDesc);
            Assert.Equal("2", service.StartType);
            Assert.Equal(@"NT Authority\LocalService", service.LoadAccount);
            Assert.Equal(@"%SystemRoot%\system32\svchost.exe -k LocalServiceNetworkRestricted", service.ServicePath);
        }

        [Fact]
        public void ShareHasItsPath()
        {
            var share = Assert.Single(_Manager.GetShareInfo());
            Assert.Equal("Docs", share.DisplayName);
            Assert.Equal(@"C:\Docs", share.SharePath);
        }

        [Fact]
        public void UsersAreTheSamNames()
        {
            // SAM holds no F or V values, so the names come from the Names subkeys; they are
            // sorted, so the job's order does not matter.
            Assert.Equal(new[] { "Administrator", "alice" }, _Manager.GetUsersInfo().Select(u => u.UserName).OrderBy(n => n));
        }

        [Fact]
        public void ProfileUsersLeaveOutServiceAccounts()
        {
            var users = _Manager.GetUserPathInfo().ToList();
            // S-1-5-18 is left out, and the order alice, bob is asserted.
            Assert.Equal(new[] { "alice", "bob" }, users.Select(u => u.UserName));
            Assert.Equal(@"C:\Users\alice", users[0].UserPath);
        }

        [Fact]
        public void AutoRunEntriesOfMachineAndUser()
        {
            var machine = Assert.Single(_Manager.GetAutoRunInfo());
            Assert.Equal("VMware User Process", machine.DisplayName);
            Assert.Equal("\"C:\\Program Files\\VMware\\vmtoolsd.exe\" -n vmusr", machine.RunPatn);
            // Machine-wide Run entries carry "All Users" in place of a user.
            Assert.Equal("All Users", machine.UserName);
            var user = Assert.Single(_Manager.GetUserAutoRunInfo());
            Assert.Equal("OneDrive", user.DisplayName);
            Assert.Equal(@"C:\Users\alice\OneDrive.exe /background", user.RunPatn);
            Assert.Equal("alice", user.UserName);
        }

        [Fact]
        public void SearchWordIsDecodedFromUtf16()
        {
            var word = Assert.Single(_Manager.GetSearchWordInfo());
            Assert.Equal("budget 2015", word.SearchWord);
            Assert.Equal("文件", word.SearchType);
            Assert.Equal("alice", word.UserName);
        }

        [Fact]
        public void RunCommandsLoseTheirMarker()
        {
            // GetRunCmdInfo drops the trailing \1; ReadRecentCmdRunRecords keeps the raw value,
            // and its records are sorted because their order is not checked.
            Assert.Equal(new[] { "cmd", "regedit" }, _Manager.GetRunCmdInfo().Select(c => c.CmdText));
            var records = _Manager.ReadRecentCmdRunRecords(_Disk.Partition).Cast<LastRunMruInfo>();
            Assert.Equal(new[] { @"cmd\1", @"regedit\1" }, records.Select(r => r.Record).OrderBy(r => r));
        }

        [Fact]
        public void MappedDriveHasItsRemotePath()
        {
            var map = Assert.Single(_Manager.GetUserNetWorkMap());
            Assert.Equal("Z", map.DrivePath);
            Assert.Equal(@"\\fileserver\share", map.RemotePath);
            Assert.Equal("Microsoft Windows Network", map.ProviderName);
        }

        [Fact]
        public void TypedPathsAndRemoteDesktops()
        {
            Assert.Equal(@"\\fileserver\public", Assert.Single(_Manager.GetUserTypeUrlInfo()).Address);
            var desktop = Assert.Single(_Manager.GetUserNetDesktop());
            Assert.Equal("termserver", desktop.Address);
            Assert.Equal(@"CORP\alice", desktop.LoginName);
        }

        [Fact]
        public void OfficeDocumentsAreGroupedByProgram()
        {
            // Records are grouped per Office program; Excel holds two items, but its empty Item 2
            // gives no node.
            var groups = _Manager.ReadRecentVisitOfficeDocs(_Disk.Partition).ToList();
            var word = (RecentVisitedOfficeDocInfo)Assert.Single(groups.Single(g => g.NodeText == "Word").Nodes);
            Assert.Equal(@"C:\Users\alice\Documents\report.docx", word.Record);
            Assert.Equal("WordFileIcon.png", word.Icon);
            Assert.Single(groups.Single(g => g.NodeText == "Excel").Nodes);
        }

        [Fact]
        public void QueryGivesAKeyOrItsWholeBranch()
        {
            const string dhcp = @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\Dhcp";
            // Without the branch flag, only the key itself is returned.
            var key = Assert.Single(_Manager.Query(dhcp).NodeCollection);
            Assert.Equal("2", key.GetItemValue("Start"));
            // A value the key lacks reads as an empty string, not null.
            Assert.Equal("", key.GetItemValue("Absent"));
            // With the third argument true, the key and each subkey come back in order: Dhcp, then
            // Parameters.
            var branch = _Manager.Query(dhcp, "", true);
            Assert.Equal(new[] { dhcp, dhcp + @"\Parameters" }, branch.NodeCollection.Select(n => n.Key));

            var regedit = new Regedit();
            // Loads the Dhcp branch into this Regedit; the predicate query then matches only the
            // Parameters key.
            regedit.BuildCache(_Disk.Partition, dhcp, "", true);
            Assert.Single(regedit.Query(k => k.EndsWith("Parameters")).NodeCollection);
            // A second BuildCache over the parent Services branch; querying Dhcp's branch still
            // gives its two keys.
            regedit.BuildCache(_Disk.Partition, @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services", "", true);
            Assert.Equal(2, regedit.Query(dhcp, "", true).NodeCollection.Count);

            // The key names SAM too, and this disk has no SAM hive: SYSTEM is read all the same.
            const string samSs = @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\SamSs";
            regedit.BuildCache(TreeTests.DottedDisk(), samSs);
            Assert.Equal("2", Assert.Single(regedit.Query(samSs).NodeCollection).GetItemValue("Start"));
        }
    }
}
