/*
 * Stores a named scenario's changing-cell reference, its values as a string array and a comment,
 * each bound to a camelCase JSON key.
 */
using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    public class ScenarioInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("changingCells")]
        public string ChangingCells { get; set; }

        [JsonProperty("values")]
        public string[] Values { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }
}
