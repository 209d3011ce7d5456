/*
 * Checks a chart's series against a rule's expected values in two stages. ValidateRule inspects
 * only the rule: it rejects an unknown error bar or trendline type, a non-array 'series', and any
 * series values or categories that are not a parseable range or that lack a name, returning the
 * first Misconfigured result or null. EvaluateChart then runs each section whose key is present
 * against the chart's series list, adding one pass/fail entry per comparison to the CheckTally.
 * Error bar presence is read from the series, while the error bar value type comes from the saved
 * workbook's chart parts in ChartContext, matched by chart name. MapErrorBarType and
 * NormalizeTrendlineType serve both stages, so a spelling accepted at configuration time is also
 * the one compared later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks the chart's series configuration: the named series present, each named series' cell
    /// addresses, its primary/secondary axis group and its chart type; series that must be absent;
    /// data columns in their expected place (as plotted series or as the axis labels); the total
    /// number of series; the trendline (present or absent, type, equation-on-chart and
    /// R²-on-chart); error bars (present or absent, and standard-error versus standard-deviation
    /// value type); and the chart title.
    ///
    /// Configurable via <c>expected</c>:
    ///   series            – array of { name, axis, chartType, values, categories }; each is optional beyond the name
    ///   seriesNames       – series names that must be present
    ///   absentSeriesNames – series names that must be absent
    ///   dataColumns       – data column headers that are expected to be used by a series
    ///   axisGroups        – e.g. "1,2", the axis group of each series in turn
    ///   seriesCount       – total number of series
    ///   hasTrendline      – true/false
    ///   trendlineType     – Linear / Exponential / Logarithmic / Polynomial / Power / MovingAverage
    ///   displayEquation   – shown on the chart, true/false
    ///   displayRSquared   – shown on the chart, true/false
    ///   hasErrorBars      – true/false
    ///   errorBarType      – StandardError / StandardDeviation / Percentage / FixedValue / Custom
    ///   chartTitle        – the chart title
    ///
    /// A <c>series</c> entry such as <c>{"name":"Accelleration","axis":"1","chartType":"Line",
    /// "values":"Sheet1!$Y$2:$Y$31","categories":"Sheet1!$X$2:$X$31"}</c> says exactly what it
    /// checks; give <c>name</c> alone and only the name is checked.
    /// </summary>
    public class ChartSeriesMappingValidator : ChartValidatorBase
    {
        /// <summary>Fields whose presence opts a rule into the trendline check.</summary>
        private static readonly string[] TrendlineKeys = { "hasTrendline", "trendlineType", "displayEquation", "displayRSquared" };

        /// <summary>
        /// The series entry fields that hold cell references; ValidateRule requires each one given
        /// to parse as a range before any chart is compared.
        /// </summary>
        private static readonly string[] ReferenceKeys = { "values", "categories" };

        public override ValidatorType Type
        {
            get { return ValidatorType.ChartSeriesMapping; }
        }

        /// <summary>
        /// The same thirteen keys that HasCheckableExpectation tests and EvaluateChart reads,
        /// joined into one comma-separated string.
        /// </summary>
        protected override string AcceptedKeys
        {
            get
            {
                return "series, seriesNames, absentSeriesNames, dataColumns, axisGroups, seriesCount, " +
                       "hasTrendline, trendlineType, displayEquation, displayRSquared, " +
                       "hasErrorBars, errorBarType, chartTitle";
            }
        }

        /// <summary>
        /// Returns true as soon as one of the thirteen keys is present; a rule carrying none of
        /// them has nothing this validator can check.
        /// </summary>
        protected override bool HasCheckableExpectation(ValidatorRule rule)
        {
            foreach (var key in new[] { "series", "seriesNames", "absentSeriesNames", "dataColumns", "axisGroups",
                                        "seriesCount", "hasErrorBars", "errorBarType", "chartTitle" })
            {
                if (HasAdditional(rule.Expected, key)) return true;
            }
            // The trendline keys sit in a shared array because EvaluateChart uses the same any-key
            // test to decide whether to run CheckTrendline.
            return TrendlineKeys.Any(k => HasAdditional(rule.Expected, k));
        }

        /// <summary>
        /// Checks run in a fixed order (error bar type, trendline type, the shape of 'series', then
        /// each entry's references), and the first failure is returned, so a rule with several
        /// mistakes reports only the earliest.
        /// </summary>
        protected override TaskResult ValidateRule(ValidatorRule rule)
        {
            string errorBarType = GetAdditionalString(rule.Expected, "errorBarType");
            // A type that maps is accepted, e.g. "Standard Error" becomes "standarderror" and then
            // stdErr; a blank value is treated as not given, not as an error.
            if (!string.IsNullOrWhiteSpace(errorBarType) && MapErrorBarType(errorBarType) == null)
            {
                return Misconfigured(rule, "unknown errorBarType '" + errorBarType + "'.",
                    "Expected StandardError, StandardDeviation, Percentage, FixedValue or Custom.");
            }

            string trendlineType = GetAdditionalString(rule.Expected, "trendlineType");
            if (!string.IsNullOrWhiteSpace(trendlineType) && NormalizeTrendlineType(trendlineType) == null)
            {
                return Misconfigured(rule, "unknown trendlineType '" + trendlineType + "'.",
                    "Expected Linear, Exponential, Logarithmic, Polynomial, Power or MovingAverage.");
            }

            object raw = GetAdditionalRaw(rule.Expected, "series");
            var series = raw as JArray;
            // A missing 'series' is fine, but one present in any other form, such as a single
            // object, cannot be iterated as entries and is rejected.
            if (raw != null && series == null)
            {
                return Misconfigured(rule, "'series' must be an array of {name, axis, chartType, values, categories}.",
                    "Expected a series array.");
            }

            if (series != null)
            {
                // A cell reference that is not a range would be compared against nothing and
                // reported as a structural mismatch. Say it is the expectation that is wrong.
                for (int i = 0; i < series.Count; i++)
                {
                    var entry = series[i] as JObject;
                    // Non-object entries are skipped here; EvaluateChart also skips them because
                    // they yield no name.
                    if (entry == null) continue;
                    foreach (string key in ReferenceKeys)
                    {
                        JToken value = entry[key];
                        // Both reference fields are optional; an absent or JSON null value is
                        // simply not checked.
                        if (value == null || value.Type == JTokenType.Null) continue;

                        string where = string.Format("expected.series[{0}].{1}", i, key);
                        if (value.Type != JTokenType.String)
                        {
                            return Misconfigured(rule, where + " must be a range reference such as \"'Sales'!B2:B13\".",
                                "Expected a range reference.");
                        }
                        string text = (string)value;
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            return Misconfigured(rule, where + " is empty.",
                                "Expected a range reference such as \"'Sales'!B2:B13\".");
                        }
                        string reason;
                        // Parse returns null on failure and gives the reason through the out
                        // parameter, which goes straight into the message.
                        if (SeriesReference.Parse(text, out reason) == null)
                        {
                            return Misconfigured(rule, where + " '" + text + "' is " + reason + ", not a range reference.",
                                "Expected a range reference such as \"'Sales'!B2:B13\".");
                        }
                        // A reference with no name beside it is rejected as well:
                        // nothing says which series those cells are meant to be.
                        var name = entry["name"] == null ? null : entry["name"].ToString();
                        // The name test comes only after the reference parses, so an entry with
                        // both a bad reference and no name is reported for the reference.
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            return Misconfigured(rule, where + " is given for a series without a name.",
                                "Expected the series name beside its cells.");
                        }
                    }
                }
            }
            // Null means the configuration raised no objection.
            return null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            // Falls back to "see task" when the rule has no description.
            return "Expected chart series configuration: " + (rule.Description ?? "see task");
        }

        /// <summary>
        /// The sections are independent: each adds its own checks and none stops the later ones, so
        /// one rule can yield many pass/fail entries.
        /// </summary>
        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            // A null series collection is treated as empty, so counts give 0 and positional
            // lookups report a missing series instead of throwing.
            List<SeriesInfo> list = chart.Series ?? new List<SeriesInfo>();

            // --- series[] -----------------------------------------------------------------
            var expectedSeries = GetAdditionalRaw(rule.Expected, "series") as JArray;
            if (expectedSeries != null)
            {
                foreach (JToken entry in expectedSeries)
                {
                    // Entries that are not objects or have a blank name produce no check at all.
                    string name = !(entry is JObject) ? null : (entry["name"] == null ? null : entry["name"].ToString());
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    SeriesInfo series = FindSeries(chart, name);
                    check.Add(series != null,
                        series != null ? "series '" + name + "' present." : "series '" + name + "' not found in " + SeriesNames(chart) + ".");
                    // Once a series is not found, its axis, type and cells are not checked, so a
                    // missing series costs one failure rather than several.
                    if (series == null) continue;

                    string expectedAxis = entry["axis"] == null ? null : entry["axis"].ToString();
                    int? expectedGroup = ParseAxisGroup(expectedAxis);
                    // An axis value that ParseAxisGroup cannot read leaves the axis unchecked; an
                    // unreadable actual group fails and is shown as "(unreadable)".
                    if (expectedGroup.HasValue)
                    {
                        // An axis we could not attribute is reported against the axis, not left as a bare 0.
                        check.Add(series.AxisGroup == expectedGroup,
                            "series '" + name + "' axis group " + (series.AxisGroup == null ? "(unreadable)" : series.AxisGroup.ToString())
                            + " (expected " + expectedAxis + ").");
                    }

                    string expectedChartType = entry["chartType"] == null ? null : entry["chartType"].ToString();
                    if (!string.IsNullOrWhiteSpace(expectedChartType))
                    {
                        check.Add(ChartTypeNames.AreEqual(series.ChartType, expectedChartType),
                            "series '" + name + "' type '" + (series.ChartType ?? "(unreadable)") + "' (expected '" + ChartTypeNames.Normalize(expectedChartType) + "').");
                    }

                    // Only string values are compared; ValidateRule rejects other token types as
                    // misconfigured.
                    string values = entry["values"] is JValue && entry["values"].Type == JTokenType.String ? (string)entry["values"] : null;
                    if (values != null) CheckCells(check, "series '" + name + "' plots", series.Values, values);

                    string categories = entry["categories"] is JValue && entry["categories"].Type == JTokenType.String ? (string)entry["categories"] : null;
                    // Categories are compared with the series' XValues reference, the cells
                    // feeding its category axis.
                    if (categories != null) CheckCells(check, "series '" + name + "' takes its categories from", series.XValues, categories);
                }
            }

            // --- seriesNames / absentSeriesNames ------------------------------------------
            List<string> required = GetAdditionalStringList(rule.Expected, "seriesNames");
            // Each required name adds its own check, so a name listed twice is checked, and
            // counted, twice.
            if (required != null)
            {
                foreach (string name in required)
                {
                    bool found = FindSeries(chart, name) != null;
                    check.Add(found, found ? "series '" + name + "' present." : "series '" + name + "' not found in " + SeriesNames(chart) + ".");
                }
            }

            List<string> absent = GetAdditionalStringList(rule.Expected, "absentSeriesNames");
            if (absent != null)
            {
                foreach (string name in absent)
                {
                    bool found = FindSeries(chart, name) != null;
                    // Passes when the name is not found; the wording is inverted so a leftover
                    // series reads as the failure.
                    check.Add(!found, found ? "series '" + name + "' is still in the chart." : "series '" + name + "' absent as required.");
                }
            }

            // --- dataColumns --------------------------------------------------------------
            List<string> dataColumns = GetAdditionalStringList(rule.Expected, "dataColumns");
            if (dataColumns != null)
            {
                foreach (string column in dataColumns)
                {
                    // A column passes if a series carries its name or any series takes its
                    // category labels from it; when both hold, the message uses the series
                    // wording.
                    bool plottedValues = FindSeries(chart, column) != null;
                    bool labelsOnly = list.Any(s => TextEquals(s.CategoryHeader, column));
                    check.Add(plottedValues || labelsOnly,
                        plottedValues ? "data column '" + column + "' plotted as a series."
                        : labelsOnly ? "data column '" + column + "' used as the category labels."
                        : "data column '" + column + "' not used (series " + SeriesNames(chart) + ").");
                }
            }

            // --- axisGroups / seriesCount -------------------------------------------------
            string axisGroups = GetAdditionalString(rule.Expected, "axisGroups");
            if (!string.IsNullOrWhiteSpace(axisGroups))
            {
                // Groups are positional: "1,2" expects the first series on group 1 and the second
                // on group 2. An entry ParseAxisGroup cannot read is skipped but still holds its
                // slot, so in "1,,2" the 2 applies to the third series. Entries beyond the series
                // count fail as missing series.
                List<string> expected = axisGroups.Split(',').Select(a => a.Trim()).ToList();
                for (int i = 0; i < expected.Count; i++)
                {
                    int? group = ParseAxisGroup(expected[i]);
                    if (!group.HasValue) continue;
                    SeriesInfo series = i < list.Count ? list[i] : null;
                    check.Add(series != null && series.AxisGroup == group,
                        series == null ? string.Format("series #{0} missing (expected on axis group {1}).", i + 1, group)
                                       : string.Format("series #{0} '{1}' axis group {2} (expected {3}).", i + 1, series.Name, series.AxisGroup == null ? "(unreadable)" : series.AxisGroup.ToString(), group));
                }
            }

            // Exact equality with the series list's count, which is 0 when the chart's series
            // collection is null.
            int? seriesCount = GetAdditionalNullableInt(rule.Expected, "seriesCount");
            if (seriesCount.HasValue)
            {
                check.Add(list.Count == seriesCount.Value,
                    string.Format("{0} series (expected {1}).", list.Count, seriesCount.Value));
            }

            // --- trendline ----------------------------------------------------------------
            if (TrendlineKeys.Any(k => HasAdditional(rule.Expected, k))) CheckTrendline(rule, chart, check);

            // --- error bars ---------------------------------------------------------------
            if (HasAdditional(rule.Expected, "hasErrorBars") || HasAdditional(rule.Expected, "errorBarType")) CheckErrorBars(rule, chart, check, context);

            // --- chart title --------------------------------------------------------------
            CheckChartTitle(rule, chart, check);
        }

        /// <summary>
        /// Passes only if one trendline meets every given condition at once; conditions met by
        /// different trendlines do not combine.
        /// </summary>
        private void CheckTrendline(ValidatorRule rule, ChartInfo chart, CheckTally check)
        {
            bool? expectTrendline = GetAdditionalNullableBool(rule.Expected, "hasTrendline");
            string expectedType = NormalizeTrendlineType(GetAdditionalString(rule.Expected, "trendlineType"));
            bool? expectEquation = GetAdditionalNullableBool(rule.Expected, "displayEquation");
            bool? expectRSquared = GetAdditionalNullableBool(rule.Expected, "displayRSquared");

            List<SeriesInfo> list = chart.Series ?? new List<SeriesInfo>();
            // A chart with no series, or none whose trendlines could be read, gives a single
            // failure; series with unreadable trendlines otherwise just contribute none.
            var allUnreadable = list.Count == 0 || list.All(s => s.Trendlines == null);
            if (allUnreadable) { check.Add(false, "trendlines could not be read from Excel."); return; }

            var found = list.Where(s => s.Trendlines != null).SelectMany(s => s.Trendlines.Select(t => new { Series = s, Line = t })).ToList();

            // hasTrendline false overrides the other trendline keys: the check passes only when no
            // trendline exists anywhere, whatever type or display flags were asked for.
            if (expectTrendline == false)
            {
                check.Add(found.Count == 0, found.Count == 0 ? "no trendline as required." : string.Format("{0} trendline(s) present but none expected.", found.Count));
                return;
            }
            // With hasTrendline true or absent, at least one trendline is required before its
            // properties are compared.
            if (found.Count == 0) { check.Add(false, "no trendline found on any series."); return; }

            // Example: expecting Linear with displayEquation true, a Linear line with the equation
            // hidden plus a Power line with it shown gives no match. An unreadable DisplayEquation
            // (null) never equals a given true or false.
            var match = found.FirstOrDefault(x =>
                (expectedType == null || string.Equals(x.Line.Type, expectedType, StringComparison.OrdinalIgnoreCase)) &&
                (!expectEquation.HasValue || x.Line.DisplayEquation == expectEquation) &&
                (!expectRSquared.HasValue || x.Line.DisplayRSquared == expectRSquared));

            // Builds wording such as "Linear trendline, equation shown" or "any trendline,
            // R-squared hidden" for both the pass and fail messages.
            string wanted = (expectedType ?? "any") + " trendline"
                            + (expectEquation.HasValue ? (expectEquation.Value ? ", equation shown" : ", equation hidden") : string.Empty)
                            + (expectRSquared.HasValue ? (expectRSquared.Value ? ", R-squared shown" : ", R-squared hidden") : string.Empty);
            // Lists every trendline found, with per-series type and display flags, so a failure
            // shows what was there instead.
            string actual = string.Join("; ", found.Select(x => "'" + x.Series.Name + "': " + (x.Line.Type ?? "(unreadable)") + ", equation " + Describe(x.Line.DisplayEquation) + ", R² " + Describe(x.Line.DisplayRSquared)));
            check.Add(match != null, match != null ? wanted + " on series '" + match.Series.Name + "'." : "no " + wanted + "; found " + actual + ".");
        }

        /// <summary>
        /// Presence and value type are checked separately and from different sources, so a rule
        /// giving both keys can pass one and fail the other.
        /// </summary>
        private void CheckErrorBars(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            bool? expectInChart = GetAdditionalNullableBool(rule.Expected, "hasErrorBars");
            string expectedType = MapErrorBarType(GetAdditionalString(rule.Expected, "errorBarType"));

            List<SeriesInfo> list = chart.Series ?? new List<SeriesInfo>();

            // hasErrorBars is readable from the live chart.
            if (expectInChart.HasValue)
            {
                // Presence is judged only if at least one series reports a readable value; with
                // none readable, one failure is recorded.
                bool allUnreadable = list.Count == 0 || list.All(s => s.HasErrorBars == null);
                if (allUnreadable)
                {
                    check.Add(false, "error bars could not be read from Excel.");
                }
                else
                {
                    // One series with error bars is enough to count as present; series whose state
                    // is unreadable count as having none, so hasErrorBars false can still pass.
                    bool any = list.Any(s => s.HasErrorBars == true);
                    check.Add(any == expectInChart.Value,
                        any ? "error bars present on series [" + string.Join(", ", list.Where(s => s.HasErrorBars == true).Select(s => s.Name)) + "]."
                            : "no series has error bars.");
                }
            }

            // errorBarType lives only in the chart part of the saved workbook.
            if (expectedType != null)
            {
                var parts = context.ErrorBars;
                if (parts == null)
                {
                    check.Add(false, "error bar type could not be read (saved copy of the workbook unreadable).");
                    // Ends the method early; nothing else follows once the saved chart parts are
                    // unavailable.
                    return;
                }

                // Chart names are compared case-insensitively; entries from other charts are
                // ignored.
                var barsForChart = parts.Where(b => string.Equals(b.ChartName, chart.ChartName, StringComparison.OrdinalIgnoreCase)).ToList();
                // A chart can hold several error bar entries, so this matches if any of them is
                // the wanted type.
                bool match = barsForChart.Any(b => string.Equals(b.ValueType, expectedType, StringComparison.OrdinalIgnoreCase));
                check.Add(match,
                    barsForChart.Count == 0
                        ? "no error bars found in the chart XML (expected type '" + expectedType + "')."
                        : "error bar type(s) [" + string.Join(", ", barsForChart.Select(b => b.ValueType)) + "] (expected '" + expectedType + "').");
            }
        }

        /// <summary>
        /// Parses the actual and the expected series reference and compares the parsed forms, so
        /// that the same range written differently (for example with quotes around the sheet
        /// name) is not reported as a miss.
        /// </summary>
        private static void CheckCells(CheckTally check, string what, string actualText, string expectedText)
        {
            string reason;
            // Both sides go through the same parser; if either fails to parse, the check fails and
            // the expected side is shown as its trimmed raw text.
            SeriesReference expected = SeriesReference.Parse(expectedText, out reason);
            // A series without a reference for these cells is passed through as null, always
            // fails, and is displayed by SeriesReference.Show.
            SeriesReference actual = actualText == null ? null : SeriesReference.Parse(actualText, out reason);
            bool match = actual != null && expected != null && actual.Matches(expected);
            string wanted = expected != null ? expected.ToString() : expectedText.Trim();
            check.Add(match,
                match ? string.Format("{0} {1}.", what, actual)
                      : what + " " + SeriesReference.Show(actualText) + " (expected " + wanted + ").");
        }

        /// <summary>
        /// Renders a display flag for messages, with null meaning the value could not be read.
        /// </summary>
        private static string Describe(bool? b)
        {
            if (!b.HasValue) return "(unreadable)";
            return b.Value ? "shown" : "hidden";
        }

        /// <summary>
        /// Maps the Excel wording ("Standard Error", "Custom", …) to the OpenXML val token.
        /// </summary>
        internal static string MapErrorBarType(string type)
        {
            // Drops every non-letter and lowercases, so "Standard Error", "std-err" and "STDERR"
            // share a key; the results are the value tokens compared with the chart parts'
            // ValueType.
            if (string.IsNullOrWhiteSpace(type)) return null;
            string key = new string(type.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            switch (key)
            {
                case "standarderror": case "stderr": case "stderror": return "stdErr";
                case "standarddeviation": case "stddev": case "stdev": return "stdDev";
                case "percentage": case "percent": return "percentage";
                case "fixedvalue": case "fixedval": case "fixed": return "fixedVal";
                case "cust": case "custom": return "cust";
                default: return null;
            }
        }

        internal static string NormalizeTrendlineType(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return null;
            string key = new string(type.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            // An "xl" prefix is dropped first, so "xlLinear" and "Linear" both give "Linear";
            // spaces and underscores are already gone, so "Moving Average" gives "movingaverage".
            if (key.StartsWith("xl")) key = key.Substring(2);
            switch (key)
            {
                case "linear": return "Linear";
                case "exponential": return "Exponential";
                case "logarithmic": return "Logarithmic";
                case "polynomial": return "Polynomial";
                case "power": return "Power";
                case "movingaverage": case "movingavg": return "MovingAverage";
                default: return null;
            }
        }
    }
}
