/*
 * Wraps a Cache and locks on that inner cache around each member, so eviction, lookups and size
 * changes from several threads run one caller at a time.
 */
namespace BaseLib.Data
{
    /// <summary>
    /// A <see cref="Cache{K,V}"/> whose members may be called from several threads.
    /// </summary>
    public class ThreadSafeCache<K, V> : ICache<K, V>
    {
        private readonly Cache<K, V> cache = new Cache<K, V>();

        public int MaxEntries
        {
            get
            {
                lock (cache)
                {
                    return cache.MaxEntries;
                }
            }
            set
            {
                lock (cache)
                {
                    cache.MaxEntries = value;
                }
            }
        }

        public void Add(K key, V value)
        {
            lock (cache)
            {
                cache.Add(key, value);
            }
        }

        public bool ContainsKey(K key)
        {
            lock (cache)
            {
                return cache.ContainsKey(key);
            }
        }

        public V this[K key]
        {
            get
            {
                lock (cache)
                {
                    // A missing key throws KeyNotFoundException from the inner dictionary, even
                    // right after ContainsKey returned true, because another thread may evict the
                    // key between the two separate locks.
                    return cache[key];
                }
            }
        }
    }
}
