/*
 * Reads Windows registry keys into an in-memory list of nodes, each stored with its key path and
 * user name, then answers queries from that list. BuildCache picks the source. For a partition
 * that is not the running OS, each matching hive file (machine hives under System32\config, or a
 * user's NTUSER.DAT) is exported by an external tool to a Unicode text file in the case temp
 * directory, parsed section by section and deleted. For the running OS, the live registry is read
 * through Microsoft.Win32, optionally recursing into subkeys. A second list records which key and
 * user pairs were built, and Query only searches what BuildCache has already cached for the same
 * key and user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using DORREVEX.DF.Domain;
using DORREVEX.DF.FoundationService;
using DORREVEX.DF.Utility;

namespace DORREVEX.DF.RegistryService
{
    public class Regedit
    {
        /// <summary>
        /// Cached nodes, each with its full key path, the user name it was built for ("" for
        /// machine-wide keys) and the parsed node; both Query overloads search only this list.
        /// </summary>
        private readonly List<Tuple<string, string, RegeditNode>> _regeditNodes;

        /// <summary>
        /// Key and user pairs that BuildCache has already handled; an entry is added even when
        /// nothing was found, so a key is not retried for the same user.
        /// </summary>
        private readonly List<Tuple<string, string>> _regeditCache;

        /// <summary>
        /// Path of the external export tool, in a toolkit folder next to the application base
        /// directory; only the device path runs it.
        /// </summary>
        private readonly string _mountOsRegeditToolPath;

        /// <summary>
        /// Only sets the tool path and creates both empty lists; nothing is read until BuildCache
        /// is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Regedit()
        {
            _mountOsRegeditToolPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "toolkit", "RegFileExport.exe");

            _regeditNodes = new List<Tuple<string, string, RegeditNode>>();
            _regeditCache = new List<Tuple<string, string>>();
        }

        /// <summary>
        /// Fills the cache for one key and user. On a device partition a user name selects that
        /// user's NTUSER.DAT; isRecursion is passed only to the running-OS path, where it also
        /// walks every subkey below the key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildCache(
            Partition osPartition,
            string regeditKey,
            string username = "",
            bool isRecursion = false)
        {
            #region Private

            var regeditKey2 = regeditKey;
            var regeditKey1 = regeditKey2;
            var username2 = username;
            var cacheItem = new Tuple<string, string>(regeditKey1, username2);

            // Matching is exact and case-sensitive on both key and user, so
            // "HKEY_LOCAL_MACHINE\Software" and "HKEY_LOCAL_MACHINE\SOFTWARE" are built
            // separately.
            if (_regeditCache.Any(item => item.Item1.Equals(cacheItem.Item1) &&
                                          item.Item2.Equals(cacheItem.Item2)))
                return;

            #endregion

            if (!osPartition.IsCurrentOS)
            {
                BuildDeviceRegeditCache(osPartition, regeditKey, username);
            }
            else
            {
                BuildLocalRegeditCache(regeditKey, username, isRecursion);
            }

            // Recorded after the build runs, whether or not any node was produced.
            _regeditCache.Add(new Tuple<string, string>(regeditKey, username));
        }

        /// <summary>
        /// Parses the exported text of each hive file. A header line such as
        /// [HKEY_LOCAL_MACHINE\SOFTWARE\X] starts a node, and the value lines under it are read
        /// until a blank line or the end of the file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildDeviceRegeditCache(
            Partition osPartition,
            string regeditKey,
            string username)
        {
            var exportRegeditKeyFiles = ExportRegeidtKey(regeditKey, osPartition, username);

            foreach (var file in exportRegeditKeyFiles)
            {
                // A file that fails IsValid is skipped without being read or deleted.
                if (!System.Utility.Helper.File.IsValid(file)) continue;

                using (var sr = new StreamReader(file, Encoding.Unicode))
                {
                    var tmpLine = string.Empty;

                    var sb = new StringBuilder();

                    while ((tmpLine = sr.ReadLine()) != null)
                    {
                        // Lines that are not a bracketed header are ignored here; this also passes
                        // over the value lines of a section whose key was already cached.
                        if (!tmpLine.StartsWith("[") || !tmpLine.EndsWith("]"))
                            continue;

                        // Every square bracket in the line is removed, not only the outer pair.
                        var key = tmpLine.Replace("[", string.Empty).Replace("]", string.Empty);

                        // Keeps the first node seen for a key and user, so when several hive files
                        // or an earlier build yield the same key, later sections are dropped.
                        if (_regeditNodes.Any(p => p.Item1.Equals(key) &&
                                                   p.Item2.Equals(username)))
                            continue;

                        sb.Clear();

                        var regeditNode = new RegeditNode
                        {
                            Key = key,
                            ItemCollection = new List<RegeditItem>()
                        };

                        string valueLine;

                        // Stops at the first blank line, which ends the section, so the outer loop
                        // resumes at the next header; ReadLine returning null at end of file also
                        // stops it.
                        while (!string.IsNullOrEmpty(valueLine = sr.ReadLine()))
                        {
                            // A trailing backslash marks a value continued on the next line; the
                            // backslash is dropped and the pieces are joined in sb before the line
                            // is split.
                            if (valueLine.EndsWith("\\"))
                            {
                                sb.Append(valueLine.TrimEnd("\\", StringComparison.Ordinal));
                                continue;
                            }

                            sb.Append(valueLine);

                            // Example: "Version"="1.0" splits into "Version" and "1.0". A line
                            // with no '=', or with more than one '=' anywhere, gives a count other
                            // than 2 and is skipped.
                            var regeditString = sb.ToString().Split('=');

                            sb.Clear();

                            if (regeditString.Length != 2)
                                continue;

                            var name = regeditString[0].Replace("\"", "");

                            // "@" names the key's default value, which is not stored.
                            if (name == "@")
                                continue;

                            var itemCollection = regeditNode.ItemCollection;
                            var regeditItem = new RegeditItem();
                            regeditItem.Key = name;
                            // Surrounding quotes are stripped; typed data keeps its prefix, so
                            // "Flags"=dword:00000001 gives the value dword:00000001.
                            regeditItem.Value = regeditString[1].TrimStart("\"").TrimEnd("\"", StringComparison.Ordinal);
                            itemCollection.Add(regeditItem);
                        }

                        var tuple = new Tuple<string, string, RegeditNode>(key, username, regeditNode);
                        _regeditNodes.Add(tuple);
                    }
                }

                // The temporary export is removed once its sections are parsed.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Runs the export tool once per hive path from GetRegistryFilePath and returns the output
        /// file paths in the same order, for the caller to parse and delete.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<string> ExportRegeidtKey(string regeditKey, Partition osPartition, string userName = "")
        {
            var registryFiles = new List<string>();

            var registryFilePaths = GetRegistryFilePath(regeditKey, osPartition, userName);

            foreach (var registryFilePath in registryFilePaths)
            {
                // The output name comes from the current time down to the tick, one file per hive
                // path, so a second hive's export does not overwrite the first before it is read.
                var tmpFilePath = Path.Combine(DfContextHelper.CaseTempDir, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fffffff-") + ".dorrevex");
 
                // The arguments are the hive file, the output file and the key, each quoted; a
                // quote inside the key is escaped as \" so the key stays a single argument.
                var arg = string.Format(@"""{0}"" ""{1}"" ""{2}""", registryFilePath, tmpFilePath, regeditKey.Replace("\"", "\\\""));

                System.ExeHelper.ExecOuterProc(_mountOsRegeditToolPath, arg);

                registryFiles.Add(tmpFilePath);
            }

            return registryFiles;
        }

        /// <summary>
        /// Returns hive file paths for a key; an entry can be an empty string when the hive file
        /// could not be located or recovered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<string> GetRegistryFilePath(string regeditKey, Partition osPartition, string userName = "")
        {
            var hiveList = new List<string>();

            // Without a user name the hive is picked by substrings of the key, so one key can map
            // to several machine hives; a user name always selects that user's NTUSER.DAT.
            if (string.IsNullOrEmpty(userName))
            {
                // Example: "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft" lowercases to a string
                // containing only "software", so just the SOFTWARE hive is listed; the bare root
                // name matches none of the three substrings and gets SOFTWARE and SYSTEM below.
                var tmpKey = regeditKey.ToLower();

                if (tmpKey.Contains("sam"))
                {
                    hiveList.Add(GetLocalMachineKeyPath(osPartition, "SAM"));
                }

                if (tmpKey.Contains("software"))
                {
                    hiveList.Add(GetLocalMachineKeyPath(osPartition, "SOFTWARE"));
                }

                if (tmpKey.Contains("system"))
                {
                    hiveList.Add(GetLocalMachineKeyPath(osPartition, "SYSTEM"));
                }

                if (tmpKey.Equals("hkey_local_machine"))
                {
                    hiveList.Add(GetLocalMachineKeyPath(osPartition, "SOFTWARE"));
                    hiveList.Add(GetLocalMachineKeyPath(osPartition, "SYSTEM"));
                }
            }
            else
            {
                hiveList.Add(GetUserKeyPath(userName, "NTUSER.DAT", osPartition));
            }

            return hiveList;
        }

        /// <summary>
        /// Builds the path of a machine hive under Windows\System32\config on the partition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetLocalMachineKeyPath(Partition osPartition, string regeditFileName)
        {
            var path = Path.Combine(osPartition.Path,
                                    @"Windows\System32\config\",
                                    regeditFileName);

            // A path beginning with '*' is not opened directly: the file is looked up in the
            // partition and FileRecovery.RecoveryFile supplies the path to use, or an empty string
            // is returned when no such file is found.
            if (path.StartsWith("*"))
            {
                var file = osPartition.FirstOrDefault(path, true);

                if (file == null) return string.Empty;

                path = FileRecovery.RecoveryFile(file);
            }

            return path;
        }

        /// <summary>
        /// Locates a user's hive under "Documents and Settings" for IsWinNt5 partitions and under
        /// "Users" otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetUserKeyPath(string userName, string fileSource, Partition osPartition)
        {
            var keyFilePath = Path.Combine(osPartition.Path, osPartition.IsWinNt5() ?
                                                          "Documents and Settings" : "Users", userName, fileSource);

            // Retries with the lowercase file name, e.g. ntuser.dat, when the given spelling does
            // not exist.
            if (!File.Exists(keyFilePath))
            {
                keyFilePath = Path.Combine(osPartition.Path, osPartition.IsWinNt5() ?
                                                          "Documents and Settings" : "Users", userName, fileSource.ToLower());
            }

            // A normal path is returned only if it passes IsValid; a '*' path goes through the
            // same partition lookup and recovery as the machine hives.
            if (!keyFilePath.StartsWith("*"))
                return System.Utility.Helper.File.IsValid(keyFilePath) ? keyFilePath : string.Empty;

            var keyFile = osPartition.FirstOrDefault(keyFilePath, true);

            return keyFile == null ? string.Empty : FileRecovery.RecoveryFile(keyFile);
        } 

        /// <summary>
        /// Reads the running system's registry. A key equal to its root name reads only the root's
        /// subkeys; any other key reads its own values and, with isRecursion, its whole subtree.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildLocalRegeditCache(string regeditKey, string username, bool isRecursion)
        {
            var systemProfileList = new List<string>
                {
                    "systemprofile", "LocalService", "NetworkService"
                };

            // This check ignores the user, so a key already built for any user is not read again.
            if (_regeditCache.Any(p => p.Item1.Equals(regeditKey))) return;

            // The built-in service profiles are skipped.
            if (systemProfileList.Contains(username)) return;

            RegistryKey key;
            string rootKeyName;

            // Keys under any root other than the two handled in TryGetRootRegistry produce
            // nothing.
            if (!TryGetRootRegistry(regeditKey, out key, out rootKeyName)) return;

            if (regeditKey.Equals(rootKeyName))
            {
                ReadSubKeys(key, rootKeyName, username, isRecursion);
            }
            else
            {
                try
                {
                    // Removing the root name and the backslash after it gives a path relative to
                    // the root. If the subkey does not exist, OpenSubKey gives null and both
                    // readers return without adding nodes.
                    using (var currentKey = key.OpenSubKey(regeditKey.Replace(rootKeyName + @"\", string.Empty)))
                    {
                        ReadNodeInfos(currentKey, regeditKey, username);
                        
                        if (isRecursion)
                            ReadSubKeys(currentKey, regeditKey, username, isRecursion);
                    }
                }
                catch (SecurityException)
                {
                    //访问权限不足
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.Message, null);
                }
            }
        }

        /// <summary>
        /// Stores one node holding every value of key, converted to text by ToCorrectValue; a null
        /// value is stored as an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadNodeInfos(RegistryKey key, string keyName, string username = "")
        {
            if (key == null) return;

            var regeditNode = new RegeditNode();

            regeditNode.Key = keyName;

            key.GetValueNames().ForEach(
                subkeyData =>
                {
                    var regeditItem = new RegeditItem();
                    var value = key.GetValue(subkeyData);
                    regeditItem.Value = value == null
                                            ? string.Empty
                                            : ToCorrectValue(key, subkeyData, value);
                    regeditNode.ItemCollection.Add(regeditItem);
                    regeditItem.Key = subkeyData;
                });

            var tuple = new Tuple<string, string, RegeditNode>(regeditNode.Key, username, regeditNode);

            _regeditNodes.Add(tuple);
        }

        /// <summary>
        /// Adds one node per direct subkey, keyed keyName\subkeyName, and descends further when
        /// isRecursion is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadSubKeys(RegistryKey key, string keyName, string username, bool isRecursion = false)
        {
            if (key == null || key.SubKeyCount == 0) return;

            key.GetSubKeyNames().ForEach(
                subkeyName =>
                {
                    // Errors are caught per subkey, so one unreadable subkey is logged or skipped
                    // and its siblings are still read.
                    try
                    {
                        var regeditNode = new RegeditNode();
                        regeditNode.Key = keyName + @"\" + subkeyName;
                        using (var subkey = key.OpenSubKey(subkeyName))
                        {
                            subkey.GetValueNames().ForEach(
                                subkeyData =>
                                    {
                                        var regeditItem = new RegeditItem();
                                        regeditItem.Key = subkeyData;
                                        var value = subkey.GetValue(subkeyData);
                                        regeditItem.Value = value == null
                                                                ? string.Empty
                                                                : ToCorrectValue(subkey, subkeyData, value);
                                        regeditNode.ItemCollection.Add(regeditItem);
                                    });

                            // The subkey's node is added before its children, so a parent comes
                            // before its descendants in the list.
                            _regeditNodes.Add(new Tuple<string, string, RegeditNode>(regeditNode.Key, username, regeditNode));

                            if (isRecursion)
                                ReadSubKeys(subkey, regeditNode.Key, username, true);
                        }
                    }
                    catch (SecurityException) { }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex.Message, null);
                    }
                });
        }

        /// <summary>
        /// Turns a registry value into display text according to its stored kind.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ToCorrectValue(RegistryKey key, string keyName, object value)
        {
            string result;

            switch (key.GetValueKind(keyName))
            {
                case RegistryValueKind.Binary:
                    // Binary data becomes hex bytes joined by commas.
                    result = BytesToNodeData((byte[])value);
                    break;

                case RegistryValueKind.MultiString:
                    // Only the first string of a multi-string is kept; an empty array gives an
                    // empty string.
                    result = ((string[])value).Length == 0
                                 ? string.Empty
                                 : ((string[])value)[0];
                    break;

                default:
                    // Other kinds use ToString, so a DWORD of 16 becomes "16" in decimal.
                    result = value.ToString();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Bytes are written in lowercase hex without zero padding: {0x0A, 0xFF, 0x01} gives
        /// "a,ff,1".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string BytesToNodeData(byte[] bytes)
        {
            if (bytes.Length == 0) return string.Empty;

            var result = Convert.ToString(bytes[0], 16);

            try
            {
                for (var i = 1; i < bytes.Length; i++)
                    result = result + "," + Convert.ToString(bytes[i], 16);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, null);
            }

            return result;
        }

        /// <summary>
        /// Maps the first segment of the key to an open root key and returns its name; on false,
        /// key stays null and the name stays empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetRootRegistry(string regeditKey, out RegistryKey key, out string rootKeyName)
        {
            key = null;
            rootKeyName = "";

            var rootKeyNames = regeditKey.Split(new[] { '\\' });

            if (rootKeyNames[0].Equals(RegeditConstant.RootKeys[0]))
            {
                // A 32-bit process on 64-bit Windows opens the 64-bit view explicitly, so reads
                // are not redirected to the 32-bit registry view.
                key = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
                          ? GetValueWithRegView(RegistryHive.LocalMachine, RegistryView.Registry64)
                          : Registry.LocalMachine;
                rootKeyName = RegeditConstant.RootKeys[0];
                return true;
            }

            if (rootKeyNames[0].Equals(RegeditConstant.RootKeys[1]))
            {
                if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
                {
                    key = GetValueWithRegView(RegistryHive.CurrentUser, RegistryView.Registry64);
                    rootKeyName = RegeditConstant.RootKeys[1];
                }
                else
                {
                    key = Registry.CurrentUser;
                    rootKeyName = RegeditConstant.RootKeys[1];
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the Windows predefined root-key handle for a hive, written as signed 32-bit
        /// values; an unlisted hive gives IntPtr.Zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IntPtr GetHiveHandle(RegistryHive hive)
        {
            var hkcrHandle = new IntPtr(-2147483648);
            var hkcuHandle = new IntPtr(-2147483647);
            var hklmHandle = new IntPtr(-2147483646);
            var hkuHandle = new IntPtr(-2147483645);
            var hkdytmHandle = new IntPtr(-2147483642);
            var hkprftmHandle = new IntPtr(-2147483644);
            var hkccftmHandle = new IntPtr(-2147483643);

            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    return hkcrHandle;

                case RegistryHive.CurrentUser:
                    return hkcuHandle;

                case RegistryHive.LocalMachine:
                    return hklmHandle;

                case RegistryHive.Users:
                    return hkuHandle;

                case RegistryHive.DynData:
                    return hkdytmHandle;

                case RegistryHive.PerformanceData:
                    return hkprftmHandle;

                case RegistryHive.CurrentConfig:
                    return hkccftmHandle;

                default:
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The handle wrapper is created with ownsHandle false, so disposing the returned key does
        /// not close the predefined handle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private RegistryKey GetValueWithRegView(RegistryHive hive, RegistryView view)
        {
            return RegistryKey.FromHandle(new SafeRegistryHandle(GetHiveHandle(hive), false), view);
        }

        /// <summary>
        /// 通过子项与键值查询节点
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegeditNode Query(string queryKey, string username = "", bool isRecursion = false)
        {
            // With recursion the key itself and every cached key below it are returned under one
            // parent keyed by queryKey; a sibling whose name only begins with the same text is not.
            if (isRecursion)
            {
                var nodes =
                    _regeditNodes.Where(p => (p.Item1.Equals(queryKey) || p.Item1.StartsWith(queryKey + @"\")) &&
                                             p.Item2.Equals(username)).Select(p => p.Item3);

                // An empty RegeditNode, with no Key and no collection set here, signals that
                // nothing matched.
                if (!nodes.Any()) return new RegeditNode();

                var regeditNode = new RegeditNode();
                regeditNode.Key = queryKey;
                regeditNode.NodeCollection = nodes.ToList();

                return regeditNode;
            }

            // Without recursion, only exact key matches for the user are returned, wrapped in a
            // node whose Key is left unset; more than one match is possible when several builds
            // stored the same key.
            var enumerable =
                _regeditNodes.Where(
                    p => p.Item1.Equals(queryKey) &&
                         p.Item2.Equals(username)).Select(p => p.Item3);

            if (!enumerable.Any()) return new RegeditNode();

            return new RegeditNode
            {
                NodeCollection = enumerable.ToList()
            };
        }

        /// <summary>
        /// 通过匹配委托查询节点
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegeditNode Query(Func<string, bool> matchFunc, string username = "")
        {
            // Always returns a node holding every cached node for the user whose key satisfies
            // matchFunc; the collection may be empty and Key is never set.
            return new RegeditNode
            {
                NodeCollection =
                    _regeditNodes.Where(p => matchFunc(p.Item1) && p.Item2.Equals(username)).Select(p => p.Item3).ToList()
            };
        }

    }
}
