// Stand-in for StackExchangeRedisCacheClient of the old StackExchange.Redis.Extensions.Core (not served here):
// only the members RedisCacheProvider calls, doing the work on one database through the served StackExchange.Redis.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StackExchange.Redis.Extensions.Core
{
	public class StackExchangeRedisCacheClient
	{
		protected readonly ConnectionMultiplexer Connection;
		protected readonly ISerializer Serializer;

		public StackExchangeRedisCacheClient(ConnectionMultiplexer connection, ISerializer serializer, int database)
		{
			Connection = connection;
			Serializer = serializer;
			Database = connection.GetDatabase(database);
		}

		public IDatabase Database { get; private set; }

		public T Get<T>(string key)
		{
			return Read<T>(Database.StringGet(key));
		}

		public async Task<T> GetAsync<T>(string key)
		{
			return Read<T>(await Database.StringGetAsync(key));
		}

		public IDictionary<string, T> GetAll<T>(IEnumerable<string> keys)
		{
			var redisKeys = ToKeys(keys);
			return ReadAll<T>(redisKeys, Database.StringGet(redisKeys));
		}

		public async Task<IDictionary<string, T>> GetAllAsync<T>(IEnumerable<string> keys)
		{
			var redisKeys = ToKeys(keys);
			return ReadAll<T>(redisKeys, await Database.StringGetAsync(redisKeys));
		}

		public bool Add<T>(string key, T value)
		{
			return Database.StringSet(key, Serializer.Serialize(value));
		}

		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			return Database.StringSet(key, Serializer.Serialize(value), expiresIn);
		}

		public Task<bool> AddAsync<T>(string key, T value)
		{
			return Database.StringSetAsync(key, Serializer.Serialize(value));
		}

		public Task<bool> AddAsync<T>(string key, T value, TimeSpan expiresIn)
		{
			return Database.StringSetAsync(key, Serializer.Serialize(value), expiresIn);
		}

		public bool AddAll<T>(IList<Tuple<string, T>> items)
		{
			return Database.StringSet(ToPairs(items));
		}

		public Task<bool> AddAllAsync<T>(IList<Tuple<string, T>> items)
		{
			return Database.StringSetAsync(ToPairs(items));
		}

		public Task<bool> RemoveAsync(string key)
		{
			return Database.KeyDeleteAsync(key);
		}

		public Task RemoveAllAsync(IEnumerable<string> keys)
		{
			return Database.KeyDeleteAsync(ToKeys(keys));
		}

		public void FlushDb()
		{
			foreach (var endPoint in Connection.GetEndPoints())
			{
				Connection.GetServer(endPoint).FlushDatabase(Database.Database);
			}
		}

		public Task FlushDbAsync()
		{
			return Task.WhenAll(Connection.GetEndPoints().Select(x => Connection.GetServer(x).FlushDatabaseAsync(Database.Database)));
		}

		public IEnumerable<string> SearchKeys(string pattern)
		{
			var keys = new HashSet<string>();
			foreach (var endPoint in Connection.GetEndPoints())
			{
				foreach (var key in Connection.GetServer(endPoint).Keys(Database.Database, pattern))
				{
					keys.Add(key);
				}
			}
			return keys;
		}

		public async Task<IEnumerable<string>> SearchKeysAsync(string pattern)
		{
			var keys = new HashSet<string>();
			foreach (var endPoint in Connection.GetEndPoints())
			{
				await foreach (var key in Connection.GetServer(endPoint).KeysAsync(Database.Database, pattern))
				{
					keys.Add(key);
				}
			}
			return keys;
		}

		protected T Read<T>(RedisValue value)
		{
			return value.IsNull ? default(T) : Serializer.Deserialize<T>(value);
		}

		protected IDictionary<string, T> ReadAll<T>(RedisKey[] keys, RedisValue[] values)
		{
			var result = new Dictionary<string, T>();
			for (var i = 0; i < keys.Length; i++)
			{
				result[keys[i]] = Read<T>(values[i]);
			}
			return result;
		}

		protected static RedisKey[] ToKeys(IEnumerable<string> keys)
		{
			return keys.Select(x => (RedisKey)x).ToArray();
		}

		protected KeyValuePair<RedisKey, RedisValue>[] ToPairs<T>(IList<Tuple<string, T>> items)
		{
			return items.Select(x => new KeyValuePair<RedisKey, RedisValue>(x.Item1, Serializer.Serialize(x.Item2))).ToArray();
		}
	}
}
