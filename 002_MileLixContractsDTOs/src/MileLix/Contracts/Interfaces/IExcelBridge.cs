/*
 * Declares what validators read from the candidate's workbook. IValidator.Validate receives an
 * IExcelBridge alongside each ValidatorRule. The Get methods return DTOs, lists, arrays or raw
 * values, the Has and Is methods answer yes or no, and VerifyProtectionPassword checks a password
 * for one ProtectionScope. Several results share DTO types with the saved-package readers.
 */
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.Contracts.Interfaces
{
    /// <summary>
    /// What validators read from the candidate's workbook, live from Excel or from the saved copy.
    /// </summary>
    public interface IExcelBridge
    {
        List<ChartInfo> GetAllChartInfo(string worksheet);
        List<SlicerInfo> GetAllSlicers();
        AllowEditRangeInfo[] GetAllowEditRanges(string worksheetName);
        /// <summary>
        /// Returns AutoFilterInfo, the same type TableXmlReader.ReadAutoFilters builds for a
        /// worksheet argument.
        /// </summary>
        List<AutoFilterInfo> GetAutoFilters(string worksheet);
        int GetAutoRecoverInterval();
        bool? GetCalculateBeforeSave();
        string GetCalculationMode();
        List<CellCommentInfo> GetCellComments(string worksheet);
        CellFormatInfo GetCellFormat(string worksheet, string range, IList<string> properties);
        string GetCellFormula(string worksheet, string cellRef);
        object GetCellValue(string worksheet, string cellRef);
        List<ChartDetailInfo> GetChartDetails(string worksheet);
        List<ErrorBarInfo> GetChartErrorBars(string worksheet);
        string GetColumnRangeByHeader(string worksheet, string headerName);
        List<ConditionalFormatInfo> GetConditionalFormats(string worksheet, string range);
        DataRegionInfo GetDataRegion(string worksheet);
        DataValidationInfo GetDataValidation(string worksheet, string range);
        bool? GetErrorCheckingOption(string optionName);
        ExportedFileInfo GetExportedFile(string fileName);
        GroupInfo GetGroupInfo(string worksheet, string range);
        List<HyperlinkInfo> GetHyperlinks(string worksheet);
        MacroCodeInfo GetMacroCode(string macroName);
        string GetMacroSecurityLevel();
        string GetNamedRangeRefersTo(string name);
        string GetNamedRangeScope(string name);
        List<NumberFormatSegment> GetNumberFormatSegments(string worksheet, string range, int maxCells);
        PivotChartInfo[] GetPivotChartInfo(string worksheet);
        List<PivotTableDefinitionInfo> GetPivotTableDefinitions(string worksheet);
        /// <summary>
        /// pivotTableName here, like tableName on GetTableInfo, defaults to null, so callers may
        /// omit it.
        /// </summary>
        PivotTableInfo GetPivotTableInfo(string worksheet, string pivotTableName = null);
        QuickAccessToolbarInfo GetQuickAccessToolbar();
        /// <summary>
        /// Both methods return two-dimensional arrays of object; each element's type depends on the
        /// cell, so callers must test it before comparing.
        /// </summary>
        object[,] GetRangeFormulas(string worksheet, string range);
        object[,] GetRangeValues(string worksheet, string range);
        ReadOnlyRecommendedInfo GetReadOnlyRecommended();
        RowColumnSizesInfo GetRowColumnSizes(string worksheet, string range, bool columns, bool rows);
        ScenarioInfo GetScenarioInfo(string worksheet, string scenarioName);
        SortInfo GetSortState(string worksheet);
        List<SparklineInfo> GetSparklines(string worksheet);
        string GetSpillRange(string worksheet, string cellRef);
        SubtotalInfo GetSubtotalInfo(string worksheet);
        string GetTableColumnRange(string worksheet, string tableName, string columnName);
        string GetTableDataRange(string worksheet, string tableName);
        /// <summary>
        /// Takes no worksheet and returns TableDefinitionInfo for the whole workbook, the same type
        /// TableXmlReader.ReadTables returns.
        /// </summary>
        List<TableDefinitionInfo> GetTableDefinitions();
        TableInfo GetTableInfo(string worksheet, string tableName = null);
        TimelineSlicerInfo GetTimelineSlicerInfo(string sourceField);
        WorkbookPropertiesInfo GetWorkbookProperties();
        /// <summary>
        /// Returns WorksheetLayoutInfo, the type WorksheetLayoutXmlReader.Read fills, including
        /// SheetFound for a name that matches no sheet.
        /// </summary>
        WorksheetLayoutInfo GetWorksheetLayout(string worksheet);
        string[] GetWorksheetNames();
        int GetWorksheetPosition(string worksheetName);
        bool HasSubtotals(string worksheet);
        bool HasTraceDependents(string worksheet, string cellRef);
        bool HasTracePrecedents(string worksheet, string cellRef);
        bool HasWatch(string worksheet, string cellRef);
        bool IsWorkbookProtected();
        bool IsWorksheetProtected(string worksheetName);
        bool MacroExists(string macroName);
        /// <summary>
        /// One signature serves all three ProtectionScope values: Workbook, Worksheet and
        /// AllowEditRange. The title and address parameters name an allow-edit range.
        /// </summary>
        ProtectionPasswordCheck VerifyProtectionPassword(ProtectionScope scope, string worksheet,
            string allowEditRangeTitle, string allowEditRangeAddress, string password);
    }
}
