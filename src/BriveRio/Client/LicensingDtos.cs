/*
 * JSON shapes for the licensing client. JsonProperty binds each property to a fixed camel-case
 * key, so renaming a C# property leaves the wire format unchanged.
 */
using Newtonsoft.Json;

namespace BriveRio.Client
{
    public class WebhookUpdateRequest
    {
        [JsonProperty("webhookUrl")]
        public string WebhookUrl { get; set; }

        [JsonProperty("serverId")]
        public string ServerId { get; set; }
    }

    public class BoolDto
    {
        [JsonProperty("value")]
        public bool Value { get; set; }
    }

    public class ServerSummaryDto
    {
        [JsonProperty("expUnix")]
        public long ExpUnix { get; set; }

        [JsonProperty("last4")]
        public string Last4 { get; set; }

        [JsonProperty("found")]
        public bool Found { get; set; }
    }
}
