/*
 * Patch-list entry read from JSON, holding a file name, size, MD5 hash, uid and a delete byte.
 */
namespace DrariVex.Model
{
    using Newtonsoft.Json;

    public class PatchItem
    {
        [JsonProperty("delete")]
        public byte Delete { get; set; }

        [JsonProperty("name")]
        public string Filename { get; set; }

        [JsonProperty("size")]
        public long Filesize { get; set; }

        [JsonProperty("md5")]
        public string Md5Hash { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }
    }
}
