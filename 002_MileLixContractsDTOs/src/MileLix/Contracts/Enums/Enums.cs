namespace MileLix.Contracts.Enums
{
    /// <summary>
    /// Exam domains. The Expert (MO-211) domains are numbered at or below 100 and the Associate
    /// (MO-210) domains above it; DomainCatalog.Certification relies on that split.
    /// </summary>
    public enum Domain
    {
        ManageWorkbookOptions = 1,
        ManageAndFormatData = 2,
        CreateAdvancedFormulas = 3,
        ManageAdvancedCharts = 4,

        ManageWorksheetsAndWorkbooks = 101,
        ManageDataCellsAndRanges = 102,
        ManageTablesAndTableData = 103,
        PerformOperationsByFormulas = 104,
        ManageCharts = 105
    }

    /// <summary>How an exam is taken: Practice, GuidedProject or FullExam.</summary>
    public enum ExamMode
    {
        Practice,
        GuidedProject,
        FullExam
    }

    /// <summary>A candidate's status of one task.</summary>
    public enum TaskStatus
    {
        NotStarted,
        InProgress,
        Completed,
        MarkedForReview
    }

    /// <summary>
    /// Outcome of a validator or a task. Correct and PartialCorrect are the launcher's names for
    /// Pass and Partial and carry the same values.
    /// </summary>
    public enum GradeResult
    {
        Pending,
        Pass,
        Partial,
        Fail,
        Correct = Pass,
        PartialCorrect = Partial
    }

    /// <summary>What a protection password protects.</summary>
    public enum ProtectionScope
    {
        Workbook,
        Worksheet,
        AllowEditRange
    }

    /// <summary>
    /// Validator kinds, named as content packs write them.
    /// </summary>
    public enum ValidatorType
    {
        AutoFilterMatches,
        AutoRecoverSettingMatches,
        BrowserEditOptions,
        CalculationMode,
        CELL_FORMAT_MATCHES,
        CELL_FORMULA_EQUALS,
        CellDataValidationMatches,
        ChartAltTextMatches,
        ChartAxisMapping,
        ChartElementsMatch,
        ChartPositionMatches,
        ChartSeriesMapping,
        ChartStyleMatches,
        ChartTypeMatches,
        CheckAllowEditRangeExists,
        CommentMatches,
        ConditionalFormatAbsent,
        ConditionalFormatExists,
        ConditionalFormatRule,
        DataValidationExists,
        DynamicArrayOutputMatches,
        ErrorCheckingRule,
        ExcelCellFormulaEquivalent,
        ExcelCellValueEquals,
        ExportedFileMatches,
        FillSeries,
        FlashFillResult,
        GroupingExists,
        HeaderFooterMatches,
        HyperlinkMatches,
        MacroCodeMatches,
        MacroRenamed,
        MacroSecurityLevel,
        NamedRangeExists,
        PageSetupMatches,
        PivotChartExists,
        PivotFieldGrouping,
        PivotGrandTotals,
        PivotItemDetail,
        PivotTableCalculatedField,
        PivotTableFieldLayout,
        PivotTableFieldSettings,
        QuickAccessToolbarMatches,
        RangeNumberFormat,
        RangeValuesMatches,
        RemoveDuplicatesOutcome,
        RowColumnSizeMatches,
        ScenarioExists,
        SheetViewMatches,
        SheetVisibilityMatches,
        SlicerExistsRule,
        SortStateMatches,
        SparklineExists,
        SubtotalStructureMatches,
        TableConvertedToRange,
        TableExists,
        TableStructureMatches,
        TableStyleMatches,
        TimelineSlicerExists,
        TraceDependentsVisible,
        TracePrecedentsVisible,
        WatchExists,
        WorkbookPropertiesMatches,
        WorkbookProtectionMatches,
        WorkbookReadOnlyRecommended,
        WorksheetPosition,
        WorksheetProtectionMatches
    }
}
