/*
 * Exercises the registry jobs that use the native hive reader, on the disk fixture shared through
 * the "disk" collection. One test builds the deep registry tree, which also lists deleted keys,
 * and checks its icons, values and progress messages. Another loads the SYSTEM hive directly
 * through RegeditDLL, walks its keys and values with the WinRegUtilExtension helpers, then
 * releases and unloads it. The remaining tests read adapter MAC records and clone-machine records
 * from the cached manager of the fixture's partition. The deep-tree test takes a fresh partition
 * from NewPartition instead.
 */
using System;
using System.IO;
using System.Linq;
using DORREVEX.DF.Domain;
using DORREVEX.DF.ExternalCore;
using Xunit;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// The jobs that read hives through the native hive reader.
    /// </summary>
    [Collection("disk")]
    public class NativeJobsTests
    {
        /// <summary>
        /// Injected by xUnit through the "disk" collection, so the hives on its partition are built
        /// once and reused across tests.
        /// </summary>
        private readonly DiskFixture _Disk;

        public NativeJobsTests(DiskFixture disk)
        {
            _Disk = disk;
        }

        [Fact]
        public void DeepTreeKeepsDeletedKeysMarked()
        {
            var partition = _Disk.NewPartition();
            var notify = new Notify();
            var deep = RegistryServices.GetDeepRegeditTree(new Case(partition), partition, notify);
            // Stop comes before the first build, so that build must leave HKEY_LOCAL_MACHINE out;
            // the build on the following line is expected to return the full tree again.
            deep.Stop();
            Assert.DoesNotContain(deep.BuildRegeditTree().Nodes, n => n.NodeText == "HKEY_LOCAL_MACHINE");
            var tree = deep.BuildRegeditTree();

            Assert.Equal("E:注册表", tree.NodeText);
            var machine = tree.Nodes.Single(n => n.NodeText == "HKEY_LOCAL_MACHINE");
            Assert.Contains(machine.Nodes, n => n.NodeText == "ControlSet001");
            // In the deep tree the SOFTWARE keys sit directly under HKEY_LOCAL_MACHINE, next to
            // SYSTEM's ControlSet001, rather than under a SOFTWARE node.
            var microsoft = machine.Nodes.Single(n => n.NodeText == "Microsoft");
            // A key found only as deleted in the hive is listed beside the live keys but carries
            // the deleted-folder icon, while live keys keep the plain folder icon.
            var deleted = microsoft.Nodes.Single(n => n.NodeText == "SOFTWAREGone");
            Assert.Equal("deleteFloderIcon.png", deleted.Icon);

            var version = microsoft.Nodes.Single(n => n.NodeText == "Windows NT").Nodes.Single(n => n.NodeText == "CurrentVersion");
            Assert.Equal("FloderIcon.png", version.Icon);
            var product = version.Nodes.OfType<RegValuekey>().Single(v => v.Key == "ProductName");
            Assert.Equal("Windows 7 Ultimate", product.Value);
            // Attr holds the registry value type, 1 being REG_SZ. The InstallDate DWORD is
            // expected as its decimal text, and the binary DigitalProductId in the hex form that
            // Hives.Hex produces.
            Assert.Equal(1u, product.Attr);
            Assert.Equal("FileIcon.png", product.Icon);
            Assert.Equal("1294605056", version.Nodes.OfType<RegValuekey>().Single(v => v.Key == "InstallDate").Value);
            Assert.Equal(Hives.Hex(DiskFixture.BigValue), version.Nodes.OfType<RegValuekey>().Single(v => v.Key == "DigitalProductId").Value);

            var users = tree.Nodes.Single(n => n.NodeText == "HKEY_CURRENT_USER");
            Assert.Contains(users.Nodes.Single(n => n.NodeText == "alice").Nodes, n => n.NodeText == "Software");
            // Notify records every Advance message, and at least one of them must end with the
            // "%]" progress marker.
            Assert.Contains(notify.Messages, m => m.EndsWith("%]"));
        }

        [Fact]
        public void UtilExtensionReadsSubkeysAndValuesOfALoadedHive()
        {
            // The SYSTEM hive is looked up by its full path on the partition. Its file IDs and
            // size fill the recovery info that the native loader uses to read the file through the
            // ReadFile callback and the partition handle.
            var file = _Disk.Partition.FirstOrDefault(_Disk.Partition.Path + @"Windows\System32\config\SYSTEM");
            var info = new FILE_RECOVERY_INFO { FileId = file.FileID, ParentFileId = file.ParentID, Size = (ulong)file.Size };
            RegeditDLL.lpfn_fs_read_file read = RegeditDLL.ReadFile;
            var hive = RegeditDLL.LoadRegFile(read, file.PartitionHanlder, ref info);
            var found = IntPtr.Zero;
            // GetKeyValueInfo returns 0 on success and writes a pointer to a
            // REG_NODE_KEY_DATA_INFO into found. The nki part of that struct is then read into a
            // managed node.
            Assert.Equal(0u, RegeditDLL.GetKeyValueInfo(hive, @"HKLM\SYSTEM\ControlSet001\Services\Dhcp", ref found));
            var dhcp = WinRegUtilExtension.ReadNodeInfo(hive, found.ToStruct<REG_NODE_KEY_DATA_INFO>().nki);

            // Names come back as GB2312 byte strings. ReadSubNodes is expected to yield exactly
            // these two names, in this order.
            var keys = WinRegUtilExtension.ReadSubNodes(hive, dhcp).Select(k => k.nki.name.ToGB2312String());
            Assert.Equal(new[] { "Dhcp", "Parameters" }, keys);
            var start = dhcp.ReadNodeDatas().Single(v => v.vki.name.ToGB2312String() == "Start");
            Assert.Equal("2", start.vki.data.ToGB2312String());
            Assert.Equal(4u, start.vki.flag);
            Assert.Equal(0u, RegeditDLL.GetKeyValueInfo(hive, @"HKLM\SYSTEM\ControlSet001\Services", ref found));
            // The Services key has subkeys but, on this fixture, no values, so its value list is
            // empty.
            Assert.Empty(found.ToStruct<REG_NODE_KEY_DATA_INFO>().ReadNodeDatas());

            Assert.NotEqual(0u, RegeditDLL.GetKeyValueInfo(hive, @"HKLM\SYSTEM\NoSuchKey", ref found));
            // The collected key infos are released before the hive is unloaded. UnLoadRegFile
            // resets the handle to IntPtr.Zero through the ref.
            WinRegUtilExtension.RelaseKeyValueInfoList(hive);
            Assert.Empty(WinRegUtilExtension.KeyVlaueInfoList);
            RegeditDLL.UnLoadRegFile(ref hive);
            Assert.Equal(IntPtr.Zero, hive);
        }

        [Fact]
        public void MacSetByHandIsReportedWithItsLease()
        {
            var manager = RegistryServices.GetRegistryObj(_Disk.Partition);
            var macs = manager.GetMacInfo(_Disk.Partition, _Disk.Partition.Path + @"Windows\System32\config\SYSTEM");

            // The fixture's Adapter has a MAC set by hand, so ModifiedMAC carries it without
            // separators, along with the adapter's description, connection name, addresses and
            // lease times. PlainAdapter is reported as not modified.
            var modified = macs.Single(m => m.Apdater == DiskFixture.Adapter);
            Assert.True(modified.IsModify);
            Assert.Equal("001122334455", modified.ModifiedMAC);
            Assert.Equal("Intel(R) PRO/1000 MT Network Connection", modified.Descript);
            Assert.Equal("Local Area Connection", modified.NetName);
            Assert.Equal("192.0.2.23", modified.Ip);
            Assert.Equal("192.0.2.1", modified.GateWay);
            Assert.Equal("192.0.2.53", modified.DnsServer);
            Assert.Equal(Lease(0x556ba200), modified.ObtainTime);
            Assert.Equal(Lease(0x556cf380), modified.TerminateTime);
            Assert.False(macs.Single(m => m.Apdater == DiskFixture.PlainAdapter).IsModify);
        }

        /// <summary>
        /// Adds the seconds to the 1970 epoch and then adds eight hours. The result is formatted
        /// with the current culture, so the expected text matches the manager's output only if the
        /// manager formats its times the same way.
        /// </summary>
        private static string Lease(int seconds)
        {
            return new DateTime(1970, 1, 1).AddSeconds(seconds).AddHours(8).ToString();
        }

        [Fact]
        public void UnknownManufacturerIsAClone()
        {
            // Exactly one clone record is expected. A manufacturer the check does not recognise
            // sets IsClone to "是", and the SOFTWARE hive is listed among the record's sources.
            var clone = Assert.Single(RegistryServices.GetRegistryObj(_Disk.Partition).GetCloneOsInfo());
            Assert.Equal("联想", clone.Manufacturer);
            Assert.Equal("OptiPlex 7010", clone.Model);
            Assert.Equal("是", clone.IsClone);
            Assert.Contains(clone.SourceFilePaths, p => p.EndsWith("SOFTWARE"));
        }
    }

    /// <summary>
    /// Progress sink for the jobs under test. Advance keeps every message and adds each step to
    /// Total; Start ignores its total; Message is the latest message, or null before any has
    /// arrived.
    /// </summary>
    public class Notify : IAsynNotify
    {
        public System.Collections.Generic.List<string> Messages { get; } = new System.Collections.Generic.List<string>();
        public string Message => Messages.LastOrDefault();
        public void Start(int total) { }
        public int Total { get; private set; }
        public void Advance(int step, string message) { Messages.Add(message); Total += step; }
    }
}
