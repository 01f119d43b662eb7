/*
 * Builds a tree of DFTreeNode items from a registry hive file read off a partition through the
 * native RegeditDLL library, and reports progress through an IAsynNotify. Build loads the hive
 * with a read callback, ScanRegfile runs the native scan while Analysis_Call_Back reports
 * percentages, AnalysisRegfile walks the returned linked list of key records into a flat list with
 * each key's values attached, and RebuildTree hangs those flat nodes under RegTree by parent ID.
 * The native handle is unloaded in Build's finally block, so every native read happens inside one
 * Build call. Stop sets a flag that the list walk and the tree build check between items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORREVEX.DF.ExternalCore;
using DORREVEX.DF.Domain;
using System.Runtime;
using System.Runtime.CompilerServices;
using DORREVEX.DF.FoundationService.Localization;

namespace DORREVEX.DF.RegistryService
{
    public class WinRegTreeCore: IDisposable,IStop
    {
        private readonly IAsynNotify _Async;
        private readonly IntPtr _PartitionHandle;
        private bool _IsStop;
        private static IntPtr _RegfHandel;
        /// <summary>
        /// Keeps the read callback referenced from a field so the delegate stays reachable while
        /// native code holds it.
        /// </summary>
        private static RegeditDLL.lpfn_fs_read_file _lpfn_fs;
        /// <summary>
        /// Kept in a field for the same reason as _lpfn_fs, for the scan progress callback.
        /// </summary>
        private RegeditDLL.lpfnScanRegfProgress _lpfn_scan_process;
        private IList<DFTreeNode> _IRDIList;
        /// <summary>
        /// Distinct ParentID values of the flat list in ascending order; RebuildTree only descends
        /// into a node whose ID is among them.
        /// </summary>
        private IEnumerable<ulong> _ITreeNode;
        /// <summary>
        /// Maps a ParentID to its child nodes; filled by the parameterless RebuildNode and read by
        /// FindParent and RebuildTreeEx.
        /// </summary>
        private Dictionary<ulong, IEnumerable<DFTreeNode>> _DispartNode;
        private FileX _FileX;
        private uint _Perdeep;
        public DFTreeNode RegTree;
        /// <summary>
        /// Defaults only: the constructor overwrites the four folder and file icons, while the two
        /// regdw icons keep these values.
        /// </summary>
        private readonly string _FloderIcon = "FloderIcon.png";
        private readonly string _FloderdelIcon = "deleteFloderIcon.png";
        private readonly string _FileIcon = "FileIcon.png";
        private readonly string _FiledelIcon = "deleteFileIcon.png";
        private readonly string _RegdwIcon = "regdwIcon.png";
        private readonly string _RegdwdelIcon = "deleteRegdwIcon.png";

        public WinRegTreeCore(IntPtr partitionHandle, string floderIcon, string floderdelIcon, string fileIcon, string filedelIcon, IAsynNotify async)
        {
            _PartitionHandle = partitionHandle;
            _FloderIcon = floderIcon;
            _FloderdelIcon = floderdelIcon;
            _FileIcon = fileIcon;
            _FiledelIcon = filedelIcon;
            _Async = async;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Build(FileX fileX)      
        {
            // Resets per-build state so Build can run again on the same instance, and progress
            // percentages restart from 0.
            _IsStop = false;
            _FileX = fileX;
            _Perdeep = 0;
            _DispartNode = new Dictionary<ulong, IEnumerable<DFTreeNode>>();
            string fileName = string.Empty;
            // Uses the display name mapped to the file name, falling back to the file name when
            // there is no entry or it is empty.
            WinRegFile.DictRegeditKey.TryGetValue(fileX.Name, out fileName);
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = fileX.Name;
            }
            // The root gets ID "32", the ino that AnalysisRegfile skips, so keys whose ParentID is
            // 32 attach directly under this node in RebuildTree.
            RegTree = new DFTreeNode()
            {
                NodeText = fileName,
                ID = 32u.ToString(),
                ItemType = typeof(RegValuekey),
                Icon = _FloderIcon
            };
            _Async.Advance(0, fileName);
            REGF_DATA_INFO regf_data_info = new REGF_DATA_INFO();
            // Describes the whole file to the native loader: read from offset 0 for fileX.Size
            // bytes.
            FILE_RECOVERY_INFO fileinfo = new FILE_RECOVERY_INFO();
            fileinfo.Attr = 0;
            fileinfo.FileId = fileX.FileID;
            fileinfo.ParentFileId = fileX.ParentID;
            fileinfo.Size = Convert.ToUInt64(fileX.Size);
            fileinfo.OffSet = 0;
            fileinfo.OffsetSec = 0;
            regf_data_info.check_sum = 0;
            regf_data_info.last_hbin_offset = 0;
            regf_data_info.mtm = 0;
            regf_data_info.nks = 0;
            regf_data_info.vks = 0;
            regf_data_info.plnk = IntPtr.Zero;
            regf_data_info.plvk = IntPtr.Zero;
            regf_data_info.ver_major = 0;
            regf_data_info.ver_minor = 0;
            regf_data_info.regf_name = "";
            regf_data_info.type = 0;
            regf_data_info.root = 0;
            // Stored before LoadRegFile so native reads of the hive go through ReadDeepFile.
            _lpfn_fs = ReadDeepFile;
            IntPtr regfPtr = RegeditDLL.LoadRegFile(_lpfn_fs, _PartitionHandle, ref fileinfo);
            try
            {
                // ScanRegfile logs and swallows exceptions, so in that case regf_data_info keeps
                // the zeroed values set above.
                ScanRegfile(regfPtr, ref regf_data_info);
                _Async.Advance(0, Language.Get("LANGKEY_ZhengZaiGouJian_02426") + fileName + Language.Get("LANGKEY_JianZhi_02427"));
                AnalysisRegfile(regf_data_info, regfPtr);
                _Async.Advance(0, Language.Get("LANGKEY_ZhengZaiGouJian_02428") + fileName + Language.Get("LANGKEY_ShuXingJieGou_02429"));
                RebuildTree(RegTree);
                _Async.Advance(0, Language.Get("LANGKEY_ZhengZaiShengCheng_02430") + fileName + Language.Get("LANGKEY_ShuXingJieGou_02431"));
            }
            finally
            {
                // Runs after the tree is complete, or when its build throws, since BachWarp and
                // RebuildRegValueKey read from regfPtr while the tree is built.
                RegeditDLL.UnLoadRegFile(ref regfPtr);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanRegfile(IntPtr regfPtr, ref REGF_DATA_INFO reg_data_info)
        {
            try
            {
                IntPtr reg_data_info_ptr = IntPtr.Zero;
                _lpfn_scan_process = Analysis_Call_Back;
                RegeditDLL.AnalysisRegFile(regfPtr, _lpfn_scan_process, ref reg_data_info_ptr);
                reg_data_info = reg_data_info_ptr.ToStruct<REGF_DATA_INFO>();
               }
            catch (Exception ex)
            {
                LogHelper.Error("Regedit DLL", ex);
            }
            
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AnalysisRegfile(REGF_DATA_INFO reg_data_info, IntPtr regfPtr)
        {
            // The loop advances before reading, so the record at plnk itself is not wrapped; only
            // records reached through its next chain are.
            LINK_REG_NODE_KEY_INFO linkrnki = reg_data_info.plnk.ToStruct<LINK_REG_NODE_KEY_INFO>();
            _IRDIList = new List<DFTreeNode>();
            while (linkrnki.next != IntPtr.Zero)
            {
                if (_IsStop)
                {
                    break;
                }
                linkrnki = linkrnki.next.ToStruct<LINK_REG_NODE_KEY_INFO>();
                // The root key is already represented by RegTree, so adding it here would
                // duplicate it.
                if (linkrnki.nki.ino == 32)
                {
                    continue;
                }

                // BachWarp also reads the key's values through regfPtr, which is only valid until
                // Build unloads it.
                _IRDIList.Add(BachWarp(linkrnki.nki, regfPtr));

            }
            // For example, nodes with ParentID 40, 32, 32 give [32, 40].
            _ITreeNode = _IRDIList.GroupBy(r => r.ParentID).Select(g => new { Key = g.Key }).OrderBy(l => l.Key).ToList().Select(k => k.Key).ToList();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerable<DFTreeNode> FindChilds(ulong pFid)
        {
            // Returns a lazy query; it is evaluated each time it is enumerated.
            return _IRDIList.Where(r => r.ParentID == pFid);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildNode(DFTreeNode parentNode, REG_NODE_KEY_INFO rnki)
        {
            // Adds a node for rnki only when the parent has no children in the flat list and rnki
            // is not the root; its values are queried with IntPtr.Zero as the hive handle.
            var childs = FindChilds(uint.Parse(parentNode.ID));
            if (childs.Any())
            {
                return;
            }
            if (rnki.ino.Equals(32u))
            {
                return;
            }
            DFTreeNode node = BachWarp(rnki, IntPtr.Zero);
            parentNode.Nodes.Add(node);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildNode()
        {
            // GroupBy yields each key once, so Dictionary.Add does not see duplicates within one
            // Build.
            foreach(var item in _IRDIList.GroupBy(r => r.ParentID).Select(g => new { Key = g.Key }).OrderBy(l => l.Key).ToList())
            {
                var items= _IRDIList.Where(k => k.ParentID == item.Key).ToList();
                _DispartNode.Add(item.Key, items);
            }

        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DFTreeNode FindParent(ulong pFid)
        {
            // Returns the instance stored in the parent's group of _DispartNode, or null when pFid
            // is not in the flat list or its parent has no group.
            DFTreeNode tmpnode = _IRDIList.FirstOrDefault(k => k.ID == pFid.ToString());
            if (tmpnode != null)
            {
                if (_DispartNode.ContainsKey(tmpnode.ParentID))
                {
                   return _DispartNode[tmpnode.ParentID].FirstOrDefault(k=>k.ID== tmpnode.ID);
                }
                else
                {
                    return null;
                }

            }
            else
            {
                return null;
            }

        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildTree(DFTreeNode parentNode)
        {
            // Recurses once per key level; a Stop returns early and leaves the tree partly built.
            ulong pID = Convert.ToUInt64(parentNode.ID);
            // For example, a key whose ID is no node's ParentID has no subkeys and returns here.
            if (!_ITreeNode.Contains(pID)) return;
            var childs = _IRDIList.Where(k => k.ParentID == pID).ToList();
            // Subkeys are appended after the value entries that BachWarp already added, so in
            // Nodes a key's values come before its subkeys.
            parentNode.Nodes.AddRange(childs);
            foreach (var item in childs)
            {
                if (_IsStop)
                {
                    return;
                }
                RebuildTree(item);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildTreeEx(DFTreeNode parentNode)
        {
            // Reads _DispartNode, so the parameterless RebuildNode must run first; groups whose
            // parent cannot be found go directly under parentNode.
            foreach(var ritem in _ITreeNode)
            {
                DFTreeNode nowNode = FindParent(ritem);

                if (nowNode==null)
                {
                    parentNode.Nodes.AddRange(_DispartNode[ritem]);
                    continue;
                }
                nowNode.Nodes.AddRange(_DispartNode[ritem]);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DFTreeNode BachWarp(REG_NODE_KEY_INFO reginfo, IntPtr regfPtr)
        {
            DFTreeNode node = new DFTreeNode();
            // attr 1 gets the plain folder icon and the bare key name; any other attr gets
            // _FloderdelIcon and the name prefixed with the file name, e.g. "SYSTEM" and "Foo"
            // give "SYSTEMFoo".
            if (reginfo.attr != 1)
            {
                node.Icon = _FloderdelIcon;
                node.NodeText = _FileX.Name + reginfo.name.ToGB2312String();
            }
            if (reginfo.attr == 1)
            {
                node.Icon = _FloderIcon;
                node.NodeText = reginfo.name.ToGB2312String();
            }
            node.ParentID = reginfo.pino;
            node.ItemType = typeof(RegValuekey);
            // Stored as text; RebuildTree and RebuildRegValueKey convert it back to a number.
            node.ID = reginfo.ino.ToSafeString();
            RebuildRegValueKey(node, regfPtr);
            return node;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildRegValueKey(DFTreeNode treeNode, IntPtr regfPtr)
        {
            IntPtr reg_node_key_data_ptr = IntPtr.Zero;
            uint ret = RegeditDLL.GetKeyValueInfo(regfPtr, Convert.ToUInt32(treeNode.ID), ref reg_node_key_data_ptr);
            // A nonzero return leaves the node with no value children.
            if (ret != 0)
            {
                return;
            }
            REG_NODE_KEY_DATA_INFO rnkdi = reg_node_key_data_ptr.ToStruct<REG_NODE_KEY_DATA_INFO>();
            if (rnkdi.plvk != IntPtr.Zero)
            {
                IList<RegValuekey> childs = new List<RegValuekey>();
                // The body runs at least once for the head entry and checks next only after
                // adding, so the last entry in the chain is included.
                for (LINK_REG_VALUE_KEY_INFO linkrvki = rnkdi.plvk.ToStruct<LINK_REG_VALUE_KEY_INFO>();; linkrvki = linkrvki.next.ToStruct<LINK_REG_VALUE_KEY_INFO>())
                {
                    childs.Add(PatchRVKI(linkrvki.vki));
                    if (linkrvki.next == IntPtr.Zero)
                    {
                        break;
                    }
                }
                treeNode.Nodes.AddRange(childs);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private RegValuekey PatchRVKI(REG_VALUE_KEY_INFO rvki)
        {
            RegValuekey rvk = new RegValuekey();
            if (rvki.attr != 1)
            {
                // flag 1 selects the file icon and any other flag the regdw icon; attr 1 picks the
                // plain variant, any other attr the del variant.
                rvk.Icon = rvki.flag == 1 ? _FiledelIcon : _RegdwdelIcon;
            }
            rvk.Attr = rvki.attr;
            if (rvki.attr == 1)
            {
                rvk.Icon = rvki.flag == 1 ? _FileIcon : _RegdwIcon;

            }
            rvk.IsFinal = true;
            rvk.Key = rvki.name.ToGB2312String();
            rvk.Value = rvki.data.ToGB2312String();
            rvk.Type = rvki.flag;
            return rvk;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static uint ReadDeepFile
       (IntPtr hPartition,
        ref FILE_RECOVERY_INFO pfr, ulong offset_bytes, uint len, IntPtr pBuf)
        {
            // Static because it is held in the static _lpfn_fs; it forwards each native read
            // request unchanged.
            return RegeditDLL.ReadFile(hPartition, ref pfr, offset_bytes, len, pBuf);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Analysis_Call_Back(ref CALL_BACK_SCAN_REGF_INFO pcbsri)
        {
            // For example, pos_cur 250 and pos_end 1000 give 25; the trailing *100/100 leaves the
            // value as it is.
            uint perdeep =Convert.ToUInt32((pcbsri.pos_cur * 100 / pcbsri.pos_end) * 100 / 100);
            // The subtraction is unsigned, so only a percentage equal to the last reported one is
            // skipped.
            if (perdeep - _Perdeep <= 0)
            {
                return;
            }
            _Async.Advance(0, Language.Get("LANGKEY_ZhengZaiSaoMiao_02432") + _FileX.Name + " [" + perdeep + "%]");
            _Perdeep = perdeep;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Only drops the managed lists; RegTree is kept and the native hive was already
            // unloaded at the end of Build.
            _IRDIList = null;
            _ITreeNode = null;
            _DispartNode = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            // Read by the AnalysisRegfile loop and by RebuildTree between children; the native
            // scan does not check it.
            _IsStop = true;
        }
    }
}
