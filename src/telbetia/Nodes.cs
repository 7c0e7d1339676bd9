/*
 * The node tree that NodeList and ValueBox belong to.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace telbetia
{
    /// <summary>
    /// A node of the tree: containers print their children through DumpTree, and every node
    /// compares to another node through Equals(Node).
    /// </summary>
    internal abstract class Node
    {
        public virtual string DumpTree(int indent)
        {
            return new string(' ', indent) + this.ToString() + "\n";
        }

        public abstract bool Equals(Node other);
    }

    /// <summary>
    /// Enumerates a list of nodes as it stands when each item is read.
    /// </summary>
    internal sealed class NodeEnumerator : IEnumerator<Node>
    {
        private readonly List<Node> items;
        private int index = -1;

        public NodeEnumerator(List<Node> items)
        {
            this.items = items;
        }

        public Node Current
        {
            get { return this.items[this.index]; }
        }

        object IEnumerator.Current
        {
            get { return this.Current; }
        }

        public bool MoveNext()
        {
            return ++this.index < this.items.Count;
        }

        public void Reset()
        {
            this.index = -1;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A container of nodes under string keys, kept in the order they were added.
    /// </summary>
    internal sealed class KeyedNode : Node
    {
        private readonly List<KeyValuePair<string, Node>> entries = new List<KeyValuePair<string, Node>>();

        public void Add(string key, Node node)
        {
            this.entries.Add(new KeyValuePair<string, Node>(key, node));
        }

        /// <summary>
        /// One line per entry, its key and then its value, or its children for a container.
        /// </summary>
        public override string DumpTree(int indent)
        {
            var text = new StringBuilder();
            foreach (var entry in this.entries)
            {
                if (entry.Value is NodeList || entry.Value is KeyedNode)
                {
                    text.AppendFormat("{0} {1}:\n", new string(' ', indent), entry.Key);
                    text.Append(entry.Value.DumpTree(indent + 2));
                }
                else
                {
                    text.AppendFormat("{0} {1} => '{2}'\n", new string(' ', indent), entry.Key, entry.Value);
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Equal to another KeyedNode with the same keys in the same order and equal nodes under
        /// them.
        /// </summary>
        public override bool Equals(Node other)
        {
            KeyedNode container = other as KeyedNode;
            if (container == null || container.entries.Count != this.entries.Count)
            {
                return false;
            }

            for (int i = 0; i < this.entries.Count; i++)
            {
                if (container.entries[i].Key != this.entries[i].Key || !this.entries[i].Value.Equals(container.entries[i].Value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
