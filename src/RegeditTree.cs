/*
 * Builds a registry tree for a partition by exporting its system and user hive files, reading each
 * exported file into a RegeditTreeCore and merging the resulting nodes under one root.
 * BuildRegeditTree runs the system build and then the user build, reports progress through the
 * shared notifier, and caches a complete tree that it returns on later calls. Stop sets a flag
 * that both hive loops check between files. While a build is active, Stop also keeps calling Stop
 * on the current core. The inherited _Atomic, _IsStop and _StopControler fields are the state that
 * Stop and the builders share.
 */
using System;
using System.Collections.Generic;
using DORREVEX.DF.Domain;
using DORREVEX.DF.FoundationService;
using DORREVEX.DF.FoundationService.Localization;
using System.Utility;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 注册表解析类
    /// </summary>
    public class RegeditTree : RegeditTreeCommon
    {
        /// <summary>
        /// Created by BuildRegeditTree before either sub-build runs, so BuildSystemTree and
        /// BuildUserTree rely on that call having set them.
        /// </summary>
        RegeditRead _RegeditRead;
        RegeditFile _RegeditFile;
        /// <summary>
        /// 注册表解析类构造函数
        /// </summary>
        public RegeditTree(Partition device, IAsynNotify async)
            : base(device, async)
        {   
        }

        /// <summary>
        /// 生成注册表树
        /// </summary>
        public override DFTreeNode BuildRegeditTree()
        {
            // Cleared before the cache check so that a Stop made while a cached tree is returned
            // exits at once instead of waiting.
            _Atomic = false;
            _Async.Start(100);

            if (_RegeditTree != null)
            {
                // A cached tree completes all 100 progress units in one step.
                _Async.Advance(100, "");
                return _RegeditTree;
            }

            _Async.Advance(0, Language.Get("LANGKEY_KaiShiShengChengZhuCeBiaoJieGo_02414"));
            _RegeditFile = new RegeditFile(_Partition);
            _RegeditRead = new RegeditRead();

            // From here until the build ends, even by an exception, Stop keeps stopping the active
            // core; before this point it returns at once.
            _Atomic = true;
            try
            {
                // The progress steps 0 + 30 + 50 + 10 + 10 add up to the 100 given to Start.
                _Async.Advance(30, Language.Get("LANGKEY_ZhengZaiShengChengXiTongJieDia_02415"));
                // The system root has no text, so at the step below only its children are moved
                // into the top tree.
                DFTreeNode systNode = this.BuildSystemTree();
                _Async.Advance(50, Language.Get("LANGKEY_ZhengZaiShengChengYongHuJieDia_02416"));
                DFTreeNode userNode = this.BuildUserTree();
                _Async.Advance(10, Language.Get("LANGKEY_ZhengZaiTianJiaJieDian_02417"));

                DFTreeNode tree = new DFTreeNode();
                tree.NodeText = _Partition.NameDesc + Language.Get("LANGKEY_ZhuCeBiao_02418");
                tree.Icon = _FloderIcon;
                // The partition ID with an "F" appended forms the top node's ID.
                tree.ID = _Partition.ID + "F";

                foreach (DFTreeNode node in systNode.Nodes)
                {
                    tree.Nodes.Add(node);
                }
                tree.Nodes.Add(userNode);

                _Async.Advance(10, Language.Get("LANGKEY_WanChengShengCheng_02419"));

                // A stopped build is partial: it is returned but not cached, so the next call
                // builds the whole tree.
                if (!_IsStop)
                    _RegeditTree = tree;

                return tree;
            }
            finally
            {
                // Resetting the flag lets a later build run. Clearing _Atomic ends the wait loop
                // in Stop.
                _IsStop = false;
                _Atomic = false;
            }
        }

        /// <summary>
        /// 生成系统信息树
        /// </summary>
        public override DFTreeNode BuildSystemTree()
        {
            DFTreeNode SystemNode = null;

            SystemNode = new DFTreeNode();
            SystemNode.Icon = _FloderIcon;

            RegeditTreeCore core = new RegeditTreeCore(_FileIcon, _FloderIcon);
            // Publishing the core lets Stop interrupt ReadRegeditFile while it is reading this
            // core.
            _StopControler = core;

            IEnumerable<string> files = _RegeditFile.GetSystemRegFile();
            if (files == null)
            {
                return SystemNode;
            }

            string xmlFile = string.Empty;
            foreach (string file in files)
            {
                if (_IsStop)
                {
                    // Breaking keeps the nodes merged so far, which gives the partial result that
                    // BuildRegeditTree does not cache.
                    break;
                }
                xmlFile = _RegeditFile.ExportFile(file);
                if (!string.IsNullOrEmpty(xmlFile) && Helper.File.IsValid(xmlFile))
                {
                    _RegeditRead.ReadRegeditFile(xmlFile, core);

                    DFTreeNode coreNode = core.RegTree;

                    if (coreNode == null)
                    {
                        // A null tree ends the whole system build, and any files after this one
                        // are not read.
                        return SystemNode;
                    }

                    // A root without text is treated as a container, so its children are merged
                    // one by one; a named root is merged whole.
                    if (string.IsNullOrEmpty(coreNode.NodeText))
                    {
                        foreach (DFTreeNode node in coreNode.Nodes)
                        {
                            CombinTreeNode(node, ref SystemNode);
                        }
                    }
                    else
                    {
                        CombinTreeNode(coreNode, ref SystemNode);
                    }

                    // The same core object is disposed after each file and then passed to
                    // ReadRegeditFile again for the next file.
                    core.Dispose();
                }

            }

            return SystemNode;
        }

        /// <summary>
        /// 生成用户信息树
        /// </summary>
        public override DFTreeNode BuildUserTree()
        {
            DFTreeNode UserRegNode = null;

            UserRegNode = new DFTreeNode();
            UserRegNode.NodeText = "HKEY_CURRENT_USER";
            UserRegNode.Icon = _FloderIcon;


            RegeditTreeCore core = new RegeditTreeCore(_FileIcon, _FloderIcon);
            _StopControler = core;

            IEnumerable<string> files = _RegeditFile.GetUserRegFile();
            if (files == null)
            {
                return UserRegNode;
            }
            string xmlFile = string.Empty;
            foreach (string file in files)
            {
                if (_IsStop)
                {
                    break;
                }
                xmlFile = _RegeditFile.ExportFile(file);
                // A hive the tool could not export is passed over, as in BuildSystemTree.
                if (string.IsNullOrEmpty(xmlFile) || !Helper.File.IsValid(xmlFile))
                {
                    continue;
                }
                _RegeditRead.ReadRegeditFile(xmlFile, core);
                DFTreeNode node = core.RegTree;
                // The file name, with its _UerData ending trimmed, is passed to DragTreeNode
                // together with the parsed tree.
                UserRegNode = DragTreeNode(UserRegNode, node, file.TrimEnd(_UerData, StringComparison.Ordinal));
                core.Dispose();
            }

            return UserRegNode;
        }

        /// <summary>
        /// 停止生成注册表信息
        /// </summary>
        public override void Stop()
        {
            // The flag is set before waiting so the hive loops break at their next file.
            _IsStop = true;
            // The loop spins until the build's finally block clears _Atomic. Because the loop
            // rereads _StopControler on each pass, it reaches the user core once BuildUserTree
            // replaces the system core.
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
