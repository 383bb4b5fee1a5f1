/*
 * Maps a JSON response of content sections, a consent token and an error message onto properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixtelin.Storage
{
    public class TosResponse
    {
        [JsonProperty("sections")]
        public List<Dictionary<string, string>> TosContent { get; set; }

        [JsonProperty("consent_token")]
        public string ConsentToken { get; set; }

        [JsonProperty("message")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// JsonIgnore keeps this flag out of serialization; it starts false.
        /// </summary>
        [JsonIgnore]
        public bool HasException { get; set; } = false;
    }
}
