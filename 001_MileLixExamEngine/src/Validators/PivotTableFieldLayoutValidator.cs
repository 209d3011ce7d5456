/*
 * Scores a PivotTable's layout against expected row, column, value and filter field lists, an
 * aggregation function, and whether a PivotTable exists at all. Each expectation present counts as
 * one check in a passed/total tally with its own note, and the joined notes go to Score. A field
 * list matches when each expected name appears among the actual ones, comparing trimmed names
 * case-insensitively. Value captions lose their function prefix, while the other areas also accept
 * a date level such as 'Date (Years)' for 'Date'. AggregationNames turns the many spellings of an
 * aggregation function into one canonical name, so expected and actual functions can be compared.
 */
using System;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates the layout of a PivotTable: which fields are in row/column/value/filter areas and the aggregation function used.
    /// </summary>
    public class PivotTableFieldLayoutValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotTableFieldLayout;

        // Excel value-field captions are "<Function> of <field>".
        private static readonly string[] ValueFieldPrefixes = new[]
        {
            "Sum of ", "Average of ", "Count of ", "Max of ", "Min of ",
            "Product of ", "Count Numbers of ", "StdDev of ", "StdDevp of ", "Var of ", "Varp of "
        };

        /// <summary>
        /// Validation runs in order: something to check, a known function name, the PivotTable
        /// read, then a tally of one check per expectation.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            var pivotTableName = rule.Target?.PivotTableName;
            var expectedRowFields = GetAdditionalStringList(rule.Expected, "rowFields");
            var expectedColumnFields = GetAdditionalStringList(rule.Expected, "columnFields");
            var expectedValueFields = GetAdditionalStringList(rule.Expected, "valueFields");
            var expectedFilterFields = GetAdditionalStringList(rule.Expected, "filterFields");
            var expectedValueFunction = GetAdditionalString(rule.Expected, "valueFunction");
            var expectedHasPivotTable = GetAdditionalNullableBool(rule.Expected, "hasPivotTable");

            // A list counts only when non-empty, while hasPivotTable counts whenever it is given,
            // even as false.
            bool anythingChecked = (expectedRowFields != null && expectedRowFields.Count > 0) ||
                                   (expectedColumnFields != null && expectedColumnFields.Count > 0) ||
                                   (expectedValueFields != null && expectedValueFields.Count > 0) ||
                                   (expectedFilterFields != null && expectedFilterFields.Count > 0) ||
                                   !string.IsNullOrWhiteSpace(expectedValueFunction) ||
                                   expectedHasPivotTable.HasValue;
            if (!anythingChecked)
            {
                return NoCheckableExpectation(rule, "rowFields, columnFields, valueFields, filterFields, valueFunction, hasPivotTable");
            }

            string canonFunction = null;
            if (!string.IsNullOrWhiteSpace(expectedValueFunction))
            {
                // The function is normalized up front, so an unknown spelling is reported as
                // misconfiguration before the workbook is read.
                canonFunction = AggregationNames.Normalize(expectedValueFunction);
                if (canonFunction == null)
                {
                    return Misconfigured(rule, $"unknown valueFunction '{expectedValueFunction}'.",
                        "Expected Sum, Count, Average, Max, Min, Product, CountNumbers, StdDev, StdDevp, Var or Varp.");
                }
            }

            // The rule's own description stands in for the expected-layout text, with "see task"
            // when there is none.
            var expectedDescription = $"Expected PivotTable layout: {rule.Description ?? "see task"}";

            try
            {
                var pivotInfo = excel.GetPivotTableInfo(worksheet, pivotTableName);

                if (pivotInfo == null)
                {
                    // Only an explicit hasPivotTable of false turns a missing PivotTable into a
                    // pass. Every other expectation is then skipped.
                    if (expectedHasPivotTable == false)
                    {
                        return Pass(rule, $"No PivotTable on '{worksheet}', as expected.");
                    }
                    return Fail(rule, $"PivotTable '{pivotTableName ?? "(first)"}' not found on '{worksheet}'.", expectedDescription);
                }

                int total = 0;
                int passed = 0;
                var notes = new System.Collections.Generic.List<string>();
                // A found PivotTable satisfies hasPivotTable true and fails hasPivotTable false,
                // each as one check.
                if (expectedHasPivotTable.HasValue)
                {
                    total++;
                    if (expectedHasPivotTable.Value)
                    {
                        passed++;
                        notes.Add($"PivotTable '{pivotInfo.Name}' exists.");
                    }
                    else
                    {
                        notes.Add($"PivotTable '{pivotInfo.Name}' exists but none was expected.");
                    }
                }

                // Each area adds one check only when its list is non-empty. Only the Value area
                // strips function prefixes.
                CheckList("Row", expectedRowFields, pivotInfo.RowFields, stripPrefixes: false, ref total, ref passed, notes);
                CheckList("Column", expectedColumnFields, pivotInfo.ColumnFields, stripPrefixes: false, ref total, ref passed, notes);
                CheckList("Value", expectedValueFields, pivotInfo.ValueFields, stripPrefixes: true, ref total, ref passed, notes);
                CheckList("Filter", expectedFilterFields, pivotInfo.FilterFields, stripPrefixes: false, ref total, ref passed, notes);

                if (canonFunction != null)
                {
                    // The function expectation is a single check, however many value fields it
                    // covers.
                    total++;
                    var dataFields = pivotInfo.DataFields ?? new System.Collections.Generic.List<PivotDataFieldInfo>();
                    // If valueFields are given only those are checked, otherwise every source field in Values; each is
                    // matched by its source name or by its caption without the function prefix.
                    var targets = expectedValueFields != null && expectedValueFields.Count > 0
                        ? expectedValueFields.Select(v => StripValueFieldPrefix(v).Trim()).ToList()
                        : dataFields.Select(d => d.SourceName).Where(n => !string.IsNullOrEmpty(n)).ToList();

                    // No data fields, or no target names, fail the function check with a note.
                    if (dataFields.Count == 0 || targets.Count == 0)
                    {
                        notes.Add($"no value fields found (expected {canonFunction}).");
                    }
                    else
                    {
                        var mismatches = new System.Collections.Generic.List<string>();
                        foreach (var target in targets)
                        {
                            // A target matches a data field by source name or by caption without
                            // its prefix. For example, target 'Sales' matches caption 'Sum of
                            // Sales'.
                            var matches = dataFields.Where(d =>
                                string.Equals(d.SourceName?.Trim(), target, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(StripValueFieldPrefix(d.Caption ?? string.Empty).Trim(), target, StringComparison.OrdinalIgnoreCase)).ToList();
                            // If the same source appears in Values more than once, one entry with
                            // the expected function is enough.
                            bool ok = matches.Any(d => AggregationNames.Normalize(d.Function) == canonFunction);
                            if (!ok)
                            {
                                // A target absent from Values is reported as 'not in Values'.
                                // Functions that cannot be read show as '(unreadable)'.
                                var found = matches.Count == 0 ? "not in Values" : string.Join("/", matches.Select(d => d.Function ?? "(unreadable)"));
                                mismatches.Add($"'{target}' uses {found}");
                            }
                        }

                        // Every target must pass for the single function check to pass.
                        if (mismatches.Count == 0)
                        {
                            passed++;
                            notes.Add($"value field function is {canonFunction}.");
                        }
                        else
                        {
                            notes.Add($"value field function mismatch: {string.Join("; ", mismatches)} (expected {canonFunction}).");
                        }
                    }
                }

                // Example: with rowFields and valueFunction expected, matching rows and a
                // different function give 1 passed of 2 total.
                return Score(rule, passed, total, string.Join(" ", notes), expectedDescription);
            }
            catch (Exception ex)
            {
                // Any exception from the read or the checks becomes a failure that carries its
                // message.
                return Fail(rule, $"Error validating PivotTable field layout: {ex.Message}", expectedDescription);
            }
        }

        private static void CheckList(string label, System.Collections.Generic.List<string> expected,
            System.Collections.Generic.List<string> actual, bool stripPrefixes,
            ref int total, ref int passed, System.Collections.Generic.List<string> notes)
        {
            // An absent or empty expectation adds nothing to total, so it neither helps nor hurts
            // the score.
            if (expected == null || expected.Count == 0)
            {
                return;
            }

            total++;
            if (FieldListsMatch(actual, expected, stripPrefixes))
            {
                passed++;
                // Note a grouping the checker tolerated (e.g. "Date" standing for "Date (Years)"), so the text feedback
                // is honest about what was accepted.
                var viaGrouping = stripPrefixes || actual == null
                    ? new System.Collections.Generic.List<string>()
                    : actual.Where(a => expected.Any(e => IsDateLevelOf(a, e))).ToList();
                // On a match the note echoes the expected names, plus any actual date-level fields
                // that were accepted.
                notes.Add($"{label} fields contain [{string.Join(", ", expected)}]" +
                    (viaGrouping.Count > 0 ? $" (date levels {string.Join(", ", viaGrouping)})." : "."));
            }
            else
            {
                // On a mismatch the note shows the actual fields, or '(none)' when the area is
                // empty or missing.
                var actualText = actual != null && actual.Count > 0 ? string.Join(", ", actual) : "(none)";
                notes.Add($"{label} fields [{actualText}] do not contain expected [{string.Join(", ", expected)}].");
            }
        }

        private static string StripValueFieldPrefix(string fieldName)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(fieldName))
            {
                return fieldName;
            }

            // The first matching prefix wins. No prefix is the start of another, so 'StdDevp of '
            // is never cut as 'StdDev of '.
            foreach (var prefix in ValueFieldPrefixes)
            {
                if (fieldName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return fieldName.Substring(prefix.Length);
                }
            }

            return fieldName;
        }

        private static bool FieldListsMatch(System.Collections.Generic.List<string> actual,
            System.Collections.Generic.List<string> expected, bool stripPrefixes)
        {
            // An empty actual list fails any non-empty expectation. Extra actual fields are
            // allowed, because only containment is checked.
            if (actual == null || actual.Count == 0)
            {
                return false;
            }

            // Actual names are normalized once, and then each expected name must find a match
            // among them.
            var normalizedActual = actual.Select(a => (stripPrefixes ? StripValueFieldPrefix(a) : a).Trim()).ToList();
            foreach (var wanted in expected)
            {
                var normalizedWanted = (stripPrefixes ? StripValueFieldPrefix(wanted) : wanted).Trim();
                // Date-level matching is off for Value fields, where prefixes are stripped
                // instead.
                bool found = normalizedActual.Any(a => string.Equals(a, normalizedWanted, StringComparison.OrdinalIgnoreCase)
                    || (!stripPrefixes && IsDateLevelOf(a, normalizedWanted)));
                if (!found)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when <paramref name="actualField"/> is a date level of the source field <paramref name="expectedField"/>,
        /// e.g. "Date (Years)" of "Date".
        /// </summary>
        internal static bool IsDateLevelOf(string actualField, string expectedField)
        {
            // A null base name means the actual field is not a date level, so there is no match.
            var baseName = PivotGrouping.DateGroupBaseName(actualField);
            return baseName != null && expectedField != null
                && string.Equals(baseName, expectedField.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Shared aggregation-function naming for the PivotTable validators: maps the spellings used by readers and tasks
    /// (plain names, xl constant names and numeric codes) to one canonical name.
    /// </summary>
    internal static class AggregationNames
    {
        /// <summary>
        /// Keys hold only letters and digits and are compared case-insensitively. Each canonical
        /// name is reached from plain words, xl-style names and the numeric codes listed with it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Map =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "sum", "Sum" }, { "xlsum", "Sum" }, { "4157", "Sum" }, { "9", "Sum" }, { "109", "Sum" },
            { "average", "Average" }, { "avg", "Average" }, { "mean", "Average" }, { "xlaverage", "Average" }, { "4106", "Average" }, { "1", "Average" }, { "101", "Average" },
            { "count", "Count" }, { "counta", "Count" }, { "xlcount", "Count" }, { "4112", "Count" }, { "3", "Count" }, { "103", "Count" },
            { "countnumbers", "CountNumbers" }, { "countnums", "CountNumbers" }, { "xlcountnums", "CountNumbers" }, { "4113", "CountNumbers" }, { "2", "CountNumbers" }, { "102", "CountNumbers" },
            { "max", "Max" }, { "maximum", "Max" }, { "xlmax", "Max" }, { "4136", "Max" }, { "4", "Max" }, { "104", "Max" },
            { "min", "Min" }, { "minimum", "Min" }, { "xlmin", "Min" }, { "4139", "Min" }, { "5", "Min" }, { "105", "Min" },
            { "product", "Product" }, { "xlproduct", "Product" }, { "4149", "Product" }, { "6", "Product" }, { "106", "Product" },
            { "stddev", "StdDev" }, { "stdev", "StdDev" }, { "standarddeviation", "StdDev" }, { "xlstdev", "StdDev" }, { "4155", "StdDev" }, { "7", "StdDev" }, { "107", "StdDev" },
            { "stddevp", "StdDevp" }, { "stdevp", "StdDevp" }, { "xlstdevp", "StdDevp" }, { "4156", "StdDevp" }, { "8", "StdDevp" }, { "108", "StdDevp" },
            { "var", "Var" }, { "variance", "Var" }, { "xlvar", "Var" }, { "4164", "Var" }, { "10", "Var" }, { "110", "Var" },
            { "varp", "Varp" }, { "xlvarp", "Varp" }, { "4165", "Varp" }, { "11", "Varp" }, { "111", "Varp" }
        };

        /// <summary>Returns the canonical function name for any spelling, or null when unrecognised.</summary>
        public static string Normalize(string name)
        {
            // Null, empty or whitespace input returns null, like an unrecognised name.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Ignore separators so "Count Numbers" (written with a space) maps to "CountNumbers".
            var key = new string(name.Where(char.IsLetterOrDigit).ToArray());
            string canonical;
            // Example: 'Count Numbers' becomes the key 'CountNumbers', which finds the entry
            // 'countnumbers' and gives 'CountNumbers'. 'Std. Dev' becomes 'StdDev' in the same
            // way, while 'Median' returns null.
            return Map.TryGetValue(key, out canonical) ? canonical : null;
        }
    }
}
