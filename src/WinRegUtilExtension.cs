/*
 * Walks linked lists of registry keys and values reached through native pointers, reading each
 * key's data from a registry file handle through RegeditDLL. Each key-info pointer that is read
 * successfully goes into a static list shared by all callers. RelaseKeyValueInfoList must be
 * called afterwards to pass those pointers back to the library and empty the list.
 */
using System;
using System.Collections.Generic;

using DORREVEX.DF.ExternalCore;
using DORREVEX.DF.FoundationService.Localization;



namespace DORREVEX.DF.RegistryService
{
    public static class WinRegUtilExtension
    {
        /// <summary>
        /// Grows with every successful ReadNodeInfo until RelaseKeyValueInfoList clears it, and it
        /// is not tied to any one file handle.
        /// </summary>
        public static List<IntPtr> KeyVlaueInfoList = new List<IntPtr>();

        public static REG_NODE_KEY_DATA_INFO ReadNodeInfo(IntPtr regFilePtr, REG_NODE_KEY_INFO nodeKeyInfo)
        {
            IntPtr KeyValueInfo = IntPtr.Zero;

            REG_NODE_KEY_DATA_INFO infos;
            // A return of zero means success; the native block is still kept after being copied
            // into the struct, so its pointer is stored for release later.
            if (RegeditDLL.GetKeyValueInfo(regFilePtr, nodeKeyInfo.ino, ref KeyValueInfo) == 0)
            {
                infos = KeyValueInfo.ToStruct<REG_NODE_KEY_DATA_INFO>();
                KeyVlaueInfoList.Add(KeyValueInfo);
            }
            else
            {
                //父节点REG_NODE_KEY_DATA_INFO的plnk可能被设置成-1,对该节点无影响
                infos = default(REG_NODE_KEY_DATA_INFO);
                // Setting plnk to -1 makes ReadSubNodes return an empty list for this node, and
                // the zero plvk from default makes ReadNodeDatas return an empty list too.
                infos.plnk = new IntPtr(-1);
            }
            return infos;
        }
        public static IEnumerable<REG_NODE_KEY_DATA_INFO> ReadSubNodes(IntPtr regFilePtr, REG_NODE_KEY_DATA_INFO node)
        {

            // A negative plnk marks a node whose info could not be read, so it has no subkeys to
            // walk.
            if (node.plnk.ToInt64() < 0)
                return new List<REG_NODE_KEY_DATA_INFO>();

            LINK_REG_NODE_KEY_INFO node_link_tmp = node.plnk.ToStruct<LINK_REG_NODE_KEY_INFO>();  //第一个节点（用于下一个节点的循环查找）

            // The first link's own key is included, so a chain with one link yields one node.
            List<REG_NODE_KEY_DATA_INFO> nodeList = new List<REG_NODE_KEY_DATA_INFO>

            { ReadNodeInfo(regFilePtr, node_link_tmp.nki)};//包含自己

            // A next pointer of zero or below ends the chain; for example, links A→B→0 give two
            // nodes.
            while (node_link_tmp.next.ToInt64() > 0)
            {
                try
                {
                    LINK_REG_NODE_KEY_INFO node_next = node_link_tmp.next.ToStruct<LINK_REG_NODE_KEY_INFO>();//这里会出现访问异常
                    nodeList.Add(ReadNodeInfo(regFilePtr, node_next.nki));
                    node_link_tmp = node_next;
                }
                catch
                {
                    // A fault while reading a link stops the walk but keeps the nodes already
                    // collected, so the caller gets a partial list instead of an exception.
                    LogHelper.Error(Language.Get("LANGKEY_DuQuJianZhiXinXiShiBai_00197"), null);
                    break;
                }
            }
            return nodeList;
        }
        public static void RelaseKeyValueInfoList(IntPtr regFilePtr)
        {
            foreach (IntPtr ptr in KeyVlaueInfoList)
            {
                // Every stored pointer is released with the handle passed here.
                IntPtr ptrtmp = ptr;//迭代变量不能当做ref参数传递
                RegeditDLL.RelaseKeyValueInfo(regFilePtr, ref ptrtmp);
            }
            // Clearing stops a second call from releasing the same pointers again.
            KeyVlaueInfoList.Clear();
        }
        public static IEnumerable<LINK_REG_VALUE_KEY_INFO> ReadNodeDatas(this REG_NODE_KEY_DATA_INFO node)
        {
            // A key with no values, or one whose read failed, has no value list.
            if (node.plvk == IntPtr.Zero)
                return new List<LINK_REG_VALUE_KEY_INFO>();
            LINK_REG_VALUE_KEY_INFO nodeInfo = node.plvk.ToStruct<LINK_REG_VALUE_KEY_INFO>();
            var nodes = new List<LINK_REG_VALUE_KEY_INFO>
                {
                    nodeInfo
                };
            // Unlike ReadSubNodes, an exception thrown while following next is not caught here and
            // reaches the caller.
            while (nodeInfo.next.ToInt64() > 0)
            {
                var temp = nodeInfo.next.ToStruct<LINK_REG_VALUE_KEY_INFO>();
                nodes.Add(temp);
                nodeInfo = temp;
            }
            return nodes;
        }
    }
}
