/*
 * Maps capitalized and hyphenated JSON keys onto camel-case properties so that Newtonsoft.Json can
 * deserialize a single slider entry.
 */
using Newtonsoft.Json;

namespace DrariVex.Model
{
    public class SliderItem
    {
        [JsonProperty("Content")]
        public string content { get; set; }

        /// <summary>
        /// Content-Type is read as a short, so the JSON must hold an integer here rather than a
        /// string.
        /// </summary>
        [JsonProperty("Content-Type")]
        public short contentType { get; set; }

        [JsonProperty("Duration")]
        public int duration { get; set; }

        [JsonProperty("Image-Type")]
        public string imgType { get; set; }

        [JsonProperty("Image-Url")]
        public string imgUrl { get; set; }

        [JsonProperty("Link-Url")]
        public string linkUrl { get; set; }

        [JsonProperty("Position")]
        public short position { get; set; }

        [JsonProperty("Title")]
        public string title { get; set; }

    }
}
