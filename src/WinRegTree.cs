/*
 * Builds a browsable registry tree for one partition. BuildRegeditTree makes a WinRegFile for the
 * case and partition, then builds a system subtree and a HKEY_CURRENT_USER subtree. Each subtree
 * comes from running a WinRegTreeCore over every registry file in the matching list and merging
 * each result into a root node. A completed tree is cached in _RegeditTree and returned at once by
 * later calls. Stop sets _IsStop, which the per-file loops check, and forwards the stop to the
 * core held in _StopControler until the build's finally block clears _Atomic.
 */
using System;
using DORREVEX.DF.Domain;
using DORREVEX.DF.FoundationService.Localization;
using DORREVEX.DF.Utility;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 功能                    生成注册表目录树
    /// </summary>
    public class WinRegTree : RegeditTreeCommon
    {
        /// <summary>
        /// 案件信息 
        /// </summary>
        private readonly Case _CaseInfo;
        /// <summary>
        /// 注册表文件
        /// </summary>
        private WinRegFile _RegeditFile;
        /// <summary>
        /// 生成注册表文件核心类
        /// </summary>
        WinRegTreeCore _RegTreeLogic = null;
        /// <summary>
        /// 注册表Hdr
        /// </summary>
        private readonly IntPtr _HparPtr;
        /// <summary>
        /// 文件夹删除图标
        /// </summary>
        private readonly string _FloderdelIcon;
        /// <summary>
        /// 文件删除图标
        /// </summary>
        private readonly string _FiledelIcon;

        /// <summary>
        /// Keeps the partition handle; a zero handle makes BuildRegeditTree return without building
        /// anything.
        /// </summary>
        public WinRegTree(Partition partition, Case caseInfo, IAsynNotify async)
            : base(partition, async)
        {
            _CaseInfo = caseInfo;
            _HparPtr = partition.PartitionHanlder;
            _FloderdelIcon = "deleteFloderIcon.png";
            _FiledelIcon = "deleteFileIcon.png";
        }

        /// <summary>
        /// 功能描述：生成注册表目录树,注册表根
        /// </summary>
        public override DFTreeNode BuildRegeditTree()
        {
            _Async.Start(100);
            // With a zero handle and no earlier build, the returned value is still null.
            if (_RegeditTree != null || _HparPtr == IntPtr.Zero)
            {
                _Async.Advance(100, "");
                return _RegeditTree;
            }
            // The step values 0, 30, 50, 10 and 10 passed to Advance below add up to the 100 given
            // to Start.
            _Async.Advance(0, Language.Get("LANGKEY_KaiShiShengChengZhuCeBiaoJieGo_02420"));
            // A new WinRegFile is made for each full build and supplies both the system and the
            // user registry file lists.
            _RegeditFile = new WinRegFile(_CaseInfo, _Partition);
            // _Atomic stays true for the whole build, so Stop keeps spinning until the build ends,
            // even by an exception, and the flag is cleared.
            _Atomic = true;
            try
            {
                _Async.Advance(30, Language.Get("LANGKEY_ZhengZaiShengChengXiTongJieDia_02421"));
                var systemNode = BuildSystemTree();
                _Async.Advance(50, Language.Get("LANGKEY_ZhengZaiShengChengYongHuJieDia_02422"));
                var userNode = BuildUserTree();
                LogHelper.Info(_Async.Message); 
                _Async.Advance(10, Language.Get("LANGKEY_ZhengZaiTianJiaJieDian_02423"));
                var regeditTree = new DFTreeNode();
                regeditTree.NodeText = _Partition.NameDesc + Language.Get("LANGKEY_ZhuCeBiao_02424");
                regeditTree.Icon = _FloderIcon;
                // The root ID is the partition ID with "D" appended.
                regeditTree.ID = _Partition.ID + "D";
                // The system root has no NodeText, so its children become top-level nodes here.
                // The user tree is added as one HKEY_CURRENT_USER node.
                foreach (var childNode in systemNode.Nodes)
                {
                    regeditTree.Nodes.Add(childNode);
                }
                regeditTree.Nodes.Add(userNode);
                _Async.Advance(10, Language.Get("LANGKEY_WanChengShengCheng_02425"));
                // A stopped build is partial: it is returned but not cached, so the next call
                // builds the whole tree.
                if (!_IsStop)
                    _RegeditTree = regeditTree;
                return regeditTree;
            }
            finally
            {
                // Resetting _IsStop confines a stop to the current build. Clearing _Atomic ends
                // the wait loop in Stop.
                _IsStop = false;
                _Atomic = false;
            }
        }

        /// <summary>
        /// 功能描述：生成注册进SYSTEM目录树
        /// </summary>
        public override DFTreeNode BuildSystemTree()
        {
            var icon = _FloderIcon;
            var root = new DFTreeNode();
            root.Icon = _FloderIcon;
            // _StopControler points at the core now in use, so Stop reaches the builder that is
            // doing the work.
            _RegTreeLogic = new WinRegTreeCore(_HparPtr, icon, _FloderdelIcon, _FileIcon, _FiledelIcon, _Async);
            _StopControler = _RegTreeLogic;
            var regfiles = _RegeditFile.GetSystemRegFile();
            // With no system file list, the result is an empty root with no text.
            if (regfiles == null)
            {
                return root;
            }
            foreach (var regfile in regfiles)
            {
                // Stop is checked only between files; halting inside one file depends on the
                // core's own Stop.
                if (_IsStop)
                {
                    break;
                }
                _RegTreeLogic.Build(regfile);
                var currNode = _RegTreeLogic.RegTree;
                // A result with no NodeText is an unnamed container. Its children are merged one
                // by one, while a named result is merged as a single node.
                if (string.IsNullOrEmpty(currNode.NodeText))
                {
                    foreach (var childNode in currNode.Nodes)
                    {
                        CombinTreeNode(childNode, ref root);
                    }
                    // The same core instance is disposed after each file and then used again for
                    // the next Build.
                    _RegTreeLogic.Dispose();
                    continue;
                }
                CombinTreeNode(currNode, ref root);
                _RegTreeLogic.Dispose();
            }
            return root;
        }
        /// <summary>
        /// 功能描述：生成注册进HKEY_CURRENT_USER目录树
        /// </summary>
        public override DFTreeNode BuildUserTree()
        {
            var FloderIcon = _FloderIcon;
            _RegTreeLogic = new WinRegTreeCore(_HparPtr, FloderIcon, _FloderdelIcon, _FileIcon, _FiledelIcon, _Async);
            _StopControler = _RegTreeLogic;
            var root = new DFTreeNode();
            // Unlike the system root, this root is named, so the whole subtree is added under one
            // node.
            root.NodeText = "HKEY_CURRENT_USER";
            root.Icon = _FloderIcon;
            var regfiles = _RegeditFile.GetUserRegFile();
            if (regfiles == null)
            {
                return root;
            }
            foreach (var regfile in regfiles)
            {
                if (_IsStop)
                {
                    break;
                }
                _RegTreeLogic.Build(regfile);
                var NewUserNode = _RegTreeLogic.RegTree;
                // Each user file's tree is placed under root by DragTreeNode, using the file's
                // FullPath with _UerData trimmed from its end.
                root = DragTreeNode(root, NewUserNode, regfile.FullPath.TrimEnd(_UerData, StringComparison.Ordinal));
                _RegTreeLogic.Dispose();
            }
            return root;
        }

        /// <summary>
        /// 功能描述：停止生成注册表目录树
        /// </summary>
        public override void Stop()
        {
            // Set before the wait so the build loops break at their next file check.
            _IsStop = true;
            // Busy-waits until the build clears _Atomic, asking the current stop controller to
            // stop on every pass.
            while (_Atomic)
            {
                if (_StopControler != null)
                {
                    _StopControler.Stop();
                }
            }
        }
    }
}
