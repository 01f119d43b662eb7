using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;

namespace DORREVEX.DF.Domain
{
    /// <summary>
    /// 分区: a folder holding a Windows installation, with the facts the disk engine knows about it.
    /// </summary>
    public class Partition
    {
        private readonly string _Folder;

        /// <summary>
        /// The partition over a folder; Path is the folder followed by one backslash, like "E:\".
        /// </summary>
        public Partition(string folder)
        {
            _Folder = folder.TrimEnd('/', '\\');
            Path = _Folder + "\\";
            PartitionHanlder = new IntPtr(Syscall.open(_Folder, OpenFlags.O_RDONLY));
        }

        public string Path { get; }
        public string Name { get; set; }
        public string NameDesc { get; set; }
        public string ID { get; set; }
        public bool IsCurrentOS { get; set; }
        public EnumOSType OSType { get; set; }
        public string OSVersion { get; set; }
        public string SystemName { get; set; }

        /// <summary>
        /// An open descriptor of the partition's folder, through which its files are read by inode.
        /// </summary>
        public IntPtr PartitionHanlder { get; }

        /// <summary>
        /// The partition holds an operating system when it has its SYSTEM hive.
        /// </summary>
        public bool IsExistOS => FirstOrDefault(Path + @"Windows\System32\config\SYSTEM") != null;

        public bool IsWinNt5()
        {
            return OSType == EnumOSType.Windows2000 || OSType == EnumOSType.WindowsXP || OSType == EnumOSType.Windows2003;
        }

        /// <summary>
        /// Finds a file by its full path, ignoring case as NTFS does; null where there is none.
        /// </summary>
        public FileX FirstOrDefault(string fullPath, bool includeDeleted = false)
        {
            if (!fullPath.StartsWith(Path, StringComparison.OrdinalIgnoreCase))
                return null;
            var current = _Folder;
            foreach (var name in fullPath.Substring(Path.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Directory.Exists(current))
                    return null;
                current = Directory.EnumerateFileSystemEntries(current)
                    .FirstOrDefault(e => System.IO.Path.GetFileName(e).Equals(name, StringComparison.OrdinalIgnoreCase));
                if (current == null)
                    return null;
            }
            return File.Exists(current) ? new FileX(this, current.Substring(_Folder.Length + 1)) : null;
        }

        /// <summary>
        /// Every file of the partition.
        /// </summary>
        public IEnumerable<FileX> Files
        {
            get
            {
                return Directory.EnumerateFiles(_Folder, "*", SearchOption.AllDirectories)
                    .Select(f => new FileX(this, f.Substring(_Folder.Length + 1)));
            }
        }
    }

    /// <summary>
    /// 文件: a file of a partition.
    /// </summary>
    public class FileX
    {
        private readonly Partition _Partition;

        public FileX(Partition partition, string relativePath)
        {
            _Partition = partition;
            var unixPath = System.IO.Path.Combine(partition.Path.TrimEnd('\\'), relativePath.Replace('\\', '/'));
            var info = new UnixFileInfo(unixPath);
            Name = info.Name;
            FullPath = partition.Path + relativePath.Replace('/', '\\');
            Size = info.Length;
            FileID = (ulong)info.Inode;
            ParentID = (ulong)info.Directory.Inode;
            LastWriteDate = info.LastWriteTime;
            Attributes = File.GetAttributes(unixPath);
        }

        public string Name { get; }
        public string FullPath { get; }
        public long Size { get; }
        public ulong FileID { get; }
        public ulong ParentID { get; }
        public DateTime LastWriteDate { get; }
        public FileAttributes Attributes { get; }
        public ulong PhysicalSector => 0;
        public long PhysicalOffset => 0;
        public bool IsNeedRecovery => false;
        public IntPtr PartitionHanlder => _Partition.PartitionHanlder;
    }

    /// <summary>
    /// 案件: the partitions taken as evidence.
    /// </summary>
    public class Case
    {
        private readonly Partition[] _Partitions;

        public Case(params Partition[] partitions)
        {
            _Partitions = partitions;
        }

        public IEnumerable<FileX> FindFiles(Func<FileX, bool> predicate)
        {
            return _Partitions.SelectMany(p => p.Files).Where(predicate).ToList();
        }
    }

    public enum EnumOSType
    {
        Unknown,
        Windows2000,
        WindowsXP,
        Windows2003,
        WindowsVista,
        Windows7,
        Windows8,
        Windows10
    }

    public interface IStop
    {
        void Stop();
    }

    /// <summary>
    /// 异步通知: progress of a long build.
    /// </summary>
    public interface IAsynNotify
    {
        string Message { get; }
        void Start(int total);
        void Advance(int step, string message);
    }

    public static class RegeditConstant
    {
        public static readonly string[] RootKeys = { "HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER" };
    }
}
