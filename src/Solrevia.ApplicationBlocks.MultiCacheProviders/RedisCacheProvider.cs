/*
 * Provides a cache backed by Redis, forwarding reads, writes, deletes and flushes to a
 * StackExchangeRedisCacheClient built once in the constructor. Sync and async methods come in
 * matching pairs over that one client and its single connection. The batch stores that take a ttl
 * issue one store per item concurrently and report success only if every item succeeded. The
 * key-and-value dumps return stored values as raw strings, without the serializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StackExchange.Redis;
using StackExchange.Redis.Extensions.Core;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders {
	public class RedisCacheProvider: ICacheProvider
	{
		/// <summary>
		/// Created once in the constructor over Redis; every cache operation below goes through it.
		/// </summary>
		protected        StackExchangeRedisCacheClient RedisCacheClient;
		protected readonly  ConnectionMultiplexer     Redis;
		protected readonly  string                    ConnectionString;
		protected readonly  ISerializer               Serializer;

		public ConfigurationOptions ConnOptions { get; set; }

		public RedisCacheProvider(ISerializer serializer, string connectionString) :
			this(serializer, ConfigurationOptions.Parse(connectionString))
		{
			
		}
		/// <summary>
		/// Connects synchronously before returning, so construction blocks on the connection; the
		/// client uses the options' DefaultDatabase, or database 0 when none is set.
		/// </summary>
		public RedisCacheProvider(ISerializer serializer, ConfigurationOptions options)
		{
			ConnOptions = options;
			Redis = ConnectionMultiplexer.Connect(options);
			RedisCacheClient = new StackExchangeRedisCacheClient(Redis, serializer,
				ConnOptions.DefaultDatabase.HasValue ? ConnOptions.DefaultDatabase.Value : 0);
			Serializer = serializer;
		}

#region Sync

		public T Get<T>(string key)
		{
			return RedisCacheClient.Get<T>(key);
		}

		public IDictionary<string, T> GetMany<T>(IEnumerable<string> key)
		{
			return RedisCacheClient.GetAll<T>(key);
		}

		public bool Store<T>(string key, T value)
		{
			return RedisCacheClient.Add(key, value);
		}

		public bool Store<T>(string key, T value, TimeSpan ttl)
		{
			return RedisCacheClient.Add(key, value, ttl);
		}

		public bool StoreMany<T>(IList<Tuple<string, T>> items)
		{
			return RedisCacheClient.AddAll(items);
		}

		/// <summary>
		/// Each item is stored by a separate Store call on parallel threads, and Interlocked.Add
		/// keeps the shared success count correct across them.
		/// </summary>
		public bool StoreMany<T>(IList<Tuple<string, T>> items, TimeSpan ttl)
		{
			var resTotal = 0;
			Parallel.ForEach(items, item =>
			{
				var res = Store(item.Item1, item.Item2, ttl);
				Interlocked.Add(ref resTotal, res ? 1 : 0);
			});
			// With 3 items of which 2 stores return true, 2 != 3 gives false; an empty list gives
			// 0 == 0, so true.
			return resTotal == items.Count();
		}

		public void Invalidate(string key)
		{
			// Deletes the key directly on the underlying database.
			RedisCacheClient.Database.KeyDelete(key);
		}

		public void InvalidateMany(IEnumerable<string> keys)
		{
			// Issues one delete per key in parallel and waits for all of them; nothing reports
			// which keys existed.
			Parallel.ForEach(keys, key => { Invalidate(key); });
		}

		public void ClearAllKeys()
		{
			RedisCacheClient.FlushDb();
		}

		/// <summary>
		/// This is an iterator, so the key search and the per-key reads only run as the result is
		/// enumerated, one read per key.
		/// </summary>
		public IEnumerable<KeyValuePair<string, string>> GetAllKeyAndValues()
		{
			var keys = RedisCacheClient.SearchKeys("*");
			foreach (var key in keys)
			{
				yield return new KeyValuePair<string, string>(key, RedisCacheClient.Database.StringGet(key));
			}
		}

#endregion
#region Async

		public async Task<T> GetAsync<T>(string key)
		{
			return await RedisCacheClient.GetAsync<T>(key);
		}

		public async Task<IDictionary<string, T>> GetManyAsync<T>(IEnumerable<string> key)
		{
			return await RedisCacheClient.GetAllAsync<T>(key);
		}

		public async Task<bool> StoreAsync<T>(string key, T value)
		{
			return await RedisCacheClient.AddAsync(key, value);
		}

		public async Task<bool> StoreAsync<T>(string key, T value, TimeSpan ttl)
		{
			return await RedisCacheClient.AddAsync(key, value, ttl);
		}

		public async Task<bool> StoreManyAsync<T>(IList<Tuple<string, T>> items)
		{
			return await RedisCacheClient.AddAllAsync(items);
		}

		/// <summary>
		/// Starts every store at once and awaits them together; the result is true only when the
		/// success count equals the item count.
		/// </summary>
		public async Task<bool> StoreManyAsync<T>(IList<Tuple<string, T>> items, TimeSpan ttl)
		{
			var resTotal = 0;
			await Task.WhenAll(items.Select(async item =>
			{
				var res = await StoreAsync(item.Item1, item.Item2, ttl);
				Interlocked.Add(ref resTotal, res ? 1 : 0);
			}));
			return resTotal == items.Count();
		}

		public async Task InvalidateAsync(string key)
		{
			await RedisCacheClient.RemoveAsync(key);
		}

		public async Task InvalidateManyAsync(IEnumerable<string> keys)
		{
			await RedisCacheClient.RemoveAllAsync(keys);
		}

		public async Task ClearAllKeysAsync()
		{
			await RedisCacheClient.FlushDbAsync();
		}

		/// <summary>
		/// Reads all values concurrently; Task.WhenAll returns the pairs in the same order as the
		/// keys from the search.
		/// </summary>
		public async Task<IEnumerable<KeyValuePair<string, string>>> GetAllKeyAndValuesAsync()
		{
			var keys = await RedisCacheClient.SearchKeysAsync("*");
			var tasks = keys.Select(GetKeyValues);
			return await Task.WhenAll(tasks);
		}
		private async Task<KeyValuePair<string, string>> GetKeyValues(string key)
		{
			var res = await RedisCacheClient.Database.StringGetAsync(key);
			return new KeyValuePair<string, string>(key, res);
		}
#endregion
	}
}
