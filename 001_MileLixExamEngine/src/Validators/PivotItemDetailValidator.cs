/*
 * Checks the drill-down state of PivotTable items in the saved workbook against lists of items
 * that should be expanded or collapsed. ValidateCore first rejects rules that have nothing to
 * check or a contradictory setup, and builds the expected-state text. It then reads the PivotTable
 * definitions on the target sheet and narrows them to candidates through PivotGrouping.Select. For
 * each candidate it resolves the target field, either by name or as a date level of a grouped
 * source field, and CheckItems adds entries to a per-candidate CheckTally. The first candidate
 * whose tally fully passes returns a pass; otherwise the candidate with the most passed checks is
 * scored.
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
    /// Validates which items of a PivotTable field are expanded and which are collapsed (drill-down state),
    /// as read from the saved copy of the workbook.
    /// </summary>
    public class PivotItemDetailValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotItemDetail;

        /// <summary>Keys this validator understands inside <c>expected</c>, for the no-checkable-expectation notice.</summary>
        private const string AcceptedKeys =
            "fieldName or groupedFrom + groupBy, and expandedItems and/or collapsedItems";

        /// <summary>
        /// Configuration checks run in a fixed order: missing item lists, then worksheet, then
        /// field identification, then groupBy, then conflicting items. The workbook is only read
        /// after all of them pass.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            var pivotTableName = rule.Target?.PivotTableName;
            var fieldName = GetAdditionalString(rule.Expected, "fieldName");
            var groupedFrom = GetAdditionalString(rule.Expected, "groupedFrom");
            var groupBy = GetAdditionalStringList(rule.Expected, "groupBy");
            // Missing lists become empty, so the count checks and loops below never meet null.
            var expanded = GetAdditionalStringList(rule.Expected, "expandedItems") ?? new List<string>();
            var collapsed = GetAdditionalStringList(rule.Expected, "collapsedItems") ?? new List<string>();

            // An empty expectation is reported before any configuration problem, so a rule with no
            // item lists gets this result even if its target is also incomplete.
            if (expanded.Count == 0 && collapsed.Count == 0)
            {
                return NoCheckableExpectation(rule, AcceptedKeys);
            }
            if (string.IsNullOrWhiteSpace(worksheet))
            {
                return Misconfigured(rule, "no target worksheet specified.",
                    "Expected target.worksheet: the sheet of the PivotTable.");
            }

            bool byName = !string.IsNullOrWhiteSpace(fieldName);
            bool byLevel = !string.IsNullOrWhiteSpace(groupedFrom);
            // Exactly one way of naming the field is allowed. Both given and neither given both
            // land here, and the reason text says which case occurred.
            if (byName == byLevel)
            {
                return Misconfigured(rule,
                    byName ? "both fieldName and groupedFrom are given." : "no fieldName or groupedFrom given.",
                    "Expected either expected.fieldName or expected.groupedFrom + expected.groupBy.");
            }

            string normalizedLevel = null;
            if (byLevel)
            {
                // A date level is named by a single groupBy entry. Lists with zero entries or two
                // or more are rejected rather than one being picked.
                if (groupBy == null || groupBy.Count != 1)
                {
                    return Misconfigured(rule, "groupedFrom needs exactly one groupBy level (e.g. \"years\").",
                        "Expected groupBy: one of seconds, minutes, hours, days, months, quarters, years.");
                }
                // NormalizeLevel yields null for spellings it does not know, which is caught next.
                // The normalized form is what level fields are compared against in
                // ResolveLevelField.
                normalizedLevel = PivotGrouping.NormalizeLevel(groupBy[0]);
                if (normalizedLevel == null)
                {
                    return Misconfigured(rule, $"unknown groupBy level '{groupBy[0]}'.",
                        "Expected groupBy: one of seconds, minutes, hours, days, months, quarters, years.");
                }
            }
            else if (groupBy != null && groupBy.Count > 0)
            {
                return Misconfigured(rule, "groupBy is only used with groupedFrom.",
                    "Expected fieldName alone, or groupedFrom + groupBy.");
            }

            // Uses ItemEquals, so '5' in one list and '5.0' in the other count as the same item
            // and are reported as a conflict.
            var conflict = expanded.FirstOrDefault(e => collapsed.Any(c => ItemEquals(c, e)));
            if (conflict != null)
            {
                return Misconfigured(rule, $"item '{conflict}' is listed as both expanded and collapsed.",
                    "Expected each item in one list only.");
            }

            // Capitalize only upper-cases the first letter of the normalized level for display.
            var whatForDescription = byLevel ? $"the {Capitalize(normalizedLevel)} level of '{groupedFrom}'" : $"'{fieldName}'";
            // Null entries for empty lists are dropped at the join. For example, collapsed A, B
            // with no expanded items and fieldName 'Region' gives "Expected in 'Region': collapsed
            // A, B."
            var parts = new[]
            {
                collapsed.Count > 0 ? $"collapsed {string.Join(", ", collapsed)}" : null,
                expanded.Count > 0 ? $"expanded {string.Join(", ", expanded)}" : null
            };
            var expectedDescription = $"Expected in {whatForDescription}: " +
                                       string.Join("; ", parts.Where(s => s != null)) + ".";

            List<PivotTableDefinitionInfo> pivots;
            try
            {
                // Only this read is guarded here. A thrown error becomes a could-not-read result
                // that carries the exception message.
                pivots = excel.GetPivotTableDefinitions(worksheet);
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, $"the PivotTables on '{worksheet}' ({ex.Message})", expectedDescription);
            }
            // A null list is treated apart from an empty one and reported as the saved copy of the
            // workbook being unreadable.
            if (pivots == null)
            {
                return CouldNotRead(rule, $"the PivotTables on '{worksheet}' (no saved copy of the workbook could be read)", expectedDescription);
            }

            // A null result means no candidate could be chosen. selectionProblem then holds the
            // reason, which is reported as a plain failure.
            var candidates = PivotGrouping.Select(pivots, worksheet, pivotTableName, () => excel.GetWorksheetNames(), out var selectionProblem);
            if (candidates == null)
            {
                return Fail(rule, selectionProblem, expectedDescription);
            }

            // Every candidate PivotTable is checked: the first that passes wins, otherwise the closest one is reported.
            CheckTally bestCheck = null;
            PivotTableDefinitionInfo bestPivot = null;
            foreach (var pivot in candidates)
            {
                // Each candidate gets a fresh tally, so checks from different PivotTables never
                // mix.
                var check = new CheckTally();
                var target = byLevel
                    ? ResolveLevelField(pivot, groupedFrom, normalizedLevel, check)
                    : ResolveNamedField(pivot, fieldName, check);
                // When the field cannot be resolved, the resolver has already added a failed check
                // explaining why, so item checks are skipped.
                if (target != null)
                {
                    CheckItems(target, expanded, collapsed, check);
                }

                if (check.AllPassed)
                {
                    return Pass(rule, $"PivotTable '{pivot.Name}': {check.Evidence}");
                }
                // Strictly greater keeps the earliest candidate on ties, and the first candidate
                // always seeds the best.
                if (bestCheck == null || check.Passed > bestCheck.Passed)
                {
                    bestCheck = check;
                    bestPivot = pivot;
                }
            }

            // With several candidates, the message says how many were checked and names the
            // closest one.
            var prefix = candidates.Count > 1
                ? $"None of the {candidates.Count} PivotTables on '{worksheet}' matches; closest is '{bestPivot.Name}': "
                : $"PivotTable '{bestPivot.Name}': ";
            // Passes the closest candidate's passed and total counts, together with its evidence,
            // to Score.
            return Score(rule, bestCheck.Passed, bestCheck.Total, prefix + bestCheck.Evidence, expectedDescription);
        }

        /// <summary>
        /// The date level field of the grouped source field, preferring one that is in the Rows or Columns area.
        /// </summary>
        private static PivotCacheFieldInfo ResolveLevelField(PivotTableDefinitionInfo pivot, string groupedFrom, string level, CheckTally check)
        {
            var source = PivotGrouping.FindSourceField(pivot, groupedFrom);
            if (source == null)
            {
                check.Add(false, $"the PivotTable has no source field '{groupedFrom}'.");
                return null;
            }

            var levels = PivotGrouping.LevelFields(pivot, source);
            // Among level fields of the wanted level, OrderByDescending on the boolean puts
            // on-axis fields first. The stable sort keeps the original order among equal entries.
            var onAxis = levels
                .Where(f => PivotGrouping.NormalizeLevel(f.GroupBy) == level)
                .OrderByDescending(f => IsOnAxis(f))
                .FirstOrDefault();

            // The failure text tells apart a source with no level fields at all and one grouped
            // only by other levels. Null is returned in both cases.
            if (onAxis == null)
            {
                check.Add(false, levels.Count == 0
                    ? $"'{groupedFrom}' is not grouped, so it has no {Capitalize(level)} level."
                    : $"'{groupedFrom}' is grouped by {PivotGrouping.Describe(PivotGrouping.Levels(levels))}, with no {Capitalize(level)} level.");
            }
            return onAxis;
        }

        private static PivotCacheFieldInfo ResolveNamedField(PivotTableDefinitionInfo pivot, string fieldName, CheckTally check)
        {
            // Names are searched across all fields before captions, so a field whose name matches
            // wins over an earlier field whose caption matches.
            var field = pivot.Fields.FirstOrDefault(f => PivotGrouping.NameEquals(f.Name, fieldName))
                        ?? pivot.Fields.FirstOrDefault(f => PivotGrouping.NameEquals(f.Caption, fieldName));
            if (field == null)
            {
                // The failure lists every field's display name, so a misspelt fieldName can be
                // seen against what exists.
                check.Add(false, $"the PivotTable has no field '{fieldName}' (fields: " +
                               string.Join(", ", pivot.Fields.Select(f => $"'{PivotGrouping.DisplayName(f)}'")) + ").");
            }
            return field;
        }

        private static void CheckItems(PivotCacheFieldInfo field, List<string> expanded, List<string> collapsed, CheckTally check)
        {
            var name = PivotGrouping.DisplayName(field);
            // A field outside Rows and Columns fails as one check, however many items were
            // expected.
            if (!IsOnAxis(field))
            {
                check.Add(false, $"'{name}' is not in the Rows (Axis) or Columns (Legend) area (it is in " +
                               $"{PivotGrouping.DescribeAxis(field.Axis)}), so its items cannot be expanded or collapsed.");
                return;
            }
            // A missing or empty item list is treated as unreadable and likewise costs a single
            // check.
            if (field.Items == null || field.Items.Count == 0)
            {
                check.Add(false, $"the items of '{name}' could not be read from the saved workbook.");
                return;
            }

            // Collapsed items are checked before expanded ones, which fixes the order in which
            // entries are added to the tally.
            foreach (var wanted in collapsed)
            {
                CheckItem(field, name, wanted, expected: false, check);
            }
            foreach (var wanted in expanded)
            {
                CheckItem(field, name, wanted, expected: true, check);
            }
        }

        private static void CheckItem(PivotCacheFieldInfo field, string fieldName, string wanted, bool expected, CheckTally check)
        {
            var expectedText = expected ? "expanded" : "collapsed";
            // An item matches on its label or its caption, and the first matching item in field
            // order is used.
            var item = field.Items.FirstOrDefault(i => ItemEquals(i.Label, wanted) || ItemEquals(i.Caption, wanted));
            if (item == null)
            {
                // Lists captions where present, falling back to labels, and shows 'none' when no
                // item has either.
                var available = string.Join(", ", field.Items.Select(i => i.Caption ?? i.Label).Where(l => l != null));
                check.Add(false, $"'{fieldName}' has no item '{wanted}' (items: " +
                               $"{(available.Length > 0 ? available : "none")}); expected it {expectedText}.");
                return;
            }
            // A hidden item fails whatever its ShowDetail value, because a filtered-out item is
            // not shown at all.
            if (item.Hidden)
            {
                check.Add(false, $"'{wanted}' in '{fieldName}' is filtered out (hidden); expected it shown and {expectedText}.");
                return;
            }

            var actualText = item.ShowDetail ? "expanded" : "collapsed";
            // Example: an item expected collapsed (false) whose ShowDetail is true adds a failed
            // check reading "is expanded (expected collapsed)".
            check.Add(item.ShowDetail == expected,
                $"'{wanted}' in '{fieldName}' is {actualText} (expected {expectedText}).");
        }

        // Rows (Axis) and Columns (Legend) are where drill-down applies.
        private static bool IsOnAxis(PivotCacheFieldInfo field) =>
            field.Axis == "axisRow" || field.Axis == "axisCol";

        /// <summary>Compares an item label/caption to an expected value, numerically when both parse as numbers
        /// (<c>5</c> and <c>5.0</c> are the same item).</summary>
        private static bool ItemEquals(string actual, string wanted)
        {
            // Null on either side never matches, so an item without a caption can still match
            // through its label.
            if (actual == null || wanted == null)
            {
                return false;
            }
            // Text comparison comes first: trimmed and case-insensitive.
            if (string.Equals(actual.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            double a, b;
            // Otherwise both must parse as invariant-culture numbers (Float style allows a sign, a
            // decimal point and an exponent) and differ by less than 1e-9, so '1e3' equals '1000'.
            return double.TryParse(actual.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a)
                   && double.TryParse(wanted.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b)
                   && Math.Abs(a - b) < 1e-9;
        }

        /// <summary>
        /// Leaves the rest of the string unchanged, and null or empty input passes through as is.
        /// </summary>
        private static string Capitalize(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
