/*
 * Holds one icon criterion as an integer index plus operator, value and value type kept as plain
 * strings, all bound to camelCase JSON keys.
 */
using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    public class IconCriterionInfo
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("operator")]
        public string Operator { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("valueType")]
        public string ValueType { get; set; }
    }
}
