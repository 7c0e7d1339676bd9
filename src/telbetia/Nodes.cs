/*
 * The node tree that NodeList and ValueBox belong to.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace telbetia
{
    /// <summary>
    /// A node of the tree: containers print their children through DumpTree, and every node compares
    /// to another node through Equals(R).
    /// </summary>
    internal abstract class R
    {
        public virtual string DumpTree(int indent)
        {
            return new string(' ', indent) + this.ToString() + "\n";
        }

        public abstract bool Equals(R other);
    }

    /// <summary>
    /// Enumerates a list of nodes as it stands when each item is read.
    /// </summary>
    internal sealed class S : IEnumerator<R>
    {
        private readonly List<R> items;
        private int index = -1;

        public S(List<R> items)
        {
            this.items = items;
        }

        public R Current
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
    internal sealed class c : R
    {
        private readonly List<KeyValuePair<string, R>> entries = new List<KeyValuePair<string, R>>();

        public void Add(string key, R node)
        {
            this.entries.Add(new KeyValuePair<string, R>(key, node));
        }

        /// <summary>
        /// One line per entry, its key and then its value, or its children for a container.
        /// </summary>
        public override string DumpTree(int indent)
        {
            var text = new StringBuilder();
            foreach (var entry in this.entries)
            {
                if (entry.Value is NodeList || entry.Value is c)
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
        /// Equal to another c with the same keys in the same order and equal nodes under them.
        /// </summary>
        public override bool Equals(R other)
        {
            c container = other as c;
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
