using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verifies that the grouped rows are subtotalled the way the task asked:
    /// <c>expected.groupByField</c> is the column whose value marks a group,
    /// <c>expected.subtotalFunction</c> the aggregate, <c>expected.subtotalColumn</c>
    /// the column being aggregated, and <c>expected.sortField</c> /
    /// <c>expected.sortOrder</c> the sort that has to be in place (subtotalling
    /// only splits on <em>consecutive</em> changes, so data must be sorted first).
    ///
    /// <code>
    /// "validator": {
    ///   "type": "SubtotalStructureMatches",
    ///   "target":   { "worksheet": "Data" },
    ///   "expected": {
    ///     "groupByField":     "Region",
    ///     "subtotalFunction": "Sum",        // optional: Sum, Count, Avg, ...
    ///     "subtotalColumn":   "Revenue",    // optional
    ///     "sortField":        "Region",     // optional
    ///     "sortOrder":        "Ascending"   // optional
    ///   }
    /// }
    /// </code>
    /// </summary>
    public class SubtotalStructureMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.SubtotalStructureMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var sheet = rule.Target?.Worksheet;
            var groupBy = GetAdditionalString(rule.Expected, "groupByField");
            // "function" is accepted as another name for subtotalFunction; the first one present
            // is used.
            var functionText = FirstAdditionalString(rule.Expected, "subtotalFunction", "function");
            var expectedColumn = GetAdditionalString(rule.Expected, "subtotalColumn");
            var sortField = rule.Expected?.SortField;
            var sortOrder = rule.Expected?.SortOrder;

            if (string.IsNullOrWhiteSpace(groupBy) && string.IsNullOrWhiteSpace(functionText) &&
                string.IsNullOrWhiteSpace(expectedColumn) && string.IsNullOrWhiteSpace(sortField) &&
                string.IsNullOrWhiteSpace(sortOrder))
            {
                return NoCheckableExpectation(rule,
                    "groupByField, subtotalFunction, subtotalColumn, sortField, sortOrder");
            }

            string wantFunction = null;
            if (!string.IsNullOrWhiteSpace(functionText))
            {
                wantFunction = AggregationNames.Normalize(functionText);
                if (wantFunction == null)
                    return Misconfigured(rule, $"unknown subtotal function '{functionText}'.",
                        "Expected Sum, Count, Average, ...");
            }

            string wantOrder = null;
            if (!string.IsNullOrWhiteSpace(sortOrder))
            {
                wantOrder = SortStateMatchesValidator.NormalizeSortOrder(sortOrder);
                // NormalizeSortOrder hands back unknown text rather than null, so the result must
                // be tested against both known values.
                if (wantOrder != "ASCENDING" && wantOrder != "DESCENDING")
                    return Misconfigured(rule, $"unknown sort order '{sortOrder}'.",
                        "Expected Ascending or Descending.");
            }

            var expectedDesc = "Expected subtotals" +
                (string.IsNullOrWhiteSpace(groupBy) ? "" : $" at each change in '{groupBy}'") +
                (wantFunction == null ? "" : $" using {wantFunction}") +
                (string.IsNullOrWhiteSpace(expectedColumn) ? "" : $" of '{expectedColumn}'") + ".";

            try
            {
                // A sheet without subtotals fails outright; the detail checks only run once
                // subtotals exist.
                if (!excel.HasSubtotals(sheet))
                    return Fail(rule, $"No subtotals found on worksheet '{sheet}'.", expectedDesc);

                var info = excel.GetSubtotalInfo(sheet);
                if (info == null)
                    return CouldNotRead(rule, $"the subtotal structure on '{sheet}'", expectedDesc);

                int checks = 0, passed = 0;
                var notes = new List<string>();

                if (!string.IsNullOrWhiteSpace(groupBy))
                {
                    checks++;
                    if (Same(info.GroupByField, groupBy))
                    { passed++; notes.Add($"grouped by '{info.GroupByField}'."); }
                    else notes.Add($"grouped by '{info.GroupByField ?? "(not detected)"}', expected '{groupBy}'.");
                }

                // Which column is subtotalled, and with what function. Excel allows
                // several subtotal levels per worksheet, so checks look at the whole
                // list, never only the first entry.
                var columns = info.SubtotalColumns ?? new List<string>();
                // Some readers fill only the single SubtotalColumn; it is folded into the list so
                // the check below covers both shapes. This can add to the list held by info.
                if (columns.Count == 0 && info.SubtotalColumn != null)
                    columns.Add(info.SubtotalColumn);

                if (!string.IsNullOrWhiteSpace(expectedColumn))
                {
                    checks++;
                    if (columns.Any(c => Same(c, expectedColumn)))
                    { passed++; notes.Add($"subtotals on '{expectedColumn}'."); }
                    else notes.Add($"subtotalled column(s) [{string.Join(", ", columns)}], expected '{expectedColumn}'.");
                }

                if (wantFunction != null)
                {
                    checks++;
                    var got = info.Function;
                    // With several subtotalled columns the overall Function may belong to another
                    // column, so the asked-about column's own function is preferred when known.
                    if (!string.IsNullOrWhiteSpace(expectedColumn) && info.FunctionsByColumn != null)
                    {
                        // Judge the function of the column that was asked about.
                        foreach (var kv in info.FunctionsByColumn)
                        {
                            if (Same(kv.Key, expectedColumn)) { got = kv.Value; break; }
                        }
                    }
                    // Both sides are normalised, so "Avg" and "Average" compare equal; an
                    // undetected function normalises to something other than the wanted name and
                    // fails.
                    if (AggregationNames.Normalize(got) == wantFunction)
                    { passed++; notes.Add($"function {wantFunction}."); }
                    else notes.Add($"function '{got ?? "(not detected)"}', expected {wantFunction}.");
                }

                if (wantOrder != null || !string.IsNullOrWhiteSpace(sortField))
                {
                    checks++;
                    String whySort;
                    // Asking for only a sort field checks ascending order by default.
                    var sortOk = CheckSort(excel, sheet, info, sortField, wantOrder ?? "ASCENDING", out whySort);
                    if (sortOk) passed++;
                    notes.Add(whySort);
                }

                return Score(rule, passed, checks, string.Join(" ", notes), expectedDesc);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error checking subtotals: {ex.Message}", expectedDesc);
            }
        }

        /// <summary>
        /// The data has to be sorted by the grouping column before subtotals mean
        /// anything. Judged from the groups Excel actually produced - a single
        /// group's rows must be adjacent, and groups must come out in the wanted
        /// order - falling back to the workbook's recorded sort state only when
        /// no group rows could be read.
        /// </summary>
        private static bool CheckSort(IExcelBridge excel, string worksheet, SubtotalInfo info,
                                      string sortField, string order, out string why)
        {
            var keys = info.GroupKeys;
            // Group keys are used only when the sort field is the grouping column or is not given;
            // sorting by any other field has to be read from the recorded sort state.
            if ((string.IsNullOrWhiteSpace(sortField) || Same(sortField, info.GroupByField)) &&
                keys != null && keys.Count > 0)
            {
                // A key seen twice means the same value formed two separate groups, which only
                // happens when the data was not sorted by it; blanks and case variants count as
                // one key.
                var split = keys.GroupBy(k => (k ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (split.Count > 0)
                {
                    why = $"groups [{string.Join(", ", split)}] appear more than once " +
                          $"(data was not sorted by '{info.GroupByField}' before subtotalling).";
                    return false;
                }
                for (var i = 1; i < keys.Count; i++)
                {
                    var cmp = CompareKeys(keys[i - 1], keys[i]);
                    // Equal neighbours pass in either order; only a strict inversion fails.
                    if (order == "ASCENDING" && cmp > 0 || order == "DESCENDING" && cmp < 0)
                    {
                        why = $"groups are not in {order.ToLowerInvariant()} order " +
                              $"('{keys[i - 1]}' before '{keys[i]}').";
                        return false;
                    }
                }
                why = $"groups sorted {order.ToLowerInvariant()} by '{info.GroupByField}' ({keys.Count} groups).";
                return true;
            }

            var sort = excel.GetSortState(worksheet);
            // Only the first sort level is compared; a secondary level is ignored here.
            var level = sort?.Levels?.FirstOrDefault();
            if (level == null)
            {
                // An empty sortField here means the group keys could not be read.
                why = $"no sort state recorded (expected sort by '{sortField}').";
                return false;
            }
            var ok = Same(level.Field, string.IsNullOrWhiteSpace(sortField) ? info.GroupByField : sortField) &&
                     SortStateMatchesValidator.NormalizeSortOrder(level.Order) == order;
            why = $"sorted by '{level.Field}' {level.Order} (expected '{sortField}' {order.ToLowerInvariant()}).";
            return ok;
        }

        /// <summary>
        /// Compares two group keys: numbers as numbers, everything else as
        /// culture-invariant text, ignoring case.
        /// </summary>
        private static int CompareKeys(string a, string b)
        {
            double da, db;
            // Numbers compare numerically only when both keys parse, so "10" follows "9"; a mix of
            // number and text falls back to text order.
            if (double.TryParse(a, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out da) &&
                double.TryParse(b, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out db))
                return da.CompareTo(db);
            return string.Compare(a ?? string.Empty, b ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.CompareOptions.IgnoreCase);
        }

        private static bool Same(string a, string b)
        {
            return a != null && b != null &&
                   string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
