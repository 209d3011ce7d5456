using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks which of Excel's ready-made chart styles is applied.
    ///
    /// The style number the chart reports is compared with <c>chartStyle</c>. For an expected
    /// value of 200 or more, the style id held in the saved chart's style part also counts as a
    /// match.
    ///
    /// Usage in task.json:
    ///   "expected": { "chartStyle": 202 }
    /// </summary>
    public class ChartStyleMatchesValidator : ChartValidatorBase
    {
        public override ValidatorType Type
        {
            get { return ValidatorType.ChartStyleMatches; }
        }

        protected override string AcceptedKeys
        {
            get { return "chartStyle"; }
        }

        protected override bool HasCheckableExpectation(ValidatorRule rule)
        {
            return ExpectedStyle(rule) != null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            return string.Format("Expected chart style: {0}", ExpectedStyle(rule));
        }

        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            // The 0 fallback is unreachable in practice, since a rule with no expected style is
            // not checkable.
            int expected = ExpectedStyle(rule) ?? 0;
            if (chart.ChartStyle == null)
            {
                check.Add(false, string.Format("chart style could not be read (expected {0}).", expected));
                return;
            }

            string evidence = string.Format("chart style {0} (expected {1})", chart.ChartStyle.Value, expected);
            if (chart.ChartStyle.Value == expected)
            {
                check.Add(true, evidence + ".");
                return;
            }

            // A reopened workbook may report a different style number through COM while the
            // saved chart's style part still holds the expected one; that counts as a match.
            if (expected >= 200)
            {
                ChartDetailInfo detail = context.DetailFor(chart);
                if (detail != null && detail.StyleId == expected)
                {
                    check.Add(true, string.Format(
                        "chart style {0} in the saved chart's style part (COM reports {1} after a reopen).",
                        expected, chart.ChartStyle.Value));
                    return;
                }
                // Shown only when the style part was read and held a different id, to help explain
                // the miss.
                if (detail != null && detail.StyleId != null)
                {
                    evidence += string.Format("; the saved chart's style part says {0}", detail.StyleId);
                }
            }

            // A gallery position is not matched against an internal id; the note only points it out.
            if (expected < 100 && chart.ChartStyle.Value >= 200)
            {
                evidence += "; note: COM reports internal style IDs (201+), not gallery positions";
            }

            check.Add(false, evidence + ".");
        }

        private int? ExpectedStyle(ValidatorRule rule)
        {
            // Prefer the typed value, then fall back to the additional field.
            if (rule.Expected != null && rule.Expected.ChartStyle != null) return rule.Expected.ChartStyle;
            return GetAdditionalNullableInt(rule.Expected, "chartStyle");
        }
    }
}
