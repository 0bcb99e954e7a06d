// Stands in for the maker's bus framework (Bralanor.Msa): messages go over the bus as JSON.
using System;
using System.Text;
using Newtonsoft.Json;

namespace Bralanor.Msa.Common.Helpers
{
    public static class JsonMessage
    {
        public static byte[] Serialize(object message) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));

        public static object Deserialize(ReadOnlyMemory<byte> body, Type type) => JsonConvert.DeserializeObject(Encoding.UTF8.GetString(body.Span), type);
    }
}
