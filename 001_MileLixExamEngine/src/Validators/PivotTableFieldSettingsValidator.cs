/*
 * Grades one PivotTable field's settings against the rule's expected block. Configuration problems
 * (no field name, nothing to check, an unknown aggregation name) are returned before the bridge is
 * called. Next, the PivotTable description is read once. The aggregation is checked against the
 * Values-area data fields, and the row/column/filter settings are checked against the matching
 * FieldSettings entry. Each requested setting counts as one check, and the passed/total pair with
 * the collected notes goes to Score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Usage.PivotTableFieldSettings — checks the settings of one PivotTable field: the aggregation
    /// of a value field (eg "summarised by Count of Sex"), or the row/column/filter field's report layout
    /// (Compact/Outline/Tabular), blank-line-after-each-item and subtotal settings, and field sort order.
    ///
    /// Settings reported by the bridge live in two places: data fields (the Values area — <c>Function</c>) and the other
    /// fields (<c>PivotTableInfo.FieldSettings</c> — <c>LayoutForm</c>, <c>InsertBlankLineAfterLabel</c>, <c>ShowSubtotals</c>,
    /// <c>SortOrder</c>).
    ///
    /// Config:
    /// <code>
    ///   "expected": { "fieldName": "Count of Sex", "aggregationType": "Count" },
    ///   "expected": { "fieldName": "Price", "insertBlankLine": true, "showSubtotals": true, "layout": "Outline" }
    /// </code>
    /// At least one setting must be given.
    /// </summary>
    public class PivotTableFieldSettingsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotTableFieldSettings;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            var pivotName = rule.Target?.PivotTableName;
            var fieldName = GetAdditionalString(rule.Expected, "fieldName");
            if (string.IsNullOrWhiteSpace(fieldName))
                return Misconfigured(rule, "no fieldName specified.", "Expected a PivotTable field name.");

            // When both keys are present, insertBlankLine wins, because the second key is read
            // only if the first yields null.
            bool? expectBlankLine = GetAdditionalNullableBool(rule.Expected, "insertBlankLine")
                                 ?? GetAdditionalNullableBool(rule.Expected, "insertBlankLineAfterLabel");
            bool? expectSubtotals = GetAdditionalNullableBool(rule.Expected, "showSubtotals");
            string expectLayout = FirstAdditionalString(rule.Expected, "layoutForm", "layout");
            string expectSortOrder = GetAdditionalString(rule.Expected, "fieldSortOrder");
            string expectAggregation = FirstAdditionalString(rule.Expected, "aggregationType", "function");

            // An explicit false still counts as a requested setting, since only null or blank
            // values are treated as absent here.
            if (expectBlankLine == null && expectSubtotals == null
                && string.IsNullOrWhiteSpace(expectLayout)
                && string.IsNullOrWhiteSpace(expectSortOrder)
                && string.IsNullOrWhiteSpace(expectAggregation))
                return NoCheckableExpectation(rule, "insertBlankLine, showSubtotals, layout, fieldSortOrder, aggregationType");

            string normalizedAggregation = null;
            if (!string.IsNullOrWhiteSpace(expectAggregation))
            {
                // Normalize returns null for a name it does not know, so a typo is reported as
                // misconfiguration rather than scored as a failed check. Both sides are later
                // normalized, so they compare in the same form.
                normalizedAggregation = AggregationNames.Normalize(expectAggregation);
                if (normalizedAggregation == null)
                    return Misconfigured(rule, $"unknown aggregationType '{expectAggregation}'.",
                        "Expected Sum, Average, Count, Max, Min, ...");
            }
            var expected = $"Expected settings for PivotTable field '{fieldName}': {rule.Description ?? "see task"}";

            try
            {
                var info = excel.GetPivotTableInfo(worksheet, pivotName);
                // A missing PivotTable fails the whole rule outright, because none of the
                // requested checks can run.
                if (info == null)
                    return Fail(rule, $"PivotTable '{pivotName ?? "(first)"}' not found on '{worksheet}'.", expected);

                // total grows by one for each requested setting and passed for each one met.
                // Example: aggregation and layout requested, with only the aggregation matching,
                // gives passed 1 of total 2.
                int total = 0, passed = 0;
                var notes = new List<string>();

                if (normalizedAggregation != null)
                {
                    total++;
                    // Matching is on the source field name or the shown caption, trimmed and
                    // case-insensitive, so "Sex" or "Count of Sex" finds a data field shown as
                    // "Count of Sex". Several data fields can share
                    // one source, and any one of them with the expected function passes.
                    var dataFields = (info.DataFields ?? new List<PivotDataFieldInfo>())
                        .Where(d => string.Equals(d.SourceName?.Trim(), fieldName.Trim(), StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(d.Caption?.Trim(), fieldName.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // If no data field matches, the field may still have an aggregation recorded
                    // among the non-data field settings, so that entry is tried before failing.
                    if (dataFields.Count == 0)
                    {
                        // No data field of this source; accept the aggregation recorded in the settings dictionary.
                        var settings = FindFieldSettings(info.FieldSettings, fieldName);
                        // A null settings entry or a different normalized aggregation leaves
                        // passed unchanged, but total has already counted the check.
                        if (settings != null && AggregationNames.Normalize(settings.AggregationType) == normalizedAggregation)
                        {
                            passed++; notes.Add($"'{fieldName}' summarized by {normalizedAggregation}.");
                        }
                        else
                            notes.Add($"'{fieldName}' is not in the Values area (expected {normalizedAggregation}).");
                    }
                    else if (dataFields.Any(d => AggregationNames.Normalize(d.Function) == normalizedAggregation))
                    {
                        passed++; notes.Add($"'{fieldName}' summarized by {normalizedAggregation}.");
                    }
                    else
                        notes.Add($"'{fieldName}' summarized by {string.Join("/", dataFields.Select(d => d.Function ?? "(unreadable)"))}, expected {normalizedAggregation}.");
                }

                if (expectBlankLine != null || expectSubtotals != null || !string.IsNullOrWhiteSpace(expectLayout) || !string.IsNullOrWhiteSpace(expectSortOrder))
                {
                    var settings = FindFieldSettings(info.FieldSettings, fieldName);
                    // The field is not among the row, column or filter settings, so every
                    // requested setting check fails.
                    if (settings == null)
                    {
                        var known = info.FieldSettings != null ? string.Join(", ", info.FieldSettings.Keys) : "(none)";
                        // Each requested setting still enters the denominator. Example: layout and
                        // subtotals requested for a missing field adds 2 to total and nothing to
                        // passed, giving 0 of 2 for those checks.
                        int missingChecks = (expectBlankLine != null ? 1 : 0) + (expectSubtotals != null ? 1 : 0)
                                          + (!string.IsNullOrWhiteSpace(expectLayout) ? 1 : 0) + (!string.IsNullOrWhiteSpace(expectSortOrder) ? 1 : 0);
                        total += missingChecks;
                        notes.Add($"field '{fieldName}' is not a row/column/filter field of the PivotTable. Available: [{known}].");
                    }
                    else
                    {
                        CompareBool("blank line after each item", expectBlankLine, settings.InsertBlankLineAfterLabel, ref total, ref passed, notes);
                        CompareBool("subtotals", expectSubtotals, settings.ShowSubtotals, ref total, ref passed, notes);

                        if (!string.IsNullOrWhiteSpace(expectLayout))
                        {
                            total++;
                            // A layout the bridge could not read counts as a failed check, not a
                            // skipped one.
                            if (settings.LayoutForm == null)
                                notes.Add("report layout could not be read.");
                            else if (string.Equals(settings.LayoutForm, expectLayout.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                passed++; notes.Add($"layout '{settings.LayoutForm}' matches.");
                            }
                            else notes.Add($"layout '{settings.LayoutForm}', expected '{expectLayout}'.");
                        }
                        if (!string.IsNullOrWhiteSpace(expectSortOrder))
                        {
                            total++;
                            // Sort order follows the same rule as layout: unreadable fails,
                            // otherwise a trimmed, case-insensitive name match.
                            if (settings.SortOrder == null)
                                notes.Add("field sort order could not be read.");
                            else if (string.Equals(settings.SortOrder, expectSortOrder.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                passed++; notes.Add($"sort order '{settings.SortOrder}' matches.");
                            }
                            else notes.Add($"sort order '{settings.SortOrder}', expected '{expectSortOrder}'.");
                        }
                    }
                }

                return Score(rule, passed, total, string.Join(" ", notes), expected);
            }
            catch (Exception ex)
            {
                // An exception from the bridge discards any partial tally and fails the rule,
                // keeping the message as evidence.
                return Fail(rule, $"Error checking PivotTable field settings: {ex.Message}", expected);
            }
        }

        /// <summary>
        /// Adds nothing when the setting was not requested. Otherwise it counts one check, and an
        /// unreadable actual value counts against it. Example: expected true with actual false
        /// gives total +1, passed unchanged, and a note reading "... = False, expected True."
        /// </summary>
        private static void CompareBool(string label, bool? expected, bool? actual, ref int total, ref int passed, List<string> notes)
        {
            if (!expected.HasValue) return;
            total++;
            if (!actual.HasValue) { notes.Add($"{label} setting could not be read."); return; }
            if (actual.Value == expected.Value) { passed++; notes.Add($"{label} = {actual.Value} matches."); }
            else notes.Add($"{label} = {actual.Value}, expected {expected.Value}.");
        }

        private static PivotFieldSettings FindFieldSettings(Dictionary<string, PivotFieldSettings> fieldSettings, string fieldName)
        {
            // An empty field name or a missing dictionary yields null, which callers treat as
            // "field not found".
            if (fieldSettings == null || string.IsNullOrEmpty(fieldName)) return null;
            // The exact lookup uses the dictionary's own comparer. The scan below then retries
            // with trimmed, case-insensitive keys, and the first key met in enumeration order
            // wins.
            if (fieldSettings.TryGetValue(fieldName, out var exact)) return exact;
            foreach (var kvp in fieldSettings)
                if (string.Equals(kvp.Key?.Trim(), fieldName.Trim(), StringComparison.OrdinalIgnoreCase)) return kvp.Value;
            return null;
        }
    }
}
