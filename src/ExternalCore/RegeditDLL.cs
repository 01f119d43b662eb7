using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace DORREVEX.DF.ExternalCore
{
    /// <summary>
    /// 注册表解析库: the native hive (regf) reader.
    /// </summary>
    public static class RegeditDLL
    {
        private const string DllName = "RegeditDLL";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate uint lpfn_fs_read_file(IntPtr hPartition, ref FILE_RECOVERY_INFO pfr, ulong offset_bytes, uint len, IntPtr pBuf);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void lpfnScanRegfProgress(ref CALL_BACK_SCAN_REGF_INFO pcbsri);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void lpfnInsertNetworkMacInfoList(ref NETWORK_CARD_MAC_INFO info, uint records);

        /// <summary>
        /// Reads part of a partition's file, found by its file and parent IDs.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ReadFile(IntPtr hPartition, ref FILE_RECOVERY_INFO pfr, ulong offset_bytes, uint len, IntPtr pBuf);

        /// <summary>
        /// Loads a hive file through the read callback; the handle is freed by UnLoadRegFile.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr LoadRegFile(lpfn_fs_read_file readFile, IntPtr hPartition, ref FILE_RECOVERY_INFO pfr);

        /// <summary>
        /// Lists every key record of the hive, deleted ones too, into a REGF_DATA_INFO.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint AnalysisRegFile(IntPtr hRegf, lpfnScanRegfProgress progress, ref IntPtr pRegfDataInfo);

        /// <summary>
        /// A key's REG_NODE_KEY_DATA_INFO by its record offset; 0 means found.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetKeyValueInfo(IntPtr hRegf, uint ino, ref IntPtr pKeyDataInfo);

        /// <summary>
        /// A key's REG_NODE_KEY_DATA_INFO by its path; 0 means found.
        /// </summary>
        [DllImport(DllName, EntryPoint = "GetKeyValueInfoByPath", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern uint GetKeyValueInfo(IntPtr hRegf, string path, ref IntPtr pKeyDataInfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RelaseKeyValueInfo(IntPtr hRegf, ref IntPtr pKeyDataInfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnLoadRegFile(ref IntPtr hRegf);

        /// <summary>
        /// Reports the hive's forensic tracks of the given kind through the callback.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegditForensicTracks(IntPtr hRegf, uint type, IntPtr callBack);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILE_RECOVERY_INFO
    {
        public ulong FileId;
        public ulong ParentFileId;
        public ulong Size;
        public ulong OffsetSec;
        public short OffSet;
        public byte Attr;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct REGF_DATA_INFO
    {
        public uint check_sum;
        public uint last_hbin_offset;
        public ulong mtm;
        public uint nks;
        public uint vks;
        public IntPtr plnk;
        public IntPtr plvk;
        public uint ver_major;
        public uint ver_minor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string regf_name;
        public uint type;
        public uint root;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct REG_NODE_KEY_INFO
    {
        public uint ino;
        public uint pino;
        public IntPtr name;
        public uint attr;
        public uint vk_cnts;
        public uint atm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LINK_REG_NODE_KEY_INFO
    {
        public REG_NODE_KEY_INFO nki;
        public IntPtr next;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct REG_NODE_KEY_DATA_INFO
    {
        public REG_NODE_KEY_INFO nki;
        public IntPtr plnk;
        public IntPtr plvk;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct REG_VALUE_KEY_INFO
    {
        public IntPtr name;
        public IntPtr data;
        public uint attr;
        public uint flag;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LINK_REG_VALUE_KEY_INFO
    {
        public REG_VALUE_KEY_INFO vki;
        public IntPtr next;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CALL_BACK_SCAN_REGF_INFO
    {
        public ulong pos_cur;
        public ulong pos_end;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NETWORK_CARD_MAC_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string adapter;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mac_addr_logical;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mac_addr_physical;
    }

    public static class MarshalExtension
    {
        /// <summary>
        /// The structure at the pointer, or an empty one at a null pointer.
        /// </summary>
        public static T ToStruct<T>(this IntPtr ptr) where T : struct
        {
            return ptr == IntPtr.Zero ? default(T) : (T)Marshal.PtrToStructure(ptr, typeof(T));
        }

        /// <summary>
        /// The NUL-terminated GB2312 text at the pointer.
        /// </summary>
        public static string ToGB2312String(this IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return string.Empty;
            var bytes = new List<byte>();
            for (var b = Marshal.ReadByte(ptr); b != 0; b = Marshal.ReadByte(ptr, bytes.Count))
                bytes.Add(b);
            return Encoding.GetEncoding("GB2312").GetString(bytes.ToArray());
        }

        /// <summary>
        /// The NUL-terminated text at the pointer in the product's ANSI code page, GB2312.
        /// </summary>
        public static string ToAnsiString(this IntPtr ptr)
        {
            return ptr.ToGB2312String();
        }
    }
}
