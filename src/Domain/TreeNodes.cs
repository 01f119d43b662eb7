using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace DORREVEX.DF.Domain
{
    /// <summary>
    /// 树节点
    /// </summary>
    public class DFTreeNode
    {
        private NodeCollection _Nodes;

        public DFTreeNode()
        {
            Nodes = new NodeCollection();
        }

        public string ID { get; set; }
        public ulong ParentID { get; set; }
        public string NodeText { get; set; }
        public string Icon { get; set; }
        public byte Level { get; set; }
        public bool IsFinal { get; set; }
        public Type ItemType { get; set; }
        public DFTreeNode Parent { get; set; }

        public NodeCollection Nodes
        {
            get { return _Nodes; }
            set
            {
                _Nodes = value;
                value.Owner = this;
            }
        }
    }

    /// <summary>
    /// The children of a node: a node added here gets the collection's owner as its Parent.
    /// </summary>
    public class NodeCollection : Collection<DFTreeNode>
    {
        public DFTreeNode Owner { get; set; }

        protected override void InsertItem(int index, DFTreeNode item)
        {
            item.Parent = Owner;
            base.InsertItem(index, item);
        }

        public void AddRange(IEnumerable<DFTreeNode> items)
        {
            foreach (var item in items.ToList())
                Add(item);
        }
    }

    /// <summary>
    /// 注册表值节点 of the fast tree.
    /// </summary>
    public class RegTreeNode : DFTreeNode
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// 注册表值节点 of the deep tree, with its registry type and whether it is live (1) or deleted.
    /// </summary>
    public class RegValuekey : RegTreeNode
    {
        public uint Attr { get; set; }
        public uint Type { get; set; }
    }

    /// <summary>
    /// 注册表键: a key with its values, or a query result holding keys.
    /// </summary>
    public class RegeditNode
    {
        public string Key { get; set; }
        public List<RegeditItem> ItemCollection { get; set; } = new List<RegeditItem>();
        public List<RegeditNode> NodeCollection { get; set; } = new List<RegeditNode>();

        /// <summary>
        /// The text of the named value (names are without case, as in the registry), or "" where
        /// the key has none.
        /// </summary>
        public string GetItemValue(string name)
        {
            var item = ItemCollection.FirstOrDefault(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase));
            return item == null ? string.Empty : item.GetCorrectValue();
        }
    }

    /// <summary>
    /// 注册表值: a value's name and its exported text.
    /// </summary>
    public class RegeditItem
    {
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// The value's text; a "hex(N):" value is UTF-16 text, given without its NULs.
        /// </summary>
        public string GetCorrectValue()
        {
            if (Value == null || !Value.StartsWith("hex("))
                return Value ?? string.Empty;
            return Encoding.Unicode.GetString(GetCorrectBytes()).Replace("\0", string.Empty);
        }

        /// <summary>
        /// The bytes of comma hex, with or without a "hex(N):" prefix.
        /// </summary>
        public byte[] GetCorrectBytes()
        {
            var hex = Value.Substring(Value.IndexOf(':') + 1).Replace("\\", string.Empty).Replace(" ", string.Empty);
            return hex.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        /// <summary>
        /// A path as the registry keeps it, with doubled backslashes made single.
        /// </summary>
        public string CorrectPath(string path)
        {
            return path.Replace(@"\\", @"\");
        }
    }
}
