/*
 * Checks a chart's top-left anchor cell against an expected cell, allowing one row and one column
 * either way, diagonals included. The expected cell comes from the first of topLeftCell, position
 * or cellReference in the expectation, falling back to the rule target's cell reference.
 * ValidateRule rejects it unless TryParseCell accepts it. EvaluateChart reads the chart's
 * TopLeftCell, or Position when that is null, parses both cells to 1-based row and column numbers,
 * and adds one pass/fail entry. Its message tells an exact hit, a near hit and a miss apart.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks a chart's top-left corner against an expected cell, within one cell either way.
    /// </summary>
    public class ChartPositionMatchesValidator : ChartValidatorBase
    {
        /// <summary>Rows and columns either way.</summary>
        private const int Tolerance = 1;

        public override ValidatorType Type => ValidatorType.ChartPositionMatches;

        protected override string AcceptedKeys => "topLeftCell, position, cellReference (expected), or target.cellReference";

        protected override bool HasCheckableExpectation(ValidatorRule rule) => !string.IsNullOrWhiteSpace(ExpectedAnchor(rule));

        protected override TaskResult ValidateRule(ValidatorRule rule)
        {
            string anchor = ExpectedAnchor(rule);
            // For example "$b$10" normalises to "B10" and parses, while "10B" or a bare "B" does
            // not.
            if (!TryParseCell(anchor, out _, out _))
            {
                return Misconfigured(rule, "'" + anchor + "' is not a cell reference.", "Expected a cell such as \"A10\".");
            }

            return null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            return $"Expected the chart's top-left corner at {NormalizeCell(ExpectedAnchor(rule))} (±{Tolerance} row/column).";
        }

        protected override void EvaluateChart(ValidatorRule rule, ChartInfo chart, CheckTally check, ChartContext context)
        {
            string expected = NormalizeCell(ExpectedAnchor(rule));

            // Position is used only when TopLeftCell is null.
            string actual = chart.TopLeftCell ?? chart.Position;
            if (string.IsNullOrWhiteSpace(actual))
            {
                check.Add(false, "chart position could not be read (expected " + expected + ").");
                return;
            }

            TryParseCell(expected, out int expectedRow, out int expectedCol);
            if (!TryParseCell(actual, out int actualRow, out int actualCol))
            {
                check.Add(false, "chart position '" + actual + "' could not be parsed (expected " + expected + ").");
                return;
            }

            bool exact = actualRow == expectedRow && actualCol == expectedCol;
            // Example: expected C5 is row 5, column 3. An actual D6 differs by 1 and 1, so it
            // passes as within one cell. An actual E5 differs by 2 columns and fails.
            bool within = Math.Abs(actualRow - expectedRow) <= Tolerance && Math.Abs(actualCol - expectedCol) <= Tolerance;
            check.Add(within,
                exact ? "top-left corner at " + NormalizeCell(actual) + "."
                : within ? "top-left corner at " + NormalizeCell(actual) + ", within one cell of " + expected + "."
                : "top-left corner at " + NormalizeCell(actual) + " (expected " + expected + ").");
        }

        private string ExpectedAnchor(ValidatorRule rule)
        {
            // The expectation keys win over the rule target, in the order listed.
            string anchor = FirstAdditionalString(rule.Expected, "topLeftCell", "position", "cellReference");
            if (anchor == null)
            {
                anchor = rule.Target?.CellReference;
            }

            return anchor;
        }

        /// <summary>
        /// Strips absolute-reference dollar signs, trims and upper-cases. A null cell becomes an
        /// empty string.
        /// </summary>
        private static string NormalizeCell(string cell) =>
            (cell ?? string.Empty).Replace("$", string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// Parses an A1 reference into a 1-based <paramref name="row"/> and <paramref name="col"/>.
        /// Sheet prefixes and ranges are ignored -- a position is a single cell.
        /// </summary>
        private static bool TryParseCell(string cellRef, out int row, out int col)
        {
            row = 0;
            col = 0;
            string text = NormalizeCell(cellRef);
            // The sheet prefix is cut at the last '!' and a range is cut at the first ':', so
            // "Sheet1!B2:D9" becomes "B2".
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                text = text.Substring(bang + 1);
            }

            int colon = text.IndexOf(':');
            if (colon >= 0)
            {
                text = text.Substring(0, colon);
            }

            int i = 0;
            for (; i < text.Length && text[i] >= 'A' && text[i] <= 'Z'; i++)
            {
                // Letters fold in base 26 with A = 1, so "AB" gives 1 × 26 + 2 = 28.
                col = col * 26 + (text[i] - 'A' + 1);
            }

            // Fails when there are no leading letters or nothing follows them, so "A" and "10" are
            // both rejected.
            if (i == 0 || i >= text.Length)
            {
                return false;
            }

            // The row must parse as an integer greater than zero, so "A0" is rejected.
            return int.TryParse(text.Substring(i), out row) && row > 0;
        }
    }
}
