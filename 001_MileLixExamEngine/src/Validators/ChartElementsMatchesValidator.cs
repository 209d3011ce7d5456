/*
 * Grades a chart's title, legend, data labels, data table and axes against the expectation keys of
 * a rule. ValidateRule screens those keys first, rejecting a flag that is not a boolean, a blank
 * title and any legend position, label position or label content word it does not recognise.
 * DescribeExpected turns the same keys into a one-line sentence. EvaluateChart adds one pass/fail
 * entry to the CheckTally for each expectation. The sheet and title flags come from the ChartInfo
 * inventory; a ChartDetailInfo is fetched from the ChartContext only when legend, label,
 * data-table or axis keys need it. LegendCode, LabelPositionCode and ContentKey map free-text
 * words to fixed codes, so validation and evaluation accept the same spellings.
 */
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks a chart's elements (legend, data labels, axes, gridlines, ...) against the task.
    /// </summary>
    public class ChartElementsMatchesValidator : ChartValidatorBase
    {
        /// <summary>
        /// Flags read as nullable booleans. ValidateRule rejects any of them that is present but
        /// not boolean, and DescribeExpected lists them in this order. The needsDetail test skips
        /// isChartSheet, and skips hasTitle when the inventory already knows the title, because
        /// those are answered without the saved chart detail.
        /// </summary>
        private static readonly string[] BoolKeys =
        {
            "hasTitle",
            "hasLegend",
            "hasDataLabels",
            "hasDataTable",
            "dataTableShowsLegendKeys",
            "valueAxisMajorGridlines",
            "valueAxisMinorGridlines",
            "categoryAxisMajorGridlines",
            "categoryAxisMinorGridlines",
            "valueAxisVisible",
            "categoryAxisVisible",
            "hasValueAxisTitle",
            "hasCategoryAxisTitle",
            "isChartSheet"
        };

        /// <summary>
        /// The four label contents that must match in both directions: shown when asked for and
        /// hidden when not. legendKey is kept out of this list because ContentsMatch and
        /// DescribeContents handle it on its own; it only has to be present when it is asked for.
        /// </summary>
        private static readonly string[] LabelContents =
        {
            "value",
            "categoryName",
            "seriesName",
            "percentage"
        };

        public override ValidatorType Type => ValidatorType.ChartElementsMatch;

        /// <summary>
        /// dataLabelSeries appears as an accepted key, but it only narrows which series the label
        /// checks apply to.
        /// </summary>
        protected override string AcceptedKeys => string.Join(", ", BoolKeys)
                                                  + ", legendPosition, dataLabelContents, dataLabelPosition, dataLabelSeries, chartTitle";

        /// <summary>
        /// dataLabelSeries is not tested here, so a rule that carries only dataLabelSeries has no
        /// checkable expectation.
        /// </summary>
        protected override bool HasCheckableExpectation(ValidatorRule rule)
        {
            return BoolKeys.Any(key => HasAdditional(rule.Expected, key))
                   || HasAdditional(rule.Expected, "legendPosition")
                   || HasAdditional(rule.Expected, "dataLabelContents")
                   || HasAdditional(rule.Expected, "dataLabelPosition")
                   || HasAdditional(rule.Expected, "chartTitle");
        }

        /// <summary>
        /// Returns null when every present key is usable; otherwise it returns the first
        /// Misconfigured result. The checks run in this order: flags, title, legend, label
        /// position, label contents.
        /// </summary>
        protected override TaskResult ValidateRule(ValidatorRule rule)
        {
            foreach (string key in BoolKeys)
            {
                // A key that is present but gives no boolean is rejected rather than silently
                // skipped.
                if (HasAdditional(rule.Expected, key) && GetAdditionalNullableBool(rule.Expected, key) == null)
                {
                    return Misconfigured(rule, "expected." + key + " must be true or false.", "Expected true or false.");
                }
            }

            // The title may arrive as a plain string or as a Json.NET JValue. Only a string-typed
            // JValue yields text, so a number or an object leaves title null.
            object rawTitle = GetAdditionalRaw(rule.Expected, "chartTitle");
            string title = rawTitle as string;
            if (!(rawTitle is string))
            {
                JValue titleValue = rawTitle as JValue;
                title = titleValue != null && titleValue.Type == JTokenType.String ? (string)titleValue.Value : null;
            }

            // A title that is present but blank, or present but not text, is misconfigured. A
            // missing title passes.
            if (rawTitle != null && string.IsNullOrWhiteSpace(title))
            {
                return Misconfigured(rule, "expected.chartTitle must be the title text.",
                    "Expected the chart title, e.g. \"Sales by Region\".");
            }

            string legend = GetAdditionalString(rule.Expected, "legendPosition");
            // LegendCode returns null for a word it does not know. For example "corner" is
            // accepted as topRight, while "middle" is rejected.
            if (legend != null && LegendCode(legend) == null)
            {
                return Misconfigured(rule, "unknown expected.legendPosition '" + legend + "' (use right, left, top, bottom or topRight).",
                    "Expected a legend position.");
            }

            string position = GetAdditionalString(rule.Expected, "dataLabelPosition");
            if (position != null && LabelPositionCode(position) == null)
            {
                return Misconfigured(rule, "unknown expected.dataLabelPosition '" + position + "'.",
                    "Expected center, insideEnd, outsideEnd, insideBase, bestFit, left, right, above or below.");
            }

            List<string> contents = GetAdditionalStringList(rule.Expected, "dataLabelContents");
            if (contents != null)
            {
                // A present but empty list is rejected. With an empty list, ContentsMatch would
                // require labels that are shown yet display none of the four contents.
                if (contents.Count == 0)
                {
                    return Misconfigured(rule, "expected.dataLabelContents is empty.", "Expected label contents.");
                }

                foreach (string content in contents)
                {
                    // "legendKey" is accepted here even though it is not in LabelContents.
                    if (ContentKey(content) == null)
                    {
                        return Misconfigured(rule, "unknown data label content '" + content + "' (use value, categoryName, seriesName, percentage, legendKey).",
                            "Expected label contents.");
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds text such as "Expected chart elements: hasLegend yes; legendPosition bottom; data
        /// labels showing value + percent." The raw words are shown as written, not the normalised
        /// codes.
        /// </summary>
        protected override string DescribeExpected(ValidatorRule rule)
        {
            List<string> parts = new List<string>();
            foreach (string key in BoolKeys)
            {
                bool? value = GetAdditionalNullableBool(rule.Expected, key);
                if (value != null)
                {
                    parts.Add(key + " " + (value.Value ? "yes" : "no"));
                }
            }

            foreach (string key in new[] { "legendPosition", "dataLabelPosition", "dataLabelSeries" })
            {
                string value = GetAdditionalString(rule.Expected, key);
                if (value != null)
                {
                    parts.Add(key + " " + value);
                }
            }

            string title = GetAdditionalString(rule.Expected, "chartTitle");
            if (title != null)
            {
                // The title is trimmed for display only.
                parts.Add("chart title '" + title.Trim() + "'");
            }

            List<string> contents = GetAdditionalStringList(rule.Expected, "dataLabelContents");
            if (contents != null)
            {
                parts.Add("data labels showing " + string.Join(" + ", contents));
            }

            return "Expected chart elements: " + string.Join("; ", parts) + ".";
        }

        /// <summary>
        /// The inventory checks run first, and the method returns early unless some key needs the
        /// saved detail. This means context.DetailFor is called only when it is needed.
        /// </summary>
        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            ValidatorExpected expected = rule.Expected;

            bool? wantSheet = GetAdditionalNullableBool(expected, "isChartSheet");
            if (wantSheet != null)
            {
                // Pass or fail comes from the comparison; the message describes what the chart
                // actually is.
                check.Add(chart.IsChartSheet == wantSheet.Value,
                    chart.IsChartSheet ? "the chart is a chart sheet." : "the chart is embedded in a worksheet.");
            }

            // Title flag from the inventory.
            bool? wantTitle = GetAdditionalNullableBool(expected, "hasTitle");
            // When the inventory has no title flag, the hasTitle check is deferred to the
            // saved-detail check further down.
            if (wantTitle != null && chart.HasTitle != null)
            {
                check.Add(chart.HasTitle.Value == wantTitle.Value,
                    "chart title " + (chart.HasTitle.Value ? "shown" : "not shown") + " (expected " + (wantTitle.Value ? "shown" : "none") + ").");
            }

            CheckChartTitle(rule, chart, check);

            // Example: a rule with only isChartSheet and hasTitle, where the inventory reports
            // HasTitle, gives false and returns without fetching detail. The chartTitle key never
            // forces a detail fetch.
            bool needsDetail = BoolKeys.Where(k => k != "isChartSheet" && !(k == "hasTitle" && chart.HasTitle != null))
                                   .Any(k => HasAdditional(expected, k))
                               || HasAdditional(expected, "legendPosition")
                               || HasAdditional(expected, "dataLabelContents")
                               || HasAdditional(expected, "dataLabelPosition");
            if (!needsDetail)
            {
                return;
            }

            ChartDetailInfo detail = context.DetailFor(chart);
            // A missing detail, or a ChartEx chart, records a single failure and stops, so no
            // per-key failures follow. The message uses context.DetailsError when it is set, and
            // the chart-not-found text otherwise.
            if (detail == null || detail.IsChartEx)
            {
                check.Add(false, detail == null
                    ? "the chart's elements could not be read from the saved workbook ("
                      + (context.DetailsError ?? "chart '" + chart.ChartName + "' not found in the file") + ")."
                    : "the elements of this chart type (" + chart.ChartType + ") are not read.");
                return;
            }

            // Title flag from the saved chart when the inventory has none.
            if (wantTitle != null && chart.HasTitle == null)
            {
                // This is the deferred title check, used only when the inventory could not answer.
                check.Add(detail.HasTitle == wantTitle.Value,
                    "chart title " + (detail.HasTitle ? "shown" : "not shown") + " (expected " + (wantTitle.Value ? "shown" : "none") + ").");
            }

            // Legend flag from the saved chart.
            bool? wantLegend = GetAdditionalNullableBool(expected, "hasLegend");
            if (wantLegend != null)
            {
                check.Add(detail.HasLegend == wantLegend.Value,
                    "legend " + (detail.HasLegend ? "shown (" + detail.LegendPosition + ")" : "not shown")
                    + " (expected " + (wantLegend.Value ? "a legend" : "none") + ").");
            }

            string legendPosition = GetAdditionalString(expected, "legendPosition");
            if (legendPosition != null)
            {
                string code = LegendCode(legendPosition);
                // Compares the normalised code exactly with detail.LegendPosition, so "corner"
                // must match "topRight". A hidden legend fails whatever position is expected.
                check.Add(detail.HasLegend && detail.LegendPosition == code,
                    "legend " + (detail.HasLegend ? "at " + detail.LegendPosition : "not shown") + " (expected at " + code + ").");
            }

            // SeriesForLabels returns null both when no label key is present and when it has
            // already recorded a failure. In either case the three label checks below are skipped.
            List<ChartSeriesDetailInfo> series = SeriesForLabels(expected, detail, check);
            if (series != null)
            {
                bool? wantLabels = GetAdditionalNullableBool(expected, "hasDataLabels");
                if (wantLabels != null)
                {
                    bool want = wantLabels.Value;
                    // Every selected series must match, but the message names only the first
                    // offender.
                    List<ChartSeriesDetailInfo> offenders = series.Where(s => s.DataLabels.Shown != want).ToList();
                    check.Add(offenders.Count == 0,
                        offenders.Count == 0
                            ? string.Format("data labels {0} on {1} series.", want ? "shown" : "not shown", series.Count)
                            : "series '" + offenders[0].Name + "' " + (offenders[0].DataLabels.Shown ? "shows" : "has no")
                              + " data labels (expected " + (want ? "labels on every series" : "no labels") + ").");
                }

                List<string> wantContents = GetAdditionalStringList(expected, "dataLabelContents");
                if (wantContents != null)
                {
                    // Normalises the wanted words, e.g. ["values", "percent"] becomes ["value",
                    // "percentage"], so they match the LabelContents entries.
                    List<string> wantKeys = wantContents.Select(ContentKey).ToList();
                    List<ChartSeriesDetailInfo> offenders = series.Where(s => !ContentsMatch(s.DataLabels, wantKeys)).ToList();
                    check.Add(offenders.Count == 0,
                        offenders.Count == 0
                            ? "data labels show " + string.Join(" + ", wantKeys) + "."
                            : "series '" + offenders[0].Name + "' labels show " + DescribeContents(offenders[0].DataLabels)
                              + " (expected " + string.Join(" + ", wantKeys) + ").");
                }

                string position = GetAdditionalString(expected, "dataLabelPosition");
                if (position != null)
                {
                    string code = LabelPositionCode(position);
                    // A series fails if its labels are hidden or if its EffectivePosition is not
                    // exactly the code. For example "above" maps to "t". The anyDefault flag, set
                    // when some series has no stored Position, only adds a note to the pass
                    // message.
                    List<ChartSeriesDetailInfo> offenders = series
                        .Where(s => !s.DataLabels.Shown || !string.Equals(s.DataLabels.EffectivePosition, code, System.StringComparison.Ordinal))
                        .ToList();
                    bool anyDefault = series.Any(s => s.DataLabels.Position == null);
                    check.Add(offenders.Count == 0,
                        offenders.Count == 0
                            ? "data labels at " + position + (anyDefault ? " (the chart type's default position)" : string.Empty) + "."
                            : "series '" + offenders[0].Name + "' labels " + (offenders[0].DataLabels.Shown
                                  ? "at " + DescribePosition(offenders[0].DataLabels)
                                  : "not shown")
                              + " (expected " + position + ").");
                }
            }

            bool? wantTable = GetAdditionalNullableBool(expected, "hasDataTable");
            if (wantTable != null)
            {
                check.Add(detail.HasDataTable == wantTable.Value,
                    "data table " + (detail.HasDataTable ? "shown" : "not shown") + " (expected " + (wantTable.Value ? "shown" : "none") + ").");
            }

            bool? wantLegendKeys = GetAdditionalNullableBool(expected, "dataTableShowsLegendKeys");
            if (wantLegendKeys != null)
            {
                // When there is no data table, this check fails even if the rule expects no legend
                // keys.
                check.Add(detail.HasDataTable && detail.DataTableShowsLegendKeys == wantLegendKeys.Value,
                    "data table " + (detail.HasDataTable
                        ? (detail.DataTableShowsLegendKeys ? "with legend keys" : "without legend keys")
                        : "not shown")
                    + " (expected " + (wantLegendKeys.Value ? "with" : "without") + " legend keys).");
            }

            // Each AxisCheck does nothing when its key is absent. The visibility checks read
            // !Deleted, and the title checks read HasTitle.
            AxisCheck(expected, detail, check, "valueAxisMajorGridlines", "value", a => a.MajorGridlines, "major gridlines shown", "no major gridlines");
            AxisCheck(expected, detail, check, "valueAxisMinorGridlines", "value", a => a.MinorGridlines, "minor gridlines shown", "no minor gridlines");
            AxisCheck(expected, detail, check, "categoryAxisMajorGridlines", "category", a => a.MajorGridlines, "major gridlines shown", "no major gridlines");
            AxisCheck(expected, detail, check, "categoryAxisMinorGridlines", "category", a => a.MinorGridlines, "minor gridlines shown", "no minor gridlines");
            AxisCheck(expected, detail, check, "valueAxisVisible", "value", a => !a.Deleted, "shown", "hidden");
            AxisCheck(expected, detail, check, "categoryAxisVisible", "category", a => !a.Deleted, "shown", "hidden");
            AxisCheck(expected, detail, check, "hasValueAxisTitle", "value", a => a.HasTitle, "with a title", "without a title");
            AxisCheck(expected, detail, check, "hasCategoryAxisTitle", "category", a => a.HasTitle, "with a title", "without a title");
        }

        /// <summary>
        /// The plotted series -- all of them or the ones in <c>expected.dataLabelSeries</c>.
        /// </summary>
        private List<ChartSeriesDetailInfo> SeriesForLabels(ValidatorExpected expected, ChartDetailInfo detail, CheckTally check)
        {
            // Label checks are wanted only when one of these three keys is present.
            // dataLabelSeries alone selects nothing.
            bool wanted = HasAdditional(expected, "hasDataLabels")
                          || HasAdditional(expected, "dataLabelContents")
                          || HasAdditional(expected, "dataLabelPosition");
            if (!wanted)
            {
                return null;
            }

            // A chart without series records one failure, and all label checks are skipped.
            if (detail.Series.Count == 0)
            {
                check.Add(false, "the chart has no series to label.");
                return null;
            }

            List<string> names = GetAdditionalStringList(expected, "dataLabelSeries");
            // A missing or empty name list selects all series.
            if (names == null || names.Count == 0)
            {
                return detail.Series;
            }

            // Names are matched with TextEquals, and the counts must agree. For example, names
            // ["Q1", "Q2"] against a chart with only Q1 give 1 ≠ 2 and fail. Two chart series both
            // named Q1 against names ["Q1"] give 2 ≠ 1 and also fail.
            List<ChartSeriesDetailInfo> matched = detail.Series
                .Where(s => names.Any(n => TextEquals(s.Name, n)))
                .ToList();
            if (matched.Count != names.Count)
            {
                check.Add(false, "series [" + string.Join(", ", names) + "] not all found (series: "
                                 + string.Join(", ", detail.Series.Select(s => s.Name)) + ").");
                return null;
            }

            return matched;
        }

        /// <summary>
        /// Compares one boolean property of the value or category axis with the flag stored under
        /// key. whenTrue and whenFalse word both the actual and the expected state.
        /// </summary>
        private void AxisCheck(ValidatorExpected expected, ChartDetailInfo detail, CheckTally check, string key, string kind,
            System.Func<ChartAxisDetailInfo, bool> read, string whenTrue, string whenFalse)
        {
            bool? want = GetAdditionalNullableBool(expected, key);
            if (want == null)
            {
                return;
            }

            // Prefers the primary axis of the requested kind and falls back to any axis of that
            // kind. A date axis counts as a category axis.
            ChartAxisDetailInfo axis = detail.Axes.FirstOrDefault(a => a.Primary && (a.Kind == kind || (kind == "category" && a.Kind == "date")))
                                       ?? detail.Axes.FirstOrDefault(a => a.Kind == kind || (kind == "category" && a.Kind == "date"));
            if (axis == null)
            {
                // A missing axis fails even when the rule expects the property to be off.
                check.Add(false, "the chart has no " + kind + " axis (expected " + kind + " axis " + (want.Value ? whenTrue : whenFalse) + ").");
                return;
            }

            bool value = read(axis);
            check.Add(value == want.Value,
                kind + " axis " + (value ? whenTrue : whenFalse) + " (expected " + (want.Value ? whenTrue : whenFalse) + ").");
        }

        /// <summary>
        /// Labels must be shown unless legendKey is wanted. Each of the four contents must then be
        /// on exactly when it is wanted. Example: wanting value and percentage, while the labels
        /// show value, percent and categoryName, fails on categoryName. A legend key that is shown
        /// but not asked for does not fail the match.
        /// </summary>
        private static bool ContentsMatch(ChartDataLabelInfo labels, List<string> wanted)
        {
            bool any = labels.Shown || wanted.Contains("legendKey");
            if (!any)
            {
                return false;
            }

            foreach (string content in LabelContents)
            {
                bool shouldShow = wanted.Contains(content);
                if (Content(labels, content) != shouldShow)
                {
                    return false;
                }
            }

            return !wanted.Contains("legendKey") || labels.ShowLegendKey;
        }

        private static bool Content(ChartDataLabelInfo labels, string key)
        {
            switch (key)
            {
                case "value": return labels.ShowValue;
                case "categoryName": return labels.ShowCategoryName;
                case "seriesName": return labels.ShowSeriesName;
                case "percentage": return labels.ShowPercent;
                default: return labels.ShowLegendKey;
            }
        }

        /// <summary>
        /// Gives the stored position code when there is one; otherwise it describes the default
        /// position, or says there is no default to compare against.
        /// </summary>
        private static string DescribePosition(ChartDataLabelInfo labels)
        {
            if (labels.Position != null)
            {
                return labels.Position;
            }

            return labels.DefaultPosition == null
                ? "the default position (not stored; this chart type has no default position to compare)"
                : "the default position (" + labels.DefaultPosition + ")";
        }

        private static string DescribeContents(ChartDataLabelInfo labels)
        {
            // Lists the contents in LabelContents order and adds legendKey last. An empty result
            // prints "nothing".
            List<string> shown = LabelContents.Where(c => Content(labels, c)).ToList();
            if (labels.ShowLegendKey)
            {
                shown.Add("legendKey");
            }

            return shown.Count == 0 ? "nothing" : string.Join(" + ", shown);
        }

        private static string ContentKey(string content)
        {
            // The case labels are lowercase single words, so ExpectationText.Key's output is
            // matched against those forms. Several spellings share one result, e.g. "series" and
            // "seriesname" both give "seriesName".
            switch (ExpectationText.Key(content))
            {
                case "value":
                case "values": return "value";
                case "categoryname":
                case "category": return "categoryName";
                case "series":
                case "seriesname": return "seriesName";
                case "percentage":
                case "percent": return "percentage";
                case "legendkey": return "legendKey";
                default: return null;
            }
        }

        private static string LegendCode(string position)
        {
            // The returned codes are compared directly with detail.LegendPosition in
            // EvaluateChart.
            switch (ExpectationText.Key(position))
            {
                case "right": return "right";
                case "left": return "left";
                case "top": return "top";
                case "bottom": return "bottom";
                case "topright":
                case "corner": return "topRight";
                default: return null;
            }
        }

        private static string LabelPositionCode(string position)
        {
            // Returns the short codes compared with EffectivePosition. For example "centre" and
            // "ctr" both give "ctr", and "top" and "above" both give "t".
            switch (ExpectationText.Key(position))
            {
                case "center":
                case "centre":
                case "ctr": return "ctr";
                case "insideend":
                case "inend": return "inEnd";
                case "outend":
                case "outsideend": return "outEnd";
                case "inbase":
                case "insidebase": return "inBase";
                case "bestfit": return "bestFit";
                case "left": return "l";
                case "right": return "r";
                case "top":
                case "above": return "t";
                case "bottom":
                case "below": return "b";
                default: return null;
            }
        }
    }
}
