/*
 * Checks the jobs that turn binary registry values into records on the shared disk fixture. These
 * are Open/Save MRU entries grouped by extension, LastVisited entries giving a program and a
 * folder, and UserAssist entries grouped by GUID with known folders resolved. A separate disk
 * covers user accounts taken from SAM records that the test builds byte by byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DORREVEX.DF.Domain;
using Xunit;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// The jobs that turn binary values into records: item ID lists, UserAssist and SAM accounts.
    /// </summary>
    [Collection("disk")]
    public class ShellItemTests
    {
        private readonly DiskFixture _Disk;

        public ShellItemTests(DiskFixture disk)
        {
            _Disk = disk;
        }

        [Fact]
        public void OpenSaveEntryResolvesToTheFileGroupedByExtension()
        {
            var manager = RegistryServices.GetRegistryObj(_Disk.Partition);
            var groups = manager.ReadOpenSaveDocs(_Disk.Partition).ToList();
            // Each group's NodeText is the bare extension, and the groups are expected in this
            // order.
            Assert.Equal(new[] { "docx", "txt" }, groups.Select(g => g.NodeText));
            var entry = (OpenSaveMruInfo)Assert.Single(groups[0].Nodes);
            Assert.Equal(@"C:\Users\alice\report 2015.docx", entry.Path);
            Assert.Equal("alice", entry.UserName);
        }

        [Fact]
        public void LastVisitedEntryGivesProgramAndFolder()
        {
            var manager = RegistryServices.GetRegistryObj(_Disk.Partition);
            var visit = (LastVisitedAppInfo)Assert.Single(manager.ReadRecentAppVisitDocs(_Disk.Partition));
            Assert.Equal("notepad.exe", visit.ProgramName);
            Assert.Equal(@"C:\Users\alice\Documents", visit.FolderPath);
        }

        [Fact]
        public void UserAssistEntriesAreDecodedWithKnownFolders()
        {
            var manager = RegistryServices.GetRegistryObj(_Disk.Partition);
            var groups = manager.ReadAppVisitRecords(_Disk.Partition).ToList();

            // Group text is the UserAssist GUID followed by a label in parentheses. In the
            // executable group, known-folder GUIDs resolve to plain paths. The shortcut entry
            // keeps an %APPDATA% prefix and has no last run time.
            var programs = groups.Single(g => g.NodeText == "{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}(可执行程序)");
            var zip = (UserAssistAppInfo)Assert.Single(programs.Nodes);
            Assert.Equal(@"C:\Program Files\7-Zip\7zFM.exe", zip.ProgramName);
            Assert.Equal(7, zip.RunCount);
            Assert.Equal(new DateTime(2015, 6, 1), zip.LastRunTime);

            var shortcuts = groups.Single(g => g.NodeText == "{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}(快捷方式)");
            var paint = (UserAssistAppInfo)Assert.Single(shortcuts.Nodes);
            Assert.Equal(@"%APPDATA%\Microsoft\Windows\Start Menu\Programs\Accessories\Paint.lnk", paint.ProgramName);
            Assert.Null(paint.LastRunTime);
        }

        [Fact]
        public void WithoutProfilesTheUsersComeFromSam()
        {
            var folder = Hives.Folder("DiskSam");
            var config = Path.Combine(folder, "Windows", "System32", "config");
            // SOFTWARE has a CurrentVersion key but no ProfileList, so the users must be taken
            // from SAM.
            Hives.Write(Path.Combine(config, "SOFTWARE"), @"[Microsoft\Windows NT\CurrentVersion]");
            Hives.Write(Path.Combine(config, "SYSTEM"), "");
            // The first account has F and V records plus a Names entry; the second has only a V
            // record. Only the first is expected to be reported, with an empty UserPath.
            Hives.Write(Path.Combine(config, "SAM"), $@"
[SAM\Domains\Account\Users\000003E9]
""F""=hex:{Hives.Hex(F(0x3E9))}
""V""=hex:{Hives.Hex(V("carol"))}
[SAM\Domains\Account\Users\000003EA]
""V""=hex:{Hives.Hex(V("nobody"))}
[SAM\Domains\Account\Users\Names\carol]
");
            var user = Assert.Single(RegistryServices.GetRegistryObj(Hives.Partition(folder, EnumOSType.Windows7)).GetUserPathInfo());
            Assert.Equal("carol", user.UserName);
            Assert.Equal("", user.UserPath);
        }

        /// <summary>
        /// Builds a 0x50-byte F record with the RID stored as a little-endian int at offset 0x30;
        /// every other byte stays zero.
        /// </summary>
        private static byte[] F(int rid)
        {
            var f = new byte[0x50];
            BitConverter.GetBytes(rid).CopyTo(f, 0x30);
            return f;
        }

        /// <summary>
        /// Builds a V record with the name as UTF-16 at offset 0xCC and its byte length at 0x10.
        /// For example, a five-letter name takes 10 bytes, giving an array of 0xCC + 10.
        /// </summary>
        private static byte[] V(string name)
        {
            var data = Encoding.Unicode.GetBytes(name);
            var v = new byte[0xCC + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(v, 0x10);
            data.CopyTo(v, 0xCC);
            return v;
        }
    }
}
