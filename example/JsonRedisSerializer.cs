using System.Text.Json;
using StackExchange.Redis.Extensions.Core;

namespace Solrevia.ApplicationBlocks.MultiCacheProviders.Example
{
    /// <summary>
    /// The caller's part: turns cached values into JSON bytes and back for RedisCacheProvider
    /// </summary>
    public class JsonRedisSerializer : ISerializer
    {
        public byte[] Serialize<T>(T item)
        {
            return JsonSerializer.SerializeToUtf8Bytes(item);
        }

        /// <summary>
        /// Bytes that don't match T, such as a JSON number read as a string, throw JsonException.
        /// </summary>
        public T Deserialize<T>(byte[] serializedObject)
        {
            return JsonSerializer.Deserialize<T>(serializedObject);
        }
    }
}
