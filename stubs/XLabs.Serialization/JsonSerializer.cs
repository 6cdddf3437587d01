// Stand-in for XLabs.Serialization and XLabs.Serialization.JsonNET: the JSON serializer interface and its Json.NET implementation.
namespace XLabs.Serialization
{
    public interface IJsonSerializer
    {
        T Deserialize<T>(string data);
    }
}

namespace XLabs.Serialization.JsonNET
{
    public class JsonSerializer : IJsonSerializer
    {
        public T Deserialize<T>(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(data);
        }
    }
}
