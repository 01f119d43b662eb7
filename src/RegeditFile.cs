/*
 * Finds the registry sources of a partition and exports them to text files. For the running OS it
 * returns root key names (HKLM, HKU, HKCC, and HKCU for the user) instead of files. For any other
 * partition it lists extension-less files in the config folder and each user folder's NTUSER.DAT.
 * ExportFile then runs REG.exe on a key name for the running OS, or the bundled toolkit exporter
 * on a file path otherwise. It returns the output path in the case temp directory. Listing errors
 * are logged and give null, while export errors give an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Utility;
using DORREVEX.DF.Domain;
using DORREVEX.DF.FoundationService;
using System.Runtime.CompilerServices;

namespace DORREVEX.DF.RegistryService
{
    public class RegeditFile
    {
        /// <summary>
        /// Its IsCurrentOS flag chooses between live-registry and file-based handling in every
        /// public method.
        /// </summary>
        private readonly Partition _DevicePartion;
        private static readonly string _RegFileExportPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "toolkit", "RegFileExport.exe");
        /// <summary>
        /// Key names used as REG.exe export sources when the partition is the running OS.
        /// </summary>
        private static readonly string[] _LocalRegRoot = { "HKLM", "HKU", "HKCC" };
        private static readonly string[] _LocalRegUser = { "HKCU" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegeditFile(Partition partition)
        {
            _DevicePartion = partition;
        }

        private string RegFilePath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The check is on Name but the path is built from Path. The empty result fails
                // Directory.Exists, so GetSystemRegFile then returns null.
                if (!string.IsNullOrEmpty(this._DevicePartion.Name))
                    return Path.Combine(this._DevicePartion.Path, "Windows\\System32\\config\\");
                else
                    return string.Empty;
            }
        }

        private string RegUserPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Falls back to Documents and Settings without checking it exists; GetUserRegFile
                // does that check.
                string strPath = Path.Combine(_DevicePartion.Path, "Users");
                if (Directory.Exists(strPath))
                    return strPath;
                return Path.Combine(_DevicePartion.Path, "Documents and Settings");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IList<string> GetSystemRegFile()
        {
            if (_DevicePartion.IsCurrentOS)
                return _LocalRegRoot.ToList();

            try
            {
                // Hive files here have no extension, so a name like SYSTEM is kept while
                // SYSTEM.LOG, which contains a dot, is dropped.
                if (Directory.Exists(RegFilePath))
                    return Directory.EnumerateFiles(RegFilePath).Where(f => !Path.GetFileName(f).Contains(".")).ToList();
            }
            catch (Exception ex)
            {
                LogHelper.Error("FilePath", ex);
                return null;
            }

            // Null, not an empty list, means the config folder was not found.
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IList<string> GetUserRegFile()
        {
            if (_DevicePartion.IsCurrentOS)
                return _LocalRegUser.ToList();

            if (Directory.Exists(RegUserPath))
            {
                try
                {
                    var listName = new List<string>();
                    string filePath = string.Empty;

                    //enumerate folder
                    foreach (string dirPath in Directory.EnumerateDirectories(RegUserPath))
                    {
                        filePath = Path.Combine(dirPath, "NTUSER.DAT");
                        // Only paths that pass Helper.File.IsValid are kept; user folders without
                        // such a file are skipped.
                        if (Helper.File.IsValid(filePath))
                        {
                            listName.Add(filePath);
                        }
                    }

                    // Can be empty when no user folder qualifies, unlike the null returned when
                    // the folder is missing or enumeration throws.
                    return listName;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("FilePath", ex);
                    return null;
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ExportFile(string fileSource)
        {
            // The file name comes from the local clock to the tick, so each export, even a failed
            // one, has a path of its own and never finds an earlier export's file there.
            var exportPath = Path.Combine(DfContextHelper.CaseTempDir, $"{DateTime.Now.ToString("yyyyMMddHHmmssfffffff")}.dorrevex");

            var objParam = string.Empty;
            try
            {
                if (this._DevicePartion.IsCurrentOS)
                {
                    // The source is a key name such as HKLM, and /y lets REG.exe overwrite without
                    // prompting.
                    objParam = string.Format("EXPORT \"{0}\" \"{1}\" \"{2}\"", fileSource, exportPath, @"/y");
                    ExeHelper.ExecOuterProc("REG.exe", objParam);
                }
                else
                {
                    // The source is a hive file path, as returned by the listing methods for a
                    // non-running partition.
                    objParam = $"\"{fileSource}\" \"{exportPath}\"";
                    ExeHelper.ExecOuterProc(_RegFileExportPath, objParam);
                }
                
            }

            catch (Exception ex)
            {
                LogHelper.Error("Regedit Export", ex);
                // Only an exception raised while launching gives an empty result; otherwise the
                // planned path is returned.
                return string.Empty;
            }

            return exportPath;
        }
    }
}
