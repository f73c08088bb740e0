/*
 * Holds one mod record as read back from mods.json. Only the five attributed properties are
 * mapped, so the author value that the scraper writes is skipped when reading.
 */
using Newtonsoft.Json;

namespace WorkshopParser
{
    [JsonObject(MemberSerialization.OptIn)]
    internal struct MyJsonObject
    {
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("type")]
        public string type { get; set; }
        [JsonProperty("size")]
        public string size { get; set; }
        [JsonProperty("img")]
        public string img { get; set; }
        [JsonProperty("id")]
        public string id { get; set; }
    }
}
