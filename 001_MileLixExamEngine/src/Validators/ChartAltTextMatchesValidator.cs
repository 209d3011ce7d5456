/*
 * Grades a chart's accessibility settings, its alt text and whether it is marked decorative, using
 * chart details read from the saved workbook file. HasCheckableExpectation and ValidateRule decide
 * whether the rule's keys are usable. EvaluateChart adds one tally entry per configured
 * expectation, and DescribeExpected builds the expected-text summary from the same three keys.
 */
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates a chart's alt text and decorative flag, read from the saved workbook.
    /// </summary>
    public class ChartAltTextMatchesValidator : ChartValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ChartAltTextMatches;

        protected override string AcceptedKeys => "altText, altTextContains, decorative";

        /// <summary>
        /// Any one key is enough. decorative counts when it is merely present, even with an
        /// unusable value, and ValidateRule then reports that value as misconfigured.
        /// </summary>
        protected override bool HasCheckableExpectation(ValidatorRule rule)
        {
            return !string.IsNullOrWhiteSpace(GetAdditionalString(rule.Expected, "altText", null))
                || !string.IsNullOrWhiteSpace(GetAdditionalString(rule.Expected, "altTextContains", null))
                || HasAdditional(rule.Expected, "decorative");
        }

        protected override TaskResult ValidateRule(ValidatorRule rule)
        {
            // The HasAdditional test separates a decorative key holding something other than true
            // or false, which is a configuration error, from a missing key.
            if (HasAdditional(rule.Expected, "decorative")
                && GetAdditionalNullableBool(rule.Expected, "decorative") == null)
            {
                return Misconfigured(rule, "expected.decorative must be true or false.",
                    "Expected decorative true or false.");
            }

            // Null here means the decorative setting, if any, is usable.
            return null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            // Each configured expectation adds one phrase in a fixed order, giving for example
            // "Expected the chart to have alt text containing 'sales', marked as decorative."
            var parts = new System.Collections.Generic.List<string>();
            string altText = GetAdditionalString(rule.Expected, "altText", null);
            string contains = GetAdditionalString(rule.Expected, "altTextContains", null);
            bool? decorative = GetAdditionalNullableBool(rule.Expected, "decorative");

            if (!string.IsNullOrWhiteSpace(altText))
            {
                parts.Add("alt text '" + altText.Trim() + "'");
            }

            if (!string.IsNullOrWhiteSpace(contains))
            {
                parts.Add("alt text containing '" + contains.Trim() + "'");
            }

            if (decorative.HasValue)
            {
                parts.Add(decorative.Value ? "marked as decorative" : "not marked as decorative");
            }

            return "Expected the chart to have " + string.Join(", ", parts) + ".";
        }

        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            // When the saved-workbook details are unavailable, a single failing entry explains why
            // and no alt text checks run. The context's read error is shown in preference to the
            // not-found note.
            var detail = context.DetailFor(chart);
            if (detail == null)
            {
                check.Add(false, "the chart's alt text could not be read from the saved workbook (" +
                    (context.DetailsError ?? "chart '" + chart.ChartName + "' not found in the file") + ").");
                return;
            }

            string altText = GetAdditionalString(rule.Expected, "altText", null);
            string contains = GetAdditionalString(rule.Expected, "altTextContains", null);
            bool? decorative = GetAdditionalNullableBool(rule.Expected, "decorative");

            // altText and altTextContains may both be set; they are then checked independently,
            // each adding its own entry to the tally.
            if (!string.IsNullOrWhiteSpace(altText))
            {
                check.Add(ExpectationText.Same(detail.AltText, altText),
                    "alt text " + ExpectationText.Show(detail.AltText) + " (expected '" + altText.Trim() + "').");
            }

            if (!string.IsNullOrWhiteSpace(contains))
            {
                check.Add(ExpectationText.Contains(detail.AltText, contains),
                    "alt text " + ExpectationText.Show(detail.AltText) + " (expected it to contain '" + contains.Trim() + "').");
            }

            if (decorative.HasValue)
            {
                // The chart's own decorative flag is compared directly with the expectation, and
                // the message states both sides.
                check.Add(detail.Decorative == decorative.Value,
                    (detail.Decorative ? "marked" : "not marked") + " as decorative (expected " +
                    (decorative.Value ? "marked" : "not marked") + ").");
            }
        }
    }
}
