/*
 * Checks a workbook-defined name through the Excel bridge, in a fixed order where the first
 * mismatch returns. The name must resolve to a non-empty refers-to text. When an expected
 * reference is given, both references are reduced by Split to a sheet and an A1 address and
 * compared case-insensitively. When a scope is given, it is read separately and compared last. Any
 * exception from the bridge becomes a failed result.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates that a name is defined in the workbook's Name Manager, what it
    /// points at, and (when requested) its scope.
    /// </summary>
    public class NamedRangeExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.NamedRangeExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var name = GetAdditionalString(rule.Expected, "name") ?? ValueToString(rule.Expected?.Value);
            // An empty value here turns off the address comparison entirely.
            var refersTo = GetAdditionalString(rule.Expected, "refersTo") ?? rule.Target?.RangeReference;
            var scope = GetAdditionalString(rule.Expected, "scope");

            if (string.IsNullOrWhiteSpace(name))
            {
                return Misconfigured(rule, "no defined name specified (expected.value or expected.name).", "Expected a named range name.");
            }

            // This text is reused by every failure after this point. For example, name "Tax",
            // refersTo "B4" and scope "Workbook" give "Expected a defined name 'Tax' referring to
            // B4 with Workbook scope."
            var expectationText =
                $"Expected a defined name '{name}'" +
                (string.IsNullOrWhiteSpace(refersTo) ? string.Empty : $" referring to {refersTo}") +
                (string.IsNullOrWhiteSpace(scope) ? string.Empty : $" with {scope} scope") +
                ".";

            try
            {
                var actual = excel.GetNamedRangeRefersTo(name);
                // A null or empty refers-to text is treated as the name not being defined.
                if (string.IsNullOrEmpty(actual))
                {
                    return Fail(rule, $"Named range '{name}' not found.", expectationText);
                }

                if (!string.IsNullOrWhiteSpace(refersTo))
                {
                    Split(actual, out var actualSheet, out var actualAddress);
                    // Example: an actual value of "=Sheet1!$B$4" splits to ("Sheet1", "B4"), and
                    // an expected value of "B4" splits to (null, "B4").
                    Split(refersTo, out var expectedSheet, out var expectedAddress);

                    // When the expected reference names no worksheet, the
                    // worksheet comes from the rule's target.
                    if (expectedSheet == null && !string.IsNullOrWhiteSpace(rule.Target?.Worksheet))
                    {
                        expectedSheet = rule.Target.Worksheet.Trim();
                    }

                    var sameAddress = string.Equals(actualAddress, expectedAddress, StringComparison.OrdinalIgnoreCase);
                    // If no sheet is known after the fallback, any sheet is accepted and the
                    // address alone decides. Otherwise "sheet1" matches "Sheet1", because case is
                    // ignored.
                    var sameSheet = expectedSheet == null
                        || string.Equals(actualSheet, expectedSheet, StringComparison.OrdinalIgnoreCase);

                    if (!sameAddress || !sameSheet)
                    {
                        return Fail(rule, $"Named range '{name}' refers to '{actual}'.", expectationText);
                    }
                }

                if (!string.IsNullOrWhiteSpace(scope))
                {
                    // The scope is read only when one is requested. A null result counts as
                    // unreadable, which is reported apart from a mismatch.
                    var actualScope = excel.GetNamedRangeScope(name);
                    if (actualScope == null)
                    {
                        return CouldNotRead(rule, $"the scope of '{name}'", expectationText);
                    }

                    // Both sides are trimmed, and case is ignored.
                    if (!string.Equals(actualScope.Trim(), scope.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail(rule, $"Named range '{name}' has scope '{actualScope}'.", expectationText);
                    }
                }

                return Pass(rule, $"Named range '{name}' exists (refers to '{actual}').");
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error: {ex.Message}", expectationText);
            }
        }

        /// <summary>
        /// Splits a defined-name reference into its worksheet and normalised A1
        /// address: <c>='Sales'!$B$4</c> → <c>("Sales", "B4")</c>. The worksheet is
        /// <c>null</c> when the reference carries none.
        /// </summary>
        private static void Split(string refersTo, out string sheet, out string address)
        {
            // Null input is treated as empty, and one leading '=' is dropped.
            var clean = (refersTo ?? string.Empty).Trim();
            if (clean.StartsWith("="))
            {
                clean = clean.Substring(1);
            }

            // The last '!' is used, so an exclamation mark inside a quoted sheet name stays in the
            // sheet part.
            var bang = clean.LastIndexOf('!');
            sheet = null;
            if (bang >= 0)
            {
                sheet = clean.Substring(0, bang).Trim();
                // For quoted sheet names, the outer quotes are removed and doubled quotes are
                // collapsed. For example, "'Q1''s Data'" becomes "Q1's Data".
                if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
                {
                    sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
                }

                clean = clean.Substring(bang + 1);
            }

            // Dollar signs are removed and the text is upper-cased, so "$b$4" equals "B4" and
            // "A1:$C$3" becomes "A1:C3".
            address = clean.Replace("$", string.Empty).Trim().ToUpperInvariant();
        }
    }
}
