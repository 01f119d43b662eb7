/*
 * Builds a fixed catalogue that maps each TraceType category to the Windows registry key paths
 * read for it, and hands it out through one lazily filled static property. The first read of
 * RegConfigs calls SetRegConfig, caches the list in _RegConfigs, and returns that same instance on
 * every later read. The list holds 21 MapConfig entries, one per distinct TraceType, in the order
 * they are added. Paths name the hive in its long form, such as HKEY_LOCAL_MACHINE or
 * HKEY_CURRENT_USER, and a few carry markers ("#", "{0}") or lack a hive, so they are not all
 * literal key paths.
 */
using System;
using System.Collections.Generic;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 配置视图实体
    /// </summary>
    class ConfigManager
    {
        /// <summary>
        /// Cache for the catalogue; null until RegConfigs is first read, and no code here resets
        /// it, so the list is built at most once per successful first read.
        /// </summary>
        private static IEnumerable<MapConfig> _RegConfigs;
        /// <summary>
        /// 加载配置
        /// </summary>
        public static IEnumerable<MapConfig> RegConfigs
        {
            get
            {
                // The null-coalescing assignment means SetRegConfig runs only while the field is
                // still null; callers share the cached list rather than each getting a fresh copy.
                return _RegConfigs ?? (_RegConfigs = SetRegConfig());
            }
        }
        /// <summary>
        /// 设置 注册表配置
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<MapConfig> SetRegConfig()
        {
            // Entries are appended in a fixed sequence, so anything that walks RegConfigs sees
            // OperaSystem first and RecentRunRecord last.
            List<MapConfig> configs = new List<MapConfig>();
            MapConfig mapConfig1 = new MapConfig();
            mapConfig1.Name = TraceType.OperaSystem;
            // Mixes ControlSet001 and CurrentControlSet paths; ControlSet001 is a numbered control
            // set, so on a machine whose active set is a different number these keys may not
            // reflect the running configuration.
            mapConfig1.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",//系统版本
"HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Control\\ComputerName\\ComputerName",//计算机名
"HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Control\\Windows",//启动时间
"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment"//环境变量

            };
            configs.Add(mapConfig1);
            MapConfig mapConfig2 = new MapConfig();
            mapConfig2.Name = TraceType.HardWare;
            mapConfig2.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Enum"
            };
            configs.Add(mapConfig2);
            MapConfig mapConfig3 = new MapConfig();
            mapConfig3.Name = TraceType.MacInfo;
            // Each path here ends in a "#" segment after the network-adapter class GUID or the
            // Interfaces key. The NetWork entry further down lists the same Network GUID key and
            // Tcpip Interfaces key without that segment, and under ControlSet001 rather than
            // CurrentControlSet.
            mapConfig3.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\#",//MAC
"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\#","HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\#"

            };
            configs.Add(mapConfig3);
            MapConfig mapConfig4 = new MapConfig();
            mapConfig4.Name = TraceType.AppEntity;
            // Both the Wow6432Node and native Uninstall keys are listed, because on 64-bit Windows
            // 32-bit installers register under Wow6432Node. Reading only one of them would miss
            // part of the installed software.
            mapConfig4.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"//应用软件
            };
            configs.Add(mapConfig4);
            MapConfig mapConfig5 = new MapConfig();
            mapConfig5.Name = TraceType.SystemAutoRun;
            mapConfig5.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run",
    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"//系统自启软件
            };
            configs.Add(mapConfig5);
            MapConfig mapConfig6 = new MapConfig();
            mapConfig6.Name = TraceType.NetWork;
            mapConfig6.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}",
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Services\\Tcpip\\Parameters\\Interfaces"//网络连接记录

            };
            configs.Add(mapConfig6);
            MapConfig mapConfig7 = new MapConfig();
            mapConfig7.Name = TraceType.Services;
            mapConfig7.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services"//系统服务
            };
            configs.Add(mapConfig7);
            MapConfig mapConfig8 = new MapConfig();
            mapConfig8.Name = TraceType.ServicesDescribe;
            // The second entry has no hive prefix, unlike every other path in this method, so it
            // is a relative key name. It only resolves when combined with a root chosen by
            // whatever reads it.
            mapConfig8.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Software\\Classes\\Local Settings\\MuiCache", //系统服务 描述
                "Local Settings\\MuiCache"
            };
            configs.Add(mapConfig8);
            MapConfig mapConfig9 = new MapConfig();
            mapConfig9.Name = TraceType.Share;
            mapConfig9.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\services\\LanmanServer\\Shares"//系统分享信息
            };
            configs.Add(mapConfig9);

            MapConfig mapConfig10 = new MapConfig();
            mapConfig10.Name = TraceType.TimeZone;
            mapConfig10.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Control\\TimeZoneInformation", //系统时区
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones"
            };
            configs.Add(mapConfig10);

            MapConfig mapConfig11 = new MapConfig();
            mapConfig11.Name = TraceType.Usb;
            // As in MacInfo, both entries end in a "#" segment appended to the Enum\USB and
            // Enum\USBSTOR key names.
            mapConfig11.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Enum\\USB#",
                "HKEY_LOCAL_MACHINE\\SYSTEM\\ControlSet001\\Enum\\USBSTOR#" //潜在风险 USB插入记录
            };
            configs.Add(mapConfig11);

            MapConfig mapConfig12 = new MapConfig();
            mapConfig12.Name = TraceType.UserInfo;
            // The SAM hive is normally readable only with elevated rights such as the SYSTEM
            // account, so opening this key can fail under an ordinary administrator token.
            mapConfig12.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SAM\\SAM\\Domains\\Account\\Users\\Names" //系统账户
            };
            configs.Add(mapConfig12);

            MapConfig mapConfig13 = new MapConfig();
            mapConfig13.Name = TraceType.UserPath;
            // ProfileList maps account security identifiers to profile folders, which is how
            // UserPath entries can be paired with the account names gathered under UserInfo.
            mapConfig13.RegeditKeys = new string[]
            {
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList"//系统账户 对应的 用户名
            };
            configs.Add(mapConfig13);
            MapConfig mapConfig14 = new MapConfig();
            mapConfig14.Name = TraceType.SearchWord;
            // HKEY_CURRENT_USER paths like these resolve against the account the process runs as,
            // so they describe that user only, not every user on the machine.
            mapConfig14.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\WordWheelQuery",
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Search Assistant\\ACMru\\5603", //搜索记录
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Search Assistant\\ACMru\\5604"
            };
            configs.Add(mapConfig14);
            MapConfig mapConfig15 = new MapConfig();
            mapConfig15.Name = TraceType.RunCmd;
            mapConfig15.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RunMRU" //运行记录
            };
            configs.Add(mapConfig15);
            MapConfig mapConfig16 = new MapConfig();
            mapConfig16.Name = TraceType.UserRunSoftware;
            mapConfig16.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run"//用户自启配置软件
            };
            configs.Add(mapConfig16);
            MapConfig mapConfig17 = new MapConfig();
            mapConfig17.Name = TraceType.NetWorkMap;
            mapConfig17.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Network"//网络磁盘
            };

            configs.Add(mapConfig17);
            MapConfig mapConfig18 = new MapConfig();
            mapConfig18.Name = TraceType.TypeUrlInfo;
            mapConfig18.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\TypedURLs", //输入的路径
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\TypedPaths"
            };
            configs.Add(mapConfig18);

            MapConfig mapConfig19 = new MapConfig();
            mapConfig19.Name = TraceType.TerminalDesktop;
            // The second path contains the composite-format placeholder {0}, so it is not a usable
            // key as written; a server name or similar value has to be substituted before the key
            // can be opened.
            mapConfig19.RegeditKeys = new string[]
            {

                "HKEY_CURRENT_USER\\Software\\Microsoft\\Terminal Server Client\\Default", //远程桌面连接
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Terminal Server Client\\Servers\\{0}"
            };
            configs.Add(mapConfig19);
            MapConfig mapConfig20 = new MapConfig();
            mapConfig20.Name = TraceType.SystemPatch;
            mapConfig20.RegeditKeys = new string[]
            {

                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\Packages", //已安装补丁列表
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\HotFix",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Updates"
            };
            configs.Add(mapConfig20);

            MapConfig mapConfig21 = new MapConfig();
            mapConfig21.Name = TraceType.RecentRunRecord;
            // The RunMRU path also appears under RunCmd, so the same key is listed under two
            // categories. The trailing comma after the last element is legal C# and adds no empty
            // entry.
            mapConfig21.RegeditKeys = new string[]
            {
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Office",//最近文件
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\UserAssist",//最近发现的信息
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ComDlg32",
                "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RunMRU",
            };
            configs.Add(mapConfig21);
            // The concrete List<MapConfig> is returned, but the property exposes it only as
            // IEnumerable<MapConfig>.
            return configs;
        }
    }
}
