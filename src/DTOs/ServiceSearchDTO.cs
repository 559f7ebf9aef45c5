/*
 * Models for a service search response that Newtonsoft.Json fills from JSON. Results holds one
 * ServiceData per hit, each with an id, a per-result cursor, highlights of any shape, and a name
 * and machine name under data.
 */
using MongoDB.Bson;
using Newtonsoft.Json;

namespace APIServiceClient.DTOs
{
    public class ServiceSearchDTO
    {
        [JsonProperty("results")]
        public ServiceData[] Results { get; set; }

        public class ServiceData
        {
            [JsonProperty("_id")]
            public string Id { get; set; }
            [JsonProperty("data")]
            public ServiceMeta Data { get; set; }
            [JsonProperty("highlights")]
            public object Highlights { get; set; }
            [JsonProperty("cursor")]
            public string Cursor { get; set; }
        }

        public class ServiceMeta
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("machineName")]
            public string MachineName { get; set; }
        }
    }
}
