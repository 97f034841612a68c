// Stand-in for ISerializer of the old StackExchange.Redis.Extensions.Core (not served here): the caller hands one in
// through RedisCacheProvider, and StackExchangeRedisCacheClient turns values into bytes and back with it.
namespace StackExchange.Redis.Extensions.Core
{
	public interface ISerializer
	{
		byte[] Serialize<T>(T item);

		T Deserialize<T>(byte[] serializedObject);
	}
}
