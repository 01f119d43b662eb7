/*
 * Covers the fast registry tree built from the hive files of an examined disk, stopping that tree,
 * a partition whose folder path contains a dot, and the tree core's merging of repeated parent
 * paths. It also covers the per-partition cache of registry managers. Tests that stop a tree or
 * clear the cache take a new partition from the fixture, so their state starts empty and the
 * shared partition is left alone.
 */
using System.IO;
using System.Linq;
using DORREVEX.DF.Domain;
using Xunit;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// The fast registry tree of an examined disk and dropping a partition's objects.
    /// </summary>
    [Collection("disk")]
    public class TreeTests
    {
        private readonly DiskFixture _Disk;

        public TreeTests(DiskFixture disk)
        {
            _Disk = disk;
        }

        [Fact]
        public void FastTreeMergesMachineHivesAndHangsUserHives()
        {
            var partition = _Disk.NewPartition();
            var notify = new Notify();
            var tree = RegistryServices.GetFastRegeditTree(partition, notify).BuildRegeditTree();

            Assert.Equal("E:注册表", tree.NodeText);
            var machine = tree.Nodes.Single(n => n.NodeText == "HKEY_LOCAL_MACHINE");
            // The machine hives hang as SAM, SOFTWARE and SYSTEM nodes under HKEY_LOCAL_MACHINE.
            // They are sorted before comparison, so their order does not matter.
            Assert.Equal(new[] { "SAM", "SOFTWARE", "SYSTEM" }, machine.Nodes.Select(n => n.NodeText).OrderBy(n => n));
            var version = machine.Nodes.Single(n => n.NodeText == "SOFTWARE").Nodes.Single(n => n.NodeText == "Microsoft")
                .Nodes.Single(n => n.NodeText == "Windows NT").Nodes.Single(n => n.NodeText == "CurrentVersion");
            Assert.Equal("Windows 7 Ultimate", version.Nodes.OfType<RegTreeNode>().Single(v => v.Key == "ProductName").Value);
            Assert.Contains(version.Nodes, n => n.NodeText == "ProfileList");

            // Each of the two user hives becomes its own child of HKEY_CURRENT_USER, and the steps
            // reported through Advance must add up to 100.
            var users = tree.Nodes.Single(n => n.NodeText == "HKEY_CURRENT_USER").Nodes;
            Assert.Equal(2, users.Count);
            Assert.All(users, user => Assert.Contains(user.Nodes, n => n.NodeText == "Software"));
            Assert.Equal(100, notify.Total);
        }

        [Fact]
        public void StopBeforeTheBuildLeavesTheHivesOut()
        {
            var tree = RegistryServices.GetFastRegeditTree(_Disk.NewPartition(), new Notify());
            // Stop makes the next build skip every hive, leaving no HKEY_LOCAL_MACHINE and an
            // empty HKEY_CURRENT_USER; the build after that reads the hives again.
            tree.Stop();
            var root = tree.BuildRegeditTree();
            Assert.DoesNotContain(root.Nodes, n => n.NodeText == "HKEY_LOCAL_MACHINE");
            Assert.Empty(root.Nodes.Single(n => n.NodeText == "HKEY_CURRENT_USER").Nodes);
            Assert.Contains(tree.BuildRegeditTree().Nodes, n => n.NodeText == "HKEY_LOCAL_MACHINE");
        }

        [Fact]
        public void FastTreeReadsADottedFolderAndPassesOverAUserHiveThatIsNone()
        {
            // Only SYSTEM exists on this disk. The user file that is not a valid hive is passed
            // over rather than failing the build.
            var tree = RegistryServices.GetFastRegeditTree(DottedDisk(), new Notify()).BuildRegeditTree();
            var machine = tree.Nodes.Single(n => n.NodeText == "HKEY_LOCAL_MACHINE");
            Assert.Equal("SYSTEM", Assert.Single(machine.Nodes).NodeText);
            Assert.Empty(tree.Nodes.Single(n => n.NodeText == "HKEY_CURRENT_USER").Nodes);
        }

        [Fact]
        public void RebuiltParentsShareOneBranch()
        {
            // BuildTree takes one bracketed key path at a time. When a later path comes back to an
            // earlier parent, such as X\Y, its child is added to the existing node, so X has one
            // child holding both Z and W.
            var core = new RegeditTreeCore("FileIcon.png", "FloderIcon.png");
            foreach (var key in new[] { @"[A\B]", @"[X\Y\Z]", @"[A\C\D]", @"[X\Y\W]" })
                core.BuildTree(key);
            var x = Assert.Single(core.RegTree.Nodes, n => n.NodeText == "X");
            Assert.Equal(new[] { "Z", "W" }, x.Nodes.Single().Nodes.Select(n => n.NodeText));
        }

        /// <summary>
        /// A partition in a folder whose path holds a dot, with a SYSTEM hive alone and a user
        /// whose NTUSER.DAT is no hive.
        /// </summary>
        public static Partition DottedDisk()
        {
            var folder = Hives.Folder("Disk.Dot");
            Hives.Write(Path.Combine(folder, "Windows", "System32", "config", "SYSTEM"), @"
[ControlSet001\Services\SamSs]
""Start""=dword:00000002
");
            Directory.CreateDirectory(Path.Combine(folder, "Users", "carol"));
            // Plain text in place of a hive, so that the fast tree has to skip this user.
            File.WriteAllText(Path.Combine(folder, "Users", "carol", "NTUSER.DAT"), "no hive");
            return Hives.Partition(folder, EnumOSType.Windows7);
        }

        [Fact]
        public void RemovedPartitionGetsANewManager()
        {
            var partition = _Disk.NewPartition();
            var manager = RegistryServices.GetRegistryObj(partition);
            // GetRegistryObj returns the same manager for a partition until RemoveRegeditObj drops
            // it; the new manager must still read the disk correctly.
            Assert.Same(manager, RegistryServices.GetRegistryObj(partition));
            RegistryServices.RemoveRegeditObj(partition);
            var fresh = RegistryServices.GetRegistryObj(partition);
            Assert.NotSame(manager, fresh);
            Assert.Equal("EVIDENCE-PC", fresh.GetOperaSystemInfo().ComputerName);
        }

        [Fact]
        public void PartitionWithoutSystemHiveHasNoRegistry()
        {
            var partition = Hives.Partition(Hives.Folder("Empty"), EnumOSType.Windows7);
            // Without a SYSTEM hive, both the manager and the fast tree come back as null.
            Assert.Null(RegistryServices.GetRegistryObj(partition));
            Assert.Null(RegistryServices.GetFastRegeditTree(partition, new Notify()));
        }
    }
}
