/*
 * Holds one hyperlink's reference, address, sub-address, screen tip, display text and cell text as
 * plain strings, each bound to a camelCase JSON key so Newtonsoft.Json reads and writes it under
 * that name.
 */
using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    public class HyperlinkInfo
    {
        [JsonProperty("reference")]
        public string Reference { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("subAddress")]
        public string SubAddress { get; set; }

        [JsonProperty("screenTip")]
        public string ScreenTip { get; set; }

        [JsonProperty("display")]
        public string Display { get; set; }

        [JsonProperty("cellText")]
        public string CellText { get; set; }
    }
}
