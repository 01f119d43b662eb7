using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DORREVEX.DF.Domain;

namespace DORREVEX.DF.Plugin.WindowsDataParse
{
    /// <summary>
    /// 注册表二进制数据解析: SAM accounts, LastVisitedMRU and UserAssist records.
    /// </summary>
    public static class WinRegistryDataAnalysisUtils
    {
        /// <summary>
        /// A SAM account's F value: its RID, at 0x30, as "UserSID".
        /// </summary>
        public static Dictionary<string, string> ParseFBuffer(byte[] f)
        {
            return new Dictionary<string, string> { { "UserSID", BitConverter.ToUInt32(f, 0x30).ToString() } };
        }

        /// <summary>
        /// A SAM account's V value: its name, whose offset (from the end of the 0xCC byte header)
        /// and length stand at 0x0C and 0x10, as "UserName".
        /// </summary>
        public static Dictionary<string, string> ParseVBuffer(byte[] v)
        {
            var offset = BitConverter.ToInt32(v, 0x0C) + 0xCC;
            var length = BitConverter.ToInt32(v, 0x10);
            return new Dictionary<string, string> { { "UserName", Encoding.Unicode.GetString(v, offset, length) } };
        }

        /// <summary>
        /// A LastVisitedMRU record: the program's name, then its folder, as text on NT5 and as an
        /// item ID list later; null where the data holds no program name.
        /// </summary>
        public static LastVisitedAppInfo AnalysisLastVisitedMRU(byte[] data, bool isWinXp)
        {
            var end = IndexOfUnicodeNul(data, 0);
            if (end <= 0)
                return null;
            var folderStart = end + 2;
            var info = new LastVisitedAppInfo { ProgramName = Encoding.Unicode.GetString(data, 0, end) };
            info.FolderPath = isWinXp
                ? Encoding.Unicode.GetString(data, folderStart, IndexOfUnicodeNul(data, folderStart) - folderStart)
                : Win32NativeUtils.GetPidlPath(data.Skip(folderStart).ToArray());
            info.NodeText = info.ProgramName;
            return info;
        }

        /// <summary>
        /// A UserAssist value: its ROT13 name, with a known folder's GUID replaced by the folder,
        /// the run count and the last run (16 bytes on NT5, 72 bytes later). Data of another size
        /// gives no program name.
        /// </summary>
        public static UserAssistAppInfo AnalysisUserAssist(byte[] data, string name, string ver, string username, bool isWinXp, Dictionary<string, string> shellMaps)
        {
            var info = new UserAssistAppInfo { UserName = username, SystemName = ver, ProgramName = string.Empty };
            if (data.Length != (isWinXp ? 16 : 72))
                return info;
            var program = new string(name.Select(Rot13).ToArray());
            var guidEnd = program.IndexOf('}');
            string folder;
            if (program.StartsWith("{") && guidEnd > 0 && shellMaps.TryGetValue(program.Substring(0, guidEnd + 1).ToLower(), out folder))
                program = folder + program.Substring(guidEnd + 1);
            info.ProgramName = program;
            info.NodeText = program;
            info.RunCount = isWinXp ? BitConverter.ToInt32(data, 4) - 5 : BitConverter.ToInt32(data, 4);
            var fileTime = BitConverter.ToInt64(data, isWinXp ? 8 : 60);
            info.LastRunTime = fileTime > 0 ? DateTime.FromFileTimeUtc(fileTime) : (DateTime?)null;
            return info;
        }

        private static char Rot13(char c)
        {
            if (c >= 'a' && c <= 'z')
                return (char)('a' + (c - 'a' + 13) % 26);
            if (c >= 'A' && c <= 'Z')
                return (char)('A' + (c - 'A' + 13) % 26);
            return c;
        }

        internal static int IndexOfUnicodeNul(byte[] data, int start)
        {
            for (var i = start; i + 1 < data.Length; i += 2)
            {
                if (data[i] == 0 && data[i + 1] == 0)
                    return i;
            }
            return data.Length - (data.Length - start) % 2;
        }
    }

    /// <summary>
    /// 外壳数据解析
    /// </summary>
    public static class Win32NativeUtils
    {
        /// <summary>
        /// The path an item ID list stands for: its drive, then each folder and file by its long
        /// name (or its short one); root folders such as My Computer add nothing.
        /// </summary>
        public static string GetPidlPath(byte[] pidl)
        {
            var path = string.Empty;
            for (var pos = 0; pos + 2 < pidl.Length;)
            {
                int size = BitConverter.ToUInt16(pidl, pos);
                if (size < 3 || pos + size > pidl.Length)
                    break;
                var item = pidl.Skip(pos).Take(size).ToArray();
                pos += size;
                var type = item[2] & 0x70;
                if (type == 0x20)
                    path = Encoding.ASCII.GetString(item, 3, Array.IndexOf(item, (byte)0, 3) - 3);
                else if (type == 0x30)
                    path = path.TrimEnd('\\') + "\\" + GetItemName(item);
            }
            return path;
        }

        private static string GetItemName(byte[] item)
        {
            var end = Array.IndexOf(item, (byte)0, 14);
            var name = Encoding.ASCII.GetString(item, 14, end - 14);
            var ext = end + 1 + (end + 1) % 2;
            if (ext + 8 > item.Length || BitConverter.ToUInt32(item, ext + 4) != 0xBEEF0004)
                return name;
            int version = BitConverter.ToUInt16(item, ext + 2);
            if (version < 3)
                return name;
            var start = ext + 18 + (version >= 7 ? 18 : 0) + 2 + (version >= 9 ? 4 : 0) + (version >= 8 ? 4 : 0);
            return Encoding.Unicode.GetString(item, start, WinRegistryDataAnalysisUtils.IndexOfUnicodeNul(item, start) - start);
        }
    }
}
