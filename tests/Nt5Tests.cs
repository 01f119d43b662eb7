/*
 * Builds a Windows XP partition in a folder, with SOFTWARE and SYSTEM hives, a user hive under
 * Documents and Settings and an oeminfo.ini file. It then checks that the registry manager follows
 * its NT5 branches. A single manager from RegistryServices reads time zones, patches, search
 * words, typed URLs and clone info from these files.
 */
using System;
using System.IO;
using System.Linq;
using DORREVEX.DF.Domain;
using Xunit;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// The NT5 branches of the trace jobs, on a Windows XP partition.
    /// </summary>
    public class Nt5Tests
    {
        [Fact]
        public void XpDiskReadsItsOwnKeysAndOemInfo()
        {
            var folder = Hives.Folder("DiskXP");
            var config = Path.Combine(folder, "Windows", "System32", "config");
            // Each block lists bracketed key paths, with their values on the lines below, in the
            // text form that Hives.Write turns into a hive file.
            Hives.Write(Path.Combine(config, "SOFTWARE"), @"
[Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-1004336348-1177238915-682003330-1003]
""ProfileImagePath""=""C:\\Documents and Settings\\alice""
[Microsoft\Windows NT\CurrentVersion\Time Zones\China Standard Time]
""Display""=""(GMT+08:00) Beijing, Chongqing, Hong Kong, Urumqi""
""Std""=""China Standard Time""
[Microsoft\Windows NT\CurrentVersion\Time Zones\Tokyo Standard Time]
""Display""=""(GMT+09:00) Osaka, Sapporo, Tokyo""
""Std""=""Tokyo Standard Time""
[Microsoft\Windows NT\CurrentVersion\HotFix\KB958644]
""Comments""=""Windows XP Hotfix - KB958644""
""Installed By""=""alice""
[Microsoft\Updates\Windows XP\SP4\KB2347290]
""Description""=""Security Update for Windows XP (KB2347290)""
""InstalledBy""=""alice""
""InstalledDate""=""5/1/2009""
""UninstallCommand""=""C:\\WINDOWS\\$NtUninstallKB2347290$\\spuninst\\spuninst.exe""
[Microsoft\Updates\Windows XP\SP4\KB2510531]
""PackageName""=""WindowsXP-KB2510531-x86-ENU""
""InstalledBy""=""alice""
");
            Hives.Write(Path.Combine(config, "SYSTEM"), @"
[ControlSet001\Control\TimeZoneInformation]
""StandardName""=""China Standard Time""
");
            // The user hive is placed under Documents and Settings, the XP profile root named by
            // ProfileImagePath above.
            Hives.Write(Path.Combine(folder, "Documents and Settings", "alice", "NTUSER.DAT"), @"
[Software\Microsoft\Search Assistant\ACMru\5603]
""000""=""secret.doc""
[Software\Microsoft\Search Assistant\ACMru\5604]
""000""=""budget""
[Software\Microsoft\Internet Explorer\TypedURLs]
""url1""=""http://intranet/""
");
            File.WriteAllText(Path.Combine(folder, "Windows", "System32", "oeminfo.ini"), "[General]\r\nManufacturer=Acer\r\nModel=X1\r\n");
            var manager = RegistryServices.GetRegistryObj(Hives.Partition(folder, EnumOSType.WindowsXP));

            // Two zones are defined, but only the one named by SYSTEM's StandardName is reported.
            var zone = Assert.Single(manager.GetTimeZoneInfo());
            Assert.Equal("China Standard Time", zone.Std);
            Assert.StartsWith("(GMT+08:00)", zone.Display);

            // Patches come from the HotFix key first and then from the Updates tree. HotFix
            // entries take their user from "Installed By" (with a space). Update entries parse
            // InstalledDate as a date, and an update with no Description takes its PackageName as
            // the display name.
            var patches = manager.GetSystemPatchInfo().ToList();
            Assert.Equal(3, patches.Count);
            Assert.Equal("Windows XP Hotfix - KB958644", patches[0].DisplayName);
            Assert.Equal("alice", patches[0].InstallUser);
            Assert.Equal("Security Update for Windows XP (KB2347290)", patches[1].DisplayName);
            Assert.Equal(new DateTime(2009, 5, 1), patches[1].InstalledDate);
            Assert.Equal("WindowsXP-KB2510531-x86-ENU", patches[2].DisplayName);

            var words = manager.GetSearchWordInfo().ToList();
            // Each ACMru subkey gives its own SearchType label, and the words are reported in key
            // order.
            Assert.Equal(new[] { "secret.doc:文件", "budget:内容" }, words.Select(w => w.SearchWord + ":" + w.SearchType));

            Assert.Equal("http://intranet/", Assert.Single(manager.GetUserTypeUrlInfo()).Address);

            // On XP the manufacturer is read from oeminfo.ini; this manufacturer yields IsClone
            // "否".
            var clone = Assert.Single(manager.GetCloneOsInfo());
            Assert.Equal("Acer", clone.Manufacturer);
            Assert.Equal("否", clone.IsClone);
        }
    }
}
