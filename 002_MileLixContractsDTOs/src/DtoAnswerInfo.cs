using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MileLix.Contracts.DTOs
{
    /// <summary>
    /// Разрешённый диапазон редактирования. Пароль не хранится - только факт его наличия.
    /// </summary>
    public class AllowEditRangeInfo
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("rangeAddress")] public string RangeAddress { get; set; }
        /// <summary>
        /// Nullable so that "not read" (null) stays distinct from "read, and the range has no
        /// password" (false).
        /// </summary>
        [JsonProperty("hasPassword")] public bool? HasPassword { get; set; }
    }

    /// <summary>
    /// Состояние автофильтра листа или таблицы в компактном виде для проверяющего.
    /// </summary>
    public class AutoFilterInfo
    {
        [JsonProperty("worksheet")] public string Worksheet { get; set; }
        [JsonProperty("tableName")] public string TableName { get; set; }
        [JsonProperty("reference")] public string Reference { get; set; }
        /// <summary>
        /// Starts as an empty list, so a filter with no named columns still serialises as [] and
        /// readers can iterate without a null check.
        /// </summary>
        [JsonProperty("columnNames")] public List<string> ColumnNames { get; set; } = new List<string>();
        /// <summary>
        /// Empty when no column carries a filter. An autofilter with dropdowns but no active
        /// criteria looks like this.
        /// </summary>
        [JsonProperty("filterColumns")] public List<FilterColumnInfo> FilterColumns { get; set; } = new List<FilterColumnInfo>();
        [JsonProperty("range")] public string Range { get; set; }
    }

    /// <summary>Настроенный фильтр одного столбца диапазона или таблицы.</summary>
    public class FilterColumnInfo
    {
        /// <summary>
        /// Position of the column inside the filtered range or table, not the sheet column. Compare
        /// it with Reference before mapping to a cell address.
        /// </summary>
        [JsonProperty("columnIndex")] public int ColumnIndex { get; set; }
        [JsonProperty("columnName")] public string ColumnName { get; set; }
        /// <summary>values - список значений; custom - пользовательские условия;
        ///  dynamic - динамический фильтр; top10 - N наибольших/процентных или наименьших.</summary>
        [JsonProperty("kind")] public string Kind { get; set; }
        /// <summary>
        /// Applies to the "values" kind. It records whether blanks were ticked alongside the listed
        /// values.
        /// </summary>
        [JsonProperty("includesBlank")] public bool IncludesBlank { get; set; }
        /// <summary>
        /// Used by the "values" kind. For other kinds it is normally left empty, so check Kind
        /// before treating an empty list as "nothing selected".
        /// </summary>
        [JsonProperty("values")] public List<string> Values { get; set; } = new List<string>();

        /// <summary>Элементы группировки по дате.</summary>
        [JsonProperty("dateGroups")] public List<string> DateGroups { get; set; } = new List<string>();

        /// <summary>Пользовательские условия: оператор и значение.</summary>
        [JsonProperty("criteria")] public List<FilterCriterionInfo> Criteria { get; set; } = new List<FilterCriterionInfo>();

        /// <summary>Для пользовательских условий: True, если они объединены через «И».</summary>
        [JsonProperty("customAnd")] public bool CustomAnd { get; set; }

        /// <summary>Тип динамического фильтра.</summary>
        [JsonProperty("dynamicType")] public string DynamicType { get; set; }

        /// <summary>Для top10: верхние или нижние значения.</summary>
        [JsonProperty("top")] public bool Top { get; set; } = true;

        /// <summary>Для top10: проценты или количество.</summary>
        [JsonProperty("percent")] public bool Percent { get; set; }

        /// <summary>Для top10: величина выборки.</summary>
        [JsonProperty("topValue")] public double? TopValue { get; set; }
    }

    /// <summary>Одно пользовательское условие фильтра.</summary>
    public class FilterCriterionInfo
    {
        /// <summary>
        /// Kept as the raw operator string read from the workbook. Comparisons against it must use
        /// the same spelling.
        /// </summary>
        [JsonProperty("operator")] public string Operator { get; set; }
        /// <summary>
        /// A string even for numeric criteria, so the grader compares text unless it parses the
        /// value itself.
        /// </summary>
        [JsonProperty("value")] public string Value { get; set; }
    }

    /// <summary>
    /// Axis summary used by ChartInfo. One instance each for the primary, secondary and category
    /// axis.
    /// </summary>
    public class AxisInfo
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        /// <summary>
        /// Visibility of the axis itself, separate from whether it has a title.
        /// </summary>
        [JsonProperty("isVisible")] public bool IsVisible { get; set; }

        /// <summary>Наличие подписи оси: пустой Title сам по себе не говорит, есть ли подпись.</summary>
        [JsonProperty("hasTitle")] public bool? HasTitle { get; set; }
    }

    /// <summary>
    /// A calculated field as name plus formula text, compared as written.
    /// </summary>
    public class CalculatedFieldInfo
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("formula")] public string Formula { get; set; }
    }

    /// <summary>
    /// Комментарий ячейки в новом формате (threaded comment) и в устаревшем (note).
    /// Это разные объекты Excel с разными коллекциями.
    /// </summary>
    public class CellCommentInfo
    {
        /// <summary>
        /// Cell address the comment or note is attached to.
        /// </summary>
        [JsonProperty("reference")] public string Reference { get; set; }

        /// <summary>"comment" - новый комментарий, "note" - устаревшая заметка.</summary>
        [JsonProperty("kind")] public string Kind { get; set; }

        /// <summary>
        /// For a threaded comment this holds the opening entry only. Later entries go to Replies.
        /// </summary>
        [JsonProperty("text")] public string Text { get; set; }

        /// <summary>Только для нового формата; у заметки автора в модели нет.</summary>
        [JsonProperty("author")] public string Author { get; set; }

        /// <summary>Только для нового формата.</summary>
        [JsonProperty("resolved")] public bool Resolved { get; set; }

        /// <summary>Ответы в цепочке - только у нового формата.</summary>
        [JsonProperty("replies")] public List<string> Replies { get; set; } = new List<string>();
    }

    /// <summary>
    /// Format values read for one requested range. A failure for the whole range goes to Error, and
    /// a failure for a single field goes to Errors, so both can be set at once.
    /// </summary>
    public class CellFormatInfo
    {
        /// <summary>
        /// The range as requested. CellCount tells how many cells it spans, because a single merged
        /// value can stand for many cells.
        /// </summary>
        [JsonProperty("address")] public string Address { get; set; }

        /// <summary>Число ячеек запрошенного диапазона.</summary>
        [JsonProperty("cellCount")] public long CellCount { get; set; }

        /// <summary>
        /// Set when the range could not be read at all. Values may then be empty.
        /// </summary>
        [JsonProperty("error")] public string Error { get; set; }
        /// <summary>
        /// Property name to value as text. The initial dictionary ignores key case, so "FontColor"
        /// and "fontcolor" hit the same entry.
        /// </summary>
        [JsonProperty("values")]
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Ошибки сбора отдельных полей; ключ - имя поля.</summary>
        [JsonProperty("errors")]
        public Dictionary<string, string> Errors { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Подробное состояние диаграммы на листе или на отдельном листе диаграммы.
    /// </summary>
    public class ChartDetailInfo
    {
        /// <summary>
        /// Name used to match a chart against the task. Charts on their own sheet are told apart by
        /// IsChartSheet.
        /// </summary>
        [JsonProperty("chartName")] public string ChartName { get; set; }
        [JsonProperty("isChartSheet")] public bool IsChartSheet { get; set; }
        /// <summary>
        /// Distinguishes the newer chart family from the classic chart object, whose properties are
        /// read differently.
        /// </summary>
        [JsonProperty("isChartEx")] public bool IsChartEx { get; set; }
        [JsonProperty("altText")] public string AltText { get; set; }
        [JsonProperty("altTitle")] public string AltTitle { get; set; }
        /// <summary>
        /// When true the chart is marked decorative, and empty alt text is then expected rather
        /// than missing.
        /// </summary>
        [JsonProperty("decorative")] public bool Decorative { get; set; }

        /// <summary>Стиль диаграммы.</summary>
        public int? StyleId { get; set; }

        /// <summary>Заголовок целиком: наличие и текст. Диаграмма без заголовка и
        ///  диаграмма с пустым заголовком различаются только булевым состоянием.</summary>
        [JsonProperty("hasTitle")] public bool HasTitle { get; set; }
        /// <summary>
        /// May be empty while HasTitle is true. Check HasTitle first.
        /// </summary>
        [JsonProperty("titleText")] public string TitleText { get; set; }

        /// <summary>Легенда: факт показа и позиция.</summary>
        [JsonProperty("hasLegend")] public bool HasLegend { get; set; }
        /// <summary>
        /// Meaningful only when HasLegend is true.
        /// </summary>
        [JsonProperty("legendPosition")] public string LegendPosition { get; set; }

        /// <summary>Таблица данных и отдельный флажок показа ключей легенды в ней.</summary>
        [JsonProperty("hasDataTable")] public bool HasDataTable { get; set; }
        /// <summary>
        /// Read separately from HasDataTable, so a chart can report legend keys only when it also
        /// has a data table.
        /// </summary>
        [JsonProperty("dataTableShowsLegendKeys")] public bool DataTableShowsLegendKeys { get; set; }

        /// <summary>Типы всех групп на диаграмме - в порядке обхода.</summary>
        [JsonProperty("plotTypes")] public List<string> PlotTypes { get; set; } = new List<string>();

        /// <summary>Все оси диаграммы, включая вторичные.</summary>
        [JsonProperty("axes")] public List<ChartAxisDetailInfo> Axes { get; set; } = new List<ChartAxisDetailInfo>();

        /// <summary>Подписи данных по каждому ряду.</summary>
        [JsonProperty("series")] public List<ChartSeriesDetailInfo> Series { get; set; } = new List<ChartSeriesDetailInfo>();
    }

    public class ChartAxisDetailInfo
    {
        /// <summary>
        /// Which axis this is. Together with Primary it separates, for example, the primary value
        /// axis from the secondary one.
        /// </summary>
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("primary")] public bool Primary { get; set; }
        [JsonProperty("position")] public string Position { get; set; }
        /// <summary>
        /// A deleted axis can still be listed, so treat Deleted=true as "not shown".
        /// </summary>
        [JsonProperty("deleted")] public bool Deleted { get; set; }

        /// <summary>Сетка отдельно главная и вспомогательная.</summary>
        [JsonProperty("majorGridlines")] public bool MajorGridlines { get; set; }
        /// <summary>
        /// Major and minor gridlines are independent, and either can be on without the other.
        /// </summary>
        [JsonProperty("minorGridlines")] public bool MinorGridlines { get; set; }

        /// <summary>Подпись оси: наличие и текст.</summary>
        [JsonProperty("hasTitle")] public bool HasTitle { get; set; }
        /// <summary>
        /// Meaningful only when HasTitle is true.
        /// </summary>
        [JsonProperty("titleText")] public string TitleText { get; set; }
    }

    public class ChartSeriesDetailInfo
    {
        /// <summary>
        /// Series as named in the chart, used to pair labels with the expected series.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// Never null after construction, so a series with no label data reports every flag as
        /// false.
        /// </summary>
        [JsonProperty("dataLabels")] public ChartDataLabelInfo DataLabels { get; set; } = new ChartDataLabelInfo();
    }

    /// <summary>
    /// Подписи данных одного ряда. Position - заданная позиция, DefaultPosition -
    /// позиция по умолчанию для этого типа диаграммы.
    /// </summary>
    public class ChartDataLabelInfo
    {
        /// <summary>
        /// The four Show* flags feed Shown. ShowLegendKey is deliberately left out of that test.
        /// </summary>
        [JsonProperty("showValue")] public bool ShowValue { get; set; }
        [JsonProperty("showCategoryName")] public bool ShowCategoryName { get; set; }
        [JsonProperty("showSeriesName")] public bool ShowSeriesName { get; set; }
        [JsonProperty("showPercent")] public bool ShowPercent { get; set; }
        [JsonProperty("showLegendKey")] public bool ShowLegendKey { get; set; }
        [JsonProperty("position")] public string Position { get; set; }
        /// <summary>
        /// Fallback used by EffectivePosition when Position is null. With Position null and
        /// DefaultPosition "OutsideEnd", the effective position is "OutsideEnd".
        /// </summary>
        [JsonProperty("defaultPosition")] public string DefaultPosition { get; set; }

        /// <summary>Заданная позиция, а при её отсутствии - позиция по умолчанию.</summary>
        [JsonIgnore]
        public string EffectivePosition => Position ?? DefaultPosition;

        /// <summary>Подпись показывается, если включена любая из четырёх форм;
        ///  ключ легенды не учитывается.</summary>
        [JsonIgnore]
        public bool Shown => ShowValue || ShowCategoryName || ShowSeriesName || ShowPercent;
    }

    /// <summary>
    /// Chart summary. Nullable flags mean the value could not be read, not that the feature is off.
    /// </summary>
    public class ChartInfo
    {
        [JsonProperty("chartType")] public string ChartType { get; set; }
        [JsonProperty("chartName")] public string ChartName { get; set; }

        /// <summary>Порядковый номер диаграммы.</summary>
        [JsonProperty("index")] public int Index { get; set; }

        /// <summary>True - диаграмма на собственном листе.</summary>
        [JsonProperty("isChartSheet")] public bool IsChartSheet { get; set; }

        /// <summary>Является ли диаграмма сводной.</summary>
        [JsonProperty("isPivotChart")] public bool? IsPivotChart { get; set; }

        /// <summary>Стиль диаграммы.</summary>
        [JsonProperty("chartStyle")] public int? ChartStyle { get; set; }

        /// <summary>Диапазон исходных данных.</summary>
        [JsonProperty("sourceDataRange")] public string SourceDataRange { get; set; }

        /// <summary>
        /// Nullable: null means "unknown", as opposed to false for "no title".
        /// </summary>
        [JsonProperty("hasTitle")] public bool? HasTitle { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        /// <summary>
        /// No default instance, so this may be null when series were not collected.
        /// </summary>
        [JsonProperty("series")] public List<SeriesInfo> Series { get; set; }
        [JsonProperty("primaryAxis")] public AxisInfo PrimaryAxis { get; set; }
        [JsonProperty("secondaryAxis")] public AxisInfo SecondaryAxis { get; set; }
        [JsonProperty("categoryAxis")] public AxisInfo CategoryAxis { get; set; }
        /// <summary>
        /// Placement of the chart as text. The corner cells below give the exact anchor.
        /// </summary>
        [JsonProperty("position")] public string Position { get; set; }

        /// <summary>Ячейки, на которые приходятся углы диаграммы.</summary>
        [JsonProperty("topLeftCell")] public string TopLeftCell { get; set; }
        /// <summary>
        /// Together with TopLeftCell this gives the block of cells the chart covers.
        /// </summary>
        [JsonProperty("bottomRightCell")] public string BottomRightCell { get; set; }
    }

    /// <summary>
    /// Правило условного форматирования одного диапазона.
    /// </summary>
    public class ConditionalFormatInfo
    {
        /// <summary>
        /// Rule type as text. Which of the other fields below are filled in depends on it.
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; }
        /// <summary>
        /// Range the check asked about, which is not necessarily the same as AppliesTo.
        /// </summary>
        [JsonProperty("range")] public string Range { get; set; }

        /// <summary>Диапазон применения правила.</summary>
        [JsonProperty("appliesTo")] public string AppliesTo { get; set; }

        /// <summary>Покрывает ли правило каждую ячейку целевого диапазона.</summary>
        [JsonProperty("coversTarget")] public bool? CoversTarget { get; set; }

        /// <summary>Первая ячейка диапазона применения.</summary>
        [JsonProperty("appliesToRow")] public int? AppliesToRow { get; set; }
        /// <summary>
        /// AppliesToRow and AppliesToColumn are the first cell of AppliesTo. Relative references in
        /// a rule formula resolve against this cell.
        /// </summary>
        [JsonProperty("appliesToColumn")] public int? AppliesToColumn { get; set; }

        /// <summary>Активная ячейка листа во время проверки.</summary>
        [JsonProperty("activeCellRow")] public int? ActiveCellRow { get; set; }
        /// <summary>
        /// Recorded next to the rule because a formula read through the application can come back
        /// relative to the active cell rather than the rule's first cell.
        /// </summary>
        [JsonProperty("activeCellColumn")] public int? ActiveCellColumn { get; set; }

        /// <summary>Активен ли лист во время проверки.</summary>
        [JsonProperty("sheetIsActive")] public bool? SheetIsActive { get; set; }

        /// <summary>
        /// True when the formula was taken from the file itself, which avoids shifts caused by the
        /// active cell. Null when the source is unknown.
        /// </summary>
        [JsonProperty("formulaFromFile")] public bool? FormulaFromFile { get; set; }

        /// <summary>Цвет шрифта и заливки формата правила.</summary>
        [JsonProperty("fontColor")] public string FontColor { get; set; }
        /// <summary>
        /// Colours are stored as text. Compare them in a single notation.
        /// </summary>
        [JsonProperty("fillColor")] public string FillColor { get; set; }

        /// <summary>Цвет гистограммы.</summary>
        [JsonProperty("dataBarColor")] public string DataBarColor { get; set; }

        /// <summary>
        /// Top/bottom rule size. Percent says whether it is a count or a percentage.
        /// </summary>
        [JsonProperty("rank")] public int? Rank { get; set; }

        /// <summary>
        /// Null for rule types that have no rank.
        /// </summary>
        [JsonProperty("percent")] public bool? Percent { get; set; }

        /// <summary>Оператор сравнения (например "GreaterThan" или "Between").</summary>
        [JsonProperty("operator")] public string Operator { get; set; }
        /// <summary>
        /// Typed object because a bound can be a number, text or a formula. After a JSON round trip
        /// it comes back as whatever Newtonsoft produced.
        /// </summary>
        [JsonProperty("value1")] public object Value1 { get; set; }
        /// <summary>
        /// Used only by two-bound operators such as "Between". Otherwise null.
        /// </summary>
        [JsonProperty("value2")] public object Value2 { get; set; }

        /// <summary>Текстовое условие (содержит/начинается/заканчивается/не содержит)
        ///  и его аргумент.</summary>
        [JsonProperty("text")] public string Text { get; set; }
        /// <summary>
        /// Which text test applies. Text holds its argument.
        /// </summary>
        [JsonProperty("textOperator")] public string TextOperator { get; set; }

        /// <summary>Шкала цветов: число критериев и их цвета в порядке следования.</summary>
        [JsonProperty("colorScaleCriteriaCount")] public int? ColorScaleCriteriaCount { get; set; }
        /// <summary>
        /// Order matches the criteria order. ColorScaleCriteriaCount tells whether two or three
        /// entries are expected.
        /// </summary>
        [JsonProperty("colorScaleColors")] public List<string> ColorScaleColors { get; set; }

        /// <summary>Выше/ниже среднего.</summary>
        [JsonProperty("aboveBelow")] public string AboveBelow { get; set; }

        /// <summary>Набор значков: вид набора и условия его порога.</summary>
        [JsonProperty("iconSetType")] public string IconSetType { get; set; }
        /// <summary>
        /// One entry per icon threshold. Null for rules that are not icon sets.
        /// </summary>
        [JsonProperty("iconCriteria")] public List<IconCriterionInfo> IconCriteria { get; set; }

        [JsonProperty("address")] public string Address { get; set; }
        [JsonProperty("formula")] public string Formula { get; set; }
        /// <summary>Several entries may cover the same range.</summary>
        [JsonProperty("rules")] public List<ConditionalFormatRuleInfo> Rules { get; set; }
    }

    /// <summary>
    /// Манифест пакета контента с экзаменами.
    /// </summary>
    public class ContentPackManifest
    {
        [JsonProperty("packId")] public string PackId { get; set; }
        [JsonProperty("packName")] public string PackName { get; set; }
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("author")] public string Author { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("certificationCode")] public string CertificationCode { get; set; }
        [JsonProperty("examIds")] public List<string> ExamIds { get; set; }
        /// <summary>
        /// CreatedAt and UpdatedAt are plain DateTime, so the time zone depends on how the JSON was
        /// written.
        /// </summary>
        [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
        [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Data block found on a sheet. Row and column numbers are sheet positions.
    /// </summary>
    public class DataRegionInfo
    {
        [JsonProperty("worksheet")] public string Worksheet { get; set; }
        [JsonProperty("tableName")] public string TableName { get; set; }
        /// <summary>
        /// When false, HeaderRow and Headers do not come from a detected header.
        /// </summary>
        [JsonProperty("headerDetected")] public bool HeaderDetected { get; set; }
        [JsonProperty("headerRow")] public int HeaderRow { get; set; }
        /// <summary>
        /// Normally HeaderRow + 1 when a header was found. With a header on row 1, data starts on
        /// row 2.
        /// </summary>
        [JsonProperty("firstDataRow")] public int FirstDataRow { get; set; }
        [JsonProperty("lastRow")] public int LastRow { get; set; }
        [JsonProperty("firstColumn")] public int FirstColumn { get; set; }
        [JsonProperty("lastColumn")] public int LastColumn { get; set; }
        [JsonProperty("headers")] public List<string> Headers { get; set; }
        /// <summary>
        /// Data rows only. FullAddress also includes the header and anything else in the used
        /// range.
        /// </summary>
        [JsonProperty("dataAddress")] public string DataAddress { get; set; }

        /// <summary>Весь занятый диапазон листа.</summary>
        [JsonProperty("fullAddress")] public string FullAddress { get; set; }
    }

    public class DataValidationInfo
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("operator")] public string Operator { get; set; }

        /// <summary>
        /// Typed object because a criterion can be a number, a date, a list source or a formula.
        /// </summary>
        [JsonProperty("formula1")] public object Formula1 { get; set; }
        /// <summary>
        /// Used only by two-bound operators. Otherwise null.
        /// </summary>
        [JsonProperty("formula2")] public object Formula2 { get; set; }

        [JsonProperty("inputTitle")] public string InputTitle { get; set; }
        [JsonProperty("inputMessage")] public string InputMessage { get; set; }
        [JsonProperty("errorTitle")] public string ErrorTitle { get; set; }
        [JsonProperty("errorMessage")] public string ErrorMessage { get; set; }
        /// <summary>
        /// Stop, warning or information. It decides whether invalid input can still be entered.
        /// </summary>
        [JsonProperty("errorStyle")] public string ErrorStyle { get; set; }

        /// <summary>Пропуск пустых ячеек и раскрывающийся список в ячейке - два независимых флага.</summary>
        [JsonProperty("ignoreBlank")] public bool? IgnoreBlank { get; set; }
        /// <summary>
        /// Null means the flag was not read, not that it is off.
        /// </summary>
        [JsonProperty("inCellDropdown")] public bool? InCellDropdown { get; set; }

        [JsonProperty("allowBlank")] public bool AllowBlank { get; set; }
        [JsonProperty("showInputMessage")] public bool ShowInputMessage { get; set; }
        [JsonProperty("showErrorAlert")] public bool ShowErrorAlert { get; set; }
    }

    /// <summary>
    /// Балл по одному домену.
    /// </summary>
    public class DomainScore
    {
        /// <summary>
        /// The enum value, which decides the certification through DomainCatalog.Certification.
        /// </summary>
        [JsonProperty("domain")] public Enums.Domain Domain { get; set; }
        [JsonProperty("domainName")] public string DomainName { get; set; }
        [JsonProperty("pointsEarned")] public int PointsEarned { get; set; }
        [JsonProperty("pointsPossible")] public int PointsPossible { get; set; }
        /// <summary>
        /// Expected to be PointsEarned / PointsPossible × 100. For example, 6 of 8 gives 75. Watch
        /// for zero PointsPossible when computing it.
        /// </summary>
        [JsonProperty("percentage")] public double Percentage { get; set; }
    }

    /// <summary>
    /// Планки погрешностей одного ряда диаграммы.
    /// </summary>
    public class ErrorBarInfo
    {
        [JsonProperty("chartName")] public string ChartName { get; set; }

        /// <summary>
        /// Position of the series within its chart. SeriesName may repeat, so use the index to tell
        /// series apart.
        /// </summary>
        [JsonProperty("seriesIndex")] public int SeriesIndex { get; set; }

        [JsonProperty("seriesName")] public string SeriesName { get; set; }

        /// <summary>
        /// Direction, bar type and value type are kept as raw strings from the chart.
        /// </summary>
        [JsonProperty("direction")] public string Direction { get; set; }

        [JsonProperty("barType")] public string BarType { get; set; }

        [JsonProperty("valueType")] public string ValueType { get; set; }
    }

    /// <summary>
    /// Exam settings. The domain weights are keyed by the enum and their expected sum is not
    /// enforced here.
    /// </summary>
    public class ExamDefinition
    {
        [JsonProperty("examId")] public string ExamId { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("certificationCode")] public string CertificationCode { get; set; }
        [JsonProperty("product")] public string Product { get; set; }
        [JsonProperty("defaultMode")] public Enums.ExamMode DefaultMode { get; set; }
        /// <summary>
        /// Time limit in seconds. ExamSession.TimeRemaining counts down from it.
        /// </summary>
        [JsonProperty("timeLimitSeconds")] public int TimeLimitSeconds { get; set; }
        /// <summary>
        /// Same scale as MaxScore and ExamResult.Score.
        /// </summary>
        [JsonProperty("passingScore")] public int PassingScore { get; set; }
        [JsonProperty("maxScore")] public int MaxScore { get; set; }
        [JsonProperty("projectIds")] public List<string> ProjectIds { get; set; }
        [JsonProperty("domainWeights")]
        public Dictionary<Enums.Domain, double> DomainWeights { get; set; }
    }

    /// <summary>
    /// Result of one attempt, tied to its session by AttemptId.
    /// </summary>
    public class ExamResult
    {
        [JsonProperty("attemptId")] public string AttemptId { get; set; }
        [JsonProperty("examId")] public string ExamId { get; set; }
        [JsonProperty("mode")] public Enums.ExamMode Mode { get; set; }
        [JsonProperty("score")] public int Score { get; set; }
        /// <summary>
        /// Stored rather than recomputed, so it reflects the passing score in force when the
        /// attempt was graded.
        /// </summary>
        [JsonProperty("passed")] public bool Passed { get; set; }
        [JsonProperty("domainScores")]
        public Dictionary<Enums.Domain, DomainScore> DomainScores { get; set; }
        [JsonProperty("projectResults")] public List<ProjectResult> ProjectResults { get; set; }
        /// <summary>
        /// TimeSpan is written by Newtonsoft as text such as "01:02:03", not as seconds.
        /// </summary>
        [JsonProperty("timeSpent")] public TimeSpan TimeSpent { get; set; }
        [JsonProperty("startedAt")] public DateTime StartedAt { get; set; }
        [JsonProperty("finishedAt")] public DateTime FinishedAt { get; set; }
    }

    public class ExamSession
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
        [JsonProperty("attemptId")] public string AttemptId { get; set; }
        [JsonProperty("examId")] public string ExamId { get; set; }
        [JsonProperty("mode")] public Enums.ExamMode Mode { get; set; }
        /// <summary>
        /// Zero-based position into ProjectSessions. CurrentTaskIndex is the position within that
        /// project.
        /// </summary>
        [JsonProperty("currentProjectIndex")] public int CurrentProjectIndex { get; set; }
        [JsonProperty("currentTaskIndex")] public int CurrentTaskIndex { get; set; }
        /// <summary>
        /// Kept with the session so a resumed attempt continues the countdown rather than
        /// restarting it.
        /// </summary>
        [JsonProperty("timeRemaining")] public TimeSpan TimeRemaining { get; set; }
        [JsonProperty("projectSessions")] public List<ProjectSession> ProjectSessions { get; set; }
        [JsonProperty("startedAt")] public DateTime StartedAt { get; set; }
    }

    /// <summary>
    /// Экспортированный файл и его фактическое содержимое.
    /// </summary>
    public class ExportedFileInfo
    {
        /// <summary>
        /// FileName is searched in Folder. Exists=false means nothing was found under that name.
        /// </summary>
        [JsonProperty("fileName")] public string FileName { get; set; }

        /// <summary>Каталог, где найден файл.</summary>
        [JsonProperty("folder")] public string Folder { get; set; }
        [JsonProperty("exists")] public bool Exists { get; set; }
        /// <summary>
        /// Size in bytes. Meaningful only when Exists is true.
        /// </summary>
        [JsonProperty("length")] public long Length { get; set; }
        /// <summary>
        /// Null when the file is missing or its time could not be read.
        /// </summary>
        [JsonProperty("lastWriteUtc")] public DateTime? LastWriteUtc { get; set; }

        /// <summary>Формат, определённый по содержимому файла, а не по расширению.</summary>
        [JsonProperty("detectedFormat")] public string DetectedFormat { get; set; }

        /// <summary>Текст экспортированного файла.</summary>
        [JsonProperty("text")] public string Text { get; set; }

        /// <summary>Причина, по которой файл не удалось прочитать.</summary>
        [JsonProperty("error")] public string Error { get; set; }
    }
}
