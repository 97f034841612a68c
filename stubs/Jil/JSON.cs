// Stand-in for Jil's JSON class (Jil is not served here): the two members the library calls, done by System.Text.Json.
using System.Text.Json;

namespace Jil
{
    public static class JSON
    {
        public static string SerializeDynamic(object data)
        {
            return JsonSerializer.Serialize(data, data == null ? typeof(object) : data.GetType());
        }

        public static string Serialize<T>(T data)
        {
            return JsonSerializer.Serialize(data);
        }
    }
}
