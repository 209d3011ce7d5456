using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates the built-in chart type(s) of the chart(s) on a worksheet. For a plain chart the rule
    /// names one type. For a combo chart it can also list series types in <c>seriesChartTypes</c>.
    /// Each listed type must be present among the types of the chart's series.
    ///
    /// A combo expectation is met only by a combo chart or by a chart whose series use at least two
    /// types. Any other expectation is met only by a chart of exactly that type.
    /// </summary>
    public class ChartTypeMatchesValidator : ChartValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ChartTypeMatches;
        protected override string AcceptedKeys => "chartType, seriesChartTypes, isPivotChart";

        protected override bool HasCheckableExpectation(ValidatorRule rule)
        {
            // Any one of the three keys is enough to make the rule checkable. With only
            // seriesChartTypes or isPivotChart given, the chart type itself is not checked.
            return !string.IsNullOrWhiteSpace(ExpectedType(rule))
                || HasAdditional(rule.Expected, "seriesChartTypes")
                || GetAdditionalNullableBool(rule.Expected, "isPivotChart") != null;
        }

        protected override TaskResult ValidateRule(ValidatorRule rule)
        {
            var expected = ExpectedType(rule);
            // Names are validated once before any workbook read, so a typo in the rule shows up as
            // a misconfiguration rather than as a failure on every chart.
            if (!string.IsNullOrWhiteSpace(expected) && !ChartTypeNames.IsKnown(expected))
                return Misconfigured(rule, $"unknown chart type '{expected}'.", "Expected a valid XlChartType name.");

            var expectedSeries = GetAdditionalStringList(rule.Expected, "seriesChartTypes");
            if (expectedSeries != null)
            {
                var unknown = expectedSeries.FirstOrDefault(t => !ChartTypeNames.IsKnown(t));
                if (unknown != null)
                    return Misconfigured(rule, $"unknown series chart type '{unknown}'.", "Expected valid XlChartType names.");
            }

            return null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            var expected = ExpectedType(rule);
            return "Expected chart type: " + (string.IsNullOrWhiteSpace(expected) ? "(any)" : ChartTypeNames.Normalize(expected));
        }

        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            var expected = ExpectedType(rule);
            if (!string.IsNullOrWhiteSpace(expected))
            {
                var norm = ChartTypeNames.Normalize(expected);
                if (ChartTypeNames.IsCombo(norm))
                {
                    var actualSeriesTypes = DistinctSeriesTypes(chart);
                    // A chart counts as a combo either when its own type normalizes to xlCombo or
                    // when its series show two or more distinct normalized types. For example,
                    // series typed "51" and "xlLine" give two types and pass, while two series
                    // both typed "xlColumnClustered" give one type and fail.
                    bool ok = ChartTypeNames.IsCombo(chart.ChartType) || actualSeriesTypes.Count >= 2;
                    check.Add(ok,
                        $"chart type '{chart.ChartType}' with series types [{string.Join(", ", actualSeriesTypes)}] (expected a combo chart).");
                }
                else
                {
                    // A specific kind only counts on the chart object itself. A composite (Combo) chart
                    // matches only the combo expectation above, never a kind it merely contains.
                    check.Add(ChartTypeNames.AreEqual(chart.ChartType, norm),
                        $"chart type '{chart.ChartType ?? "(unreadable)"}' (expected '{norm}').");
                }
            }

            var expectedSeriesTypes = GetAdditionalStringList(rule.Expected, "seriesChartTypes");
            if (expectedSeriesTypes != null)
            {
                // Series types are compared without de-duplication, so each listed expected type
                // adds one check. A type listed twice in the rule is counted twice.
                var actual = (chart.Series ?? new List<SeriesInfo>())
                    .Select(s => s.ChartType)
                    .Where(t => t != null)
                    .ToList();

                foreach (var et in expectedSeriesTypes)
                {
                    // Comparison goes through Normalize, so an expected "Line" matches a series
                    // reported as "4" or "xlLine".
                    bool present = actual.Any(at => ChartTypeNames.AreEqual(at, et));
                    check.Add(present, $"series chart type '{ChartTypeNames.Normalize(et)}' {(present ? "present." : $"not found among [{string.Join(", ", actual)}].")}");
                }
            }

            var expectedPivot = GetAdditionalNullableBool(rule.Expected, "isPivotChart");
            if (expectedPivot != null)
            {
                // When the pivot state cannot be read, this adds one failing check and returns, so
                // any check added after this block would be skipped for such a chart.
                if (chart.IsPivotChart == null) { check.Add(false, "could not determine whether the chart is a PivotChart."); return; }
                check.Add(chart.IsPivotChart == expectedPivot,
                    $"chart {(chart.IsPivotChart.Value ? "is" : "is not")} a PivotChart (expected {(expectedPivot.Value ? "PivotChart" : "regular chart")}).");
            }
        }

        private static string ExpectedType(ValidatorRule rule) => rule.Expected?.ChartType;

        private static List<string> DistinctSeriesTypes(ChartInfo chart)
        {
            // Series with a null or empty type are skipped, so an unreadable series cannot add a
            // distinct type and turn a plain chart into a combo.
            if (chart.Series == null) return new List<string>();
            return chart.Series
                .Where(s => !string.IsNullOrEmpty(s.ChartType))
                .Select(s => ChartTypeNames.Normalize(s.ChartType))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Maps chart-type names to XlChartType numeric constants and back. The constants are hard-coded.
    /// </summary>
    public static class ChartTypeNames
    {
        // XlChartType enum values — from Microsoft's Excel constants.
        // https://learn.microsoft.com/en-us/office/vba/api/excel.xlcharttype
        private static readonly Dictionary<int, string> ByValue = new Dictionary<int, string>
        {
            { -4169, "xlXYScatter" },
            { -4151, "xlRadar" },
            { -4120, "xlDoughnut" },
            { -4111, "xlCombo" },
            { -4102, "xl3DPie" },
            { -4101, "xl3DLine" },
            { -4100, "xl3DColumn" },
            { -4098, "xl3DArea" },
            { 1,   "xlArea" },
            { 4,   "xlLine" },
            { 5,   "xlPie" },
            { 15,  "xlBubble" },
            { 51,  "xlColumnClustered" },
            { 52,  "xlColumnStacked" },
            { 53,  "xlColumnStacked100" },
            { 54,  "xl3DColumnClustered" },
            { 55,  "xl3DColumnStacked" },
            { 56,  "xl3DColumnStacked100" },
            { 57,  "xlBarClustered" },
            { 58,  "xlBarStacked" },
            { 59,  "xlBarStacked100" },
            { 60,  "xl3DBarClustered" },
            { 61,  "xl3DBarStacked" },
            { 62,  "xl3DBarStacked100" },
            { 63,  "xlLineStacked" },
            { 64,  "xlLineStacked100" },
            { 65,  "xlLineMarkers" },
            { 66,  "xlLineMarkersStacked" },
            { 67,  "xlLineMarkersStacked100" },
            { 68,  "xlPieOfPie" },
            { 69,  "xlPieExploded" },
            { 70,  "xl3DPieExploded" },
            { 71,  "xlBarOfPie" },
            { 72,  "xlXYScatterSmooth" },
            { 73,  "xlXYScatterSmoothNoMarkers" },
            { 74,  "xlXYScatterLines" },
            { 75,  "xlXYScatterLinesNoMarkers" },
            { 76,  "xlAreaStacked" },
            { 77,  "xlAreaStacked100" },
            { 78,  "xl3DAreaStacked" },
            { 79,  "xl3DAreaStacked100" },
            { 80,  "xlDoughnutExploded" },
            { 81,  "xlRadarMarkers" },
            { 82,  "xlRadarFilled" },
            { 83,  "xlSurface" },
            { 84,  "xlSurfaceWireframe" },
            { 85,  "xlSurfaceTopView" },
            { 86,  "xlSurfaceTopViewWireframe" },
            { 87,  "xlBubble3DEffect" },
            { 88,  "xlStockHLC" },
            { 89,  "xlStockOHLC" },
            { 90,  "xlStockVHLC" },
            { 91,  "xlStockVOHLC" },
            { 92,  "xlCylinderColClustered" },
            { 93,  "xlCylinderColStacked" },
            { 94,  "xlCylinderColStacked100" },
            { 95,  "xlCylinderBarClustered" },
            { 96,  "xlCylinderBarStacked" },
            { 97,  "xlCylinderBarStacked100" },
            { 98,  "xlCylinderCol" },
            { 99,  "xlConeColClustered" },
            { 100, "xlConeColStacked" },
            { 101, "xlConeColStacked100" },
            { 102, "xlConeBarClustered" },
            { 103, "xlConeBarStacked" },
            { 104, "xlConeBarStacked100" },
            { 105, "xlConeCol" },
            { 106, "xlPyramidColClustered" },
            { 107, "xlPyramidColStacked" },
            { 108, "xlPyramidColStacked100" },
            { 109, "xlPyramidBarClustered" },
            { 110, "xlPyramidBarStacked" },
            { 111, "xlPyramidBarStacked100" },
            { 112, "xlPyramidCol" },
            { 117, "xlTreemap" },
            { 118, "xlHistogram" },
            { 119, "xlWaterfall" },
            { 120, "xlSunburst" },
            { 121, "xlBoxwhisker" },
            { 122, "xlPareto" },
            { 123, "xlFunnel" },
            { 140, "xlRegionMap" },
        };

        private static readonly Dictionary<string, int> ByName = BuildByName();

        // Human-friendly aliases some authoring tools produce
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Combination",  "xlCombo" },
            { "ComboChart",   "xlCombo" },
            { "BoxAndWhisker","xlBoxwhisker" },
            { "Scatter",      "xlXYScatter" },
            { "Map",          "xlRegionMap" },
            { "FilledMap",    "xlRegionMap" },
        };

        private static Dictionary<string, int> BuildByName()
        {
            var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The indexer assignment means a duplicate name in ByValue would keep the last value
            // instead of throwing. Lookups here ignore case.
            foreach (var kvp in ByValue)
                m[kvp.Value] = kvp.Key;
            return m;
        }

        public static string FromInt(int chartType)
        {
            return ByValue.TryGetValue(chartType, out var name) ? name : $"Unknown({chartType.ToString(CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Normalize any input form ("51", "xlColumnClustered", "ColumnClustered", an alias such as "Scatter")
        /// to the canonical xl-form name. Returns null for a blank input and the trimmed input if no mapping found.
        /// </summary>
        public static string Normalize(string chartType)
        {
            if (string.IsNullOrWhiteSpace(chartType)) return null;
            var t = chartType.Trim();

            // A numeric string is treated as a raw XlChartType value. An unmapped number becomes
            // "Unknown(n)", which IsKnown then rejects because it is not in ByName.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                return FromInt(i);

            // Exact match on canonical name (e.g. "xlColumnClustered")
            if (ByName.TryGetValue(t, out var canonical))
                return ByValue[canonical];

            // Try adding/removing the xl prefix variations
            var withoutPrefix = t.StartsWith("xl", StringComparison.OrdinalIgnoreCase) ? t.Substring(2) : t;
            if (ByName.TryGetValue("xl" + withoutPrefix, out var prefixedValue))
                return ByValue[prefixedValue];

            // Try alias table
            if (Aliases.TryGetValue(withoutPrefix, out var aliased))
                return aliased;

            // An unknown name is returned trimmed but otherwise unchanged. IsKnown treats it as
            // unknown because it is not a key in ByName.
            return t; // unknown — return as-is
        }

        public static bool IsKnown(string chartType)
        {
            var normalized = Normalize(chartType);
            return normalized != null && ByName.ContainsKey(normalized);
        }

        public static bool AreEqual(string actual, string expected)
        {
            var a = Normalize(actual);
            var b = Normalize(expected);
            // Blank input on either side counts as unequal, so a chart whose type could not be
            // read never matches any expectation.
            if (a == null || b == null) return false;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCombo(string chartType)
        {
            return string.Equals(Normalize(chartType), "xlCombo", StringComparison.OrdinalIgnoreCase);
        }
    }

    // ---------------------------------------------------------------
    // Shared infrastructure for chart rules
    // ---------------------------------------------------------------

    /// <summary>
    /// Accumulates pass/total over a rule's expected checks and a human-readable evidence line, so a
    /// chart rule scores the proportion of its checks that pass (and a chart that fails one check out
    /// of many is reported honestly as such) rather than all-or-nothing.
    /// </summary>
    public sealed class CheckTally
    {
        public int Passed { get; private set; }
        public int Total { get; private set; }
        /// <summary>
        /// With zero checks, AllPassed is false, so a rule that added nothing cannot pass.
        /// </summary>
        public bool AllPassed => Total > 0 && Passed == Total;
        public List<string> Notes { get; } = new List<string>();

        public void Add(bool ok, string note)
        {
            // Every Add raises Total, so the score is Passed out of the number of checks that
            // applied to this chart.
            Total++;
            if (ok) Passed++;
            Notes.Add((ok ? "OK: " : "MISMATCH: ") + note);
        }

        public string Evidence => string.Join(" ", Notes);
    }

    /// <summary>
    /// Per-evaluation workbook reads shared by the chart rules. Error bars and chart details are
    /// loaded lazily, once, and degrade to null when unavailable.
    /// </summary>
    public sealed class ChartContext
    {
        private readonly IExcelBridge _excel;
        private readonly string _worksheet;
        private bool _errorBarsLoaded;
        private List<ErrorBarInfo> _errorBars;
        private bool _detailsLoaded;
        private List<ChartDetailInfo> _details;
        private string _detailsError;

        public ChartContext(IExcelBridge excel, string worksheet)
        {
            _excel = excel;
            _worksheet = worksheet;
        }

        public List<ErrorBarInfo> ErrorBars
        {
            get
            {
                if (!_errorBarsLoaded)
                {
                    // The loaded flag is set before the read so that a throwing or null read is
                    // not retried within this evaluation. Later callers get the cached null.
                    _errorBarsLoaded = true;
                    try { _errorBars = _excel.GetChartErrorBars(_worksheet); }
                    catch { _errorBars = null; }
                }
                return _errorBars;
            }
        }

        public List<ChartDetailInfo> ChartDetails
        {
            get
            {
                if (!_detailsLoaded)
                {
                    // The flag is set first, for the same reason as for error bars: the result,
                    // including a failure, is cached for the whole evaluation.
                    _detailsLoaded = true;
                    try
                    {
                        _details = _excel.GetChartDetails(_worksheet);
                        // A null result without an exception still records a reason, so
                        // DetailsError is non-null whenever ChartDetails is null.
                        if (_details == null) _detailsError = "no saved copy of the workbook could be read";
                    }
                    catch (Exception ex) { _details = null; _detailsError = ex.Message; }
                }
                return _details;
            }
        }

        /// <summary>Why <see cref="ChartDetails"/> is unavailable, or null when it read fine.</summary>
        public string DetailsError => ChartDetails != null ? null : _detailsError;

        /// <summary>The detail view of the given chart, matched by chart name.</summary>
        public ChartDetailInfo DetailFor(ChartInfo chart)
        {
            var details = ChartDetails;
            if (details == null || chart == null) return null;

            var match = details.FirstOrDefault(d =>
                string.Equals(d.ChartName?.Trim(), chart.ChartName?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;

            // For a chartsheet, fall back to the sheet's single chart only when there is just the one.
            return chart.IsChartSheet && details.Count == 1 ? details[0] : null;
        }
    }

    /// <summary>
    /// Base for the chart-query rules. Charts live in chartsheets and embedded chart objects, so all
    /// chart validators gather the worksheet's charts at once (optionally narrowed to one chart name),
    /// then express their expectation as a graded set of checks against a single chart - falling back
    /// to the best-scoring chart when no one chart satisfies everything.
    /// </summary>
    public abstract class ChartValidatorBase : ValidatorBase
    {
        /// <summary>Key list shown by the "no checkable expectation" note.</summary>
        protected abstract string AcceptedKeys { get; }

        /// <summary>Whether the rule declares at least one checkable expectation.</summary>
        protected abstract bool HasCheckableExpectation(ValidatorRule rule);

        /// <summary>
        /// Evaluate one chart, adding a <see cref="CheckTally"/> entry per expectation that
        /// <em>applies</em> (i.e. is declared/checkable). The base picks the passing chart, or the one
        /// matching the most checks when none passes fully.
        /// </summary>
        protected abstract void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context);

        /// <summary>The "Expected ..." description used in no-match result text.</summary>
        protected abstract string DescribeExpected(ValidatorRule rule);

        /// <summary>Optional extra pre-checks; return a non-null result to short-circuit.</summary>
        protected virtual TaskResult ValidateRule(ValidatorRule rule) => null;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // A null Expected is caught here, before HasCheckableExpectation or any override reads
            // its fields.
            if (rule.Expected == null || !HasCheckableExpectation(rule))
                return NoCheckableExpectation(rule, AcceptedKeys);

            var rulePre = ValidateRule(rule);
            if (rulePre != null) return rulePre;

            var worksheet = rule.Target?.Worksheet;
            var expectedDesc = DescribeExpected(rule);
            if (string.IsNullOrWhiteSpace(worksheet))
                return Misconfigured(rule, "no target worksheet specified.", expectedDesc);

            List<ChartInfo> charts;
            try { charts = excel.GetAllChartInfo(worksheet); }
            catch (Exception ex) { return CouldNotRead(rule, $"the charts on '{worksheet}' ({ex.Message})", expectedDesc); }
            // A null list means the sheet could not be read. An empty list means the sheet was
            // read and has no charts, and that case is handled as a Fail further on.
            if (charts == null) return CouldNotRead(rule, $"the charts on '{worksheet}' (sheet missing or unreadable)", expectedDesc);

            // Optionally narrow to a chart by name.
            var chartName = rule.Target?.ChartName;
            if (!string.IsNullOrWhiteSpace(chartName))
            {
                // Names are trimmed and compared ignoring case on both sides, matching DetailFor
                // and FindSeries.
                var named = charts.Where(c => string.Equals(c.ChartName?.Trim(), chartName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                if (named.Count == 0)
                {
                    var found = charts.Count == 0 ? "none" : string.Join(", ", charts.Select(c => $"'{c.ChartName}'"));
                    return Fail(rule, $"Chart '{chartName}' not found on '{worksheet}'. Charts present: {found}.", expectedDesc);
                }
                charts = named;
            }

            if (charts.Count == 0) return Fail(rule, $"No charts found on worksheet '{worksheet}'.", expectedDesc);

            // A rule checking some other aspect of a chart may also name a chart type; then only charts
            // of that type are scored, as long as there is at least one.
            if (Type != ValidatorType.ChartTypeMatches)
            {
                // The typed ChartType field takes precedence, and the additional "chartType" key
                // is read only when that field is blank.
                var onType = !string.IsNullOrWhiteSpace(rule.Expected.ChartType) ? rule.Expected.ChartType : GetAdditionalString(rule.Expected, "chartType");
                if (!string.IsNullOrWhiteSpace(onType))
                {
                    if (!ChartTypeNames.IsKnown(onType))
                        return Misconfigured(rule, $"unknown chart type '{onType}' in 'chartType'.", expectedDesc);

                    var comboExpected = ChartTypeNames.IsCombo(onType);
                    // This applies the same combo test as ChartTypeMatchesValidator, so that a
                    // combo filter here selects the charts that validator would accept.
                    var narrowed = charts
                        .Where(c => comboExpected
                            ? ChartTypeNames.IsCombo(c.ChartType)
                              || (c.Series ?? new List<SeriesInfo>())
                                  .Select(s => ChartTypeNames.Normalize(s.ChartType))
                                  .Where(t => t != null)
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .Count() >= 2
                            : ChartTypeNames.AreEqual(c.ChartType, onType))
                        .ToList();
                    // Narrowing is a preference, not a filter. When no chart matches the named
                    // type, every chart stays in play and is scored on the rule's own checks.
                    if (narrowed.Count > 0) charts = narrowed;
                }
            }

            var context = new ChartContext(excel, worksheet);
            ChartInfo bestChart = null;
            CheckTally bestCheck = null;

            foreach (var chart in charts)
            {
                var check = new CheckTally();
                EvaluateChart(rule, chart, check, context);
                // The first chart to pass every check returns at once, so later charts are never
                // evaluated. AllPassed is false when no checks were added, so a chart with zero
                // checks can never pass here.
                if (check.AllPassed)
                    return Pass(rule, $"Chart '{chart.ChartName}' ({chart.ChartType}) on '{worksheet}' satisfies all {check.Total} check(s). {check.Evidence}".Trim());

                // The comparison is strict (greater than), so on a tie in Passed the earlier chart
                // is kept. The comparison looks only at Passed, not the ratio, so a chart that
                // gave fewer checks can lose to one that passed more out of a larger Total.
                if (bestCheck == null || check.Passed > bestCheck.Passed)
                {
                    bestChart = chart;
                    bestCheck = check;
                }
            }

            // The loop above has returned unless charts is non-empty and none passed, so bestChart
            // and bestCheck are set by this point.
            var prefix = charts.Count > 1 ? $"None of the {charts.Count} charts on '{worksheet}' satisfies all checks; closest is " : "Chart ";
            var detail = prefix + $"'{bestChart.ChartName}' ({bestChart.ChartType}): " + bestCheck.Evidence;
            return Score(rule, bestCheck.Passed, bestCheck.Total, detail, expectedDesc);
        }

        // ---------------------------------------------------------------
        // Member lookup and naming shared by the chart rules
        // ---------------------------------------------------------------

        /// <summary>The chart's series with that name (case-insensitive), or null.</summary>
        protected static SeriesInfo FindSeries(ChartInfo chart, string name)
        {
            if (chart?.Series == null || string.IsNullOrWhiteSpace(name)) return null;
            return chart.Series.FirstOrDefault(s => string.Equals(s.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A readable list of the chart's series names, for not-found results.</summary>
        protected static string SeriesNames(ChartInfo chart)
        {
            if (chart?.Series == null || chart.Series.Count == 0) return "(no series)";
            return "[" + string.Join(", ", chart.Series.Select(s => s.Name ?? "(unreadable)")) + "]";
        }

        /// <summary>
        /// Which plotted axis a member uses, as the value group Excel reports (1 = primary, 2 =
        /// secondary), from a friendly spelling or the raw number. Null when the expectation gives
        /// no readable axis.
        /// </summary>
        protected static int? ParseAxisGroup(string axis)
        {
            if (string.IsNullOrWhiteSpace(axis)) return null;
            var t = axis.Trim();
            // Only the exact trimmed spellings are accepted. Anything else, such as "3", yields
            // null.
            if (t.Equals("Primary", StringComparison.OrdinalIgnoreCase) || t == "1") return 1;
            if (t.Equals("Secondary", StringComparison.OrdinalIgnoreCase) || t == "2") return 2;
            return null;
        }

        // ---------------------------------------------------------------
        // Title checking shared by the chart rules
        // ---------------------------------------------------------------

        /// <summary>Case-insensitive equality of two chart texts, with runs of spaces, tabs and line breaks collapsed.</summary>
        protected static bool TextEquals(string actual, string expected)
        {
            if (actual == null || expected == null) return false;
            return string.Equals(CollapseWhitespace(actual), CollapseWhitespace(expected), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs of spaces, tabs, carriage returns and line feeds collapse to one space, and leading
        /// and trailing whitespace is dropped. For example, "Sales\r\n 2024" equals "sales 2024".
        /// </summary>
        private static string CollapseWhitespace(string s)
            => string.Join(" ", s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Check the declared chart title, when the rule declares one. A chart with no title fails,
        /// as does one whose title could not be read.
        /// </summary>
        protected void CheckChartTitle(ValidatorRule rule, ChartInfo chart, CheckTally check)
        {
            var expectedTitle = GetAdditionalString(rule.Expected, "chartTitle");
            if (string.IsNullOrWhiteSpace(expectedTitle)) return;

            // A title whose presence is unknown fails here with its own note, separate from a
            // chart that has no title.
            if (chart.HasTitle == null)
            {
                check.Add(false, $"chart title could not be read (expected '{expectedTitle}').");
                return;
            }
            // HasTitle is compared with "== true" because it is nullable. A chart with no title
            // fails even when its Title text would match.
            var titleOk = chart.HasTitle == true && TextEquals(chart.Title, expectedTitle);
            check.Add(titleOk, chart.HasTitle == true
                ? $"chart title '{chart.Title}' (expected '{expectedTitle}')."
                : $"chart has no title (expected '{expectedTitle}').");
        }
    }
}
