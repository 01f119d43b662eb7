/*
 * Abstract base for registry tree builders that holds the partition, the async notifier, the
 * folder and file icon names and the stop state, and leaves building the system, user and whole
 * trees to subclasses. It offers two helpers for arranging the built nodes. DragTreeNode wraps a
 * hive's children under a folder node named after the last path segment, except on the live
 * system. CombinTreeNode merges a node into a parent's children by matching node text.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DORREVEX.DF.Domain;

namespace DORREVEX.DF.RegistryService
{
    /// <summary>
    /// 注册表树的公共服务基类,用于系统注册表树(SYSTEM)和用户注册表树(NTUSER.DAT)
    /// </summary>
    public abstract class RegeditTreeCommon : IRegeditTree, IStop
    {
        #region Constant
        /// <summary>
        /// 定义枚举用户树的时候,用户配置文件的登录文件命名为_UerData
        /// </summary>
        protected const string _UerData = @"\NTUSER.DAT";
        #endregion


        #region Field
        /// <summary>
        /// 机上或挂载的的分区信息
        /// </summary>
        protected readonly Partition _Partition;

        /// <summary>
        /// 当前注册表树
        /// </summary>
        protected DFTreeNode _RegeditTree;


        /// <summary>
        /// 异步通知接口
        /// </summary>
        protected readonly IAsynNotify _Async;

        /// <summary>
        /// 文件夹图标的路径
        /// </summary>
        protected readonly string _FloderIcon;


        /// <summary>
        /// 文本文件图标的路径
        /// </summary>
        protected readonly string _FileIcon;

        /// <summary>
        /// 停止服务的控制端
        /// </summary>
        protected IStop _StopControler;

        /// <summary>
        /// 是否要求结束
        /// </summary>
        protected bool _IsStop;

        /// <summary>
        /// 是否启用原子锁
        /// </summary>
        protected volatile bool _Atomic;
        #endregion


        /// <summary>
        /// Only the partition, notifier and icon names are set here; _RegeditTree, _StopControler,
        /// _IsStop and _Atomic stay at their defaults until a subclass assigns them.
        /// </summary>
        protected RegeditTreeCommon(Partition partition, IAsynNotify async)
        {
            _Partition = partition;
            _Async = async;
            _FloderIcon = "FloderIcon.png";
            _FileIcon = "FileIcon.png";
        }

        #region protected Function

        /// <summary>
        /// 创建系统注册表树
        /// </summary>
        /// <returns>系统注册表树</returns>
        public abstract DFTreeNode BuildRegeditTree();

        /// <summary>
        /// 创建系统注册表树
        /// </summary>
        /// <returns>系统注册表树</returns>
        public abstract DFTreeNode BuildSystemTree();

        /// <summary>
        /// 创建用户的注册表树
        /// </summary>
        /// <returns>当前用户的注册表树</returns>
        public abstract DFTreeNode BuildUserTree();

        /// <summary>
        /// 要求停止
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// 拖拽节点
        /// </summary>
        /// <param name="parentNode">父节点</param>
        /// <param name="childNode">要拖子节点</param>
        /// <param name="nodeText">树节点的名字</param>
        /// <returns>机上系统返回子节点,否则返回挂好子节点的父节点</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected DFTreeNode DragTreeNode(DFTreeNode parentNode, DFTreeNode childNode, string nodeText)
        {
            // On the live system the child is returned as is, without wrapping, and parentNode is
            // neither read nor changed.
            if (_Partition.IsCurrentOS)
            {
                return childNode;
            }
            // Without a parent, a new one is created and labelled with the child's text, while the
            // wrapping node below is labelled from nodeText.
            if (parentNode == null)
            {
                parentNode = new DFTreeNode();
                parentNode.NodeText = childNode.NodeText;
            }
            var reslutNode = new DFTreeNode();
            // Keeps only the last backslash segment, e.g. "HKEY_LOCAL_MACHINE\SYSTEM" gives
            // "SYSTEM"; text without a backslash is kept whole.
            reslutNode.NodeText = nodeText.Split('\\').LastOrDefault();
            reslutNode.Icon = _FloderIcon;

            // Only the child's children move into the new folder node; childNode itself and its
            // own icon are not added.
            foreach (var item in childNode.Nodes)
            {
                reslutNode.Nodes.Add(item);
            }
            parentNode.Nodes.Add(reslutNode);
            // Returns the caller's parent or the newly created one, now holding the wrapped node
            // as its last child.
            return parentNode;
        }

        /// <summary>
        /// 合并树节点
        /// </summary>
        /// <param name="desTreeNode">要并入的节点</param>
        /// <param name="sourceTreeNode">被并入的目标节点</param> 
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void CombinTreeNode(DFTreeNode desTreeNode, ref DFTreeNode sourceTreeNode)
        {
            // Looks only at the direct children of sourceTreeNode and takes the first whose text
            // matches exactly, with case counted.
            var found = sourceTreeNode.Nodes.FirstOrDefault(d => d.NodeText == desTreeNode.NodeText);
            if (found != null)
            {
                // Children are appended without a recursive merge, so merging "SYSTEM" {A,B} into
                // an existing "SYSTEM" {A} gives {A,A,B}.
                foreach (var childnode in desTreeNode.Nodes)
                {
                    found.Nodes.Add(childnode);
                }
            }
            else
            {
                // With no match, the whole node, together with its subtree, becomes a new child.
                sourceTreeNode.Nodes.Add(desTreeNode);
            }
        }
        #endregion
    }
}
