/*
 * Models for a group search response, filled by Newtonsoft.Json. Results holds GroupData entries,
 * each with an id, a cursor, highlights of any shape, and a name and machine name nested under the
 * data key.
 */
using Newtonsoft.Json;

namespace APIServiceClient.WebAPI
{
    public class GroupSearchDTO
    {
        [JsonProperty("results")]
        public GroupData[] Results { get; set; }

        public class GroupData
        {
            [JsonProperty("_id")]
            public string Id { get; set; }
            [JsonProperty("data")]
            public GroupMeta Data { get; set; }
            [JsonProperty("highlights")]
            public object Highlights { get; set; }
            [JsonProperty("cursor")]
            public string Cursor { get; set; }
        }

        public class GroupMeta
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("machineName")]
            public string MachineName { get; set; }
        }
    }
}
