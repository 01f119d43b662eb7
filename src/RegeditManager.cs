/*
 * Reads the Windows registry of one partition and turns chosen keys into domain records. These
 * cover system, network, time zone, hardware, software, patch, service, share, clone, MAC, user
 * and per-user activity data. Construction finds the SOFTWARE, SYSTEM and each user's NTUSER hive
 * and passes each one through FileRecovery.RecoveryFile. It keeps a map of the returned paths,
 * which GetRelationPath uses to tag records with their source files. Readers look up a MapConfig
 * by TraceType and use its RegeditKeys by position through Query, and per-user readers loop over
 * the lazily loaded user list. Clone and MAC data load a hive file through RegeditDLL handles that
 * are unloaded afterwards, and a native callback collects MAC records into a static list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DORREVEX.DF.FoundationService.Localization;
using DORREVEX.DF.Utility;
using DORREVEX.DF.Domain;
using System.IO;
using DORREVEX.DF.ExternalCore;
using System.Runtime.InteropServices;
using DORREVEX.DF.Plugin.WindowsDataParse;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// An instance is bound to one partition for its lifetime. The partition, the Regedit object
    /// and the hive map are set at construction, while the user list and the SID map fill in on
    /// first use. The network-card list and the two native callback delegates are static, so every
    /// instance shares them.
    /// </summary>
    public class RegeditManager
    {
        /// <summary>
        /// Partition whose registry every Query call reads. GetMacInfo and the readers that take a
        /// Partition argument also touch another partition for part of their work.
        /// </summary>
        private readonly Partition _OSPartition;
        /// <summary>
        /// Query asks this object to build its cache for a key and then reads from it, so every
        /// read made through Query uses this one object.
        /// </summary>
        private readonly Regedit _regedit;
        /// <summary>
        /// Backing field for UserPathInfos. It is null until the first read; after that the list
        /// from GetUserPathInfo is kept and never rebuilt for this instance.
        /// </summary>
        private IEnumerable<UserPathInfo> _UserPathList;
        /// <summary>
        /// Filled by the native MAC callback during GetMacInfo and cleared at the end of that call
        /// or by ReMoveAllData. Because it is static, every instance shares it.
        /// </summary>
        private static List<NETWORK_CARD_MAC_INFO> _ListNetworkCardMacInfo;
        /// <summary>
        /// Holds the read-file delegate that GetRegFileHandle hands to LoadRegFile, keeping it
        /// referenced while native code may call it.
        /// </summary>
        private static RegeditDLL.lpfn_fs_read_file _RegCallBack;
        /// <summary>
        /// Holds the MAC-record delegate whose function pointer GetMacInfo passes to native code,
        /// so the delegate stays referenced while that pointer is in use.
        /// </summary>
        private static RegeditDLL.lpfnInsertNetworkMacInfoList _MacCallBack;
        /// <summary>
        /// Maps a user SID string to a user name. GetUserPathInfo creates and fills it, and
        /// GetSystemPatchInfo reads it to turn InstallUser SIDs into names.
        /// </summary>
        private Dictionary<string, string> _DictUserInfo;
        /// <summary>
        /// Maps "software", "system" and each user name to the path FileRecovery returned for that
        /// hive. GetRelationPath reads it to list a record's source files.
        /// </summary>
        private Dictionary<string, string> _RegeditFilePath;

        /// <summary>
        /// Order matters here. _regedit must exist before GetRegistryFilePath runs, because that
        /// method reads UserPathInfos, which queries the registry through Query and so through
        /// _regedit.
        /// </summary>
        public RegeditManager(Partition osPartition)
        {
            _OSPartition = osPartition;
            _regedit = new Regedit();
            // Only the first instance creates the static list. Later instances reuse it, together
            // with any records still in it.
            if (_ListNetworkCardMacInfo == null)
                _ListNetworkCardMacInfo = new List<NETWORK_CARD_MAC_INFO>();
            _RegeditFilePath = GetRegistryFilePath();
        }

        /// <summary>
        /// Loads the user list on first access; GetUserPathInfo also fills _DictUserInfo as a side
        /// effect. An empty list is not null, so it is kept too, and a partition with no users is
        /// not queried again.
        /// </summary>
        private IEnumerable<UserPathInfo> UserPathInfos
        {
            get
            {
                if (_UserPathList == null)
                {
                    _UserPathList = GetUserPathInfo();
                }

                return _UserPathList;
            }
        }

        /// <summary>
        /// 清理所有数据
        /// </summary>
        public static void ReMoveAllData()
        {
            // Only the static MAC list is reset. Per-instance state, such as the user list and the
            // hive map, is left as it is.
            if (_ListNetworkCardMacInfo != null)
            {
                _ListNetworkCardMacInfo.Clear();
            }
        }

        /// <summary>
        /// 获取注册表文件映射表.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetRegistryFilePath()
        {
            // Builds the hive map used by GetRelationPath. When the partition has no OS, the map
            // is returned empty, without the software and system entries that GetRelationPath
            // reads by indexer.
            Dictionary<string, string> path = new Dictionary<string, string>();
            //判断是否有系统文件
            if (!_OSPartition.IsExistOS)
            {
                return path;
            }
            
            // Both machine hives are looked up under Windows\System32\config beneath the partition
            // root. Each file found is passed to FileRecovery.RecoveryFile, and the path it
            // returns is what the map stores.
            string softwarePath = Path.Combine(_OSPartition.Path, "Windows\\System32\\config\\", "SOFTWARE");
            string systemPath = Path.Combine(_OSPartition.Path, "Windows\\System32\\config\\", "SYSTEM");
            FileX softwareFile = _OSPartition.FirstOrDefault(softwarePath);
            if (softwareFile != null)
            {
                path.Add("software", FileRecovery.RecoveryFile(softwareFile));
            }

            FileX systemFile = _OSPartition.FirstOrDefault(systemPath);
            if (systemFile != null)
            {
                path.Add("system", FileRecovery.RecoveryFile(systemFile));
            }

            // Reading UserPathInfos here runs GetUserPathInfo on first use, so building the map
            // also loads the user list and the SID map.
            foreach (var item in UserPathInfos)
            { 
                string ntUserFilePath = Path.Combine(_OSPartition.Path, (_OSPartition.IsWinNt5() ? "Documents and Settings" : "Users"), item.UserName, "NTUSER.dat".ToLower());   //Users\{UserName}\NTUSER.DAT
                FileX ntUserFile = _OSPartition.FirstOrDefault(ntUserFilePath);
                if (ntUserFile != null)
                {
                    // Dictionary.Add throws ArgumentException on a repeated key. Two users with
                    // the same name, or a user named software or system, therefore stop
                    // construction here.
                    path.Add(item.UserName, FileRecovery.RecoveryFile(ntUserFile));
                }
            }

            return path;
        }

        /// <summary>
        /// 获取数据依赖文件路径
        /// </summary>
        /// <param name="regeditKeys"></param>
        /// <returns></returns>
        private List<string> GetRelationPath(string[] regeditKeys, string username = "")
        {
            // Without a user name, each key adds machine hive paths by substring. A key containing
            // software adds SOFTWARE; otherwise one containing system adds SYSTEM; otherwise
            // exactly hkey_local_machine adds both. Example: [HKEY_LOCAL_MACHINE\SOFTWARE\X,
            // HKEY_LOCAL_MACHINE\SYSTEM\Y] gives [softwarePath, systemPath]. Repeated paths are
            // not removed, and a key matching none adds nothing.
            List<string> relationPath = new List<string>();
            if (string.IsNullOrEmpty(username))
            {
                foreach (string regeditKey in regeditKeys)
                {
                    // Lowercasing makes the match case-insensitive. Software is tested before
                    // system, so a key containing both words maps only to SOFTWARE.
                    string queryRegeditKey = regeditKey.ToLower();
                    if (queryRegeditKey.Contains("software"))
                    {
                        // The indexer throws KeyNotFoundException when this hive was not found at
                        // construction.
                        relationPath.Add(_RegeditFilePath["software"]);
                    }
                    else if (queryRegeditKey.Contains("system"))
                    {
                        relationPath.Add(_RegeditFilePath["system"]);
                    }
                    else if (queryRegeditKey.Equals("hkey_local_machine"))
                    {
                        relationPath.Add(_RegeditFilePath["software"]);
                        relationPath.Add(_RegeditFilePath["system"]);
                    }
                }
            }
            else 
            {
                // With a user name, only that user's NTUSER hive is returned and the key list is
                // ignored. An unknown user gives an empty list rather than an exception.
                if (_RegeditFilePath.TryGetValue(username, out string filePath)) 
                {
                    relationPath.Add(filePath);
                }
            }

            return relationPath;
        }

        /// <summary>
        /// 获取操作系统信息.
        /// </summary>
        /// <returns></returns>
        public WindowsSystemInfo GetOperaSystemInfo()
        {
            // RegeditKeys is read by position: [0] holds the version values, [1] the computer
            // name, [2] the shutdown time and [3] the processor architecture. First throws if the
            // config has no OperaSystem entry.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.OperaSystem);
            WindowsSystemInfo systemInfo = new WindowsSystemInfo();
            // This is a non-recursive query, and only the first returned node is used. With no
            // node the method returns null, not an empty object.
            RegeditNode regNode = Query(mapConfig.RegeditKeys[0]).NodeCollection.FirstOrDefault();
            if (regNode == null)
                return null;

            systemInfo.CSDVersion = regNode.GetItemValue("CSDVersion");
            systemInfo.CurrentVersion = regNode.GetItemValue("CurrentVersion");
            systemInfo.EditionID = regNode.GetItemValue("EditionID");

            string installDate = regNode.GetItemValue("InstallDate");
            if (!string.IsNullOrEmpty(installDate)) 
            {
                // Only a non-empty InstallDate is converted; otherwise the property keeps its
                // default.
                systemInfo.InstallDate = DynamicConvert.ToSafeDateTime(installDate, 1970);
            }
            systemInfo.PathName = regNode.GetItemValue("PathName");
            systemInfo.ProductId = regNode.GetItemValue("ProductId");
            systemInfo.ProductName = regNode.GetItemValue("ProductName");
            systemInfo.RegisteredOrganization = regNode.GetItemValue("RegisteredOrganization");
            systemInfo.RegisteredOwner = regNode.GetItemValue("RegisteredOwner");
            systemInfo.BuildLab = regNode.GetItemValue("BuildLab");
            systemInfo.SystemRoot = regNode.GetItemValue("SystemRoot");

            RegeditNode computerRegNode = Query(mapConfig.RegeditKeys[1]).NodeCollection.FirstOrDefault();
            systemInfo.ComputerName = computerRegNode.GetItemValue("ComputerName");

            // 获取最后关机时间
            RegeditNode shutdownNode = Query(mapConfig.RegeditKeys[2]).NodeCollection.FirstOrDefault();
            if (shutdownNode != null)
            {
                // ShutdownTime arrives as comma-separated hex bytes. ConvetBinaryValue turns them
                // into bytes, and BitConverter reads the first eight as an Int64, so at least
                // eight bytes are needed. FromFileTime then gives local time.
                RegeditItem item = shutdownNode.ItemCollection.FirstOrDefault(_ => _.Key.Equals("ShutdownTime"));
                if (item != null)
                {
                    long fileTime = BitConverter.ToInt64(ConvetBinaryValue(item.Value), 0);
                    systemInfo.LastShutDownTime = DateTime.FromFileTime(fileTime);
                }
            }

            RegeditNode osRegNode = Query(mapConfig.RegeditKeys[3]).NodeCollection.FirstOrDefault();
            if (osRegNode != null) 
            {
                string archType = osRegNode.GetItemValue("PROCESSOR_ARCHITECTURE");
                // "x86" maps to "32", an empty value to "", and any other value, for example
                // "AMD64", to "64".
                systemInfo.OSType = (archType == "x86" ? "32" : string.IsNullOrEmpty(archType) ? "" : "64");
            }

            // All four configured keys go to GetRelationPath, so the record lists each machine
            // hive those keys touch.
            systemInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));

            return systemInfo;
        }

        /// <summary>
        /// 获取网络信息.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<NetWorkInfo> GetNetWorkInfo()
        {
            // RegeditKeys[0] is walked recursively to find Connection subkeys. RegeditKeys[1] is
            // the parent of subkeys named by the same id segment, which hold the IP settings.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.NetWork);
            Collection<NetWorkInfo> result = new Collection<NetWorkInfo>();
            Dictionary<string, string> dicNetInfo = new Dictionary<string, string>();

            RegeditNode nodes = Query(mapConfig.RegeditKeys[0], "", true);
            foreach (RegeditNode node in nodes.NodeCollection)
            {
                // Nodes without values, or whose key does not end in Connection, are skipped.
                if (node.ItemCollection.Count == 0)
                    continue;
                if (!node.Key.EndsWith("Connection"))
                    continue;

                // The id is the segment before Connection. Example: ...\{ABC}\Connection becomes
                // ...\{ABC} and then {ABC}. An id already seen is skipped, so each one is reported
                // once.
                string guid = node.Key.Replace("\\Connection","").Split('\\').LastOrDefault();
                if (guid != null && dicNetInfo.ContainsKey(guid))
                    continue;

                NetWorkInfo netWorkInfo = new NetWorkInfo();

                netWorkInfo.Name = node.GetItemValue("Name");
                netWorkInfo.ID = node.GetItemValue("PnpInstanceID");

                // Non-recursive query of RegeditKeys[1]\<id>; only its first node supplies the
                // settings.
                RegeditNode regNode = Query(mapConfig.RegeditKeys[1] + @"\" + guid).NodeCollection.FirstOrDefault();
                if (regNode != null)
                {
                    string enableDhcp = regNode.GetItemValue("EnableDHCP");
                    // An empty EnableDHCP stays null. Otherwise the text is parsed, so "1" gives 1
                    // and non-numeric text throws FormatException.
                    netWorkInfo.EnableDhcp = !string.IsNullOrEmpty(enableDhcp) ? Convert.ToInt32(enableDhcp) : (int?)null;

                    netWorkInfo.IP = regNode.GetItemValue("IPAddress");
                    netWorkInfo.SubnetMask = regNode.GetItemValue("SubnetMask");
                    netWorkInfo.DefaultGateway = regNode.GetItemValue("DefaultGateway");
                    netWorkInfo.DNS = regNode.GetItemValue("NameServer");
                    netWorkInfo.DhcpIpAddress = regNode.GetItemValue("DhcpIpAddress");
                    netWorkInfo.DhcpServer = regNode.GetItemValue("DhcpServer");
                    netWorkInfo.DhcpDefaultGateway = regNode.GetItemValue("DhcpDefaultGateway");
                    netWorkInfo.DhcpSubnetMask = regNode.GetItemValue("DhcpSubnetMask");

                    // Source paths are attached only when the settings node was found. An adapter
                    // without one is still returned, but with no source files.
                    netWorkInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                }

                result.Add(netWorkInfo);

                // The id is recorded after the record is added, so later Connection nodes with the
                // same id are skipped.
                if (guid != null)
                    dicNetInfo.Add(guid, netWorkInfo.Name);
            }

            return result;
        }

        /// <summary>
        /// 获取时区信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TimeZoneInfos> GetTimeZoneInfo()
        {
            // RegeditKeys[0] holds the active zone values and RegeditKeys[1] the table of zone
            // definitions. How the two are linked differs by OS generation.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.TimeZone);
            Collection<TimeZoneInfos> result = new Collection<TimeZoneInfos>();
            RegeditNode node = Query(mapConfig.RegeditKeys[0]).NodeCollection.FirstOrDefault();
            if (node == null)
            {
                return result;
            }
            // On NT5 the active zone is known only by its StandardName text. Every definition
            // under RegeditKeys[1] whose key ends in Standard Time and whose Std equals that text
            // is returned, so several matches give several records.
            if (_OSPartition.IsWinNt5())
            {
                string timeZoneStdValue = node.GetItemValue("StandardName");

                node = Query(mapConfig.RegeditKeys[1], "", true);
                foreach (RegeditNode item in node.NodeCollection)
                {
                    if (item.Key.EndsWith("Standard Time"))
                    {
                        string std = item.GetItemValue("Std");
                        if (timeZoneStdValue == std)
                        {
                            TimeZoneInfos timeZoneInfos = new TimeZoneInfos();
                            timeZoneInfos.Display = item.GetItemValue("Display");
                            timeZoneInfos.Std = std;
                            timeZoneInfos.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                            result.Add(timeZoneInfos);
                        }
                    }
                }
            }
            else
            {
                // Later systems store the definition's key name in TimeZoneKeyName. Trailing NUL
                // characters are trimmed so it can be appended as a subkey name. Example: "Zone
                // A\0\0" becomes "Zone A", and the query is RegeditKeys[1]\Zone A.
                string timeZoneStd = node.GetItemValue("TimeZoneKeyName").TrimEnd('\0');
                node = Query(mapConfig.RegeditKeys[1] + @"\" + timeZoneStd).NodeCollection.FirstOrDefault();
                // A missing definition gives an empty collection, not null.
                if (node == null)
                {
                    return result;
                }
                TimeZoneInfos timeZoneInfos = new TimeZoneInfos();
                timeZoneInfos.Display = node.GetItemValue("Display");
                timeZoneInfos.Std = node.GetItemValue("Std");
                timeZoneInfos.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                result.Add(timeZoneInfos);
            }

            return result;
        }

        /// <summary>
        /// 获取硬件信息.
        /// </summary>
        /// <returns>硬件信息.</returns>
        public IEnumerable<HardWareInfo> GetHardWareInfo()
        {
            // Walks RegeditKeys[0] recursively. Every node with values and a non-empty HardwareID
            // becomes one device, so intermediate keys without that value are skipped.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.HardWare);

            Collection<HardWareInfo> result = new Collection<HardWareInfo>();

            RegeditNode nodes = Query(mapConfig.RegeditKeys[0], "", true);
            foreach (RegeditNode node in nodes.NodeCollection)
            {
                if (node.ItemCollection.Count == 0)
                    continue;

                string deviceId = node.GetItemValue("HardwareID");
                if (string.IsNullOrEmpty(deviceId))
                    continue;

                HardWareInfo hw = new HardWareInfo();
                hw.DeviceId = deviceId;
                hw.DeviceFriendlyName = node.GetItemValue("FriendlyName");
                // DeviceDesc and Mfg keep only the text after the first ';', through CutString.
                // Example: "abc;Network adapter" becomes "Network adapter".
                hw.DeviceDesc = CutString(node.GetItemValue("DeviceDesc"), ';');
                hw.DeviceClass = node.GetItemValue("Class");
                hw.DeviceMfg = CutString(node.GetItemValue("Mfg"), ';');
                hw.Service = node.GetItemValue("Service");
                hw.Driver = node.GetItemValue("Driver");
                hw.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));

                result.Add(hw);
            }

            return result;
        }

        /// <summary>
        /// 获取已安装软件信息.
        /// </summary>
        /// <returns>已安装软件信息.</returns>
        public IEnumerable<WindowsAppEntity> GetInstallSoftWare()
        {
            // RegeditKeys[0] is tried first; if it gives no nodes, RegeditKeys[1] is queried
            // instead.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.AppEntity);
            Collection<WindowsAppEntity> result = new Collection<WindowsAppEntity>();
            RegeditNode nodes = Query(mapConfig.RegeditKeys[0], "", true);

            if (nodes.NodeCollection.Count == 0)
            {
                nodes = Query(mapConfig.RegeditKeys[1], "", true);
            }

            if (nodes.NodeCollection.Count == 0 && _OSPartition.IsCurrentOS)
            {
                nodes = Query(mapConfig.RegeditKeys[1], "", true);
            }

            foreach (RegeditNode node in nodes.NodeCollection)
            {
                // Nodes without a DisplayName, including parent keys that hold no values, are
                // skipped.
                string displayName = node.GetItemValue("DisplayName");
                if (string.IsNullOrEmpty(displayName))
                    continue;

                WindowsAppEntity app = new WindowsAppEntity();
                app.Name = displayName;
                app.VersionDesc = node.GetItemValue("DisplayVersion");
                string installedDate = node.GetItemValue("InstallDate");

                // InstallDate must be eight digits in yyyyMMdd order with no separators. When
                // parsing fails, TryParseExact leaves DateTime.MinValue in time, and that value is
                // what gets formatted.
                if (installedDate != "")
                {
                    DateTime time;
                    DateTime.TryParseExact(installedDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out time);
                    app.InstallDate = time.ToDateString();
                }

                app.InstallPath = node.GetItemValue("InstallLocation");
                app.InstallSource = node.GetItemValue("InstallSource");
                app.Publisher = node.GetItemValue("Publisher");
                app.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));

                result.Add(app);
            }

            return result;
        }

        /// <summary>
        /// 获取系统更新补丁信息.
        /// </summary>
        /// <returns>系统补丁.</returns>
        public IEnumerable<SystemPatchInfo> GetSystemPatchInfo()
        {
            // The branches use different keys: NT5 reads RegeditKeys[1] and [2], and later systems
            // read RegeditKeys[0].
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.SystemPatch);

            Collection<SystemPatchInfo> systemPatchInfos = new Collection<SystemPatchInfo>();

            if (_OSPartition.IsWinNt5())
            {
                RegeditNode regNode = Query(mapConfig.RegeditKeys[1], "", true);
                foreach (RegeditNode node in regNode.NodeCollection)
                {
                    // Depth filter: keys with eight or more backslash-separated segments are
                    // skipped. Example: A\B\C\D\E\F\G has seven segments and is kept.
                    if (node.Key.Split('\\').Length >= 8)
                        continue;

                    SystemPatchInfo hotFixInfo = new SystemPatchInfo();
                    hotFixInfo.DisplayName = node.GetItemValue("Comments");
                    // Nodes whose Comments value is blank after trimming are skipped.
                    if(string.IsNullOrEmpty(hotFixInfo.DisplayName.Trim()))
                        continue;
                    hotFixInfo.InstallUser = node.GetItemValue("Installed By");  //读取user名称
                    hotFixInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                    systemPatchInfos.Add(hotFixInfo);
                }

                RegeditNode regNode2 = Query(mapConfig.RegeditKeys[2], "", true);
                foreach (RegeditNode node in regNode2.NodeCollection)
                {
                    string id = node.Key.Split('\\').LastOrDefault();
                    // Only subkeys whose last segment starts with KB are read here. The display
                    // name falls back from Description to PackageName to that key name, and since
                    // the key name starts with KB it is never empty for these records.
                    if (id != null && id.StartsWith("KB"))
                    {
                        SystemPatchInfo patchInfo = new SystemPatchInfo();
                        patchInfo.DisplayName = node.GetItemValue("Description");
                        if (string.IsNullOrEmpty(patchInfo.DisplayName))
                            patchInfo.DisplayName = node.GetItemValue("PackageName");
                        if (string.IsNullOrEmpty(patchInfo.DisplayName))
                            patchInfo.DisplayName = node.Key.Split('\\').LastOrDefault();
                        patchInfo.InstallUser = node.GetItemValue("InstalledBy");
                        patchInfo.InstalledDate = node.GetItemValue("InstalledDate").ToSafeDateTime();
                        patchInfo.InstalledLocation = node.GetItemValue("UninstallCommand");
                        patchInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                        systemPatchInfos.Add(patchInfo);
                    }
                }
            }
            else
            {
                // GetUserPathInfo is called only so that it creates _DictUserInfo; its return
                // value is dropped. The map may already exist from an earlier UserPathInfos read.
                if (_DictUserInfo == null)
                    GetUserPathInfo();
                RegeditNode regNode = Query(mapConfig.RegeditKeys[0], "", true);
                foreach (RegeditNode node in regNode.NodeCollection)
                {
                    // Keys with nine or more segments are skipped, so only entries above that
                    // depth are read.
                    if (node.Key.Split('\\').Length >= 9)
                        continue;

                    SystemPatchInfo patchInfo = new SystemPatchInfo();
                    // Only entries whose Visibility value is exactly "2" are reported.
                    if (node.GetItemValue("Visibility") == "2")
                    {
                        patchInfo.DisplayName = node.GetItemValue("InstallName");
                        string installDateHigh = node.GetItemValue("InstallTimeHigh");
                        string installDateLow = node.GetItemValue("InstallTimeLow");
                        if(!string.IsNullOrEmpty(installDateHigh) && !string.IsNullOrEmpty(installDateLow))
                        {
                            // Both halves must parse as signed 32-bit decimal text; int.Parse
                            // throws FormatException or OverflowException on anything else. The
                            // combined time is shifted by eight hours.
                            patchInfo.InstalledDate = ConvertUTCFileTime(int.Parse(installDateHigh), int.Parse(installDateLow), 8);
                        }
                        
                        string installUser;
                        string installUserKey = node.GetItemValue("InstallUser");
                        // InstallUser holds a SID. It is replaced by the mapped user name when
                        // _DictUserInfo has one; otherwise the SID text is kept.
                        _DictUserInfo.TryGetValue(installUserKey, out installUser);
                        patchInfo.InstallUser = installUser ?? installUserKey;
                        // Doubled backslashes in the location are collapsed to single ones.
                        patchInfo.InstalledLocation = node.GetItemValue("InstallLocation").Replace("\\\\", "\\");
                        patchInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                        systemPatchInfos.Add(patchInfo);
                    }
                }
            }
            
            return systemPatchInfos;
        }

        /// <summary>
        /// 转换UTC时间
        /// </summary>
        /// <param name="height"></param>
        /// <param name="low"></param>
        /// <param name="timeZone">时区</param>
        /// <returns></returns>
        private DateTime? ConvertUTCFileTime(int height, int low,int timeZone=0)
        {
            // Joins the two halves into a 64-bit FILETIME, then adds timeZone hours. Each half is
            // cast to uint first so a negative int does not sign-extend: low -1 becomes 0xFFFFFFFF
            // and leaves the high half intact. Example: height 1, low 0 gives 4294967296 ticks,
            // about 429.5 seconds after the FILETIME start.
            try
            {
                DateTime time = DateTime.FromFileTimeUtc(((long)(uint)height << 32) | ((long)(uint)low));
                return time.AddHours(timeZone);

            }
            catch
            {
                // A value outside DateTime's range makes FromFileTimeUtc or AddHours throw, and
                // any exception here becomes null.
                return null;
            }

        }
        
        /// <summary>
        /// 获取服务信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ServicesInfo> GetServicesInfo()
        {
            // Two configs are used. Services lists the service keys, and ServicesDescribe supplies
            // a per-user table that maps raw DisplayName and Description strings to other text.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.Services);
            Collection<ServicesInfo> servicesInfos = new Collection<ServicesInfo>();

            RegeditNode regNode = Query(mapConfig.RegeditKeys[0], "", true);
            ICollection<RegeditItem> serviceDescribeSet = null;

            MapConfig descrbieCfg = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.ServicesDescribe);

            // For each user, the ServicesDescribe key is queried in that user's hive: [0] on the
            // current OS, [1] otherwise. The values of the last returned node are collected. The
            // first collection found is kept and later users' values are appended to it, so
            // serviceDescribeSet stays null only if no user had a node.
            foreach (UserPathInfo info in UserPathInfos)
            {
                string queryKey = _OSPartition.IsCurrentOS ? descrbieCfg.RegeditKeys[0] : descrbieCfg.RegeditKeys[1];
                RegeditNode node = Query(queryKey, info.UserName, true);
                if (node.NodeCollection.Count > 0)
                {
                    if (serviceDescribeSet != null)
                    {
                        serviceDescribeSet.AddRange(node.NodeCollection.LastOrDefault().ItemCollection);
                    }
                    else
                    {
                        serviceDescribeSet = node.NodeCollection.LastOrDefault().ItemCollection;
                    }
                }
            }


            foreach (RegeditNode regeditNodeitem in regNode.NodeCollection)
            {
                // Keys with six or more segments lie below a service and are skipped. A node
                // without a Start value is not treated as a service.
                if (regeditNodeitem.Key.Split('\\').Length >= 6)
                    continue;

                string start = regeditNodeitem.GetItemValue("Start");
                if (string.IsNullOrEmpty(start))
                    continue;

                ServicesInfo services = new ServicesInfo();
                // An empty DisplayName falls back to the service key's last segment. Example:
                // ...\Services\Foo with no DisplayName gives Foo.
                string displayName = regeditNodeitem.GetItemValue("DisplayName") == "" ? regeditNodeitem.Key.Substring(regeditNodeitem.Key.LastIndexOf("\\") + 1) : regeditNodeitem.GetItemValue("DisplayName");
                #region 设置ServicesName和ServicesDesc
                if (serviceDescribeSet != null)
                {
                    // Doubled backslashes in lookup keys are collapsed before comparing. The first
                    // matching value, also collapsed, replaces the raw name; with no match the raw
                    // text is kept. Description is resolved the same way.
                    var nameIEnumerable = serviceDescribeSet.Where(g => (g.Key.Replace("\\\\", "\\")) == displayName);
                    services.ServiceName = nameIEnumerable.Any() ? nameIEnumerable.FirstOrDefault().Value.Replace("\\\\", "\\") : displayName;

                    var descriptionIEnumerable = serviceDescribeSet.Where(g => g.Key.Replace("\\\\", "\\") == regeditNodeitem.GetItemValue("Description"));
                    services.ServiceDesc = descriptionIEnumerable.Any() ? descriptionIEnumerable.FirstOrDefault().Value.Replace("\\\\", "\\") : regeditNodeitem.GetItemValue("Description");
                }
                else
                {
                    services.ServiceName = displayName;
                    services.ServiceDesc = regeditNodeitem.GetItemValue("Description");
                }
                #endregion
                services.StartType = start;
                services.LoadAccount = regeditNodeitem.GetItemValue("ObjectName");
                services.ServicePath = regeditNodeitem.GetItemValue("ImagePath");
                services.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                servicesInfos.Add(services);
            }

            return servicesInfos;
        }

        /// <summary>
        /// 获取共享信息
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ShareInfo> GetShareInfo()
        {
            // Each value under the first node of RegeditKeys[0] is one share, named by the value
            // name.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.Share);

            Collection<ShareInfo> shareInfos = new Collection<ShareInfo>();
            RegeditNode regNode = Query(mapConfig.RegeditKeys[0]).NodeCollection.FirstOrDefault();

            if (regNode == null)
            {
                return shareInfos;
            }

            foreach (RegeditItem item in regNode.ItemCollection)
            {
                ShareInfo shareInfo = new ShareInfo();
                shareInfo.DisplayName = item.Key;

                string value = item.GetCorrectValue();
                if (!value.IsNullOrEmpty())
                {
                    // The pattern expects the fields in a fixed order with no separators:
                    // CSCFlags, MaxUses, Path, Permissions, Remark, ShareName, Type, matched
                    // case-insensitively. Path is the shortest text up to Permissions=. Example:
                    // "CSCFlags=0MaxUses=5Path=D:\dataPermissions=0Remark=ShareName=dataType=0"
                    // gives D:\data. With no match, the group value is an empty string.
                    string regex = @"CSCFlags=(?<CSCFlags>\d+?)MaxUses=(?<MaxUses>\d+?)Path=(?<Path>.*?)Permissions=(?<Permissions>\d?)Remark=(?<Remark>.*?)ShareName=(?<Name>.*?)Type=(?<Type>\d?)";

                    Match match = Regex.Match(value, regex, RegexOptions.IgnoreCase);
                    shareInfo.SharePath = match.Groups["Path"].Value;
                }
                shareInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                shareInfos.Add(shareInfo);
            }

            return shareInfos;
        }

        /// <summary>
        /// 获取加载的注册表文件
        /// </summary> 
        /// <param name="srcFile"></param>
        /// <returns></returns>
        private IntPtr GetRegFileHandle(FileX srcFile)
        {
            // Describes where the hive file lies on disk (first sector, ids, attributes and size)
            // so native code can read it from the partition. The read callback is stored in the
            // static field before the call, and OffSet is fixed at 0 here. The returned handle is
            // released with RegeditDLL.UnLoadRegFile.
            FILE_RECOVERY_INFO fileInfo = new FILE_RECOVERY_INFO
            {
                OffsetSec = srcFile.PhysicalSector,
                FileId = srcFile.FileID,
                ParentFileId = srcFile.ParentID,
                Attr = (byte)srcFile.Attributes,
                OffSet = 0,
                Size = (ulong)srcFile.Size
            };
            _RegCallBack = RegeditDLL.ReadFile;
            return RegeditDLL.LoadRegFile(_RegCallBack, srcFile.PartitionHanlder, ref fileInfo);
        }

        private Dictionary<string, string> ReadNodeData(IEnumerable<LINK_REG_VALUE_KEY_INFO> valueData)
        {
            // Decodes each native value record into a map from name to text. A repeated name
            // overwrites the earlier entry, because the indexer is used rather than Add.
            Dictionary<string, string> dic = new Dictionary<string, string>();

            foreach (LINK_REG_VALUE_KEY_INFO item in valueData)
            {
                LINK_REG_VALUE_KEY_INFO regVaSet = item;
                string name = regVaSet.vki.name.ToAnsiString();
                //如果是Mfg或DeviceDesc，使用GB2312编码
                string data = null;
                if (name.Equals("Mfg") || name.Equals("DeviceDesc"))
                {   
                    data = regVaSet.vki.data.ToGB2312String();
                }
                else
                {
                    data = regVaSet.vki.data.ToAnsiString();
                }
                dic[name] = data;
            }

            return dic;
        }

        /// <summary>
        /// Returns the value for key, or an empty string when it is absent, so callers never see a
        /// missing-key exception.
        /// </summary>
        private string GetNodePropertyValue(Dictionary<string, string> dic, string key)
        {
            if (dic.ContainsKey(key))
                return dic[key];
            return string.Empty;
        }

        /// <summary>
        /// 获取克隆操作系统
        /// </summary>
        /// <returns></returns>
        public IEnumerable<CloneOSInfo> GetCloneOsInfo()
        {
            // Returns an empty collection when the partition has no OS; otherwise it holds at most
            // one record.
            Collection<CloneOSInfo> infos = new Collection<CloneOSInfo>();

            if (!_OSPartition.IsExistOS) return infos;
            // A manufacturer found in this list selects one localized IsClone text, and any other
            // manufacturer selects the other. List.Contains matches exactly and is case-sensitive.
            List<string> machineManufacturerKeyWordList = new List<string>
            {
                "Acer", "Dell", "Lenovo", "HP", "ASUS", "Toshiba", "SONY",
                "Samsung", "Haier", "Founder", "Alienware","Great Wall","LG","GIGABYTE","HEDY"
            };

            EnumOSType osType = _OSPartition.OSType;
            // Only OSType WindowsXP reads oeminfo.ini. Every other type reads OEMInformation from
            // the SOFTWARE hive, and a null from that path, when the hive file is missing, adds
            // nothing.
            if (osType == EnumOSType.WindowsXP)
            {
                infos.Add(GetWinXpCloneInfo(_OSPartition, machineManufacturerKeyWordList));
            }
            else
            {
                CloneOSInfo info = GetWin7UpCloneInfo(_OSPartition, machineManufacturerKeyWordList);
                if (info != null)
                    infos.Add(info);
            }

            return infos;
        }

        /// <summary>
        /// 获取xp,2003系统克隆信息
        /// </summary>
        /// <param name="partition"></param>
        /// <param name="manufacturerList"></param>
        /// <returns></returns>
        private CloneOSInfo GetWinXpCloneInfo(Partition partition, List<string> manufacturerList)
        {
            // Starts from a default record with Manufacturer "Microsoft". That default is returned
            // unchanged when oeminfo.ini is absent.
            CloneOSInfo cloneInfo = new CloneOSInfo
            {
                Manufacturer = "Microsoft",
                IsClone = Language.Get("LANGKEY_Fou_02405")
            };

            string oeminfoPath = Path.Combine(partition.Path, "WINDOWS\\system32\\oeminfo.ini");
            FileX oeminfoFile = partition.FirstOrDefault(oeminfoPath);
            if (oeminfoFile == null)
            {
                return cloneInfo;
            }

            string oeminfoFilePath;
            // A file flagged IsNeedRecovery is passed to FileRecovery and read from the returned
            // path; otherwise it is read from its FullPath.
            if (oeminfoFile.IsNeedRecovery)
            {
                oeminfoFilePath = FileRecovery.RecoveryFile(oeminfoFile);
            }
            else
            {
                oeminfoFilePath = oeminfoFile.FullPath;
            }

            // The file is decoded as GB2312. The first line containing Manufacturer= supplies the
            // name, with that text removed. Example: "Manufacturer=Xyz" gives "Xyz".
            List<string> fileContentLines = File.ReadAllLines(oeminfoFilePath, Encoding.GetEncoding("GB2312")).ToList();
            cloneInfo.Manufacturer = fileContentLines.Find(p => p.Contains("Manufacturer=")).Replace("Manufacturer=", string.Empty);
            // InstallTime is the ini file's last write time, formatted with the invariant culture.
            cloneInfo.InstallTime = oeminfoFile.LastWriteDate.ToString(CultureInfo.InvariantCulture);
            cloneInfo.IsClone = manufacturerList.Contains(cloneInfo.Manufacturer) ? Language.Get("LANGKEY_Fou_02406") : Language.Get("LANGKEY_Shi_02407");
            cloneInfo.SourceFilePaths.Add(oeminfoFile.FullPath);
            return cloneInfo;
        }

        /// <summary>
        /// 获取win7及以上系统克隆信息
        /// </summary>
        /// <param name="partition"></param>
        /// <param name="manufacturerList"></param>
        /// <returns></returns>
        private CloneOSInfo GetWin7UpCloneInfo(Partition partition, List<string> manufacturerList)
        {
            // Returns null when the SOFTWARE hive file is missing, and the Microsoft default when
            // the OEMInformation key has no values.
            CloneOSInfo cloneInfo = new CloneOSInfo();
            cloneInfo.Manufacturer = "Microsoft";
            cloneInfo.IsClone = Language.Get("LANGKEY_Fou_02408");
            string configPath = Path.Combine(partition.Path, "WINDOWS\\system32\\config\\software");
            FileX configFile = partition.FirstOrDefault(configPath);
            if (configFile == null)
            {
                return null;
            }
            // The hive is opened through native code, read once and unloaded at once; the handle
            // is not used after UnLoadRegFile.
            IntPtr fileHandle = GetRegFileHandle(configFile);
            Dictionary<string, string> cloneValue = GetRegCloneInfo(fileHandle, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\OEMInformation");
            RegeditDLL.UnLoadRegFile(ref fileHandle);
            if (!cloneValue.Any())
            {
                return cloneInfo;
            }
            // A fresh record is filled from the values, and a missing value becomes an empty
            // string through GetNodePropertyValue. AcessTime is the entry GetRegCloneInfo adds
            // from the key's time stamp.
            CloneOSInfo info = new CloneOSInfo();
            info.Manufacturer = GetNodePropertyValue(cloneValue, "Manufacturer");
            info.Model = GetNodePropertyValue(cloneValue, "Model");
            info.InstallTime = GetNodePropertyValue(cloneValue, "AcessTime");
            info.SupportURL = GetNodePropertyValue(cloneValue, "SupportURL");
            info.IsClone = manufacturerList.Contains(info.Manufacturer) ? Language.Get("LANGKEY_Fou_02409") : Language.Get("LANGKEY_Shi_02410");
            // Passing only HKEY_LOCAL_MACHINE makes GetRelationPath list both the SOFTWARE and
            // SYSTEM hive paths.
            info.SourceFilePaths.AddRange(GetRelationPath(new[] { "HKEY_LOCAL_MACHINE" }));
            return info;
        }

        /// <summary>
        /// 获取SOFTWARE克隆信息
        /// </summary>
        /// <param name="pVol"></param>
        /// <param name="regValue"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetRegCloneInfo(IntPtr pVol, string regValue)
        {
            // Reads the value list of key regValue from the loaded hive pVol into a native
            // structure that ptr points to. RelaseKeyValueInfo frees that structure at the end.
            IntPtr ptr = IntPtr.Zero;
            if (RegeditDLL.GetKeyValueInfo(pVol, regValue, ref ptr) != 0)
            {
                RegeditDLL.RelaseKeyValueInfo(pVol, ref ptr);
            }
            var nodeVkSet = ptr.ToStruct<REG_NODE_KEY_DATA_INFO>();

            // A key with no values gives an empty dictionary.
            if (nodeVkSet.nki.vk_cnts == 0)
            {
                return new Dictionary<string, string>();
            }

            IEnumerable<LINK_REG_VALUE_KEY_INFO> valueData = nodeVkSet.ReadNodeDatas();
            Dictionary<string, string> data = ReadNodeData(valueData);

            // nki.atm is taken as seconds: multiplying by 10^7 gives ticks from DateTime.MinValue,
            // then 1969 years are added and eight hours subtracted. Example: atm 86400 is one day,
            // so the result is one day into year 1970, minus eight hours. ToString uses the
            // current culture's default format.
            DateTime acessTimeLocal = new DateTime(nodeVkSet.nki.atm * 10000000L);
            acessTimeLocal = acessTimeLocal.AddYears(1969);
            DateTime acessTime = acessTimeLocal.AddHours(-8);
            data["AcessTime"] = acessTime.ToString();

            RegeditDLL.RelaseKeyValueInfo(pVol, ref ptr);
            return data;
        }

        /// <summary>
        /// 网卡Mac回调
        /// </summary>
        /// <param name="info"></param>
        /// <param name="records"></param>
        private static void RegditNetWorkCardMacInfoCallBack(ref NETWORK_CARD_MAC_INFO info, uint records)
        {
            // Native code calls this for each network card record during RegditForensicTracks, and
            // each call appends the record to the static list.
            _ListNetworkCardMacInfo.Add(info);
        }

        /// <summary>
        /// 获取Mac时间
        /// </summary>
        /// <param name="vol"></param>
        /// <param name="regFileName"></param>
        /// <returns></returns> 
        public List<MacInfo> GetMacInfo(Partition vol, string regFileName)
        {
            // The hive named regFileName is loaded from vol. The adapter names, descriptions and
            // IP data, however, come from Query, which reads this manager's own partition.
            FileX file = vol.FirstOrDefault(regFileName);
            if (file == null)
            {
                return new List<MacInfo>();
            }

            RegeditDLL.lpfn_fs_read_file callBack = RegeditDLL.ReadFile;
            // Unlike GetRegFileHandle, the offset field here takes the file's PhysicalOffset.
            FILE_RECOVERY_INFO fileInfo = new FILE_RECOVERY_INFO()
            {
                OffsetSec = file.PhysicalSector,
                FileId = file.FileID,
                ParentFileId = file.ParentID,
                Attr = (byte)file.Attributes,
                OffSet = (short)file.PhysicalOffset,
                Size = (ulong)file.Size,

            };

            IntPtr hReg = RegeditDLL.LoadRegFile(callBack, file.PartitionHanlder, ref fileInfo);

            // The delegate is stored in a static field before its function pointer goes to native
            // code, so it stays referenced while RegditForensicTracks may call it. That call fills
            // _ListNetworkCardMacInfo through the callback.
            _MacCallBack = RegditNetWorkCardMacInfoCallBack;
            IntPtr insertNetCardMacInfoList = Marshal.GetFunctionPointerForDelegate(_MacCallBack);
            RegeditDLL.RegditForensicTracks(hReg, 32783, insertNetCardMacInfoList);

            List<MacInfo> macInfos = new List<MacInfo>();
            string[] keys = new[]
            {
                @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}",
                @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}",
                @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\services\Tcpip\Parameters\Interfaces"
            };
            // dic maps each adapter's NetCfgInstanceId to its DriverDesc. netNameNodes and
            // netInfoNodes are recursive query results, used to add connection names and TCP/IP
            // settings.
            IDictionary<string, string> dic = GetNeedDriver(keys[0]);
            RegeditNode netNameNodes = NetName(keys[1]);
            RegeditNode netInfoNodes = NetInfo(keys[2]);

            foreach (NETWORK_CARD_MAC_INFO nmInfo in _ListNetworkCardMacInfo)
            {
                // Only records whose adapter id appears among the class key's NetCfgInstanceId
                // values are reported.
                if (!dic.Keys.Contains(nmInfo.adapter))
                    continue;

                MacInfo macInfo = new MacInfo();
                macInfo.Apdater = nmInfo.adapter;
                macInfo.ModifiedMAC = nmInfo.mac_addr_logical;
                macInfo.RealMAC = nmInfo.mac_addr_physical;
                macInfo.Descript = dic.GetSafeValue(nmInfo.adapter);
                // IsModify is true when the logical and physical addresses differ, but a blank
                // logical address forces it to false. Example: physical 00-11 with an empty
                // logical address gives false; physical 00-11 with logical 00-22 gives true.
                macInfo.IsModify = !nmInfo.mac_addr_physical.Equals(nmInfo.mac_addr_logical);
                if (nmInfo.mac_addr_logical.IsNullOrEmptyOrWhiteSpace())
                {
                    macInfo.IsModify = false;
                }

                if (netNameNodes != null)
                {
                    SetNetName(hReg, netNameNodes, nmInfo.adapter, ref macInfo);
                }

                if (netInfoNodes != null)
                {
                    SetNetInfo(hReg, netInfoNodes, nmInfo.adapter, ref macInfo);
                }

                macInfo.SourceFilePaths.AddRange(GetRelationPath(keys));
                macInfos.Add(macInfo);
            }

            // The static list is cleared before unloading, so the next call, from any instance,
            // starts empty.
            _ListNetworkCardMacInfo.Clear();
            RegeditDLL.UnLoadRegFile(ref hReg);

            return macInfos;
        }

        /// <summary>
        /// 获取网卡设备信息
        /// </summary>
        /// <returns></returns>
        public RegeditNode NetName(string key)
        {
            // Returns the recursive query result for key; SetNetName later searches its
            // NodeCollection.
            RegeditNode nextnode = Query(key, "", true);
            if (nextnode == null)
            {
                return null;
            }
            return nextnode;
        }

        /// <summary>
        /// 获取ip地址
        /// </summary>
        /// <returns></returns>
        public RegeditNode NetInfo(string key)
        {
            // Returns the recursive query result for key; SetNetInfo later searches its
            // NodeCollection for adapter subkeys.
            RegeditNode nextnode = Query(key, "", true);
            if (nextnode == null)
            {
                return null;
            }
            return nextnode;
        }

        /// <summary>
        /// 设置ip地址信息
        /// </summary>
        public void SetNetInfo(IntPtr pReg, RegeditNode netInfoNodes, string matchString, ref MacInfo i)
        {
            // Finds the node one level below netInfoNodes whose last segment equals matchString,
            // ignoring case. It fills i from that node and returns, so no second match is
            // processed.
            foreach (RegeditNode node in netInfoNodes.NodeCollection)
            {
                string[] keys = node.Key.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (!matchString.ToLower().Equals(keys.Last().ToLower()))
                    continue;
                // The depth check keeps direct children only. Example: the root A\B\Interfaces has
                // three segments, so A\B\Interfaces\{X} with four passes and A\B\Interfaces\{X}\Y
                // does not.
                if (keys.Length != netInfoNodes.Key.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length + 1)
                    continue;

                // A non-null DhcpDefaultGateway is used. If it exists with a null value, the
                // static DefaultGateway is used instead, and when it is absent, GateWay is left
                // unchanged. DNS and IP below follow the same rule.
                RegeditItem dhcpGateWay = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("DhcpDefaultGateway"));     //dhcp动态网关
                if (dhcpGateWay != null)
                {
                    if (dhcpGateWay.Value != null)
                    {
                        i.GateWay = dhcpGateWay.GetCorrectValue();
                    }
                    else
                    {
                        i.GateWay = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("DefaultGateway")).GetCorrectValue();  //静态网关
                    }
                }

                RegeditItem dhcpDns = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("DhcpNameServer"));
                if (dhcpDns != null)
                {
                    if (dhcpDns.Value != null)
                    {
                        i.DnsServer = dhcpDns.Value;
                    }
                    else
                    {
                        i.DnsServer = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("NameServer")).Value;
                    }
                }

                RegeditItem dhcpIp = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("DhcpIPAddress"));//dhcp动态ip
                if (dhcpIp != null)
                {
                    if (dhcpIp.Value != null)
                    {
                        i.Ip = dhcpIp.Value;
                    }
                    else
                    {
                        i.Ip = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("IPAddress")).Value; //静态ip
                    }
                }

                RegeditItem startTime = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("LeaseObtainedTime"));
                if (startTime != null)
                {
                    // Lease times are seconds since the Unix epoch: times 10^7 gives ticks, the
                    // epoch's ticks are added, and then eight hours. Example: "3600" is one hour
                    // past the epoch and is shown as nine hours past it. int.Parse limits the
                    // value to the int range.
                    i.ObtainTime = DateTime.FromBinary(int.Parse(startTime.Value) * 10000000L + new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks).AddHours(8).ToString();
                }

                RegeditItem endTime = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("LeaseTerminatesTime"));
                if (endTime != null)
                {
                    i.TerminateTime = DateTime.FromBinary(int.Parse(endTime.Value) * 10000000L + new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks).AddHours(8).ToString();
                }

                RegeditItem subNetMask = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("DhcpSubnetMask"));
                if (subNetMask != null)
                {
                    i.SubNetMask = subNetMask.Value;
                }

                RegeditItem dhcpServer = node.ItemCollection.FirstOrDefault(n => n.Key.Equals("DhcpServer"));
                if (dhcpServer != null)
                {
                    i.DhcpServer = dhcpServer.Value;
                }
                return;
            }
        }

        /// <summary>
        /// 设置mac地址信息
        /// </summary>
        public void SetNetName(IntPtr pReg, RegeditNode netNameNodes, string matchString, ref MacInfo i)
        {
            // Looks for a direct child of netNameNodes whose last segment equals matchString
            // exactly, case-sensitive. It then looks for that child's Connection subkey among the
            // same nodes. The Name value of the first such pair becomes NetName and the search
            // ends.
            foreach (RegeditNode item in netNameNodes.NodeCollection)
            {
                string[] keys = item.Key.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (!matchString.Equals(keys.Last()))
                    continue;
                if (keys.Length != netNameNodes.Key.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length + 1)
                    continue;
                RegeditNode node = netNameNodes.NodeCollection.FirstOrDefault(n => n.Key.Equals(item.Key + "\\Connection"));
                if (node != null)
                {
                    i.NetName = node.GetItemValue("Name");
                    return;
                }
                else
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// 获取需要的网卡信息
        /// </summary>
        /// <param name="key"></param>
        public Dictionary<string, string> GetNeedDriver(string key)
        {
            // Returns null, not an empty map, when the query result is null.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            RegeditNode node = Query(key, "", true);
            if (node == null)
            {
                return null;
            }
            foreach (RegeditNode item in node.NodeCollection)
            {
                string[] keys = item.Key.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // Keeps direct children whose last segment contains a run of at least four digits,
                // such as 0007. The regex is not anchored, so any segment containing four digits
                // passes. Children without NetCfgInstanceId are skipped, and a repeated id makes
                // Dictionary.Add throw.
                if (new Regex(@"(\d{4,})").IsMatch(keys.Last()) && keys.Length == key.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length + 1)
                {
                    string guid = item.GetItemValue("NetCfgInstanceId");
                    string desc = item.GetItemValue("DriverDesc");   //网卡设备名称
                    if (guid == "") continue;
                    dic.Add(guid, desc);
                }
            }
            return dic;
        }

        /// <summary>
        /// 获取用户路径
        /// </summary>
        /// <returns></returns>
        public IEnumerable<UserPathInfo> GetUsersInfo()
        {
            // Each subkey below RegeditKeys[0] gives one user, named by its last key segment.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.UserInfo);
            Collection<UserPathInfo> users = new Collection<UserPathInfo>();
            RegeditNode node = Query(mapConfig.RegeditKeys[0], "", true);
            
            foreach (RegeditNode item in node.NodeCollection)
            {
                // The Names key itself comes back with its subkeys and is no user.
                if (item.Key.Equals(mapConfig.RegeditKeys[0]))
                    continue;
                UserPathInfo userInfo = new UserPathInfo();
                userInfo.UserName = item.Key.Split('\\').LastOrDefault();
                userInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                users.Add(userInfo);
            }

            // When that key gives no users, the names in UserPathInfos are copied instead.
            if (users.Count == 0)
            {
                foreach (UserPathInfo item in UserPathInfos)
                {
                    UserPathInfo userInfo = new UserPathInfo();
                    userInfo.UserName = item.UserName;
                    userInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                    users.Add(userInfo);
                }
            }

            return users;
        }

        /// <summary>
        /// 获取全局启动项
        /// </summary>
        /// <returns></returns>
        public IEnumerable<AutoRunInfo> GetAutoRunInfo()
        {
            // RegeditKeys[0] and [1] are queried without recursion, and every value of every
            // returned node becomes one entry. The value text is normalized by GetCorrectValue and
            // CorrectPath before it is stored.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.SystemAutoRun);
            List<RegeditNode> nodes = new List<RegeditNode>();
            nodes.Add(Query(mapConfig.RegeditKeys[0]));
            nodes.Add(Query(mapConfig.RegeditKeys[1]));
            Collection<AutoRunInfo> autoRunInfos = new Collection<AutoRunInfo>();
            foreach (RegeditNode item in nodes)
            {
                foreach (RegeditNode type in item.NodeCollection)
                {
                    foreach (RegeditItem proc in type.ItemCollection)
                    {
                        AutoRunInfo autoRunInfo = new AutoRunInfo();
                        autoRunInfo.DisplayName = proc.Key;
                        autoRunInfo.RunPatn = proc.CorrectPath(proc.GetCorrectValue());
                        // Machine-wide entries carry the fixed user name All Users.
                        autoRunInfo.UserName = "All Users";
                        autoRunInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys));
                        autoRunInfos.Add(autoRunInfo);
                    }
                }
            }
            return autoRunInfos;
        }

        /// <summary>
        /// 获取用户路径信息
        /// </summary>
        public IEnumerable<UserPathInfo> GetUserPathInfo()
        {
            // The primary source is each subkey under RegeditKeys[0] that is named by a SID. The
            // fallback, used only when that gives no user, decodes the SAM account records. Each
            // call returns a new list; _DictUserInfo is reused across calls in the primary path
            // but recreated in the fallback.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.UserPath);
            List<UserPathInfo> infos = new List<UserPathInfo>();

            RegeditNode node = Query(mapConfig.RegeditKeys[0], "", true);
            foreach (RegeditNode item in node.NodeCollection)
            {
                // The substring drops the backslash, so the dictionary key is the SID itself, of
                // the form "S-1-5-21-...".
                string usernameStr = item.Key.Substring(item.Key.LastIndexOf('\\') + 1);
                //S-1-5-21-125716764-2901235732-1660637453-1000 长度是5，非法情况是c3
                if (usernameStr.Split('-').Length < 5)
                    continue;

                UserPathInfo info = new UserPathInfo();
                string profileStoreValue = item.GetItemValue("ProfileImagePath");
                string[] tmp = profileStoreValue.Split('\\');
                info.UserName = tmp[tmp.Length - 1];
                info.UserPath = profileStoreValue;
                infos.Add(info);
                if (_DictUserInfo == null)
                    _DictUserInfo = new Dictionary<string, string>();
                // The first name seen for a SID wins, and repeats are ignored rather than
                // throwing.
                if (!_DictUserInfo.ContainsKey(usernameStr))
                    _DictUserInfo.Add(usernameStr, info.UserName);
            }

            if (infos.Count == 0)
            {
                // The fallback starts a new SID map, discarding any earlier entries.
                _DictUserInfo = new Dictionary<string, string>();
                RegeditNode regNode2 = Query(@"HKEY_LOCAL_MACHINE\SAM\SAM\Domains\Account\Users", "", true);
                
                foreach (var nodeAll in regNode2.NodeCollection)
                {
                    var itemsAll = nodeAll.ItemCollection;
                    // Only account records at exactly seven segments are read, such as
                    // HKEY_LOCAL_MACHINE\SAM\SAM\Domains\Account\Users\<id>. Keys ending in Names
                    // are excluded.
                    if (nodeAll.Key.EndsWith("Names") || nodeAll.Key.Split('\\').Length != 7)
                        continue;
                    try
                    {
                        string RID = "";
                        string userName = "";
                        foreach (var it in itemsAll)
                        {
                            // The F value supplies the UserSID entry and the V value the UserName
                            // entry, both decoded by WinRegistryDataAnalysisUtils. A record
                            // lacking either one is skipped.
                            if (it.Key == "F")
                            {
                                RID = WinRegistryDataAnalysisUtils.ParseFBuffer(it.GetCorrectBytes())["UserSID"];
                            }
                            else if(it.Key == "V")
                            {
                                userName = WinRegistryDataAnalysisUtils.ParseVBuffer(it.GetCorrectBytes())["UserName"];
                            }
                        }
                        if(!string.IsNullOrEmpty(RID) && !string.IsNullOrEmpty(userName))
                        {
                            infos.Add(new UserPathInfo()
                            {
                                UserName = userName,
                                UserPath = ""
                            });
                            // The user is added to infos before the map. If Add then throws on a
                            // repeated id, the exception is logged, and the user stays in infos
                            // without a map entry.
                            _DictUserInfo.Add(RID, userName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex.Message);
                        continue;
                    }
                }
            }

            return infos;
        }

        /// <summary>
        /// 获取全局搜索记录
        /// </summary>
        public IEnumerable<SearchWordInfo> GetSearchWordInfo()
        {
            // Works per user. NT5 systems read two keys recursively, [1] and [2], each with its
            // own search type. Later systems read [0] without recursion and decode the values from
            // hex. Each search type text comes from Language.Get.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.SearchWord);
            Collection<SearchWordInfo> result = new Collection<SearchWordInfo>();

            foreach (UserPathInfo info in UserPathInfos)
            {
                if (_OSPartition.IsWinNt5())
                {
                    RegeditNode regNode = Query(mapConfig.RegeditKeys[1], info.UserName, true);
                    foreach (RegeditNode item in regNode.NodeCollection)
                    {
                        foreach (RegeditItem node in item.ItemCollection)
                        {
                            //排除计算机的搜索记录，只取任务栏搜索记录
                            if (node.Key.ToUpper().Contains("MRU"))
                                continue;
                            SearchWordInfo swInfo = new SearchWordInfo();
                            swInfo.SearchSort = node.Key;
                            swInfo.SearchWord = node.GetCorrectValue();
                            swInfo.SearchType = Language.Get("LANGKEY_WenJian_00195");
                            swInfo.UserName = info.UserName;
                            swInfo.UserPath = info.UserPath;
                            swInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                            result.Add(swInfo);
                        }
                    }

                    RegeditNode regNode2 = Query(mapConfig.RegeditKeys[2], info.UserName, true);
                    foreach (RegeditNode item in regNode2.NodeCollection)
                    {
                        foreach (RegeditItem node in item.ItemCollection)
                        {
                            SearchWordInfo swInfo = new SearchWordInfo();
                            swInfo.SearchSort = node.Key;
                            swInfo.SearchWord = node.GetCorrectValue();
                            swInfo.SearchType = Language.Get("LANGKEY_NeiRong_00196");
                            swInfo.UserName = info.UserName;
                            swInfo.UserPath = info.UserPath;
                            swInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                            result.Add(swInfo);
                        }
                    }
                }
                else
                {
                    RegeditNode regNode3 = Query(mapConfig.RegeditKeys[0], info.UserName);
                    foreach (RegeditNode item in regNode3.NodeCollection)
                    {
                        foreach (RegeditItem itemData in item.ItemCollection)
                        {
                            // Value names containing MRU in any letter case are skipped, as in the
                            // NT5 branch.
                            if (itemData.Key.ToUpper().Contains("MRU"))
                                continue;

                            SearchWordInfo swInfo = new SearchWordInfo();
                            swInfo.SearchSort = itemData.Key;
                            // Values arrive as comma-separated hex. HexToString decodes them as
                            // UTF-16 and removes NUL characters.
                            swInfo.SearchWord = HexToString(itemData.Value, Encoding.Unicode);
                            swInfo.SearchType = Language.Get("LANGKEY_WenJian_02413");
                            swInfo.UserName = info.UserName;
                            swInfo.UserPath = info.UserPath;
                            swInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                            result.Add(swInfo);
                        }
                    }
                }


            }

            // Results from all users are sorted together by value name.
            return result.OrderBy(k => k.SearchSort).ToList();
        }

        /// <summary>
        /// 获取用户自启动项
        /// </summary>
        /// <returns></returns>
        public IEnumerable<AutoRunInfo> GetUserAutoRunInfo()
        {
            // For each user, RegeditKeys[0] is queried in that user's hive without recursion.
            // Every value becomes one entry, with the path normalized as in GetAutoRunInfo and the
            // owning user's name.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.UserRunSoftware);
            Collection<AutoRunInfo> autoRunInfos = new Collection<AutoRunInfo>();
            foreach (UserPathInfo info in UserPathInfos)
            {
                RegeditNode node = Query(mapConfig.RegeditKeys[0], info.UserName);
                foreach (RegeditNode item in node.NodeCollection)
                {
                    foreach (RegeditItem data in item.ItemCollection)
                    {
                        AutoRunInfo autoRunInfo = new AutoRunInfo();
                        autoRunInfo.DisplayName = data.Key;
                        autoRunInfo.RunPatn = data.CorrectPath(data.GetCorrectValue());
                        autoRunInfo.UserName = info.UserName;
                        autoRunInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                        autoRunInfos.Add(autoRunInfo);
                    }
                }
            }
            return autoRunInfos;
        }

        /// <summary>
        /// 获取cmd文件历史
        /// </summary>
        /// <returns></returns>
        public IEnumerable<RunCmdInfo> GetRunCmdInfo()
        {
            // For each user, every value of RegeditKeys[0] except names containing MRU becomes one
            // command entry. The combined list is sorted by value name.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.RunCmd);
            Collection<RunCmdInfo> runcmdInfos = new Collection<RunCmdInfo>();
            foreach (UserPathInfo info in UserPathInfos)
            {
                RegeditNode node = Query(mapConfig.RegeditKeys[0], info.UserName);
                foreach (RegeditNode item in node.NodeCollection)
                {
                    foreach (RegeditItem data in item.ItemCollection)
                    {
                        //排除最近打开的文档类别
                        if (data.Key.ToUpper().Contains("MRU")) continue;
                        RunCmdInfo runcmdInfo = new RunCmdInfo();
                        runcmdInfo.Mark = data.Key;
                        runcmdInfo.CmdText = data.Value.TrimEnd("\\1", StringComparison.Ordinal);
                        runcmdInfo.UserName = info.UserName;
                        runcmdInfo.UserPath = info.UserPath;
                        runcmdInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                        runcmdInfos.Add(runcmdInfo);
                    }
                }
            }
            return runcmdInfos.OrderBy(k => k.Mark).ToList();
        }

        /// <summary>
        /// 获取用户网络映射
        /// </summary>
        /// <returns></returns>
        public IEnumerable<NetWorkMap> GetUserNetWorkMap()
        {
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.NetWorkMap);
            Collection<NetWorkMap> netWorkMaps = new Collection<NetWorkMap>();
            foreach (UserPathInfo info in UserPathInfos)
            {
                // Recursive query of RegeditKeys[0] in each user's hive. Each subkey with more
                // than two segments is one mapping whose drive is the last key segment. The
                // queried node itself is also added when it holds values.
                RegeditNode regeditNode = Query(mapConfig.RegeditKeys[0], info.UserName, true);
                foreach (RegeditNode node in regeditNode.NodeCollection)
                {
                    // Keys with two or fewer segments are skipped. Example: A\B is skipped, and
                    // A\B\Z gives drive Z.
                    if (node.Key.Split('\\').Length <= 2)
                        continue;

                    NetWorkMap netWorkMap = new NetWorkMap();
                    netWorkMap.ProviderName = node.GetItemValue("ProviderName");
                    netWorkMap.RemotePath = node.GetItemValue("RemotePath");
                    netWorkMap.DrivePath = node.Key.Split('\\').LastOrDefault();
                    netWorkMap.UserName = info.UserName;
                    netWorkMap.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                    netWorkMaps.Add(netWorkMap);
                }

                if (regeditNode.ItemCollection.Count > 0)
                {
                    NetWorkMap netWorkMap = new NetWorkMap();
                    netWorkMap.ProviderName = regeditNode.GetItemValue("ProviderName");
                    netWorkMap.RemotePath = regeditNode.GetItemValue("RemotePath");
                    netWorkMap.DrivePath = regeditNode.Key.Split('\\').LastOrDefault();
                    netWorkMap.UserName = info.UserName;
                    netWorkMap.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                    netWorkMaps.Add(netWorkMap);
                }
            }
            return netWorkMaps;
        }

        /// <summary>
        /// 获取用户路径访问
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TypeUrlInfo> GetUserTypeUrlInfo()
        {
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.TypeUrlInfo);
            Collection<TypeUrlInfo> typeUrlInfos = new Collection<TypeUrlInfo>();
            // NT5 reads RegeditKeys[0] and other systems read [1]. Each value of each node becomes
            // one entry per user, and the result is ordered by value name.
            string queryKey = _OSPartition.IsWinNt5() ? mapConfig.RegeditKeys[0] : mapConfig.RegeditKeys[1];
            foreach (UserPathInfo info in UserPathInfos)
            {
                RegeditNode node = Query(queryKey, info.UserName);
                foreach (RegeditNode item in node.NodeCollection)
                {
                    foreach (RegeditItem itemData in item.ItemCollection)
                    {
                        TypeUrlInfo typeUrlInfo = new TypeUrlInfo();
                        typeUrlInfo.UrlSort = itemData.Key;
                        typeUrlInfo.Address = itemData.Value;
                        typeUrlInfo.UserName = info.UserName;
                        typeUrlInfo.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                        typeUrlInfos.Add(typeUrlInfo);
                    }
                }
            }
            return typeUrlInfos.OrderBy(t => t.UrlSort);
        }

        /// <summary>
        /// 获取远程桌面记录
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TerminalDesktop> GetUserNetDesktop()
        {
            // Each value under RegeditKeys[0] is a remote address. RegeditKeys[1] is a format
            // string whose {0} receives that address to find the per-server key holding
            // UsernameHint. Example: address srv1 turns a template ...\{0} into ...\srv1.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.TerminalDesktop);
            Collection<TerminalDesktop> terminalDesktops = new Collection<TerminalDesktop>();
            foreach (UserPathInfo info in UserPathInfos)
            {
                RegeditNode node = Query(mapConfig.RegeditKeys[0], info.UserName);
                foreach (RegeditNode item in node.NodeCollection)
                {
                    foreach (RegeditItem itemData in item.ItemCollection)
                    {
                        TerminalDesktop terminalDesktop = new TerminalDesktop();
                        terminalDesktop.Address = itemData.Value;
                        string loginNode = string.Format(mapConfig.RegeditKeys[1], itemData.Value);
                        RegeditNode regNode = Query(loginNode, info.UserName).NodeCollection.FirstOrDefault();
                        if (regNode != null)
                        {
                            terminalDesktop.LoginName = regNode.GetItemValue("UsernameHint");
                        }
                        terminalDesktop.UserName = info.UserName;
                        terminalDesktop.SourceFilePaths.AddRange(GetRelationPath(mapConfig.RegeditKeys, info.UserName));
                        terminalDesktops.Add(terminalDesktop);
                    }
                }
            }
            return terminalDesktops;
        }

        /// <summary>
        /// 最近打开的Office文件(Word Excel PowerPoint Access)
        /// </summary>
        public IEnumerable<DFTreeNode> ReadRecentVisitOfficeDocs(Partition partition)
        {
            // Builds four fixed category nodes, Word, Excel, PowerPoint and Access, and returns
            // all four even when they are empty.
            MapConfig mapConfig = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.RecentRunRecord);
            DFTreeNode wordNode = new DFTreeNode() { IsFinal = true, NodeText = @"Word", ItemType = typeof(RecentVisitedOfficeDocInfo) };
            DFTreeNode excelNode = new DFTreeNode() { IsFinal = true, NodeText = @"Excel", ItemType = typeof(RecentVisitedOfficeDocInfo) };
            DFTreeNode pptNode = new DFTreeNode() { IsFinal = true, NodeText = @"PowerPonit", ItemType = typeof(RecentVisitedOfficeDocInfo) };
            DFTreeNode accessNode = new DFTreeNode() { IsFinal = true, NodeText = @"Access", ItemType = typeof(RecentVisitedOfficeDocInfo) };

            bool isWinXp = partition.IsWinNt5();
            // NT5 lists sit under Recent File and later ones under File MRU. The version part
            // \d*(\.\d+)* accepts forms such as 16.0 or 12. Keys must match the whole pattern, so
            // deeper subkeys are excluded.
            string pattern = isWinXp ? @"^HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\\d*(\.\d+)*\\(Access|Word|Excel|PowerPoint)\\Recent File$" : @"^HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\\d*(\.\d+)*\\(Access|Word|Excel|PowerPoint)\\File MRU$";

            foreach (UserPathInfo userInfo in UserPathInfos)
            {
                // This query goes through the registry object that RegistryServices returns for
                // partition, while the users come from this manager's UserPathInfos.
                RegeditNode node = RegistryServices.GetRegistryObj(partition).Query(mapConfig.RegeditKeys[0], userInfo.UserName, true);
                if (node.NodeCollection.Any())
                {
                    foreach (RegeditNode n in node.NodeCollection.Where(p => p.ItemCollection.Any() && Regex.IsMatch(p.Key, pattern)))
                    {
                        // The application is chosen by substring in this order: Access, Excel,
                        // PowerPoint, Word. Each category takes its icon from
                        // SystemConfigHelper.Config.
                        if (n.Key.Contains("Access"))
                        {
                            accessNode.Nodes.AddRange(ReadRecentVisitOfficeDocs(n, partition.SystemName, SystemConfigHelper.Config["PDFFileIcon"], mapConfig, userInfo.UserName));
                        }
                        else if (n.Key.Contains("Excel"))
                        {
                            excelNode.Nodes.AddRange(ReadRecentVisitOfficeDocs(n, partition.SystemName, SystemConfigHelper.Config["ExcelFileIcon"], mapConfig, userInfo.UserName));
                        }
                        else if (n.Key.Contains("PowerPoint"))
                        {
                            pptNode.Nodes.AddRange(ReadRecentVisitOfficeDocs(n, partition.SystemName, SystemConfigHelper.Config["PptFileIcon"], mapConfig, userInfo.UserName));
                        }
                        else if (n.Key.Contains("Word"))
                        {
                            wordNode.Nodes.AddRange(ReadRecentVisitOfficeDocs(n, partition.SystemName, SystemConfigHelper.Config["WordFileIcon"], mapConfig, userInfo.UserName));
                        }
                    }
                }
            }

            return new List<DFTreeNode>
            {
                wordNode,
                excelNode,
                pptNode,
                accessNode,
            };
        }

        /// <summary>
        /// 最近打开的Office软件历史数据（Word Excel PowerPoint Access）
        /// </summary>
        /// <param name="node"></param>       
        /// <returns></returns>
        private List<RecentVisitedOfficeDocInfo> ReadRecentVisitOfficeDocs(RegeditNode node, string systemName, string icon, MapConfig config, string username)
        {
            List<RecentVisitedOfficeDocInfo> result = new List<RecentVisitedOfficeDocInfo>();
            // Each non-empty value is one recent file. Text up to the last '*' is dropped:
            // "abc*C:\a.docx" becomes "C:\a.docx". Values without '*' are kept whole.
            node.ItemCollection.Where(n => !string.IsNullOrEmpty(n.Value)).ForEach(p =>
            {
                string path = (string)p.Value;
                //删除文件路径前的"*"。
                if (path.Contains("*"))
                {
                    path = path.Split('*').LastOrDefault();
                }

                RecentVisitedOfficeDocInfo info = new RecentVisitedOfficeDocInfo
                {
                    Record = path
                };
                info.SystemName = systemName;
                info.IsFinal = true;
                info.Icon = icon;

                result.Add(info);
                info.SourceFilePaths.AddRange(GetRelationPath(config.RegeditKeys, username));
            });

            return result;
        }

        /// <summary>
        /// 获取打开\另存为记录(NTUSER.DAT)
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DFTreeNode> ReadOpenSaveDocs(Partition partition)
        {
            List<DFTreeNode> result = new List<DFTreeNode>();
            MapConfig config = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.RecentRunRecord);
            bool isWinXp = partition.IsWinNt5();

            // The pattern takes direct subkeys of ComDlg32\OpenSave<letters> whose names use
            // letters, hyphens or '*'. Each becomes one group per user: a name containing '*' is
            // grouped under a localized label, and any other uses the last key segment.
            string pattern = @"^HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ComDlg32\\OpenSave[a-zA-Z]*\\[a-zA-Z-\*]+$";
            foreach (UserPathInfo userInfo in UserPathInfos)
            {
                Dictionary<string, List<OpenSaveMruInfo>> openSaveDocInfos = new Dictionary<string, List<OpenSaveMruInfo>>();
                RegeditNode node = Query(config.RegeditKeys[2], userInfo.UserName, true);
                if (node.NodeCollection.Any())
                {
                    foreach (RegeditNode subNode in node.NodeCollection)
                    {
                        if (Regex.IsMatch(subNode.Key, pattern))
                        {
                            string subNodeName = subNode.Key.Contains("*") ? Language.Get("LANGKEY_QiTa_01919") : subNode.Key.Split('\\').Last();
                            openSaveDocInfos[subNodeName] = new List<OpenSaveMruInfo>();
                            subNode.ItemCollection.ForEach(nodeData =>
                            {
                                // MRUList and MRUListEx values, empty values, and records whose
                                // decoded path is empty are all skipped.
                                if (nodeData.Key.StartsWith("MRUList"))
                                {
                                    return;
                                }

                                if (string.IsNullOrEmpty(nodeData.Value))
                                {
                                    return;
                                }

                                OpenSaveMruInfo info = CreateOpenSaveRecord(partition, nodeData, isWinXp, userInfo);
                                if (string.IsNullOrEmpty(info.Path))
                                {
                                    return;
                                }

                                info.SourceFilePaths.AddRange(GetRelationPath(config.RegeditKeys, userInfo.UserName));
                                openSaveDocInfos[subNodeName].Add(info);
                            });
                        }
                    }

                    // Each group becomes one tree node per user, so the same group name can appear
                    // once for each user.
                    foreach (KeyValuePair<string, List<OpenSaveMruInfo>> keyValuePair in openSaveDocInfos)
                    {
                        DFTreeNode dfTreeNode = new DFTreeNode()
                        {
                            NodeText = keyValuePair.Key,
                            IsFinal = true,
                            Nodes = new NodeCollection(),
                            ItemType = typeof(OpenSaveMruInfo)
                        };
                        dfTreeNode.Nodes.AddRange(keyValuePair.Value);
                        result.Add(dfTreeNode);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 创建打开\另存为数据项
        /// </summary>
        /// <param name="partition">分析分区.</param>
        /// <param name="nodeData">键值对.</param>
        /// <param name="isWinXp">是否发布为Xp.</param>
        /// <param name="userInfo">用户信息.</param>
        /// <returns>打开\另存为数据.</returns>
        private OpenSaveMruInfo CreateOpenSaveRecord(Partition partition, RegeditItem nodeData, bool isWinXp, UserPathInfo userInfo)
        {
            // NT5 values are plain path text. Later systems store the value as comma-separated
            // hex; NodeDataToBytes turns it into bytes, and Win32NativeUtils.GetPidlPath reads the
            // path from them.
            OpenSaveMruInfo info = new OpenSaveMruInfo() { SystemName = partition.SystemName, UserName = userInfo.UserName };
            if (isWinXp)
            {
                info.Path = nodeData.Value.ToString();
                return info;
            }

            info.Path = Win32NativeUtils.GetPidlPath(NodeDataToBytes(nodeData.Value.ToString()));
            return info;
        }

        /// <summary>
        /// 获取最近访问应用程序痕迹数据
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DFTreeNode> ReadRecentAppVisitDocs(Partition partition)
        {
            // Uses the subkeys of RegeditKeys[2] whose key starts with RegeditKeys[2]\LastVisited,
            // read through the RegistryServices object for partition.
            List<DFTreeNode> result = new List<DFTreeNode>();
            MapConfig config = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.RecentRunRecord);
            foreach (UserPathInfo userInfo in UserPathInfos)
            {
                RegeditNode node = RegistryServices.GetRegistryObj(partition).Query(config.RegeditKeys[2], userInfo.UserName, true);

                if (node.NodeCollection.Any())
                {
                    bool isWinXp = partition.IsWinNt5();

                    node.NodeCollection.Where(p => p.Key.StartsWith(config.RegeditKeys[2] + @"\LastVisited")).ForEach(n =>
                    {
                        n.ItemCollection.ForEach(data =>
                        {
                            // The order value is skipped: MRUList on NT5, MRUListEx on later
                            // systems. Every other value is hex bytes parsed by
                            // AnalysisLastVisitedMRU, and a null result is dropped.
                            if (isWinXp && data.Key.EndsWith("MRUList"))
                            {
                                return;
                            }
                            if (!isWinXp && data.Key.EndsWith("MRUListEx"))
                            {
                                return;
                            }

                            LastVisitedAppInfo info = (LastVisitedAppInfo)WinRegistryDataAnalysisUtils.AnalysisLastVisitedMRU(NodeDataToBytes(data.Value), isWinXp);

                            if (info == null)
                                return;

                            // SystemName takes partition.OSVersion here, while the other readers
                            // use partition.SystemName.
                            info.SystemName = partition.OSVersion;
                            info.UserName = userInfo.UserName;
                            info.SourceFilePaths.AddRange(GetRelationPath(config.RegeditKeys, userInfo.UserName));
                            result.Add(info);
                        });
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// 获取应用程序访问记录
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DFTreeNode> ReadAppVisitRecords(Partition partition)
        {
            List<DFTreeNode> result = new List<DFTreeNode>();
            MapConfig config = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.RecentRunRecord);
            foreach (UserPathInfo userInfo in UserPathInfos)
            {
                // RegeditKeys[1] is queried recursively for each user through the RegistryServices
                // object for partition.
                RegeditNode nextnode = RegistryServices.GetRegistryObj(partition).Query(config.RegeditKeys[1], userInfo.UserName, true);

                Query(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", userInfo.UserName).NodeCollection.FirstOrDefault();
                // KnownFolders.json is read from the Config folder under the application base
                // directory and parsed again for each user. The code enumerates the root's
                // properties, mapping each name, lowercased, to its value text. Two names that are
                // equal after lowercasing make Dictionary.Add throw.
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "KnownFolders.json");
                string knoun_folders_source = File.ReadAllText(configPath);
                Dictionary<string, string> shellMaps = new Dictionary<string, string>();
                dynamic source_root = JsonConvert.DeserializeObject(knoun_folders_source);

                foreach (dynamic kf in source_root)
                {
                    shellMaps.Add(kf.Name.ToString().ToLower(), kf.Value.ToString());
                }

                if (nextnode.NodeCollection.Any())
                {
                    result.AddRange(ReadUserAssistAppInfo(nextnode, userInfo.UserName, partition, config, shellMaps));
                }
            }

            return result;
        }

        /// <summary>
        /// 获取最近访问应用程序痕迹数据
        /// </summary>
        /// <param name="node"></param>
        /// <param name="username"></param>
        /// <param name="partition"></param>
        /// <param name="config"></param>
        /// <param name="shellMaps"></param>
        /// <returns></returns>
        private List<DFTreeNode> ReadUserAssistAppInfo(RegeditNode node, string username, Partition partition, MapConfig config, Dictionary<string, string> shellMaps)
        {
            // Groups entries by key segment index 7 and appends a readable label when that segment
            // is one of the two GUIDs in module. Example: {CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}
            // becomes that text followed by (可执行程序).
            List<DFTreeNode> result = new List<DFTreeNode>();
            bool isWinXp = partition.IsWinNt5();

            Dictionary<string, List<UserAssistAppInfo>> userAssistAppInfo = new Dictionary<string, List<UserAssistAppInfo>>();
            ICollection<RegeditNode> nodes = node.NodeCollection;

            var module = new Dictionary<string, string>
            {
                {"{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}", "可执行程序"},
                {"{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}", "快捷方式"}
            };

            foreach (RegeditNode item in nodes)
            {
                string[] splitKeys = item.Key.Split(@"\".ToArray());
                // Keys with fewer than eight segments have no index 7 and are skipped.
                if (splitKeys.Length < 8) continue;
                try
                {
                    string key = splitKeys[7];
                    if (module.ContainsKey(splitKeys[7]))
                    {
                        key = splitKeys[7] + "(" + module[splitKeys[7]] + ")";
                    }
                    // The list for a group is replaced each time a node with that segment is seen.
                    // When several nodes share segment 7, only the last one's entries survive.
                    userAssistAppInfo[key] = new List<UserAssistAppInfo>();
                    foreach (RegeditItem itemData in item.ItemCollection)
                    {
                        byte[] itemDataBytes = NodeDataToBytes(itemData.Value);
                        string ver = partition.OSVersion;

                        // Each value is decoded from hex bytes by AnalysisUserAssist, using the
                        // value name, OS version, user, NT5 flag and known-folder map. Entries
                        // without a ProgramName are dropped. An exception logs and skips the rest
                        // of that node, keeping the entries already added.
                        UserAssistAppInfo info = WinRegistryDataAnalysisUtils.AnalysisUserAssist(itemDataBytes, itemData.Key, ver, username, isWinXp, shellMaps);
                        if (string.IsNullOrEmpty(info.ProgramName))
                            continue;
                        info.SourceFilePaths.AddRange(GetRelationPath(config.RegeditKeys, username));
                        userAssistAppInfo[key].Add(info);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.Message);
                    continue;
                }
            }

            foreach (KeyValuePair<string, List<UserAssistAppInfo>> keyValuePair in userAssistAppInfo)
            {
                DFTreeNode dfTreeNode = new DFTreeNode()
                {
                    NodeText = keyValuePair.Key,
                    IsFinal = true,
                    Nodes = new NodeCollection(),
                    ItemType = typeof(UserAssistAppInfo)
                };
                dfTreeNode.Nodes.AddRange(keyValuePair.Value);
                result.Add(dfTreeNode);
            }

            return result;
        }

        /// <summary>
        /// 获取最近cmd运行历史痕迹数据
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DFTreeNode> ReadRecentCmdRunRecords(Partition partition)
        {
            // RegeditKeys[3] is read for each user without recursion. Each non-empty value other
            // than MRUList is one record.
            List<DFTreeNode> result = new List<DFTreeNode>();
            MapConfig config = ConfigManager.RegConfigs.First(cfg => cfg.Name == TraceType.RecentRunRecord);
            foreach (UserPathInfo userInfo in UserPathInfos)
            {
                RegeditNode node = RegistryServices.GetRegistryObj(partition).Query(config.RegeditKeys[3], userInfo.UserName);
                if (node.NodeCollection.Any())
                {
                    node.NodeCollection.ForEach(item =>
                    {
                        item.ItemCollection.ForEach(data =>
                        {
                            if (data.Key.Equals("MRUList"))
                                return;

                            LastRunMruInfo info = new LastRunMruInfo();
                            info.UserName = userInfo.UserName;
                            info.SystemName = partition.SystemName;
                            string cmdResult = data.Value;
                            if (string.IsNullOrEmpty(cmdResult))
                                return;

                            info.Record = cmdResult;
                            info.SourceFilePaths.AddRange(GetRelationPath(config.RegeditKeys, userInfo.UserName));
                            result.Add(info);
                        });
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 查询注册表节点
        /// </summary>
        /// <param name="queryKey"></param>
        /// <param name="username"></param>
        /// <param name="isRecursion"></param>
        /// <returns></returns>
        public RegeditNode Query(string queryKey, string username = "", bool isRecursion = false)
        {
            // Reads made through this manager pass through here. The cache for the key, user and
            // recursion flag is built first, then the same arguments are queried. Per-user readers
            // pass a user name, and the others leave it empty.
            _regedit.BuildCache(_OSPartition, queryKey, username, isRecursion);
            return _regedit.Query(queryKey, username, isRecursion);
        }

        private byte[] NodeDataToBytes(string value)
        {
            // Strips backslashes, trims, splits on commas and parses each part as hex. Example:
            // "0a,ff,10" gives {0x0A, 0xFF, 0x10}. On a bad part the error is logged, and the
            // array is returned with that byte and all later ones left at zero; empty input gives
            // one zero byte.
            string[] values = value.Replace("\\", string.Empty).Trim().Split(',');
            byte[] data = new byte[values.Length];
            try
            {

                for (int j = 0; j < values.Length; j++)
                {
                    data[j] = Convert.ToByte(values[j].Trim(), 16);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
            }
            return data;
        }

        private string CutString(string source, char pattern)
        {
            // Returns the text after the first pattern character, or source unchanged when that
            // character is absent or last. Example: "a;b" gives "b", and "a;" stays "a;".
            if (source.Contains(pattern) && (source.IndexOf(pattern) + 1) < source.Length)
            {
                return source.Substring(source.IndexOf(pattern) + 1);
            }

            return source;
        }

        private byte[] ConvetBinaryValue(string value)
        {
            // Parses comma-separated hex into bytes, skipping empty parts, so a trailing comma
            // does no harm: "01,02," gives {0x01, 0x02}. A non-hex part throws FormatException.
            return value.Split(new[] { ',' }).Where(c => c.Length > 0).Select(s => Convert.ToByte(s, 16)).ToArray();
        }

        private static string HexToString(string hs, System.Text.Encoding encode)
        {
            string[] chars;
            // Removes backslashes, line breaks and spaces, splits on commas while dropping empty
            // parts, parses each part as hex, decodes with encode and removes NUL characters.
            // Example with Unicode: "61,00,62,00,00,00" gives "ab".
            hs = hs.Replace("\\", "").Replace("\r", "").Replace("\n", "").Replace(" ", "");
            chars = hs.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                bytes[i] = Convert.ToByte(chars[i], 16);
            }
            return encode.GetString(bytes).Replace("\0", "");
        }
    }
}
