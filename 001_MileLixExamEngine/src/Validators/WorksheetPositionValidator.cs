/*
 * Checks where a named worksheet sits in the tab order against up to three conditions: an absolute
 * position, a sheet it must follow and a sheet it must precede. The rule's different spellings are
 * normalized first. Each condition that is present adds one to the total, and one to the passed
 * count when it is met. Both counts go to Score together with a listing of the full sheet order.
 * Positions are 1-based, as GetWorksheetPosition returns them, and a value below 1 means the sheet
 * was not found.
 */
using System;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class WorksheetPositionValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.WorksheetPosition;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // The worksheet named in the target takes precedence over an expected.worksheet entry.
            string worksheet = rule.Target?.Worksheet
                ?? GetAdditionalString(rule.Expected, "worksheet", null);

            // position may be a number (5), "first"/"last", or phrased relative
            // to another sheet ("after Cover", "before Appendix"). `value` is
            // the same bare spelling.
            string position = GetAdditionalString(rule.Expected, "position", null)
                              ?? ValueToString(rule.Expected?.Value);

            string afterSheet = GetAdditionalString(rule.Expected, "afterSheet", null);
            string beforeSheet = GetAdditionalString(rule.Expected, "beforeSheet", null);

            if (string.IsNullOrWhiteSpace(worksheet))
                return Misconfigured(rule, "no worksheet name specified.",
                    "Expected a worksheet name for the position check.");

            if (string.IsNullOrWhiteSpace(position) &&
                string.IsNullOrWhiteSpace(afterSheet) && string.IsNullOrWhiteSpace(beforeSheet))
                return NoCheckableExpectation(rule,
                    "position (number, first, last, 'after X', 'before X'), afterSheet, beforeSheet");

            // "after Cover" / "before Appendix" may be written either way; fold
            // the relational spelling into its key.
            string pos = (position ?? string.Empty).Trim();
            // "after Cover" sets afterSheet to "Cover", dropping the six characters of "after ",
            // and clears pos. If a separate afterSheet key is also given, pos keeps the phrase and
            // is later reported as an unknown position.
            if (pos.StartsWith("after ", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(afterSheet))
            {
                afterSheet = pos.Substring(6).Trim();
                pos = string.Empty;
            }
            else if (pos.StartsWith("before ", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(beforeSheet))
            {
                // Works the same way for "before ", dropping seven characters.
                beforeSheet = pos.Substring(7).Trim();
                pos = string.Empty;
            }

            string expected =
                $"Expected worksheet '{worksheet}'" +
                (pos.Length > 0 ? $" at position '{pos}'" : string.Empty) +
                (string.IsNullOrWhiteSpace(afterSheet) ? string.Empty : $" immediately after '{afterSheet}'") +
                (string.IsNullOrWhiteSpace(beforeSheet) ? string.Empty : $" immediately before '{beforeSheet}'") + ".";

            try
            {
                // The length of this list is the sheet count, which is what "last" is compared
                // against.
                string[] names = excel.GetWorksheetNames() ?? new string[0];
                int actual = excel.GetWorksheetPosition(worksheet);

                // If the target sheet is missing, the rule fails at once, before any condition is
                // counted.
                if (actual < 1)
                    return Fail(rule, $"Worksheet '{worksheet}' not found.", expected);
                int count = names.Length;

                int total = 0, passed = 0;
                var parts = new System.Collections.Generic.List<string>();

                if (pos.Length > 0)
                {
                    total++;
                    string p = pos.ToLowerInvariant();
                    bool ok;
                    // For example, with order 'A','B','C' and target C at 3 of 3, "last" passes,
                    // "first" fails and "3" passes. Any other word ends the check as
                    // Misconfigured, even if other conditions were given.
                    if (p == "last" || p == "rightmost")
                        ok = actual == count;
                    else if (p == "first" || p == "leftmost")
                        ok = actual == 1;
                    else if (int.TryParse(pos, out int n))
                        ok = actual == n;
                    else
                        return Misconfigured(rule, $"unknown position '{position}'.", expected);

                    if (ok) passed++;
                    parts.Add($"'{worksheet}' is at position {actual} of {count}.");
                }

                if (!string.IsNullOrWhiteSpace(afterSheet))
                {
                    total++;
                    int anchor = excel.GetWorksheetPosition(afterSheet);
                    // A missing anchor sheet still counts in the total, so it lowers the score
                    // instead of being skipped.
                    if (anchor < 1)
                        parts.Add($"sheet '{afterSheet}' not found.");
                    else if (actual == anchor + 1)
                    {
                        passed++;
                        parts.Add($"'{worksheet}' is immediately after '{afterSheet}'.");
                    }
                    else
                        parts.Add($"'{worksheet}' is at position {actual}, '{afterSheet}' at {anchor}.");
                }

                if (!string.IsNullOrWhiteSpace(beforeSheet))
                {
                    total++;
                    // For example, a target at 2 with beforeSheet at 3 passes, because 2 equals 3
                    // - 1.
                    int anchor = excel.GetWorksheetPosition(beforeSheet);
                    if (anchor < 1)
                        parts.Add($"sheet '{beforeSheet}' not found.");
                    else if (actual == anchor - 1)
                    {
                        passed++;
                        parts.Add($"'{worksheet}' is immediately before '{beforeSheet}'.");
                    }
                    else
                        parts.Add($"'{worksheet}' is at position {actual}, '{beforeSheet}' at {anchor}.");
                }

                // The order listing is added whatever the outcome, so the evidence always shows
                // the actual tab order.
                parts.Add("Order: " + string.Join(", ", names.Select(s => $"'{s}'")) + ".");

                return Score(rule, passed, total, string.Join(" ", parts), expected);
            }
            catch (Exception ex)
            {
                // A bridge error fails the rule with its message; results returned earlier inside
                // the try, such as Misconfigured, are not affected.
                return Fail(rule, $"Error checking worksheet position: {ex.Message}", expected);
            }
        }
    }
}
