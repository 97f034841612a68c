/*
 * Defines a cache contract that does not depend on any one provider: values of any type are read
 * and written under string keys, one at a time or in batches. Writes can take an optional
 * lifetime, keys can be removed singly, in groups or all at once, and every entry can be listed
 * with its value as a string. Each operation also has a Task-returning counterpart.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders
{
    /// <summary>
    /// The CacheProcider object is the power behind the Caching Engine.  It implements all the cache operation 
    /// using a cache provider agnostic behavior
    /// </summary>
    public interface ICacheProvider
    {
        T Get<T>(string key);
        /// <summary>
        /// A whole set of keys is looked up in one call, and the results come back keyed by cache
        /// key.
        /// </summary>
        IDictionary<string, T> GetMany<T>(IEnumerable<string> key);

        bool Store<T>(string key, T value);
        bool Store<T>(string key, T value, TimeSpan ttl);

        /// <summary>
        /// Each tuple pairs a key with its value, and the whole batch reports a single bool.
        /// </summary>
        bool StoreMany<T>(IList<Tuple<string, T>> items);
        bool StoreMany<T>(IList<Tuple<string, T>> items, TimeSpan ttl);

        void Invalidate(string key);
        void InvalidateMany(IEnumerable<string> keys);
        void ClearAllKeys();
        /// <summary>
        /// Values come back as strings whatever type they were stored as.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> GetAllKeyAndValues();


        Task ClearAllKeysAsync();

        Task<T> GetAsync<T>(string key);
        Task<IDictionary<string, T>> GetManyAsync<T>(IEnumerable<string> key);

        Task<bool> StoreAsync<T>(string key, T value);
        Task<bool> StoreAsync<T>(string key, T value, TimeSpan ttl);

        Task<bool> StoreManyAsync<T>(IList<Tuple<string, T>> items);
        Task<bool> StoreManyAsync<T>(IList<Tuple<string, T>> items, TimeSpan ttl);

        Task InvalidateAsync(string key);
        Task InvalidateManyAsync(IEnumerable<string> keys);

        Task<IEnumerable<KeyValuePair<string, string>>> GetAllKeyAndValuesAsync();
    }
}
