/*
 * Groups result shapes for workbook inspection: conditional-format rules, number-format segments,
 * sort levels, subtotals, outline groups, merged areas, protection password checks, row and column
 * sizes, chart source details and a read-only-recommended reading. Each class is a flat property
 * bag mapped to camelCase JSON keys through Newtonsoft.Json. Nullable members serialize as null
 * when unset, keeping that distinct from false or zero. Several classes carry their own Error or
 * Detail string next to the values.
 */
using System;
using System.Collections.Generic;

namespace MileLix.Contracts.DTOs
{
    /// <summary>
    /// Formula1 and Formula2 are raw strings; an unset one serializes as null.
    /// </summary>
    public class ConditionalFormatRuleInfo
    {
        [Newtonsoft.Json.JsonProperty("index")]
        public int Index { get; set; }

        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("formula1")]
        public string Formula1 { get; set; }

        [Newtonsoft.Json.JsonProperty("formula2")]
        public string Formula2 { get; set; }
    }

    /// <summary>
    /// Locates a block by row and column offsets plus counts and also stores its address text; the
    /// class does not check that they agree. Offsets 1 and 0 with counts 3 and 2 span three rows
    /// and two columns.
    /// </summary>
    public class NumberFormatSegment
    {
        [Newtonsoft.Json.JsonProperty("rowOffset")]
        public int RowOffset { get; set; }

        [Newtonsoft.Json.JsonProperty("columnOffset")]
        public int ColumnOffset { get; set; }

        [Newtonsoft.Json.JsonProperty("rowCount")]
        public int RowCount { get; set; }

        [Newtonsoft.Json.JsonProperty("columnCount")]
        public int ColumnCount { get; set; }

        [Newtonsoft.Json.JsonProperty("address")]
        public string Address { get; set; }

        [Newtonsoft.Json.JsonProperty("numberFormat")]
        public string NumberFormat { get; set; }
    }

    public class SortLevel
    {
        [Newtonsoft.Json.JsonProperty("field")]
        public string Field { get; set; }

        [Newtonsoft.Json.JsonProperty("order")]
        public string Order { get; set; }
    }

    /// <summary>
    /// Newtonsoft keeps list order, so the levels come back in the order they were written.
    /// </summary>
    public class SortInfo
    {
        [Newtonsoft.Json.JsonProperty("levels")]
        public List<SortLevel> Levels { get; set; }
    }

    /// <summary>
    /// Holds both a single GroupByField, Function and SubtotalColumn and the multi-column
    /// SubtotalColumns and FunctionsByColumn collections; no collection is initialized, so any may
    /// be null after reading JSON.
    /// </summary>
    public class SubtotalInfo
    {
        [Newtonsoft.Json.JsonProperty("groupByField")]
        public string GroupByField { get; set; }

        [Newtonsoft.Json.JsonProperty("function")]
        public string Function { get; set; }

        [Newtonsoft.Json.JsonProperty("subtotalColumn")]
        public string SubtotalColumn { get; set; }

        [Newtonsoft.Json.JsonProperty("hasSubtotals")]
        public bool HasSubtotals { get; set; }

        /// <summary>
        /// Nullable, so an unknown header row stays null rather than 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("headerRow")]
        public int? HeaderRow { get; set; }

        [Newtonsoft.Json.JsonProperty("subtotalColumns")]
        public List<string> SubtotalColumns { get; set; }

        /// <summary>
        /// Newtonsoft writes this as a JSON object with one property per column key and the
        /// function name as its string value.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("functionsByColumn")]
        public Dictionary<string, string> FunctionsByColumn { get; set; }

        [Newtonsoft.Json.JsonProperty("groupKeys")]
        public List<string> GroupKeys { get; set; }

        [Newtonsoft.Json.JsonProperty("subtotalRowCount")]
        public int SubtotalRowCount { get; set; }

        [Newtonsoft.Json.JsonProperty("hasGrandTotal")]
        public bool HasGrandTotal { get; set; }
    }

    /// <summary>
    /// Records an outline group's range and direction, its row and column bounds as ints, and
    /// outline levels as lists.
    /// </summary>
    public class GroupInfo
    {
        [Newtonsoft.Json.JsonProperty("range")]
        public string Range { get; set; }

        [Newtonsoft.Json.JsonProperty("direction")]
        public string Direction { get; set; }

        [Newtonsoft.Json.JsonProperty("isCollapsed")]
        public bool IsCollapsed { get; set; }

        [Newtonsoft.Json.JsonProperty("firstRow")]
        public int FirstRow { get; set; }

        [Newtonsoft.Json.JsonProperty("lastRow")]
        public int LastRow { get; set; }

        [Newtonsoft.Json.JsonProperty("firstColumn")]
        public int FirstColumn { get; set; }

        [Newtonsoft.Json.JsonProperty("lastColumn")]
        public int LastColumn { get; set; }

        /// <summary>
        /// These lists have no initializer and may be null; RowsHidden and ColumnsHidden are
        /// nullable so unset values serialize as null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rowOutlineLevels")]
        public List<int> RowOutlineLevels { get; set; }

        [Newtonsoft.Json.JsonProperty("columnOutlineLevels")]
        public List<int> ColumnOutlineLevels { get; set; }

        [Newtonsoft.Json.JsonProperty("rowsHidden")]
        public bool? RowsHidden { get; set; }

        [Newtonsoft.Json.JsonProperty("columnsHidden")]
        public bool? ColumnsHidden { get; set; }
    }

    public class AreaMergeInfo
    {
        [Newtonsoft.Json.JsonProperty("address")]
        public string Address { get; set; }

        [Newtonsoft.Json.JsonProperty("isMultiCell")]
        public bool IsMultiCell { get; set; }

        [Newtonsoft.Json.JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>
        /// A long, so counts above 2,147,483,647 still fit.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cellCount")]
        public long CellCount { get; set; }
    }

    /// <summary>
    /// VerificationRan is a plain bool while IsProtected, HasPassword and PasswordMatches are
    /// nullable, so those three can stay null; Detail is free text.
    /// </summary>
    public class ProtectionPasswordCheck
    {
        [Newtonsoft.Json.JsonProperty("verificationRan")]
        public bool VerificationRan { get; set; }

        [Newtonsoft.Json.JsonProperty("isProtected")]
        public bool? IsProtected { get; set; }

        [Newtonsoft.Json.JsonProperty("hasPassword")]
        public bool? HasPassword { get; set; }

        [Newtonsoft.Json.JsonProperty("passwordMatches")]
        public bool? PasswordMatches { get; set; }

        [Newtonsoft.Json.JsonProperty("detail")]
        public string Detail { get; set; }
    }

    /// <summary>
    /// Columns and Rows start as empty lists, so a result carrying only Error still serializes both
    /// as empty arrays, not null.
    /// </summary>
    public class RowColumnSizesInfo
    {
        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }

        [Newtonsoft.Json.JsonProperty("columns")]
        public List<DimensionSizeInfo> Columns { get; set; } = new List<DimensionSizeInfo>();

        [Newtonsoft.Json.JsonProperty("rows")]
        public List<DimensionSizeInfo> Rows { get; set; } = new List<DimensionSizeInfo>();
    }

    /// <summary>
    /// Size and Hidden are nullable, so an entry can report an index and label without a measured
    /// size.
    /// </summary>
    public class DimensionSizeInfo
    {
        [Newtonsoft.Json.JsonProperty("index")]
        public int Index { get; set; }

        [Newtonsoft.Json.JsonProperty("label")]
        public string Label { get; set; }

        [Newtonsoft.Json.JsonProperty("size")]
        public double? Size { get; set; }

        [Newtonsoft.Json.JsonProperty("hidden")]
        public bool? Hidden { get; set; }
    }

    /// <summary>
    /// SeriesCollectionCount is nullable, so an unread count is null, while ChartWizardCalled is a
    /// plain bool that defaults to false.
    /// </summary>
    public class ChartSourceRangeInfo
    {
        [Newtonsoft.Json.JsonProperty("chartName")]
        public string ChartName { get; set; }

        [Newtonsoft.Json.JsonProperty("chartReference")]
        public string ChartReference { get; set; }

        [Newtonsoft.Json.JsonProperty("categoryAxisTitle")]
        public string CategoryAxisTitle { get; set; }

        [Newtonsoft.Json.JsonProperty("valueAxisTitle")]
        public string ValueAxisTitle { get; set; }

        [Newtonsoft.Json.JsonProperty("seriesCollectionCount")]
        public int? SeriesCollectionCount { get; set; }

        [Newtonsoft.Json.JsonProperty("chartWizardCalled")]
        public bool ChartWizardCalled { get; set; }
    }

    /// <summary>
    /// Keeps two nullable readings side by side, ComValue and SavedCopyValue, plus an Error string;
    /// either reading can be null independently.
    /// </summary>
    public class ReadOnlyRecommendedInfo
    {
        [Newtonsoft.Json.JsonProperty("comValue")]
        public bool? ComValue { get; set; }

        [Newtonsoft.Json.JsonProperty("savedCopyValue")]
        public bool? SavedCopyValue { get; set; }

        [Newtonsoft.Json.JsonProperty("error")]
        public string Error { get; set; }
    }
}
