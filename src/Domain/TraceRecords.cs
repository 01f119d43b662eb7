/*
 * Defines the plain data records that registry readers fill. Each TraceRecord subclass holds one
 * found item, such as a service, share, patch, autorun entry or network map. Each TraceTreeRecord
 * subclass is also a DFTreeNode, so MRU and UserAssist items can be placed in a node tree whose
 * NodeCollection sets their Parent on insert. Both bases carry a list of the hive file paths a
 * record came from. The types hold no logic, and every value is set through public setters.
 */
using System;
using System.Collections.Generic;

namespace DORREVEX.DF.Domain
{
    /// <summary>
    /// 痕迹记录: a record read from the registry, with the hive files it was read from.
    /// </summary>
    public abstract class TraceRecord
    {
        /// <summary>
        /// Get-only and created empty, so it is never null; callers add paths to it rather than
        /// assign a new list, and one record can name several hive files.
        /// </summary>
        public List<string> SourceFilePaths { get; } = new List<string>();
    }

    /// <summary>
    /// 痕迹记录 shown as a node of a tree.
    /// </summary>
    public abstract class TraceTreeRecord : DFTreeNode
    {
        /// <summary>
        /// Declared again rather than inherited, because C# allows one base class and this type
        /// already derives from DFTreeNode, so it cannot share TraceRecord's list.
        /// </summary>
        public List<string> SourceFilePaths { get; } = new List<string>();
        public string SystemName { get; set; }
        public string UserName { get; set; }
    }

    public class WindowsSystemInfo : TraceRecord
    {
        public string CSDVersion { get; set; }
        public string CurrentVersion { get; set; }
        public string EditionID { get; set; }
        /// <summary>
        /// Null where no install date is known; the example program prints it through
        /// os?.InstallDate, so both a null record and a null date print as empty text.
        /// </summary>
        public DateTime? InstallDate { get; set; }
        public string PathName { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string RegisteredOrganization { get; set; }
        public string RegisteredOwner { get; set; }
        public string BuildLab { get; set; }
        public string SystemRoot { get; set; }
        public string ComputerName { get; set; }
        public DateTime? LastShutDownTime { get; set; }
        /// <summary>
        /// Kept as text, unlike Partition.OSType, which is the EnumOSType enum, so comparing the
        /// two needs a conversion such as ToString or Enum.Parse.
        /// </summary>
        public string OSType { get; set; }
    }

    public class NetWorkInfo : TraceRecord
    {
        public string Name { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Nullable, so a missing value (null) stays distinct from a value of 0.
        /// </summary>
        public int? EnableDhcp { get; set; }
        public string IP { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string DNS { get; set; }
        public string DhcpIpAddress { get; set; }
        public string DhcpServer { get; set; }
        public string DhcpDefaultGateway { get; set; }
        public string DhcpSubnetMask { get; set; }
    }

    public class TimeZoneInfos : TraceRecord
    {
        public string Display { get; set; }
        public string Std { get; set; }
    }

    public class HardWareInfo : TraceRecord
    {
        public string DeviceId { get; set; }
        public string DeviceFriendlyName { get; set; }
        public string DeviceDesc { get; set; }
        public string DeviceClass { get; set; }
        public string DeviceMfg { get; set; }
        public string Service { get; set; }
        public string Driver { get; set; }
    }

    public class WindowsAppEntity : TraceRecord
    {
        public string Name { get; set; }
        public string VersionDesc { get; set; }
        /// <summary>
        /// Text, not DateTime? as in WindowsSystemInfo and SystemPatchInfo, so whatever format is
        /// stored is kept as it is, and sorting it sorts by text.
        /// </summary>
        public string InstallDate { get; set; }
        public string InstallPath { get; set; }
        public string InstallSource { get; set; }
        public string Publisher { get; set; }
    }

    public class SystemPatchInfo : TraceRecord
    {
        public string DisplayName { get; set; }
        public string InstallUser { get; set; }
        public DateTime? InstalledDate { get; set; }
        public string InstalledLocation { get; set; }
    }

    public class ServicesInfo : TraceRecord
    {
        public string ServiceName { get; set; }
        public string ServiceDesc { get; set; }
        public string StartType { get; set; }
        public string LoadAccount { get; set; }
        public string ServicePath { get; set; }
    }

    public class ShareInfo : TraceRecord
    {
        public string DisplayName { get; set; }
        public string SharePath { get; set; }
    }

    public class CloneOSInfo : TraceRecord
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// Text, not bool, so it holds whatever string was stored rather than a true or false
        /// value.
        /// </summary>
        public string IsClone { get; set; }
        public string InstallTime { get; set; }
        public string SupportURL { get; set; }
    }

    public class MacInfo : TraceRecord
    {
        public string Apdater { get; set; }
        public string Descript { get; set; }
        public string NetName { get; set; }
        public string ModifiedMAC { get; set; }
        public string RealMAC { get; set; }
        /// <summary>
        /// A plain bool, so it is false unless set; nothing here derives it from ModifiedMAC and
        /// RealMAC, so whoever fills the record must keep the three consistent.
        /// </summary>
        public bool IsModify { get; set; }
        public string Ip { get; set; }
        public string GateWay { get; set; }
        public string DnsServer { get; set; }
        public string SubNetMask { get; set; }
        public string DhcpServer { get; set; }
        public string ObtainTime { get; set; }
        public string TerminateTime { get; set; }
    }

    public class UserPathInfo : TraceRecord
    {
        public string UserName { get; set; }
        public string UserPath { get; set; }
    }

    public class AutoRunInfo : TraceRecord
    {
        public string DisplayName { get; set; }
        public string RunPatn { get; set; }
        public string UserName { get; set; }
    }

    public class SearchWordInfo : TraceRecord
    {
        public string SearchSort { get; set; }
        public string SearchWord { get; set; }
        public string SearchType { get; set; }
        public string UserName { get; set; }
        public string UserPath { get; set; }
    }

    public class RunCmdInfo : TraceRecord
    {
        public string Mark { get; set; }
        public string CmdText { get; set; }
        public string UserName { get; set; }
        public string UserPath { get; set; }
    }

    public class NetWorkMap : TraceRecord
    {
        public string ProviderName { get; set; }
        public string RemotePath { get; set; }
        public string DrivePath { get; set; }
        public string UserName { get; set; }
    }

    public class TypeUrlInfo : TraceRecord
    {
        public string UrlSort { get; set; }
        public string Address { get; set; }
        public string UserName { get; set; }
    }

    public class TerminalDesktop : TraceRecord
    {
        public string Address { get; set; }
        public string LoginName { get; set; }
        public string UserName { get; set; }
    }

    public class RecentVisitedOfficeDocInfo : TraceTreeRecord
    {
        /// <summary>
        /// Record holds the entry as one string; the NodeText inherited from DFTreeNode is a
        /// separate field and is not set from it here.
        /// </summary>
        public string Record { get; set; }
    }

    public class LastRunMruInfo : TraceTreeRecord
    {
        public string Record { get; set; }
    }

    public class OpenSaveMruInfo : TraceTreeRecord
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// A program and the folder it last opened or saved in (LastVisitedMRU).
    /// </summary>
    public class LastVisitedAppInfo : TraceTreeRecord
    {
        public string ProgramName { get; set; }
        public string FolderPath { get; set; }
    }

    /// <summary>
    /// A program run from the shell (UserAssist), with its run count and last run.
    /// </summary>
    public class UserAssistAppInfo : TraceTreeRecord
    {
        public string ProgramName { get; set; }
        /// <summary>
        /// Defaults to 0 until set, so a record with RunCount 0 cannot be told apart from one whose
        /// count was never filled; LastRunTime stays null when unset.
        /// </summary>
        public int RunCount { get; set; }
        public DateTime? LastRunTime { get; set; }
    }
}
