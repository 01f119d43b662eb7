/*
 * Builds a Windows 7 partition folder once per test collection, with hives written from registry
 * text by Hives. Many keys come in pairs, where the tests expect only one of the two to be
 * reported. The constructor writes SOFTWARE, moves DigitalProductId into big-data form, then
 * writes SYSTEM, SAM and both users' NTUSER.DAT, and only then builds Partition, so the partition
 * is made over finished files. Binary values are built in code: Pidl composes shell item ID lists,
 * UserAssistRecord lays out a count and a time, and Rot13 encodes UserAssist names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DORREVEX.DF.Domain;

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// A Windows 7 partition taken as evidence: SYSTEM, SOFTWARE and SAM hives and alice's
    /// NTUSER.DAT, holding the keys the trace jobs read.
    /// </summary>
    public class DiskFixture
    {
        /// <summary>
        /// Has a Class entry, a Network Connection key and Tcpip interface settings; the adapter
        /// test expects it to be the only adapter reported.
        /// </summary>
        public const string Adapter = "{A1B2C3D4-0000-4000-8000-000000000001}";
        /// <summary>
        /// Has only a Class entry, with no Connection or Tcpip key, and the adapter test expects it
        /// not to be reported.
        /// </summary>
        public const string PlainAdapter = "{A1B2C3D4-0000-4000-8000-000000000002}";
        /// <summary>
        /// Names alice's ProfileList key and is the patch's InstallUser, so the patch test's
        /// "alice" comes through the profile path C:\Users\alice, which is written as an expandable
        /// string (hex(2)).
        /// </summary>
        public const string Installer = "S-1-5-21-1004336348-1177238915-682003330-1000";

        public string Folder { get; }

        public DiskFixture()
        {
            // Folder deletes any copy left by an earlier run, so each fixture starts from an empty
            // tree.
            Folder = Hives.Folder("Disk7");
            var config = Path.Combine(Folder, "Windows", "System32", "config");
            // In the SOFTWARE text: InstallDate 0x4d2a1b00 is 1294605056 seconds after 1970, the
            // 2011-01-09 20:30:56 the OS test expects. InstallTimeHigh and Low join to
            // 0x01D09BFDE719C000, which is also used for ShutdownTime, the Office T field and the
            // UserAssist record; as a FILETIME that is 130775904000000000, or 2015-06-01 00:00
            // UTC. KB2533623 has no DisplayName and Package_hidden has Visibility 1, and the tests
            // expect both to be left out.
            var software = Path.Combine(config, "SOFTWARE");
            // The string is interpolated and verbatim: quotes are doubled, literal braces must be
            // doubled, and {Installer} and the Hives.Hex calls insert text. Microsoft\Gone is
            // written and then deleted with the [-key] form.
            Hives.Write(software, $@"
[Microsoft\Windows NT\CurrentVersion]
""ProductName""=""Windows 7 Ultimate""
""CurrentVersion""=""6.1""
""EditionID""=""Ultimate""
""CSDVersion""=""Service Pack 1""
""RegisteredOwner""=""alice""
""InstallDate""=dword:4d2a1b00
""DigitalProductId""=hex:{Hives.Hex(BigValue)}
[Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-18]
""ProfileImagePath""=""C:\\Windows\\system32\\config\\systemprofile""
[Microsoft\Windows NT\CurrentVersion\ProfileList\{Installer}]
""ProfileImagePath""=hex(2):{Hives.Utf16Hex(@"C:\Users\alice")}
[Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-1004336348-1177238915-682003330-1001]
""ProfileImagePath""=""C:\\Users\\bob""
[Microsoft\Windows NT\CurrentVersion\Time Zones\China Standard Time]
""Display""=""(UTC+08:00) Beijing, Chongqing, Hong Kong, Urumqi""
""Std""=""China Standard Time""
[Microsoft\Windows\CurrentVersion\Uninstall\7-Zip]
""DisplayName""=""7-Zip 9.20""
""DisplayVersion""=""9.20.00.0""
""InstallDate""=""20150601""
""InstallLocation""=""C:\\Program Files\\7-Zip\\""
""Publisher""=""Igor Pavlov""
[Microsoft\Windows\CurrentVersion\Uninstall\KB2533623]
""DisplayVersion""=""1""
[Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\Package_for_KB2533623~31bf3856ad364e35~amd64~~6.1.1.0]
""Visibility""=dword:00000002
""InstallName""=""Package_for_KB2533623~31bf3856ad364e35~amd64~~6.1.1.0.mum""
""InstallTimeHigh""=dword:01d09bfd
""InstallTimeLow""=dword:e719c000
""InstallUser""=""{Installer}""
""InstallLocation""=""C:\\Windows\\servicing\\Packages""
[Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\Package_hidden]
""Visibility""=dword:00000001
""InstallName""=""hidden.mum""
[Microsoft\Windows\CurrentVersion\Run]
""VMware User Process""=""\""C:\\Program Files\\VMware\\vmtoolsd.exe\"" -n vmusr""
[Microsoft\Windows\CurrentVersion\OEMInformation]
""Manufacturer""=hex(1):{Hives.Utf16Hex("联想")}
""Model""=""OptiPlex 7010""
""SupportURL""=""support.dell.example""
[Microsoft\Gone]
""Left""=""behind""
[-Microsoft\Gone]
");
            // Must follow the Write above, which replaces the whole file. It stores the 20000-byte
            // DigitalProductId as a db record of two segments (16344 and 3656 bytes), as Windows
            // does, in place of the single cell hivexregedit writes.
            Hives.BigData(software, "DigitalProductId");
            Hives.Write(Path.Combine(config, "SYSTEM"), $@"
[ControlSet001\Control\ComputerName\ComputerName]
""ComputerName""=""EVIDENCE-PC""
[ControlSet001\Control\Windows]
""ShutdownTime""=hex:00,c0,19,e7,fd,9b,d0,01
[ControlSet001\Control\TimeZoneInformation]
""TimeZoneKeyName""=""China Standard Time""
""StandardName""=""@tzres.dll,-571""
[ControlSet001\Control\Class\{{4D36E972-E325-11CE-BFC1-08002BE10318}}\0007]
""NetCfgInstanceId""=""{Adapter}""
""DriverDesc""=""Intel(R) PRO/1000 MT Network Connection""
""NetworkAddress""=""001122334455""
[ControlSet001\Control\Class\{{4D36E972-E325-11CE-BFC1-08002BE10318}}\0008]
""NetCfgInstanceId""=""{PlainAdapter}""
""DriverDesc""=""Realtek PCIe GBE Family Controller""
[ControlSet001\Control\Network\{{4D36E972-E325-11CE-BFC1-08002BE10318}}\{Adapter}\Connection]
""Name""=""Local Area Connection""
""PnpInstanceID""=""PCI\\VEN_8086&DEV_100F""
[ControlSet001\Services\Tcpip\Parameters\Interfaces\{Adapter}]
""EnableDHCP""=dword:00000001
""DhcpIPAddress""=""192.0.2.23""
""DhcpSubnetMask""=""255.255.255.0""
""DhcpServer""=""192.0.2.1""
""DhcpDefaultGateway""=hex(7):{Hives.Utf16Hex("192.0.2.1", "")}
""DhcpNameServer""=""192.0.2.53""
""LeaseObtainedTime""=dword:556ba200
""LeaseTerminatesTime""=dword:556cf380
[ControlSet001\Services\Dhcp]
""Start""=dword:00000002
""DisplayName""=""@%SystemRoot%\\system32\\dhcpcore.dll,-100""
""Description""=""@%SystemRoot%\\system32\\dhcpcore.dll,-101""
""ObjectName""=""NT Authority\\LocalService""
""ImagePath""=hex(2):{Hives.Utf16Hex(@"%SystemRoot%\system32\svchost.exe -k LocalServiceNetworkRestricted")}
[ControlSet001\Services\Dhcp\Parameters]
""Start""=dword:00000003
[ControlSet001\Services\DhcpServer]
[ControlSet001\Services\NoStart]
""DisplayName""=""No start value""
[ControlSet001\Services\LanmanServer\Shares]
""Docs""=hex(7):{Hives.Utf16Hex("CSCFlags=0", "MaxUses=4294967295", @"Path=C:\Docs", "Permissions=0", "Remark=", "ShareName=Docs", "Type=0", "")}
[ControlSet001\Enum\USB\VID_0781&PID_5567\4C530001]
""HardwareID""=hex(7):{Hives.Utf16Hex(@"USB\VID_0781&PID_5567&REV_0100", "")}
""DeviceDesc""=""@usb.inf,%usb.devicedesc%;USB Mass Storage Device""
""Mfg""=""@usb.inf,%generic.mfg%;Compatible USB storage device""
""Class""=""USB""
""Service""=""USBSTOR""
""Driver""=""{{36fc9e60-c465-11cf-8056-444553540000}}\\0005""
[ControlSet001\Enum\Root\LEGACY_NOHW\0000]
""Class""=""LegacyDriver""
");
            // SAM holds only the Names keys, with no F or V values, and the users test expects
            // exactly these two names.
            Hives.Write(Path.Combine(config, "SAM"), @"
[SAM\Domains\Account\Users\Names\Administrator]
[SAM\Domains\Account\Users\Names\alice]
");
            // alice's NTUSER.DAT: MuiCache maps the Dhcp service's @dll resource strings to the
            // texts the services test expects. Each MRUListEx lists entry 0, then ends with
            // ffffffff. RunMRU values end in \1, which GetRunCmdInfo strips. LastVisitedPidlMRU
            // data is the program's NUL-ended UTF-16 name followed by an item ID list. Excel's
            // Item 2 is an empty REG_SZ, which the Office test expects to yield no node.
            Hives.Write(Path.Combine(Folder, "Users", "alice", "NTUSER.DAT"), $@"
[Local Settings\MuiCache\12\52C64B7E]
""@%SystemRoot%\\system32\\dhcpcore.dll,-100""=""DHCP Client""
""@%SystemRoot%\\system32\\dhcpcore.dll,-101""=""Registers and updates IP addresses.""
[Software\Microsoft\Windows\CurrentVersion\Run]
""OneDrive""=""C:\\Users\\alice\\OneDrive.exe /background""
[Software\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery]
""0""=hex:{Hives.Utf16Hex("budget 2015")}
""MRUListEx""=hex:00,00,00,00,ff,ff,ff,ff
[Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU]
""a""=""cmd\\1""
""b""=""regedit\\1""
""MRUList""=""ba""
[Software\Microsoft\Windows\CurrentVersion\Explorer\TypedPaths]
""url1""=""\\\\fileserver\\public""
[Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSavePidlMRU\docx]
""0""=hex:{Hives.Hex(Pidl.List(Pidl.MyComputer, Pidl.Drive("C:\\"), Pidl.Folder("Users"), Pidl.Folder("alice"), Pidl.File("REPORT~1.DOC", "report 2015.docx")))}
""MRUListEx""=hex:00,00,00,00,ff,ff,ff,ff
[Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\LastVisitedPidlMRU]
""0""=hex:{Hives.Hex(Encoding.Unicode.GetBytes("notepad.exe\0").Concat(Pidl.List(Pidl.MyComputer, Pidl.Drive("C:\\"), Pidl.Folder("Users"), Pidl.Folder("alice"), Pidl.Folder("DOCUME~1", "Documents"))))}
""MRUListEx""=hex:00,00,00,00,ff,ff,ff,ff
[Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}}\Count]
""{Rot13(@"{6D809377-6AF0-444B-8957-A3773F02200E}\7-Zip\7zFM.exe").Replace(@"\", @"\\")}""=hex:{Hives.Hex(UserAssistRecord(7, 130775904000000000))}
""{Rot13("UEME_CTLSESSION")}""=hex:{Hives.Hex(new byte[16])}
[Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}}\Count]
""{Rot13(@"{A77F5D77-2E2B-44C3-A6A2-ABA601054A51}\Accessories\Paint.lnk").Replace(@"\", @"\\")}""=hex:{Hives.Hex(UserAssistRecord(2, 0))}
[Network\Z]
""RemotePath""=""\\\\fileserver\\share""
""ProviderName""=""Microsoft Windows Network""
[Software\Microsoft\Terminal Server Client\Default]
""MRU0""=""termserver""
[Software\Microsoft\Terminal Server Client\Servers\termserver]
""UsernameHint""=""CORP\\alice""
[Software\Microsoft\Office\14.0\Word\File MRU]
""Item 1""=""[F00000000][T01D09BFDE719C000][O00000000]*C:\\Users\\alice\\Documents\\report.docx""
[Software\Microsoft\Office\14.0\Excel\File MRU]
""Item 1""=""[F00000000][T01D09BFDE719C000][O00000000]*C:\\Users\\alice\\Documents\\budget.xlsx""
""Item 2""=hex(1):
");
            // bob has a ProfileList entry and this one MRU value, so per-user jobs see a second
            // user's hive.
            Hives.Write(Path.Combine(Folder, "Users", "bob", "NTUSER.DAT"), $@"
[Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSavePidlMRU\txt]
""0""=hex:{Hives.Hex(Pidl.List(Pidl.MyComputer, Pidl.Drive("C:\\"), Pidl.Folder("Users"), Pidl.Folder("bob"), Pidl.File("notes.txt", "notes.txt")))}
");
            // Built last, after every hive file is on disk.
            Partition = NewPartition();
        }

        public Partition Partition { get; }

        /// <summary>
        /// Data longer than one big-data segment (16344 bytes).
        /// </summary>
        public static byte[] BigValue { get; } = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Each call gives a new Partition object over the same folder.
        /// </summary>
        public Partition NewPartition()
        {
            return Hives.Partition(Folder, EnumOSType.Windows7);
        }

        public static string Rot13(string text)
        {
            // Only letters move and they keep their case; braces, digits, underscores and
            // backslashes pass through, so a GUID prefix keeps its shape: "UEME_CTLSESSION"
            // becomes "HRZR_PGYFRFFVBA". Backslashes in the encoded names are doubled afterwards
            // for the quoted .reg name.
            return new string(text.Select(c => char.IsLetter(c) ? (char)((char.ToLower(c) - 'a' + 13) % 26 + (char.IsUpper(c) ? 'A' : 'a')) : c).ToArray());
        }

        /// <summary>
        /// A Windows 7 UserAssist record: run count at 4, last run at 60.
        /// </summary>
        private static byte[] UserAssistRecord(int count, long lastRun)
        {
            // 72 bytes is the only size AnalysisUserAssist accepts for non-NT5 data, so the
            // 16-byte UEME_CTLSESSION value gives no program name.
            var record = new byte[72];
            // Stored unchanged; only the NT5 form has 5 subtracted by AnalysisUserAssist.
            BitConverter.GetBytes(count).CopyTo(record, 4);
            // A FILETIME; Paint's 0 makes AnalysisUserAssist give a null LastRunTime.
            BitConverter.GetBytes(lastRun).CopyTo(record, 60);
            return record;
        }
    }

    /// <summary>
    /// Shell item ID lists as Explorer writes them.
    /// </summary>
    public static class Pidl
    {
        /// <summary>
        /// Size 0x14 (4 header bytes plus a 16-byte GUID) and type 0x1F. GetPidlPath masks the type
        /// with 0x70, gets 0x10, and adds nothing to the path.
        /// </summary>
        public static readonly byte[] MyComputer = new byte[] { 0x14, 0, 0x1F, 0x50 }.Concat(new Guid("20D04FE0-3AEA-1069-A2D8-08002B30309D").ToByteArray()).ToArray();

        public static byte[] Drive(string drive)
        {
            // The bytes after the drive text stay zero, so the drive string is NUL-ended inside
            // the 25 bytes.
            var item = new byte[25];
            item[0] = 25;
            // 0x2F & 0x70 is 0x20, which GetPidlPath reads as a drive, taking ASCII from offset 3
            // up to the first NUL, e.g. "C:\".
            item[2] = 0x2F;
            Encoding.ASCII.GetBytes(drive).CopyTo(item, 3);
            return item;
        }

        public static byte[] Folder(string shortName, string longName = null)
        {
            // Type 0x31 here and File's 0x32 both mask to 0x30, which GetPidlPath appends as a
            // path part. With no long name, the short name serves as both.
            return Entry(0x31, shortName, longName ?? shortName);
        }

        public static byte[] File(string shortName, string longName)
        {
            return Entry(0x32, shortName, longName);
        }

        /// <summary>
        /// A file entry: size, date, attributes, short name, then a version 9 extension block
        /// (0xBEEF0004) holding the long name.
        /// </summary>
        private static byte[] Entry(byte type, string shortName, string longName)
        {
            // Bytes 0-1 become the item size, set at the end; byte 2 is the type.
            var item = new List<byte> { 0, 0, type, 0 };
            // Ten zero bytes put the short name at offset 14, where GetItemName starts reading.
            item.AddRange(new byte[10]);
            item.AddRange(Encoding.ASCII.GetBytes(shortName + "\0"));
            // GetItemName looks for the block at the NUL's index + 1, rounded up to even. For
            // "REPORT~1.DOC" the NUL is at 26, and this padding makes the block start at 28.
            if (item.Count % 2 == 1)
                item.Add(0);
            // Block header: its size (set below), version 9, then 0xBEEF0004 in little-endian
            // order.
            var ext = new List<byte> { 0, 0, 9, 0, 0x04, 0, 0xEF, 0xBE };
            // With 8 + 38 bytes before it, the long name starts at offset 46 of the block. That
            // matches GetItemName's sum for version 9: 18 + 18 + 2 + 4 + 4.
            ext.AddRange(new byte[38]);
            ext.AddRange(Encoding.Unicode.GetBytes(longName + "\0"));
            // Two bytes after the long name's NUL; GetItemName stops at that NUL and does not read
            // them.
            ext.AddRange(new byte[] { 0x14, 0 });
            // Only the low byte is set and the high byte stays 0, so the block, like the item
            // below, must stay under 256 bytes.
            ext[0] = (byte)ext.Count;
            item.AddRange(ext);
            // The whole item's size, which GetPidlPath adds to step to the next item.
            item[0] = (byte)item.Count;
            return item.ToArray();
        }

        public static byte[] List(params byte[][] items)
        {
            // Ends the list with a two-byte zero size; GetPidlPath stops on any size under 3.
            return items.SelectMany(i => i).Concat(new byte[2]).ToArray();
        }
    }
}
