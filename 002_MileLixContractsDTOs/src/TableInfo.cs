/*
 * Summarizes a table by name, range, column names, row count, header and total-row flags, and one
 * sort field with its order, under camelCase JSON keys.
 */
using System.Collections.Generic;

namespace MileLix.Contracts.DTOs
{
    public class TableInfo
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("range")]
        public string Range { get; set; }

        /// <summary>
        /// Null when the key is absent, since no initializer is set.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("columnNames")]
        public List<string> ColumnNames { get; set; }

        [Newtonsoft.Json.JsonProperty("rowCount")]
        public int RowCount { get; set; }

        [Newtonsoft.Json.JsonProperty("hasHeaderRow")]
        public bool HasHeaderRow { get; set; }

        [Newtonsoft.Json.JsonProperty("hasTotalRow")]
        public bool HasTotalRow { get; set; }

        [Newtonsoft.Json.JsonProperty("sortField")]
        public string SortField { get; set; }

        [Newtonsoft.Json.JsonProperty("sortOrder")]
        public string SortOrder { get; set; }
    }
}
