/*
 * Models for a user search response, read by Newtonsoft.Json. Each entry in Results pairs an id
 * and a per-result cursor with free-form highlights and a first and last name nested under data.
 */
using Newtonsoft.Json;
using MongoDB.Bson;

namespace APIServiceClient.DTOs
{
    public class UserSearch
    {
        [JsonProperty("results")]
        public UserData[] Results { get; set; }

        public class UserData
        {
            [JsonProperty("_id")]
            public string Id { get; set; }
            [JsonProperty("data")]
            public UserMeta Data { get; set; }
            [JsonProperty("highlights")]
            public object Highlights { get; set; }
            [JsonProperty("cursor")]
            public string Cursor { get; set; }
        }

        public class UserMeta
        {
            [JsonProperty("lastName")]
            public string LastName { get; set; }
            [JsonProperty("firstName")]
            public string FirstName { get; set; }
        }

    }

}
