/*
 * Describes chart series: SeriesInfo holds index, name, formula, value and X-value references as
 * strings, plus optional axis group, chart type, error-bar flag and a list of TrendlineInfo
 * entries with nullable settings.
 */
using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    public class TrendlineInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Nullable, like the other trendline settings, so an unset value serializes as null.
        /// </summary>
        [JsonProperty("polynomialOrder")]
        public int? PolynomialOrder { get; set; }

        [JsonProperty("movingAveragePeriod")]
        public double? MovingAveragePeriod { get; set; }

        [JsonProperty("displayEquation")]
        public bool? DisplayEquation { get; set; }

        [JsonProperty("displayRSquared")]
        public bool? DisplayRSquared { get; set; }
    }

    public class SeriesInfo
    {
        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("formula")]
        public string Formula { get; set; }

        [JsonProperty("values")]
        public string Values { get; set; }

        [JsonProperty("xValues")]
        public string XValues { get; set; }

        [JsonProperty("categoryHeader")]
        public string CategoryHeader { get; set; }

        [JsonProperty("axisGroup")]
        public int? AxisGroup { get; set; }

        [JsonProperty("chartType")]
        public string ChartType { get; set; }

        [JsonProperty("hasErrorBars")]
        public bool? HasErrorBars { get; set; }

        /// <summary>
        /// No initializer, so an omitted trendlines key leaves this null rather than an empty list.
        /// </summary>
        [JsonProperty("trendlines")]
        public System.Collections.Generic.List<TrendlineInfo> Trendlines { get; set; }
    }
}
