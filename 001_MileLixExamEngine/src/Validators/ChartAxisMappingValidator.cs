/*
 * Grades how a chart's series and axes are arranged. It checks which series sit on the primary or
 * secondary value axis and with which chart type, the titles of the value and category axes, the
 * header that supplies category labels, whether a secondary axis exists, and the chart title. The
 * Keys list drives both the accepted-keys text and the test for a usable expectation, and
 * ValidateRule rejects unknown chart type names. EvaluateChart runs every check against one chart,
 * and each configured expectation adds entries to the shared tally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates chart axis configuration: which series sit on the primary vs secondary
    /// value axis, each series chart type, axis titles and the category axis.
    /// </summary>
    public class ChartAxisMappingValidator : ChartValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ChartAxisMapping;

        protected override string AcceptedKeys => string.Join(", ", Keys);

        /// <summary>
        /// Any one of these keys being present makes the rule checkable; chartTitle is handled by
        /// CheckChartTitle.
        /// </summary>
        private static readonly string[] Keys =
        {
            "primaryAxis", "secondaryAxis", "primaryChartType",
            "secondaryChartType", "primaryAxisTitle", "secondaryAxisTitle",
            "categoryAxisTitle", "categoryAxis", "hasSecondaryAxis", "chartTitle"
        };

        protected override bool HasCheckableExpectation(ValidatorRule rule)
        {
            return Keys.Any(k => HasAdditional(rule.Expected, k));
        }

        protected override TaskResult ValidateRule(ValidatorRule rule)
        {
            // Both type keys are tested with ChartTypeNames.IsKnown, and the first unknown name
            // returns a Misconfigured result.
            foreach (string typeKey in new[] { "primaryChartType", "secondaryChartType" })
            {
                string requested = GetAdditionalString(rule.Expected, typeKey, null);
                if (!string.IsNullOrWhiteSpace(requested) && !ChartTypeNames.IsKnown(requested))
                {
                    return Misconfigured(rule, "unknown chart type '" + requested + "' in '" + typeKey + "'.",
                        "Expected a valid XlChartType name.");
                }
            }

            return null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            return "Expected chart axis configuration: " + (rule.Description ?? "see task");
        }

        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            // Axis group 1 is passed for the primary value axis and 2 for the secondary.
            CheckSeriesAxis(rule, chart, check, "primaryAxis", "primaryChartType", 1, "primary");
            CheckSeriesAxis(rule, chart, check, "secondaryAxis", "secondaryChartType", 2, "secondary");

            CheckAxisTitle(rule, check, "primaryAxisTitle", chart.PrimaryAxis, "primary value");
            CheckAxisTitle(rule, check, "secondaryAxisTitle", chart.SecondaryAxis, "secondary value");
            CheckAxisTitle(rule, check, "categoryAxisTitle", chart.CategoryAxis, "category");

            // categoryAxis names a header, and it passes when any series' category header equals
            // it under TextEquals. Blank headers are dropped, and duplicates are merged
            // case-insensitively for the message.
            string categoryColumn = GetAdditionalString(rule.Expected, "categoryAxis", null);
            if (!string.IsNullOrWhiteSpace(categoryColumn))
            {
                List<string> actual = (chart.Series ?? new List<SeriesInfo>())
                    .Select(s => s.CategoryHeader)
                    .Where(h => !string.IsNullOrWhiteSpace(h))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                bool matched = actual.Any(h => TextEquals(h, categoryColumn));
                check.Add(matched, actual.Count == 0
                    ? "category labels column could not be determined (expected '" + categoryColumn + "')."
                    : "category labels from column [" + string.Join(", ", actual) + "] (expected '" + categoryColumn + "').");
            }

            // hasSecondaryAxis is compared against whether the chart has a SecondaryAxis object at
            // all.
            bool? expectedSecondaryAxis = GetAdditionalNullableBool(rule.Expected, "hasSecondaryAxis");
            if (expectedSecondaryAxis.HasValue)
            {
                bool actual = chart.SecondaryAxis != null;
                check.Add(actual == expectedSecondaryAxis.Value, actual ? "secondary axis present." : "no secondary axis.");
            }

            CheckChartTitle(rule, chart, check);
        }

        /// <summary>
        /// Grades one value axis. With a named series, that series must be found and report this
        /// axis group, and an expected type is checked on it alone. Without a named series, every
        /// series on the group must have the expected type.
        /// </summary>
        private void CheckSeriesAxis(ValidatorRule rule, ChartInfo chart, CheckTally check,
            string seriesKey, string typeKey, int group, string label)
        {
            string requestedSeries = GetAdditionalString(rule.Expected, seriesKey, null);
            string expectedType = GetAdditionalString(rule.Expected, typeKey, null);

            SeriesInfo series = null;
            if (!string.IsNullOrWhiteSpace(requestedSeries))
            {
                series = FindSeries(chart, requestedSeries);
                if (series == null)
                {
                    check.Add(false, "series '" + requestedSeries + "' not found in " + SeriesNames(chart) + " (expected on the " + label + " axis).");
                    // When the named series is missing and a type was also expected, a second
                    // failure is added, so both expectations count against the chart.
                    if (!string.IsNullOrWhiteSpace(expectedType))
                    {
                        check.Add(false, "cannot check the " + label + " series type: series '" + requestedSeries + "' missing.");
                    }

                    return;
                }

                // An unreadable (null) axis group fails and is shown as (unreadable) in the
                // message.
                check.Add(series.AxisGroup.GetValueOrDefault() == group && series.AxisGroup.HasValue,
                    "series '" + requestedSeries + "' on axis group " + (series.AxisGroup.HasValue ? series.AxisGroup.ToString() : "(unreadable)") + " (expected " + label + ").");
            }

            if (string.IsNullOrWhiteSpace(expectedType))
            {
                return;
            }

            if (series != null)
            {
                check.Add(ChartTypeNames.AreEqual(series.ChartType, expectedType),
                    label + " series '" + series.Name + "' type '" + (series.ChartType ?? "(unreadable)") + "' (expected '" + ChartTypeNames.Normalize(expectedType) + "').");
                return;
            }

            // Example: if the secondary group holds one line series and one column series, a line
            // expectation fails because all of them must match. An axis with no series at all also
            // fails.
            List<SeriesInfo> onAxis = (chart.Series ?? new List<SeriesInfo>())
                .Where(s => s.AxisGroup.GetValueOrDefault() == group && s.AxisGroup.HasValue).ToList();
            bool all = onAxis.Count > 0 && onAxis.All(s => ChartTypeNames.AreEqual(s.ChartType, expectedType));
            check.Add(all, onAxis.Count == 0
                ? "no series on the " + label + " axis (expected type '" + ChartTypeNames.Normalize(expectedType) + "')."
                : label + "-axis series types [" + string.Join(", ", onAxis.Select(s => s.ChartType)) + "] (expected '" + ChartTypeNames.Normalize(expectedType) + "').");
        }

        private void CheckAxisTitle(ValidatorRule rule, CheckTally check, string key, AxisInfo axis, string label)
        {
            string requested = GetAdditionalString(rule.Expected, key, null);
            if (string.IsNullOrWhiteSpace(requested))
            {
                return;
            }

            // A title expectation for an axis the chart lacks is a failure, not a skipped check.
            if (axis == null)
            {
                check.Add(false, "no " + label + " axis found (expected title '" + requested + "').");
                return;
            }

            // A null HasTitle is read as no title, so the check fails and the message says the
            // axis has no title.
            bool matched = axis.HasTitle.GetValueOrDefault() && TextEquals(axis.Title, requested);
            check.Add(matched, axis.HasTitle.GetValueOrDefault()
                ? label + " axis title '" + axis.Title + "' (expected '" + requested + "')."
                : label + " axis has no title (expected '" + requested + "').");
        }
    }
}
