using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    /// <summary>
    /// Layout of one sheet as saved in the workbook: its state, view, page setup and header/footer.
    /// SheetFound is false when no sheet of that name exists.
    /// </summary>
    public class WorksheetLayoutInfo
    {
        /// <summary>
        /// Wire names come from the JsonProperty strings, so renaming a C# property leaves the JSON
        /// unchanged, while editing a quoted name changes what consumers must read.
        /// </summary>
        [JsonProperty("worksheet")] public string Worksheet { get; set; }
        /// <summary>
        /// A new instance reports false here until it is set, so an unfilled object reads as a
        /// missing sheet.
        /// </summary>
        [JsonProperty("sheetFound")] public bool SheetFound { get; set; }
        [JsonProperty("isChartSheet")] public bool IsChartSheet { get; set; }
        /// <summary>visible, hidden or veryHidden.</summary>
        [JsonProperty("state")] public string State { get; set; }
        /// <summary>
        /// These nested objects stay null until assigned and serialize as null, so readers must
        /// check them before use.
        /// </summary>
        [JsonProperty("view")] public SheetViewInfo View { get; set; }
        [JsonProperty("pageSetup")] public PageSetupInfo PageSetup { get; set; }
        [JsonProperty("headerFooter")] public HeaderFooterInfo HeaderFooter { get; set; }
    }

    /// <summary>
    /// View settings of one sheet, carried in WorksheetLayoutInfo.View.
    /// </summary>
    public class SheetViewInfo
    {
        /// <summary>normal, pageLayout or pageBreakPreview.</summary>
        [JsonProperty("view")] public string View { get; set; }
        [JsonProperty("showFormulas")] public bool ShowFormulas { get; set; }
        [JsonProperty("showGridLines")] public bool ShowGridLines { get; set; }
        [JsonProperty("showHeadings")] public bool ShowHeadings { get; set; }
        /// <summary>
        /// The int default of 0 is what serializes when no zoom value was assigned.
        /// </summary>
        [JsonProperty("zoomScale")] public int ZoomScale { get; set; }
        /// <summary>frozen, frozenSplit or split; null without a pane.</summary>
        [JsonProperty("paneState")] public string PaneState { get; set; }
        [JsonProperty("xSplit")] public double XSplit { get; set; }
        [JsonProperty("ySplit")] public double YSplit { get; set; }
        [JsonProperty("topLeftCell")] public string TopLeftCell { get; set; }
    }

    public class PageSetupInfo
    {
        [JsonProperty("orientation")] public string Orientation { get; set; }
        [JsonProperty("paperSize")] public int PaperSize { get; set; }
        [JsonProperty("fitToPage")] public bool FitToPage { get; set; }
        [JsonProperty("scale")] public int Scale { get; set; }
        /// <summary>0 means automatic.</summary>
        [JsonProperty("fitToWidth")] public int FitToWidth { get; set; }
        [JsonProperty("fitToHeight")] public int FitToHeight { get; set; }
        [JsonProperty("marginTop")] public double MarginTop { get; set; }
        [JsonProperty("marginBottom")] public double MarginBottom { get; set; }
        [JsonProperty("marginLeft")] public double MarginLeft { get; set; }
        [JsonProperty("marginRight")] public double MarginRight { get; set; }
        [JsonProperty("marginHeader")] public double MarginHeader { get; set; }
        [JsonProperty("marginFooter")] public double MarginFooter { get; set; }
        [JsonProperty("centerHorizontally")] public bool CenterHorizontally { get; set; }
        [JsonProperty("centerVertically")] public bool CenterVertically { get; set; }
        [JsonProperty("printGridlines")] public bool PrintGridlines { get; set; }
        [JsonProperty("printHeadings")] public bool PrintHeadings { get; set; }
        [JsonProperty("blackAndWhite")] public bool BlackAndWhite { get; set; }
        [JsonProperty("draft")] public bool Draft { get; set; }
        /// <summary>
        /// Print area and print title ranges are strings that stay null when not assigned.
        /// </summary>
        [JsonProperty("printArea")] public string PrintArea { get; set; }
        [JsonProperty("printTitleRows")] public string PrintTitleRows { get; set; }
        [JsonProperty("printTitleColumns")] public string PrintTitleColumns { get; set; }
        /// <summary>downThenOver or overThenDown.</summary>
        [JsonProperty("pageOrder")] public string PageOrder { get; set; }
        /// <summary>
        /// Nullable so that an unset first page number serializes as null instead of 0 and stays
        /// distinct from an explicit value.
        /// </summary>
        [JsonProperty("firstPageNumber")] public int? FirstPageNumber { get; set; }
        /// <summary>none, atEnd or asDisplayed.</summary>
        [JsonProperty("cellComments")] public string CellComments { get; set; }
        /// <summary>displayed, blank, dash or NA.</summary>
        [JsonProperty("errors")] public string Errors { get; set; }
    }

    /// <summary>
    /// Header and footer texts of one sheet; the two flags say whether first-page and even-page
    /// texts are kept apart from the odd-page ones.
    /// </summary>
    public class HeaderFooterInfo
    {
        [JsonProperty("differentFirst")] public bool DifferentFirst { get; set; }
        [JsonProperty("differentOddEven")] public bool DifferentOddEven { get; set; }
        /// <summary>Raw header/footer codes, such as "&amp;L&amp;D&amp;RPage &amp;P".</summary>
        [JsonProperty("oddHeader")] public string OddHeader { get; set; }
        [JsonProperty("oddFooter")] public string OddFooter { get; set; }
        [JsonProperty("firstHeader")] public string FirstHeader { get; set; }
        [JsonProperty("firstFooter")] public string FirstFooter { get; set; }
    }

    /// <summary>
    /// Document properties of the saved workbook. HasCoreProperties is false when the package has
    /// no core properties part.
    /// </summary>
    public class WorkbookPropertiesInfo
    {
        /// <summary>
        /// Bool fields default to false, so an unfilled object reports no privacy filtering and no
        /// core properties.
        /// </summary>
        [JsonProperty("filterPrivacy")] public bool FilterPrivacy { get; set; }
        [JsonProperty("hasCoreProperties")] public bool HasCoreProperties { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("subject")] public string Subject { get; set; }
        [JsonProperty("creator")] public string Creator { get; set; }
        [JsonProperty("keywords")] public string Keywords { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("contentStatus")] public string ContentStatus { get; set; }
        [JsonProperty("lastModifiedBy")] public string LastModifiedBy { get; set; }
        [JsonProperty("company")] public string Company { get; set; }
        [JsonProperty("manager")] public string Manager { get; set; }
    }

    /// <summary>A timeline slicer and the pivot table it drives.</summary>
    public class TimelineSlicerInfo
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("sourceField")] public string SourceField { get; set; }
        /// <summary>Years, quarters, months or days.</summary>
        [JsonProperty("timeLevel")] public string TimeLevel { get; set; }
        [JsonProperty("linkedPivotTable")] public string LinkedPivotTable { get; set; }
    }
}
