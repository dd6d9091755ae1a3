using System.Collections.Generic;

namespace BaseLib.Data
{
    /// <summary>
    /// A cache of at most <see cref="MaxEntries"/> entries (unbounded until set); adding to a full
    /// cache removes the oldest entry. Not thread safe.
    /// </summary>
    public class Cache<K, V> : ICache<K, V>
    {
        private readonly Dictionary<K, V> entries = new Dictionary<K, V>();
        private readonly Queue<K> order = new Queue<K>();

        public int MaxEntries { get; set; } = int.MaxValue;

        /// <summary>
        /// Adds the entry, or replaces the value if the key is present.
        /// </summary>
        public void Add(K key, V value)
        {
            if (entries.ContainsKey(key))
            {
                entries[key] = value;
                return;
            }
            while (entries.Count >= MaxEntries && order.Count > 0)
            {
                entries.Remove(order.Dequeue());
            }
            entries.Add(key, value);
            order.Enqueue(key);
        }

        public bool ContainsKey(K key)
        {
            return entries.ContainsKey(key);
        }

        public V this[K key] => entries[key];

        public void Clear()
        {
            entries.Clear();
            order.Clear();
        }
    }
}
