/*
 * Models a JSON-RPC 2.0 message for Newtonsoft.Json; method, params and id are left out when null,
 * so a message without an id serializes as a notification.
 */
using Newtonsoft.Json;

namespace Leader.Services
{
    public class JsonRpcMessage
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("method", NullValueHandling = NullValueHandling.Ignore)]
        public string Method { get; set; }

        [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
        public object Params { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int? Id { get; set; }
    }

}
