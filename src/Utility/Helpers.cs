using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DORREVEX.DF.Domain;
using DORREVEX.DF.FoundationService;
using Newtonsoft.Json;

namespace DORREVEX.DF
{
    /// <summary>
    /// 日志: writes each entry (level, time, message, exception) to the service's log file.
    /// </summary>
    public static class LogHelper
    {
        private static readonly string _LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "RegistryService.log");
        private static readonly object _Lock = new object();

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        private static void Write(string level, string message, Exception ex)
        {
            lock (_Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_LogFile));
                File.AppendAllText(_LogFile, $"{level} {DateTime.Now:yyyy-MM-dd HH:mm:ss} {message} {ex}{Environment.NewLine}");
            }
        }
    }

    /// <summary>
    /// 系统配置: the settings shipped with the library in Config/SystemConfig.json.
    /// </summary>
    public static class SystemConfigHelper
    {
        private static Dictionary<string, string> _Config;

        public static Dictionary<string, string> Config
        {
            get
            {
                return _Config ?? (_Config = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                           File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "SystemConfig.json"))));
            }
        }
    }
}

namespace DORREVEX.DF.Utility
{
    public static class DynamicConvert
    {
        /// <summary>
        /// The time the given count of seconds after the first day of the given year.
        /// </summary>
        public static DateTime? ToSafeDateTime(string seconds, int year)
        {
            long value;
            return long.TryParse(seconds, out value) ? new DateTime(year, 1, 1).AddSeconds(value) : (DateTime?)null;
        }
    }

    public static class FileRecovery
    {
        /// <summary>
        /// Copies a partition's file into the case's temporary folder and gives the copy's path.
        /// </summary>
        public static string RecoveryFile(FileX file)
        {
            var copy = Path.Combine(DfContextHelper.CaseTempDir, file.FileID + "_" + file.Name);
            File.Copy(file.FullPath, copy, true);
            return copy;
        }
    }

    public static class CacheManager
    {
        /// <summary>
        /// Empties the case's temporary folder.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var file in Directory.GetFiles(DfContextHelper.CaseTempDir))
                File.Delete(file);
        }
    }
}

namespace System.Utility
{
    public static class Helper
    {
        public static class File
        {
            /// <summary>
            /// A file that exists and is not empty.
            /// </summary>
            public static bool IsValid(string path)
            {
                return System.IO.File.Exists(path) && new FileInfo(path).Length > 0;
            }
        }
    }
}

namespace System
{
    public static class ExeHelper
    {
        /// <summary>
        /// Runs the program without a window and waits for it to end.
        /// </summary>
        public static void ExecOuterProc(string exe, string args)
        {
            var info = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false };
            using (var process = Process.Start(info))
                process.WaitForExit();
        }
    }
}
