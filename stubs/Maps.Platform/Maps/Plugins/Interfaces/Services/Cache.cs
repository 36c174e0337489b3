// Stand-in for the plug-in framework's memory cache: keeps items by key up to a size budget (the size of each
// item from GetSize) and drops the least recently used ones beyond it. Safe to use from several threads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugins.Interfaces.Services
{
    public class Cache<T>
    {
        private readonly Dictionary<string, LinkedListNode<Entry>> entries = new Dictionary<string, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> recent = new LinkedList<Entry>();

        public Cache(long capacity)
        {
            Capacity = capacity;
        }

        public long Capacity { get; private set; }

        public long Size { get; private set; }

        public int Count
        {
            get
            {
                lock (entries)
                {
                    return entries.Count;
                }
            }
        }

        public bool TryGet(string key, out T item)
        {
            lock (entries)
            {
                if (entries.TryGetValue(key, out LinkedListNode<Entry> node))
                {
                    recent.Remove(node);
                    recent.AddFirst(node);
                    item = node.Value.Item;
                    return true;
                }
                item = default(T);
                return false;
            }
        }

        public void Add(string key, T item)
        {
            lock (entries)
            {
                Remove(key);
                var node = recent.AddFirst(new Entry(key, item, GetSize(item)));
                entries[key] = node;
                Size += node.Value.Size;
                Trim();
            }
        }

        public bool Remove(string key)
        {
            lock (entries)
            {
                if (!entries.TryGetValue(key, out LinkedListNode<Entry> node))
                {
                    return false;
                }
                entries.Remove(key);
                recent.Remove(node);
                Size -= node.Value.Size;
                return true;
            }
        }

        /// <summary>Removes every item whose key matches.</summary>
        public void RemoveAll(Predicate<string> match)
        {
            lock (entries)
            {
                foreach (string key in entries.Keys.Where(k => match(k)).ToList())
                {
                    Remove(key);
                }
            }
        }

        public void Clear()
        {
            lock (entries)
            {
                entries.Clear();
                recent.Clear();
                Size = 0;
            }
        }

        public void ChangeCapacityTo(long capacity)
        {
            lock (entries)
            {
                Capacity = capacity;
                Trim();
            }
        }

        /// <summary>Size of an item in the unit of the capacity; each item counts 1 unless overridden.</summary>
        protected virtual long GetSize(T item)
        {
            return 1;
        }

        private void Trim()
        {
            while (Size > Capacity && recent.Count > 0)
            {
                Remove(recent.Last.Value.Key);
            }
        }

        private class Entry
        {
            public Entry(string key, T item, long size)
            {
                Key = key;
                Item = item;
                Size = size;
            }

            public string Key { get; }

            public T Item { get; }

            public long Size { get; }
        }
    }
}
