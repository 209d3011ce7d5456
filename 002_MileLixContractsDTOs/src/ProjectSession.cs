/*
 * Holds the serializable state of a project session: a project id, a working workbook path, a
 * per-task status map, a graded flag and a ProjectResult that may be null. Alongside it sit the
 * pivot snapshot shapes. PivotTableInfo summarizes a pivot by field names and nests
 * PivotDataFieldInfo, PivotFieldSettings and calculated-field entries. PivotTableDefinitionInfo
 * lists PivotCacheFieldInfo records, which list PivotItemStateInfo entries, and gives row and
 * column fields as integer indexes. PivotChartInfo and SlicerInfo tie a chart or slicer to a pivot
 * table only through a name string. Every property maps to a camelCase JSON key through
 * Newtonsoft.Json attributes.
 */
using System.Collections.Generic;
using MileLix.Contracts.Enums;

namespace MileLix.Contracts.DTOs
{
    public class ProjectSession
    {
        [Newtonsoft.Json.JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [Newtonsoft.Json.JsonProperty("workingWorkbookPath")]
        public string WorkingWorkbookPath { get; set; }

        /// <summary>
        /// Newtonsoft writes the int keys as JSON property-name strings, so task key 3 appears as
        /// "3" and is parsed back to 3 on read; a missing key leaves the dictionary null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("taskStatuses")]
        public Dictionary<int, TaskStatus> TaskStatuses { get; set; }

        [Newtonsoft.Json.JsonProperty("isGraded")]
        public bool IsGraded { get; set; }

        /// <summary>
        /// Stays null until something assigns it; the class itself does not tie it to IsGraded.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("result")]
        public ProjectResult Result { get; set; }
    }

    /// <summary>
    /// Pivot summary keyed by field names rather than indexes; none of its lists or maps has an
    /// initializer, so absent keys deserialize to null.
    /// </summary>
    public class PivotTableInfo
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("rowFields")]
        public List<string> RowFields { get; set; }

        [Newtonsoft.Json.JsonProperty("columnFields")]
        public List<string> ColumnFields { get; set; }

        [Newtonsoft.Json.JsonProperty("valueFields")]
        public List<string> ValueFields { get; set; }

        [Newtonsoft.Json.JsonProperty("filterFields")]
        public List<string> FilterFields { get; set; }

        /// <summary>
        /// Nullable, so a serialized null stays distinct from false; ShowGrandTotalColumns works
        /// the same way.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("showGrandTotalRows")]
        public bool? ShowGrandTotalRows { get; set; }

        [Newtonsoft.Json.JsonProperty("showGrandTotalColumns")]
        public bool? ShowGrandTotalColumns { get; set; }

        [Newtonsoft.Json.JsonProperty("dataFields")]
        public List<PivotDataFieldInfo> DataFields { get; set; }

        /// <summary>
        /// The dictionary key and PivotFieldSettings.FieldName are separate values, and nothing
        /// here forces them to agree.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("fieldSettings")]
        public Dictionary<string, PivotFieldSettings> FieldSettings { get; set; }

        [Newtonsoft.Json.JsonProperty("calculatedFields")]
        public List<CalculatedFieldInfo> CalculatedFields { get; set; }
    }

    /// <summary>
    /// Caption, SourceName and Function are free-form strings; no parsing or validation happens in
    /// this class.
    /// </summary>
    public class PivotDataFieldInfo
    {
        [Newtonsoft.Json.JsonProperty("caption")]
        public string Caption { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceName")]
        public string SourceName { get; set; }

        [Newtonsoft.Json.JsonProperty("function")]
        public string Function { get; set; }
    }

    /// <summary>
    /// Every boolean is nullable and every other setting is a string, so an unset setting
    /// serializes as null instead of false or an empty default.
    /// </summary>
    public class PivotFieldSettings
    {
        [Newtonsoft.Json.JsonProperty("fieldName")]
        public string FieldName { get; set; }

        [Newtonsoft.Json.JsonProperty("insertBlankLineAfterLabel")]
        public bool? InsertBlankLineAfterLabel { get; set; }

        [Newtonsoft.Json.JsonProperty("showSubtotals")]
        public bool? ShowSubtotals { get; set; }

        [Newtonsoft.Json.JsonProperty("sortOrder")]
        public string SortOrder { get; set; }

        [Newtonsoft.Json.JsonProperty("aggregationType")]
        public string AggregationType { get; set; }

        [Newtonsoft.Json.JsonProperty("layoutForm")]
        public string LayoutForm { get; set; }
    }

    /// <summary>
    /// GroupBase and GroupParent are nullable ints, so an unset value is null and never confused
    /// with index 0.
    /// </summary>
    public class PivotCacheFieldInfo
    {
        [Newtonsoft.Json.JsonProperty("index")]
        public int Index { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("caption")]
        public string Caption { get; set; }

        [Newtonsoft.Json.JsonProperty("isFormulaField")]
        public bool IsFormulaField { get; set; }

        /// <summary>
        /// Defaults to true, while IsFormulaField and IsDiscreteGroup default to false, so JSON
        /// that omits all three yields true, false and false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("isDatabaseField")]
        public bool IsDatabaseField { get; set; } = true;

        [Newtonsoft.Json.JsonProperty("groupBase")]
        public int? GroupBase { get; set; }

        [Newtonsoft.Json.JsonProperty("groupParent")]
        public int? GroupParent { get; set; }

        [Newtonsoft.Json.JsonProperty("groupBy")]
        public string GroupBy { get; set; }

        [Newtonsoft.Json.JsonProperty("isDiscreteGroup")]
        public bool IsDiscreteGroup { get; set; }

        [Newtonsoft.Json.JsonProperty("autoStart")]
        public bool? AutoStart { get; set; }

        [Newtonsoft.Json.JsonProperty("autoEnd")]
        public bool? AutoEnd { get; set; }

        /// <summary>
        /// Numeric bounds are nullable doubles, while StartDate and EndDate below are kept as
        /// strings, so any date parsing happens outside this class.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("startNum")]
        public double? StartNum { get; set; }

        [Newtonsoft.Json.JsonProperty("endNum")]
        public double? EndNum { get; set; }

        [Newtonsoft.Json.JsonProperty("startDate")]
        public string StartDate { get; set; }

        [Newtonsoft.Json.JsonProperty("endDate")]
        public string EndDate { get; set; }

        [Newtonsoft.Json.JsonProperty("groupInterval")]
        public double? GroupInterval { get; set; }

        [Newtonsoft.Json.JsonProperty("axis")]
        public string Axis { get; set; }

        [Newtonsoft.Json.JsonProperty("isDataField")]
        public bool IsDataField { get; set; }

        /// <summary>
        /// Starts empty, so with Newtonsoft's default object-creation handling the reader fills
        /// this existing list and an omitted key leaves it empty, not null; SharedItems behaves the
        /// same, Items does not.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("groupItems")]
        public List<string> GroupItems { get; set; } = new List<string>();

        [Newtonsoft.Json.JsonProperty("sharedItems")]
        public List<string> SharedItems { get; set; } = new List<string>();

        [Newtonsoft.Json.JsonProperty("items")]
        public List<PivotItemStateInfo> Items { get; set; }
    }

    /// <summary>
    /// Index is nullable, so an item without an index serializes null rather than 0.
    /// </summary>
    public class PivotItemStateInfo
    {
        [Newtonsoft.Json.JsonProperty("index")]
        public int? Index { get; set; }

        [Newtonsoft.Json.JsonProperty("label")]
        public string Label { get; set; }

        [Newtonsoft.Json.JsonProperty("caption")]
        public string Caption { get; set; }

        [Newtonsoft.Json.JsonProperty("hidden")]
        public bool Hidden { get; set; }

        /// <summary>
        /// Defaults to true while Hidden defaults to false, so an item read from JSON without
        /// either key has Hidden false and ShowDetail true.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("showDetail")]
        public bool ShowDetail { get; set; } = true;
    }

    /// <summary>
    /// Index-based view of a pivot; all three lists start empty, so code can add fields or indexes
    /// without first creating the list.
    /// </summary>
    public class PivotTableDefinitionInfo
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("worksheet")]
        public string Worksheet { get; set; }

        [Newtonsoft.Json.JsonProperty("location")]
        public string Location { get; set; }

        /// <summary>
        /// Nullable, so a missing cache id is null instead of 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cacheId")]
        public int? CacheId { get; set; }

        [Newtonsoft.Json.JsonProperty("cacheSourceType")]
        public string CacheSourceType { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceReference")]
        public string SourceReference { get; set; }

        [Newtonsoft.Json.JsonProperty("fields")]
        public List<PivotCacheFieldInfo> Fields { get; set; } = new List<PivotCacheFieldInfo>();

        [Newtonsoft.Json.JsonProperty("rowFieldIndexes")]
        public List<int> RowFieldIndexes { get; set; } = new List<int>();

        [Newtonsoft.Json.JsonProperty("columnFieldIndexes")]
        public List<int> ColumnFieldIndexes { get; set; } = new List<int>();
    }

    /// <summary>
    /// Links a chart to a pivot table only through the LinkedPivotTable string; no object reference
    /// is kept.
    /// </summary>
    public class PivotChartInfo
    {
        [Newtonsoft.Json.JsonProperty("chartName")]
        public string ChartName { get; set; }

        [Newtonsoft.Json.JsonProperty("linkedPivotTable")]
        public string LinkedPivotTable { get; set; }

        [Newtonsoft.Json.JsonProperty("chartType")]
        public string ChartType { get; set; }

        [Newtonsoft.Json.JsonProperty("worksheet")]
        public string Worksheet { get; set; }
    }

    /// <summary>
    /// Name and SlicerName are separate strings, and IsTimeline is a plain bool that defaults to
    /// false.
    /// </summary>
    public class SlicerInfo
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceField")]
        public string SourceField { get; set; }

        [Newtonsoft.Json.JsonProperty("linkedPivotTable")]
        public string LinkedPivotTable { get; set; }

        [Newtonsoft.Json.JsonProperty("position")]
        public string Position { get; set; }

        [Newtonsoft.Json.JsonProperty("slicerName")]
        public string SlicerName { get; set; }

        [Newtonsoft.Json.JsonProperty("cacheName")]
        public string CacheName { get; set; }

        [Newtonsoft.Json.JsonProperty("caption")]
        public string Caption { get; set; }

        [Newtonsoft.Json.JsonProperty("worksheet")]
        public string Worksheet { get; set; }

        [Newtonsoft.Json.JsonProperty("isTimeline")]
        public bool IsTimeline { get; set; }
    }
}
