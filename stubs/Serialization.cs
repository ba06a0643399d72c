// Stand-in for the game server framework's serialization helpers: MessagePack with the
// contractless resolver, and JSON through Newtonsoft.Json.
using MessagePack;
using MessagePack.Resolvers;
using Newtonsoft.Json;

namespace Server.Core
{
    public static class MessagePackHelper
    {
        private static readonly MessagePackSerializerOptions Options = ContractlessStandardResolver.Options;

        public static byte[] Serialize<T>(T value) => MessagePackSerializer.Serialize(value, Options);

        public static T Deserialize<T>(byte[] data) => MessagePackSerializer.Deserialize<T>(data, Options);
    }
}

namespace Server
{
    public static class MessageHelper
    {
        public static byte[] MessagePackSerialize<T>(T value) => Core.MessagePackHelper.Serialize(value);

        public static T MessagePackDeserialize<T>(byte[] data) => Core.MessagePackHelper.Deserialize<T>(data);
    }
}

namespace GameData
{
    public static class JsonPack
    {
        public static string GetJson(object value) => JsonConvert.SerializeObject(value);

        /// <summary>Also reads a byte[] written as a number array, such as the deposit packet [seat,flag].</summary>
        public static T GetData<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
