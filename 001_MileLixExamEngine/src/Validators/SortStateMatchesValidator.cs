/*
 * Reads a worksheet's recorded sort state through the Excel bridge and scores up to two checks:
 * the first sort level against the expected primary field and order, and the second level against
 * the secondary ones. Each expected field that is present adds one check. Field names are compared
 * trimmed and without regard to case, and orders are compared after NormalizeSortOrder, which
 * SubtotalStructureMatchesValidator also calls. A missing sort state or a read error fails the
 * rule as a whole.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verifies that a worksheet's saved sort order (primary and, optionally,
    /// secondary sort level) matches the expected sort keys.
    /// </summary>
    public class SortStateMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.SortStateMatches;

        /// <summary>
        /// Maps sort direction spellings onto ASCENDING / DESCENDING: the plain
        /// words and their short forms, the "A to Z" style labels, the legacy
        /// XLAscending / XLDescending names and their numeric values 1 and 2.
        /// Any other text comes back trimmed and upper-cased.
        /// </summary>
        internal static string NormalizeSortOrder(string order)
        {
            if (string.IsNullOrWhiteSpace(order))
                return null;
            // Upper-casing with the invariant culture first lets every test below be an exact
            // comparison, so " a to z " becomes "A TO Z" and then "ASCENDING".
            var o = order.Trim().ToUpperInvariant();
            if (o == "ASCENDING" || o == "ASC" || o == "A TO Z" || o == "A-Z" ||
                o == "SMALLEST TO LARGEST" || o == "OLDEST TO NEWEST" || o == "XLASCENDING" ||
                o == "1")  // XLAscending
                return "ASCENDING";
            if (o == "DESCENDING" || o == "DESC" || o == "Z TO A" || o == "Z-A" ||
                o == "LARGEST TO SMALLEST" || o == "NEWEST TO OLDEST" ||
                o == "XLDESCENDING" || o == "2")
                return "DESCENDING";
            // Unrecognised text is returned instead of null, so callers can still compare it or
            // reject it; "Up" becomes "UP".
            return o;
        }

        /// <summary>
        /// Whether a level's stored order matches the expected one, comparing
        /// both after normalization. When no order is expected, any stored
        /// order matches.
        /// </summary>
        private static bool SortOrdersMatch(string actual, string expected)
        {
            if (string.IsNullOrEmpty(expected))
                return true;
            // A null actual order normalizes to null and so never equals a non-empty expected
            // order, while "asc" and "Smallest to Largest" both become ASCENDING and match.
            return string.Equals(NormalizeSortOrder(actual), NormalizeSortOrder(expected),
                StringComparison.Ordinal);
        }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var sheet = rule.Target?.Worksheet;
            var field = rule.Expected?.SortField;
            var order = rule.Expected?.SortOrder;
            var field2 = rule.Expected?.SecondSortField;
            var order2 = rule.Expected?.SecondSortOrder;

            // Only the fields decide whether there is anything to check, so an order given without
            // its field is never judged, and a secondary field on its own still yields one check.
            if (string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(field2))
                return NoCheckableExpectation(rule, "sortField, sortOrder, secondSortField, secondSortOrder");

            // A missing order renders as nothing, e.g. "Expected sort by 'Region' ."
            var expectedDesc = $"Expected sort by '{field}' {order}" +
                (string.IsNullOrWhiteSpace(field2) ? "." : $", then by '{field2}' {order2}.");

            try
            {
                var sort = excel.GetSortState(sheet);
                // Any non-empty level list goes on to be scored, and a missing second level is
                // treated below as a failed check, not as a read failure.
                if (sort == null || sort.Levels == null || sort.Levels.Count == 0)
                    return Fail(rule, $"No sort state found on worksheet '{sheet}'.", expectedDesc);

                int checks = 0, passed = 0;
                var notes = new System.Collections.Generic.List<string>();

                if (!string.IsNullOrWhiteSpace(field))
                {
                    checks++;
                    // Indexing the first level is safe because the level count was checked above.
                    var primary = sort.Levels[0];
                    bool ok = Same(primary.Field, field) &&
                              SortOrdersMatch(primary.Order, order);
                    if (ok) { passed++; notes.Add($"Primary sort: '{primary.Field}' {primary.Order} matches."); }
                    else notes.Add($"Primary sort: '{primary.Field}' {primary.Order}, " +
                                   $"expected '{field}' {order}.");
                }

                if (!string.IsNullOrWhiteSpace(field2))
                {
                    checks++;
                    // When no second level exists the check is still counted, so a matching
                    // primary gives a score of 1 of 2.
                    if (sort.Levels.Count >= 2)
                    {
                        var secondary = sort.Levels[1];
                        bool ok = Same(secondary.Field, field2) &&
                                  SortOrdersMatch(secondary.Order, order2);
                        if (ok) { passed++; notes.Add($"Secondary sort: '{secondary.Field}' {secondary.Order} matches."); }
                        else notes.Add($"Secondary sort: '{secondary.Field}' {secondary.Order}, " +
                                       $"expected '{field2}' {order2}.");
                    }
                    else
                    {
                        notes.Add($"No secondary sort level found, expected '{field2}' {order2}.");
                    }
                }

                // The notes joined by spaces become the evidence, with passed and checks as the
                // score.
                return Score(rule, passed, checks, string.Join(" ", notes), expectedDesc);
            }
            catch (Exception ex)
            {
                // Exceptions from the bridge or from the checks become a plain failure that
                // carries the message.
                return Fail(rule, $"Error reading sort state: {ex.Message}", expectedDesc);
            }
        }

        private static bool Same(string a, string b)
        {
            // A null on either side never matches, and surrounding whitespace is ignored.
            return a != null && b != null &&
                   string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
