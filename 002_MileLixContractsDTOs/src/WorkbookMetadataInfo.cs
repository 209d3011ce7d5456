/*
 * Defines result shapes for workbook metadata: macro module code lookups, Quick Access Toolbar
 * customization, sparkline settings and table definitions with per-column totals settings.
 * MacroCodeInfo reports readability, an error, a found flag with one module's name and code, and
 * lists of module names, unreadable modules and MacroProcedureCode matches. TableDefinitionInfo
 * nests an AutoFilterInfo and a list of TableColumnDefinitionInfo entries. All classes map
 * properties to camelCase JSON keys via Newtonsoft.Json, and every list property starts empty.
 */
using System.Collections.Generic;

namespace MileLix.Contracts.DTOs
{
    public class MacroProcedureCode
    {
        [Newtonsoft.Json.JsonProperty("moduleName")]
        public string ModuleName { get; set; }

        [Newtonsoft.Json.JsonProperty("moduleType")]
        public string ModuleType { get; set; }

        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }
    }

    /// <summary>
    /// ProjectReadable, Found, Error, ModuleName and Code are independent values; the class itself
    /// does not link them.
    /// </summary>
    public class MacroCodeInfo
    {
        [Newtonsoft.Json.JsonProperty("projectReadable")]
        public bool ProjectReadable { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }

        [Newtonsoft.Json.JsonProperty("found")]
        public bool Found { get; set; }

        [Newtonsoft.Json.JsonProperty("moduleName")]
        public string ModuleName { get; set; }

        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// These three lists start empty, so Newtonsoft fills the existing instances on read and an
        /// omitted key yields an empty list; an explicit JSON null still replaces a list with null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("moduleNames")]
        public List<string> ModuleNames { get; set; } = new List<string>();

        [Newtonsoft.Json.JsonProperty("unreadableModules")]
        public List<string> UnreadableModules { get; set; } = new List<string>();

        [Newtonsoft.Json.JsonProperty("matches")]
        public List<MacroProcedureCode> Matches { get; set; } = new List<MacroProcedureCode>();
    }

    public class QuickAccessToolbarInfo
    {
        [Newtonsoft.Json.JsonProperty("hasDocumentCustomization")]
        public bool HasDocumentCustomization { get; set; }

        /// <summary>
        /// Starts empty, so a result with no customization still serializes controls as an empty
        /// array.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("controls")]
        public List<string> Controls { get; set; } = new List<string>();
    }

    /// <summary>
    /// Location and GroupLocation, and SourceData and GroupSourceData, are separate strings; the
    /// six Show flags are plain bools, so a default instance has all of them false.
    /// </summary>
    public class SparklineInfo
    {
        [Newtonsoft.Json.JsonProperty("sparklineType")]
        public string SparklineType { get; set; }

        [Newtonsoft.Json.JsonProperty("location")]
        public string Location { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceData")]
        public string SourceData { get; set; }

        [Newtonsoft.Json.JsonProperty("groupSourceData")]
        public string GroupSourceData { get; set; }

        [Newtonsoft.Json.JsonProperty("groupLocation")]
        public string GroupLocation { get; set; }

        [Newtonsoft.Json.JsonProperty("showMarkers")]
        public bool ShowMarkers { get; set; }

        [Newtonsoft.Json.JsonProperty("showHigh")]
        public bool ShowHigh { get; set; }

        [Newtonsoft.Json.JsonProperty("showLow")]
        public bool ShowLow { get; set; }

        [Newtonsoft.Json.JsonProperty("showFirst")]
        public bool ShowFirst { get; set; }

        [Newtonsoft.Json.JsonProperty("showLast")]
        public bool ShowLast { get; set; }

        [Newtonsoft.Json.JsonProperty("showNegative")]
        public bool ShowNegative { get; set; }
    }

    /// <summary>
    /// Each totals setting is a string that may be null; the class does not require any of label,
    /// function or formula to be set.
    /// </summary>
    public class TableColumnDefinitionInfo
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("totalsRowFunction")]
        public string TotalsRowFunction { get; set; }

        [Newtonsoft.Json.JsonProperty("totalsRowLabel")]
        public string TotalsRowLabel { get; set; }

        [Newtonsoft.Json.JsonProperty("totalsRowFormula")]
        public string TotalsRowFormula { get; set; }
    }

    public class TableDefinitionInfo
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("worksheet")]
        public string Worksheet { get; set; }

        [Newtonsoft.Json.JsonProperty("reference")]
        public string Reference { get; set; }

        /// <summary>
        /// Defaults to 1 while TotalsRowCount defaults to 0, so JSON lacking both keys describes
        /// one header row and no totals row.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("headerRowCount")]
        public int HeaderRowCount { get; set; } = 1;

        [Newtonsoft.Json.JsonProperty("totalsRowCount")]
        public int TotalsRowCount { get; set; }

        /// <summary>
        /// Defaults to the string "worksheet"; JSON that supplies tableType replaces it, and an
        /// explicit null sets it to null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tableType")]
        public string TableType { get; set; } = "worksheet";

        [Newtonsoft.Json.JsonProperty("styleName")]
        public string StyleName { get; set; }

        [Newtonsoft.Json.JsonProperty("showFirstColumn")]
        public bool ShowFirstColumn { get; set; }

        [Newtonsoft.Json.JsonProperty("showLastColumn")]
        public bool ShowLastColumn { get; set; }

        [Newtonsoft.Json.JsonProperty("showRowStripes")]
        public bool ShowRowStripes { get; set; }

        [Newtonsoft.Json.JsonProperty("showColumnStripes")]
        public bool ShowColumnStripes { get; set; }

        [Newtonsoft.Json.JsonProperty("autoFilter")]
        public AutoFilterInfo AutoFilter { get; set; }

        /// <summary>
        /// QueryTableConnectionId and ConnectionName are plain strings, left null when the JSON
        /// omits them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("queryTableConnectionId")]
        public string QueryTableConnectionId { get; set; }

        [Newtonsoft.Json.JsonProperty("connectionName")]
        public string ConnectionName { get; set; }

        [Newtonsoft.Json.JsonProperty("columns")]
        public List<TableColumnDefinitionInfo> Columns { get; set; } = new List<TableColumnDefinitionInfo>();
    }
}
