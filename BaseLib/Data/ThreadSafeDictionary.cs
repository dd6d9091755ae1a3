/*
 * Wraps a Dictionary and locks on it around each read, add, lookup and removal, so calls from
 * several threads run one at a time.
 */
using System.Collections.Generic;

namespace BaseLib.Data
{
    /// <summary>
    /// A dictionary whose members may be called from several threads.
    /// </summary>
    public class ThreadSafeDictionary<K, V>
    {
        private readonly Dictionary<K, V> dict = new Dictionary<K, V>();

        public V this[K key]
        {
            get
            {
                lock (dict)
                {
                    return dict[key];
                }
            }
        }

        public void Add(K key, V value)
        {
            lock (dict)
            {
                // A key already present throws ArgumentException, as Dictionary.Add does;
                // ContainsKey followed by Add takes the lock twice, so two threads can still both
                // try the same key.
                dict.Add(key, value);
            }
        }

        public bool ContainsKey(K key)
        {
            lock (dict)
            {
                return dict.ContainsKey(key);
            }
        }

        public bool Remove(K key)
        {
            lock (dict)
            {
                return dict.Remove(key);
            }
        }
    }
}
