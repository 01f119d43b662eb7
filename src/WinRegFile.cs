/*
 * Finds registry hive files for one partition within a case's file set: system hives under
 * Windows\System32\config and per-user NTUSER.DAT files under Users or Documents and Settings.
 * Both lookups pass predicates to Case.FindFiles and return null when the folder is missing or a
 * lookup throws, so callers must check for null. DictRegeditKey maps hive file names, ignoring
 * case, to the root key names they belong under.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DORREVEX.DF.Domain;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 注册表配置路径下文件的枚举类
    /// </summary>
    public class WinRegFile
    {
        #region 字段
        /// <summary>
        /// 案件信息
        /// </summary>
        private readonly Case _CaseInfo;

        /// <summary>
        /// 当前机上或者挂载的分区信息
        /// </summary>
        private readonly Partition _Partition;

        /// <summary>
        /// 映射关系
        /// </summary>
        public static Dictionary<string, string> DictRegeditKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"SECURITY","HKEY_LOCAL_MACHINE"},
            {"SOFTWARE","HKEY_LOCAL_MACHINE"},
            {"SYSTEM","HKEY_LOCAL_MACHINE"},
            {"NTUSER.DAT","HKEY_CURRENT_USER"},
        };
        #endregion

        #region 构造函数
        /// <summary>
        /// 工作枚举器
        /// </summary>
        /// <param name="caseInfo">案件信息</param>
        /// <param name="partition">当前的分区信息</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WinRegFile(Case caseInfo, Partition partition)
        {
            _CaseInfo = caseInfo;
            _Partition = partition;
        }
        #endregion

        #region 属性
        /// <summary>
        /// 注册表文件路径
        /// </summary>
        private string RegFilePath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // An empty partition Name yields an empty string even when Path is set, and
                // GetSystemRegFile then returns null; otherwise Path "C:\" gives
                // "C:\Windows\System32\config\".
                return string.IsNullOrEmpty(_Partition.Name) ? string.Empty : Path.Combine(_Partition.Path, @"Windows\System32\config\");
            }
        }

        /// <summary>
        /// 用户目录
        /// </summary>
        private string RegUserPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var path = Path.Combine(_Partition.Path, "Users");
                // The fallback is returned without checking that it exists; GetUserRegFile checks
                // this.
                return Directory.Exists(path) ? path : Path.Combine(_Partition.Path, "Documents and Settings");
            }
        }
        #endregion

        #region 方法

        /// <summary>
        /// 获取机上系统注册表文件
        /// </summary>
        /// <returns>系统注册表文件文件</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<FileX> GetSystemRegFile()
        {
            try
            {
                // The filter keeps non-empty, dotless files under the config path whose full path
                // splits into exactly five parts, e.g. "C:\Windows\System32\config\SYSTEM"; this
                // drops "SYSTEM.LOG1" and files in subfolders.
                if (Directory.Exists(RegFilePath))
                {
                    //枚举指定路径下无扩展名的注册表文件(SECURITY、SOFTWARE、SYSTEM等)
                    return _CaseInfo.FindFiles(x => x.Size > 0 && x.FullPath.Split('\\').Length == 5 && x.FullPath.Contains(RegFilePath, StringComparison.OrdinalIgnoreCase) && !x.Name.Contains("."));
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and reported as null, the same result as a missing folder.
                LogHelper.Error("FilePath", ex);
                return null;
            }
            return null;
        }

        /// <summary>
        /// 获取机上用户注册表文件
        /// </summary>
        /// <returns>用户注册表文件</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<FileX> GetUserRegFile()
        {
            IEnumerable<FileX> regFiles;
            // RegUserPath is rechecked on disk here, and again for every file the predicate tests.
            if (Directory.Exists(RegUserPath))
            {
                // There is no depth limit, so any file under the user root whose name ends with
                // NTUSER.DAT matches, including a name such as "OLDNTUSER.DAT".
                try
                {
                    //枚举用户目录下所有用户的配置文件NTUSER.DAT
                    regFiles = _CaseInfo.FindFiles(f => f.FullPath.Contains(RegUserPath, StringComparison.OrdinalIgnoreCase) && f.Name.EndsWith("NTUSER.DAT", StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    LogHelper.Error("FilePath", ex);
                    // A failure is logged and reported as null, the same result as a missing
                    // folder.
                    regFiles = null;
                }
            }
            else
            {
                return null;
            }
            return regFiles;
        }
        #endregion
    }
}
