using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// RangeValues.Matches — checks the cached values of a small bounded range on a worksheet, cell by cell:
    /// the labels and figures of a small support table, or a stored constant (a copied-out block) that
    /// must no longer hold formulas.
    ///
    /// <para><c>expected.values</c> is either an array of rows (<c>[[1,2],[3,4]]</c>) matching the range's shape, or
    /// a flat array matching the range's cells in row-major order. A number is matched with a small absolute
    /// tolerance (<c>expected.tolerance</c>, default 0.001); text is matched ignoring surrounding whitespace, and
    /// ignoring case when <c>caseSensitive</c> is false; a JSON null (or "") expects an empty cell. Cells are read
    /// as their values, so a derived block is judged by the figures it shows.</para>
    ///
    /// <para><c>expected.noFormulas: true</c> additionally requires every cell in the range to hold a constant,
    /// not a formula — "this range is a literal copy of the answers, not a set of calculations"; the two
    /// conditions are scored as two checks of the same candidate.</para>
    /// </summary>
    public class RangeValuesMatchesValidator : ValidatorBase
    {
        /// <summary>Safety cap on how many cells a range may cover when reading the values.</summary>
        private const int MaxCells = 2000;

        public override ValidatorType Type => ValidatorType.RangeValuesMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            var range = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            var expectedRaw = GetAdditionalRaw(rule.Expected, "values");
            var noFormulas = GetAdditionalNullableBool(rule.Expected, "noFormulas");
            // Giving noFormulas as false is rejected rather than ignored, so it is never misread
            // as a request for a check.
            if (HasAdditional(rule.Expected, "noFormulas") && noFormulas != true)
                return Misconfigured(rule, "expected.noFormulas must be true (leave it out otherwise).", "Expected noFormulas: true.");
            if (expectedRaw == null && noFormulas != true)
                return NoCheckableExpectation(rule, "values, noFormulas");

            var parsed = A1Range.Parse(range);
            if (string.IsNullOrWhiteSpace(worksheet) || parsed == null || parsed.IsWholeColumns || parsed.IsWholeRows)
                return Misconfigured(rule, $"the target needs a worksheet and a bounded range (got '{range}').",
                    "Expected a target range such as \"A1:D5\".");

            int rows = parsed.Row2 - parsed.Row1 + 1;
            int cols = parsed.Column2 - parsed.Column1 + 1;
            // The long multiply avoids int overflow for very large rectangles before they are
            // compared with the cap.
            if ((long)rows * cols > MaxCells)
                return Misconfigured(rule, $"the range {parsed.Address} has more than {MaxCells} cells.",
                    "Expected a smaller range.");

            object[,] expected = null;
            if (expectedRaw != null)
            {
                // The expected grid is validated before any workbook read, so shape errors are
                // reported as misconfiguration.
                expected = ExpectedGrid(expectedRaw, rows, cols, out var formatProblem);
                if (expected == null)
                    return Misconfigured(rule, formatProblem,
                        $"Expected {rows} row(s) of {cols} value(s) for {parsed.Address}.");
            }
            bool caseSensitive = GetAdditionalBool(rule.Expected, "caseSensitive");
            double tolerance = 0.001;
            if (TryGetAdditionalDouble(rule.Expected, "tolerance", out var tol) && tol >= 0) tolerance = tol;
            var expectedEvidence = $"Expected {parsed.Address} on '{worksheet}' to hold " +
                $"{(expected != null ? "the given values" : "values")}" +
                $"{(noFormulas == true ? " as constants (no formulas)" : string.Empty)}.";

            var tally = new CheckTally();
            if (expected != null)
            {
                object[,] actual;
                try { actual = excel.GetRangeValues(worksheet, parsed.Address); }
                catch (Exception ex) { return CouldNotRead(rule, $"the values of {parsed.Address} on '{worksheet}' ({ex.Message})", expectedEvidence); }
                // A result whose shape differs from the parsed range is treated as unreadable
                // rather than compared partly.
                if (actual == null || actual.GetLength(0) != rows || actual.GetLength(1) != cols)
                    return CouldNotRead(rule, $"the values of {parsed.Address} on '{worksheet}'", expectedEvidence);

                var wrong = new List<string>();
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        if (Same(actual[r, c], expected[r, c], tolerance, caseSensitive)) continue;
                        wrong.Add($"{A1Range.CellName(parsed.Row1 + r, parsed.Column1 + c)} is {Show(actual[r, c])} (expected {Show(expected[r, c])})");
                    }
                // All the value cells together make a single check, so one wrong cell fails the
                // values part as a whole. Only the first five differences are listed.
                tally.Add(wrong.Count == 0,
                    wrong.Count == 0 ? $"all {rows * cols} cell(s) hold the expected values."
                        : $"{wrong.Count} of {rows * cols} cell(s) differ: {string.Join("; ", wrong.Take(5))}{(wrong.Count > 5 ? "; ..." : string.Empty)}.");
            }
            if (noFormulas == true)
            {
                object[,] formulas;
                try { formulas = excel.GetRangeFormulas(worksheet, parsed.Address); }
                catch (Exception ex) { return CouldNotRead(rule, $"the formulas of {parsed.Address} on '{worksheet}' ({ex.Message})", expectedEvidence); }
                if (formulas == null || formulas.GetLength(0) != rows || formulas.GetLength(1) != cols)
                    return CouldNotRead(rule, $"the formulas of {parsed.Address} on '{worksheet}'", expectedEvidence);
                var withFormulas = new List<string>();
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        if (formulas[r, c] is string f && f.StartsWith("=", StringComparison.Ordinal))
                            withFormulas.Add($"{A1Range.CellName(parsed.Row1 + r, parsed.Column1 + c)} ({f})");
                tally.Add(withFormulas.Count == 0, withFormulas.Count == 0
                    ? "no cell holds a formula."
                    : $"{withFormulas.Count} cell(s) still hold formulas: {string.Join(", ", withFormulas.Take(5))}{(withFormulas.Count > 5 ? ", ..." : string.Empty)}.");
            }

            return Score(rule, tally.Passed, tally.Total, $"{parsed.Address} on '{worksheet}': {tally.Evidence}", expectedEvidence);
        }

        /// <summary>
        /// Expands the expected JSON — an array of rows (exact shape) or a flat array (row-major, whole range
        /// must match) — to a rows x cols grid of plain CLR values (string, double/decimal, bool or null).
        /// </summary>
        internal static object[,] ExpectedGrid(object raw, int rows, int cols, out string problem)
        {
            problem = null;
            var arr = raw as JArray;
            if (arr == null) { problem = "expected.values must be an array of rows or a flat array of values."; return null; }

            var grid = new object[rows, cols];
            // An empty array falls through to the flat branch, where it only fits a range of zero
            // cells, which the range parsing never yields.
            bool allRows = arr.Count > 0 && arr.All(t => t is JArray);
            if (allRows)
            {
                if (arr.Count != rows || arr.Any(t => ((JArray)t).Count != cols))
                {
                    problem = $"expected.values has {arr.Count} row(s) of {string.Join("/", arr.Select(t => ((JArray)t).Count).Distinct())} value(s); the range has {rows} x {cols}.";
                    return null;
                }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        grid[r, c] = Plain(((JArray)arr[r])[c]);
                return grid;
            }
            if (arr.Any(t => t is JArray || t is JObject)) { problem = "expected.values mixes rows and single values."; return null; }
            if (arr.Count != rows * cols) { problem = $"expected.values has {arr.Count} value(s); the range has {rows * cols} cell(s)."; return null; }
            for (int i = 0; i < arr.Count; i++)
                grid[i / cols, i % cols] = Plain(arr[i]);
            return grid;
        }

        /// <summary>
        /// Nested arrays and objects become null, which means an empty cell is expected.
        /// </summary>
        private static object Plain(JToken token) => token is JValue v ? v.Value : null;

        /// <summary>
        /// Compares an actual cell value with an expected one: empty matches empty, numbers with an absolute
        /// tolerance, booleans exactly, text with the invariant comparison
        /// (case-insensitive when <paramref name="caseSensitive"/> is false). An actual text is never accepted
        /// for an expected number.
        /// </summary>
        internal static bool Same(object actual, object want, double tolerance, bool caseSensitive)
        {
            bool actualEmpty = actual == null || (actual is string a0 && a0.Length == 0),
                 wantEmpty = want == null || (want is string w0 && w0.Trim().Length == 0);
            if (wantEmpty || actualEmpty) return wantEmpty && actualEmpty;
            // A numeric-looking string such as "5" in the expectation is compared as text, not as
            // a number.
            if (!(want is string) && TryToDouble(want, out var wantNum))
            {
                if (!TryToDouble(actual, out var actualNum)) return false;
                // A text cell holding digits never matches an expected number, even if it parses.
                return !(actual is string) && Math.Abs(actualNum - wantNum) <= tolerance;
            }
            if (want is bool wb) return actual is bool ab && ab == wb;
            var text = Convert.ToString(want, CultureInfo.InvariantCulture).Trim();
            // Round-trip formatting makes a double that is compared as text show all its digits,
            // such as 0.1 as "0.1" instead of a rounded form.
            var shown = actual is double d ? d.ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(actual, CultureInfo.InvariantCulture).Trim();
            return string.Equals(shown, text, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        private static string Show(object v)
        {
            if (v == null || (v is string s0 && s0.Length == 0)) return "(empty)";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double || v is float || v is decimal || v is int || v is long || v is short || v is byte)
                return Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("0.######", CultureInfo.InvariantCulture);
            var text = Convert.ToString(v, CultureInfo.InvariantCulture);
            // Numeric-looking text is tagged "(text)" so that evidence shows why "5" did not match
            // 5.
            bool numericText = double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            return "'" + text + "'" + (numericText ? " (text)" : string.Empty);
        }
    }
}
