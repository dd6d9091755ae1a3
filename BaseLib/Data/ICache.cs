namespace BaseLib.Data
{
    /// <summary>
    /// A key-value store that holds at most <see cref="MaxEntries"/> entries.
    /// </summary>
    public interface ICache<K, V>
    {
        int MaxEntries { get; set; }
        void Add(K key, V value);
        bool ContainsKey(K key);
        V this[K key] { get; }
    }
}
