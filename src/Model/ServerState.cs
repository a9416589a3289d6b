/*
 * Server statistics read from JSON: account, character and online counts plus a ChannelState, each
 * property bound to its JSON key.
 */
namespace DrariVex.Model
{
    using Newtonsoft.Json;

    public class ServerState
    {
        [JsonProperty("Accounts")]
        public long Accounts { get; set; }

        [JsonProperty("Channel")]
        public ChannelState Channel { get; set; }

        [JsonProperty("Charaktere")]
        public long Charaktere { get; set; }

        [JsonProperty("Online")]
        public long Online { get; set; }
    }
}
