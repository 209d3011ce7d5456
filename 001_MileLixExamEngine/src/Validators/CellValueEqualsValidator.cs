/*
 * Checks that one cell's value equals the rule's expected value by trying numeric, boolean, date
 * and text comparisons in that order, passing on the first that matches. A missing cell reference
 * or expected value is reported as a configuration problem, and an empty cell fails. The optional
 * extra keys tolerance and caseInsensitive adjust the numeric and text steps.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates that a cell value exactly matches expected value.
    /// Handles text, numbers, dates, and booleans.
    /// </summary>
    public class CellValueEqualsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ExcelCellValueEquals;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            if (excel == null)
                throw new ArgumentNullException(nameof(excel));
            if (rule == null)
                throw new ArgumentNullException(nameof(rule));

            string worksheet = rule.Target.Worksheet;
            string cellRef = rule.Target.CellReference;
            object expectedValue = rule.Expected.Value;

            if (string.IsNullOrWhiteSpace(cellRef))
            {
                return Misconfigured(rule, "no target cell specified.", "Expected a cell reference.");
            }

            // Without an expected value the rule cannot be graded; the argument lists the keys
            // this validator accepts, for the message.
            if (expectedValue == null)
            {
                return NoCheckableExpectation(rule, "value (and optional tolerance, caseInsensitive)");
            }

            try
            {
                object actualValue = excel.GetCellValue(worksheet, cellRef);

                if (actualValue == null)
                {
                    return Fail(rule, $"Cell {cellRef} is empty.",
                        $"Expected: {expectedValue}");
                }

                // Text comparison ignores case unless the rule sets caseInsensitive to false.
                bool caseInsensitive = GetAdditionalBool(rule.Expected, "caseInsensitive", true);
                double tolerance = 0.001;
                // tolerance arrives as text and is parsed with the invariant culture, so '0.01'
                // reads the same on any machine locale. An unparseable value keeps the 0.001
                // default without any warning.
                string toleranceString = GetAdditionalString(rule.Expected, "tolerance", null);
                if (toleranceString != null && double.TryParse(toleranceString, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double parsedTolerance))
                {
                    tolerance = parsedTolerance;
                }

                // Example: expected 3.14 against a cell holding 3.1415 differs by 0.0015, above
                // the default tolerance, so this step fails. The date step is then skipped, and
                // the text step compares '3.1415' with '3.14' and fails too.
                if (TryCompareNumeric(actualValue, expectedValue, tolerance))
                {
                    return Pass(rule, $"Cell {cellRef} value '{actualValue}' matches expected '{expectedValue}'.");
                }

                if (TryCompareBoolean(actualValue, expectedValue))
                {
                    return Pass(rule, $"Cell {cellRef} boolean value matches expected.");
                }

                // Two numbers are compared as numbers only; a date cell still compares as a date.
                bool bothNumbers = !(actualValue is DateTime) && !(expectedValue is DateTime)
                    && TryToDouble(actualValue, out _) && TryToDouble(expectedValue, out _);
                if (!bothNumbers && TryCompareDateTime(actualValue, expectedValue))
                {
                    return Pass(rule, $"Cell {cellRef} date value matches expected.");
                }

                // Both sides are trimmed, so leading or trailing spaces in the cell do not cause a
                // mismatch.
                string actualString = actualValue.ToString().Trim();
                string expectedString = expectedValue.ToString().Trim();

                if (caseInsensitive)
                {
                    if (string.Equals(actualString, expectedString, StringComparison.OrdinalIgnoreCase))
                    {
                        return Pass(rule, $"Cell {cellRef} value '{actualString}' matches expected (case-insensitive).");
                    }
                }
                else
                {
                    if (string.Equals(actualString, expectedString, StringComparison.Ordinal))
                    {
                        return Pass(rule, $"Cell {cellRef} value '{actualString}' matches expected.");
                    }
                }

                return Fail(rule, $"Cell {cellRef} contains '{actualString}'.", $"Expected: '{expectedString}'");
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error reading cell {cellRef}: {ex.Message}",
                    $"Expected value: {expectedValue}");
            }
        }

        /// <summary>
        /// Applies only when both values convert to double; otherwise it returns false so the next
        /// kind of comparison is tried. The tolerance is inclusive, so a difference exactly equal
        /// to it passes.
        /// </summary>
        private bool TryCompareNumeric(object actual, object expected, double tolerance)
        {
            if (!TryToDouble(actual, out double actualDouble))
                return false;

            if (!TryToDouble(expected, out double expectedDouble))
                return false;

            return Math.Abs(actualDouble - expectedDouble) <= tolerance;
        }

        private bool TryCompareBoolean(object actual, object expected)
        {
            bool? actualBool = TryToBool(actual);
            bool? expectedBool = TryToBool(expected);

            if (!actualBool.HasValue || !expectedBool.HasValue)
                return false;

            return actualBool.Value == expectedBool.Value;
        }

        /// <summary>
        /// Compares calendar dates only and ignores the time of day. When either side is not a
        /// DateTime, both are turned into text and parsed with the current culture, so ambiguous
        /// day/month text can parse differently on different machines.
        /// </summary>
        private bool TryCompareDateTime(object actual, object expected)
        {
            if (actual is DateTime actualDate)
            {
                if (expected is DateTime expectedDate)
                {
                    return actualDate.Date == expectedDate.Date;
                }
            }

            if (DateTime.TryParse(actual?.ToString(), out DateTime parsedActual))
            {
                if (DateTime.TryParse(expected?.ToString(), out DateTime parsedExpected))
                {
                    return parsedActual.Date == parsedExpected.Date;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a real bool or text that bool.TryParse understands, 'true' or 'false' in any
        /// letter case. Numbers such as 1 or 0 give null, so they are never treated as booleans.
        /// </summary>
        private bool? TryToBool(object value)
        {
            if (value is bool boolValue)
                return boolValue;

            if (bool.TryParse(value?.ToString(), out bool result))
                return result;

            return null;
        }
    }
}
