/*
 * Builds an in-memory tree of registry key nodes from bracketed key paths that arrive one at a
 * time, and hangs value leaves under those nodes. TreeFilter buffers value entries in a pending
 * list. The next BuildTree call hands that whole list to the node it creates, then clears it. The
 * first BuildTree call creates the root and a chain covering the whole path. Later calls find the
 * parent through FindParent, which starts from the previously built node and falls back to
 * RebuildParent to create any missing intermediate nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DORREVEX.DF.Domain;

namespace DORREVEX.DF.RegistryService
{
    public class RegeditTreeCore : IDisposable,IStop
    {
        #region Field

        //树
        public DFTreeNode RegTree;
        //节点集合
        private IList<RegTreeNode> _itemNode;
        //停止
        public bool IsStop;
        //上一个子节点
        private DFTreeNode _perNode;

        //Icon
        private readonly string _FloderIcon;
        private readonly string _FileIcon;
        private readonly string _RegdwIcon;

        #endregion

        #region Constructor

        /// <summary>
        /// 初始化注册表节点信息
        /// </summary>
        /// <param name="fileIcon"></param>
        /// <param name="floderIcon"></param>
        public RegeditTreeCore(string fileIcon, string floderIcon)
        {
            _FileIcon = fileIcon;
            _FloderIcon = floderIcon;
            _RegdwIcon = (string)SystemConfigHelper.Config["Reg_dw_Icon"];
        }

        #endregion

        #region Method

        /// <summary>
        /// 构造树节点
        /// </summary>
        public void BuildTree(string key)
        {
            // For example, "[HKEY_CURRENT_USER\Software\App]" becomes {"HKEY_CURRENT_USER",
            // "Software", "App"}.
            string[] nodeText = key.TrimStart('[').TrimEnd(']').Split('\\');

            DFTreeNode parentNode = null;

            DFTreeNode node = null;

            if (RegTree == null)
            {
                RegTree = new DFTreeNode();
                RegTree.Icon = _FloderIcon;
                RegTree.NodeText = nodeText.FirstOrDefault();

                parentNode = RegTree;

                // Each node's Level is the index of its segment, which is the value that
                // FindParent and RebuildParent later compare against positions in split paths.
                for (int index = 1; index < nodeText.Length; index++)
                {
                    node = new DFTreeNode();
                    node.Icon = _FloderIcon;

                    node.NodeText = nodeText[index];
                    node.Level = Convert.ToByte(index);

                    parentNode.Nodes.Add(node);

                    parentNode = node;
                }

                // With a single segment the loop never runs and node stays null, so any pending
                // values go onto the root.
                node = node ?? parentNode;

                if (_itemNode != null)
                {
                    node.Nodes.AddRange(_itemNode);
                    _itemNode = null;
                }

                _perNode = node;
            }
            else
            {
                parentNode = FindParent(nodeText);

                // When this happens, _perNode is cleared and the pending values stay buffered for
                // the next call.
                if (parentNode == null)
                {
                    _perNode = node;
                    return;
                }

                node = new DFTreeNode();
                node.Icon = _FloderIcon;
                node.Level = Convert.ToByte(nodeText.Length - 1);
                // Only the last segment is trimmed here, while intermediate segments are matched
                // untrimmed.
                node.NodeText = nodeText.LastOrDefault().Trim();

                if (_itemNode != null)
                {
                    node.Nodes.AddRange(_itemNode);
                    _itemNode = null;
                }

                parentNode.Nodes.Add(node);

                // Remembered so the next key, which is often a child or sibling of this one, can
                // be placed without searching from the root.
                _perNode = node;
            }
        }

        /// <summary>
        /// 构造注册表文件
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void TreeFilter(string key, string value)
        {
            RegTreeNode node = new RegTreeNode();
            node.Icon = _FileIcon;
            node.Key = key;
            node.Value = value;
            node.IsFinal = true;

            // The list is created lazily and set back to null once BuildTree consumes it.
            if (_itemNode == null)
            {
                _itemNode = new List<RegTreeNode>();
                _itemNode.Add(node);
                return;
            }

            _itemNode.Add(node);
        }

        /// <summary>
        /// 查找父节，重构父节
        /// </summary>
        /// <returns>返回父及节点</returns>
        private DFTreeNode FindParent(string[] nodeText)
        {
            // A one-segment path is attached directly under the root.
            if (nodeText.Length < 2)
                return RegTree;

            DFTreeNode parentNode = null, searchParent = null;

            if (_perNode != null)
            {
                // deep is the index of the parent's segment. Convert.ToByte throws
                // OverflowException if the path has more than 257 segments.
                byte deep = Convert.ToByte(nodeText.Length - 2);

                // Fast path: after A\B\C, the key A\B\C\D has deep=2, and the previous node C at
                // Level 2 matches, so it is the parent.
                if (_perNode.NodeText == nodeText[deep] && _perNode.Level == deep)
                    return _perNode;

                searchParent = _perNode.Parent;

                // Walks up the ancestors of the previous node. For example, after A\B\C the key
                // A\B\E looks for "B" among C's children, finds nothing, then finds B at Level 1
                // among A's children.
                while (searchParent != null && parentNode == null)
                {
                    parentNode = searchParent.Nodes.FirstOrDefault(t => t.NodeText == nodeText[deep]);

                    // A same-named node at a different depth is not accepted as the parent.
                    if (parentNode != null && parentNode.Level != deep)
                        parentNode = null;

                    searchParent = searchParent.Parent;
                }
            }

            if (parentNode != null)
                return parentNode;

            return RebuildParent(nodeText);
        }

        /// <summary>
        /// 重新生成第一个父级节点和它的全部子节点（当它的父节点不存在的时候第一个重构的节点）
        /// </summary>
        /// <returns>返回生成的第一个父历节点</returns>
        private DFTreeNode RebuildParent(string[] nodeText)
        {
            // A two-segment path has the root as its parent.
            if (nodeText.Length <= 2)
                return RegTree;

            DFTreeNode parentNode = null, node = null;
            //首先肯定是根节点下面
            if (nodeText[0] != RegTree.NodeText)
            {
                // A first-level node that an earlier rebuild made is reused, so that one branch
                // is not split across copies.
                node = RegTree.Nodes.FirstOrDefault(t => t.NodeText == nodeText[0].Trim());
                if (node == null)
                {
                    node = new DFTreeNode();
                    node.Icon = _FloderIcon;
                    node.NodeText = nodeText[0].Trim();
                    RegTree.Nodes.Add(node);
                }
            }
            else
            {
                node = RegTree;
            }

            //这里如果添加的节点大于2则代表不是当前节点下的子节点，需要重构父节点以外的中间节点
            for (byte b = 1; b < nodeText.Length - 1; b++)
            {
                // Finds or creates each intermediate segment in turn. For root "HKLM" and the key
                // HKLM\X\Y\Z, this yields X at Level 1 and Y at Level 2.
                parentNode = node.Nodes.FirstOrDefault(t => t.NodeText == nodeText[b]);

                if (parentNode == null)
                {
                    parentNode = new DFTreeNode();
                    parentNode.Icon = _FloderIcon;
                    parentNode.NodeText = nodeText[b];
                    parentNode.Level = b;
                    node.Nodes.Add(parentNode);
                }

                node = parentNode;
            }

            // Returns the node for the second-to-last segment (Y in that example), under which
            // BuildTree adds the last segment.
            return parentNode;
        }

        #endregion

        #region IDisposable 成员

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            // After this, the next BuildTree call starts a new root.
            RegTree = null;
            _itemNode = null;
            _perNode = null;
        }

        #endregion

        #region IStop Member

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            IsStop = true;
        }

        #endregion
    }
}
