/*
 * Grades whether the AutoFilter on a worksheet, or on one named table there, has the expected
 * column criteria or has none at all. ValidateCore first checks the rule's expected block, turns
 * each entry of expected.filters into a Spec through ParseSpec and refuses duplicate columns. It
 * then reads the sheet's filters through the bridge and narrows them to the target table. In
 * cleared mode any filtered column fails; otherwise each filter is tallied against every Spec with
 * Matches, plus one check for unexpected columns when exclusive. The first filter passing every
 * check wins; if none does, the filter with most passed checks is scored, with Describe showing
 * the actual conditions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks the AutoFilter criteria of a sheet (or of one table on it) against
    /// the expected column filters, or that no column is filtered at all.
    /// </summary>
    /// <remarks>
    /// Each expected column claims exactly one kind of criterion: a list of
    /// values, a custom comparison (or a text shortcut such as
    /// <c>beginsWith</c>), a top/bottom count or percentage, or a dynamic filter.
    /// Unless <c>exclusive</c> is false, no other column may be filtered.
    /// <c>expected.filtersCleared</c> claims no filter criteria at all. The best
    /// match across the filters drives the score.
    /// </remarks>
    public class AutoFilterMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.AutoFilterMatches;

        /// <summary>
        /// Configuration problems return Misconfigured before the workbook is touched, bridge
        /// errors return CouldNotRead, and otherwise the result is Pass, Fail or a partial Score.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var expected = rule.Expected;

            // filtersCleared may only be given as true; a value that doesn't read as true is
            // refused rather than ignored, since leaving the key out already means the check is
            // off.
            if (HasAdditional(expected, "filtersCleared") && GetAdditionalNullableBool(expected, "filtersCleared") != true)
            {
                return Misconfigured(rule,
                    "expected.filtersCleared must be true (leave it out otherwise).",
                    "Expected filtersCleared: true.");
            }

            var cleared = GetAdditionalNullableBool(expected, "filtersCleared") == true;

            // A cleared expectation and a list of filters contradict each other, so the
            // combination is refused.
            if (cleared && GetAdditionalRaw(expected, "filters") != null)
            {
                return Misconfigured(rule,
                    "filtersCleared cannot be combined with filters.",
                    "Expected either filters or filtersCleared.");
            }

            // exclusive defaults to true, so unless a rule sets it false, any filtered column
            // beyond the listed ones costs a check.
            var exclusive = GetAdditionalBool(expected, "exclusive", true);
            var specs = new List<Spec>();

            var filters = GetAdditionalRaw(expected, "filters");
            if (filters != null)
            {
                // A present filters key must be a JSON array with at least one entry; a single
                // object or an empty array is refused, not treated as absent.
                if (!(filters is JArray list) || list.Count == 0)
                {
                    return Misconfigured(rule,
                        "expected.filters must be a non-empty array.",
                        "Expected an array of column filters.");
                }

                foreach (var entry in list)
                {
                    // ParseSpec returns null with problem set for a non-object entry, a missing
                    // column, an unknown operator, or zero or several kinds of criteria; the first
                    // bad entry stops parsing.
                    var spec = ParseSpec(entry as JObject, out var problem);
                    if (spec == null)
                        return Misconfigured(rule, problem,
                            "Expected filters like {\"column\": \"Region\", \"values\": [\"East\"]}.");

                    // Each Spec is paired with one actual column, so two entries naming the same
                    // header (as ExpectationText.Same compares them) are refused.
                    if (specs.Any(s => ExpectationText.Same(s.Column, spec.Column)))
                        return Misconfigured(rule,
                            "column '" + spec.Column + "' is listed twice in expected.filters.",
                            "Expected one entry per column.");

                    specs.Add(spec);
                }
            }

            // With neither filters nor filtersCleared there is nothing to grade.
            if (specs.Count == 0 && !cleared)
                return NoCheckableExpectation(rule, "filters, filtersCleared");

            var sheet = rule.Target?.Worksheet;
            var tableName = rule.Target?.TableName;
            // onWhat is the phrase reused in every message, e.g. sheet "Sales" with no table gives
            // "on 'Sales'", while table "T1" gives "of table 'T1'".
            var onWhat = string.IsNullOrWhiteSpace(tableName)
                ? "on '" + sheet + "'"
                : "of table '" + tableName + "'";

            // Example: an exclusive rule with Region values [East] on sheet Sales reads "Expected
            // the filter on 'Sales': 'Region' items [East] (no other column filtered)."
            var expectedText = (cleared)
                ? "Expected no filter criteria " + onWhat + "."
                : "Expected the filter " + onWhat + ": " +
                  string.Join("; ", specs.Select(s => "'" + s.Column + "' " + s.Label)) +
                  (exclusive ? " (no other column filtered)" : string.Empty) + ".";

            // The target sheet is checked only after expectedText is built, so even this message
            // states what was expected.
            if (string.IsNullOrWhiteSpace(sheet))
                return Misconfigured(rule, "no target worksheet specified.", expectedText);

            List<AutoFilterInfo> filterList;

            try
            {
                // A throw from the bridge is reported as unreadable, carrying its message, instead
                // of as a failed check.
                filterList = excel.GetAutoFilters(sheet);
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the filters of '" + sheet + "' (" + ex.Message + ")", expectedText);
            }

            // Null differs from an empty list: null means no readable saved copy, while an empty
            // list means the sheet has no filters and is graded below.
            if (filterList == null)
            {
                return CouldNotRead(rule,
                    "the filters of '" + sheet + "' (no saved copy of the workbook could be read)",
                    expectedText);
            }

            // A ListObject bounds its own filter (a table on the same sheet is a
            // different filter): a targeted rule means the filter of THAT table.
            var matching = string.IsNullOrWhiteSpace(tableName)
                ? filterList
                : filterList.Where(f => string.Equals(f.TableName, tableName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

            // Cleared mode passes only when every matching filter has all its columns of kind
            // "none"; zero matching filters also passes, with its own message.
            if (cleared)
            {
                var blocking = matching.SelectMany(f => f.FilterColumns.Where(c => c.Kind != "none").Select(c => new { f, c })).ToList();
                if (blocking.Any())
                {
                    // Only the first filtered column is reported; an unnamed one is shown by
                    // 1-based position, e.g. ColumnIndex 2 prints "column 3".
                    var c = blocking[0].c;
                    return Fail(rule,
                        "'" + (c.ColumnName ?? "column " + (c.ColumnIndex + 1)) + "' is still filtered (" + Describe(c) + ").",
                        expectedText);
                }

                return Pass(rule, matching.Count == 0
                    ? "No filter " + onWhat + "."
                    : "The filter " + onWhat + " has no criteria.");
            }

            // Outside cleared mode, having no filter (or none for the named table) fails outright
            // instead of being scored.
            if (matching.Count == 0)
            {
                return Fail(rule,
                    string.IsNullOrWhiteSpace(tableName)
                        ? "'" + sheet + "' has no filter (no filter range and no table with filter buttons)."
                        : "Table '" + tableName + "' has no filter on '" + sheet + "' (missing, or its filter buttons are off).",
                    expectedText);
            }

            // Best match across the whole filter set: each filter is scored as a whole.
            CheckTally best = null;
            // bestFilter belongs to best and only supplies the location text for the final score.
            AutoFilterInfo bestFilter = null;

            foreach (var filter in matching)
            {
                // Each filter gets a fresh tally of one check per Spec plus the exclusive check,
                // so every filter has the same total.
                var tally = new CheckTally();

                foreach (var spec in specs)
                {
                    // Only a column that carries criteria counts as found; a header present with
                    // kind "none" goes to the not-filtered branch.
                    var col = filter.FilterColumns.FirstOrDefault(
                        c => ExpectationText.Same(c.ColumnName, spec.Column) && c.Kind != "none");

                    if (col == null)
                    {
                        // Separates a header that exists but is unfiltered from a header the
                        // filter doesn't have at all; the latter lists the filter's column names
                        // to help the candidate.
                        var namedButUnfiltered = filter.ColumnNames.Any(n => ExpectationText.Same(n, spec.Column));

                        tally.Add(false, namedButUnfiltered
                            ? "'" + spec.Column + "' is not filtered (expected " + spec.Label + ")."
                            : "the filter has no column '" + spec.Column + "' (columns: " + string.Join(", ", filter.ColumnNames) + ").");

                        continue;
                    }

                    // The evidence shows the actual condition beside the expected label whether
                    // the column matches or not.
                    tally.Add(Matches(col, spec), "'" + col.ColumnName + "': " + Describe(col) + " (expected " + spec.Label + ").");
                }

                if (exclusive)
                {
                    // Every filtered column not claimed by a Spec counts, but together they cost a
                    // single check and only the first is named.
                    var others = filter.FilterColumns
                        .Where(c => c.Kind != "none" && !specs.Any(s => ExpectationText.Same(s.Column, c.ColumnName)))
                        .ToList();

                    tally.Add(others.Count == 0,
                        others.Count != 0
                            ? "'" + (others[0].ColumnName ?? "column " + (others[0].ColumnIndex + 1)) + "' is filtered too (" + Describe(others[0]) + ")."
                            : "no other column is filtered.");
                }

                // A table filter is identified by table name, a plain sheet filter by its range
                // reference.
                var location = filter.TableName != null
                    ? "table '" + filter.TableName + "'"
                    : "filter range " + filter.Reference;

                // The first filter passing every check wins at once; later filters are not
                // examined.
                if (tally.AllPassed)
                    return Pass(rule, location + ": " + tally.Evidence);

                // Strict greater-than keeps the earlier filter on a tie, e.g. two filters both
                // passing 1 of 3 keep the first.
                if (best == null || tally.Passed > best.Passed)
                {
                    best = tally;
                    bestFilter = filter;
                }
            }

            // Reaching here means matching had at least one filter and none returned, so the first
            // of them already set best and bestFilter.
            var bestLocation = bestFilter.TableName != null ? "table '" + bestFilter.TableName + "'" : "filter range " + bestFilter.Reference;

            // Partial credit comes from the best filter's passed and total checks, e.g. 2 of 3.
            return Score(rule, best.Passed, best.Total, bestLocation + ": " + best.Evidence, expectedText);
        }

        #region Parsing (filters as expected)

        /// <summary>
        /// One expected column filter. Kind selects which fields apply: Values and IncludeBlanks
        /// for "values", Criteria and And for "custom", Top, Percent and TopValue for "top10",
        /// Dynamic for "dynamic"; Label is the readable form used in messages.
        /// </summary>
        private sealed class Spec
        {
            public string Column;
            public string Kind;                       // values | custom | top10 | dynamic
            public List<string> Values = new List<string>();
            public bool IncludeBlanks;
            public List<KeyValuePair<string, string>> Criteria = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Stays null with a single criterion; with two it is true for an "and" join and false
            /// for "or".
            /// </summary>
            public bool? And;
            /// <summary>
            /// Defaults to true and is only set by a top/bottom key.
            /// </summary>
            public bool Top = true;
            public bool Percent;
            public double TopValue;
            public string Dynamic;
            public string Label;
        }

        /// <summary>
        /// Every recognised key family adds a claim and overwrites Kind and Label; the count check
        /// at the end refuses anything but exactly one claim, so no overwritten spec survives.
        /// </summary>
        private static Spec ParseSpec(JObject o, out string problem)
        {
            problem = null;

            if (o == null)
            {
                problem = "each entry of expected.filters must be an object.";
                return null;
            }

            var spec = new Spec { Column = Str(o, "column") };
            
            if (string.IsNullOrWhiteSpace(spec.Column))
            {
                problem = "each entry of expected.filters needs a \"column\" (the header).";
                return null;
            }

            // One kind per column — exactly one must be claimed.
            var claims = 0;

            if (o["values"] != null)
            {
                claims++;
                spec.Kind = "values";
                // A single non-array value is taken as a one-item list; items are trimmed and a
                // null item becomes empty text, e.g. "values": "East" gives [East].
                spec.Values = o["values"] is JArray items
                    ? items.Select(v => (ValueToString(v) ?? string.Empty).Trim()).ToList()
                    : new List<string> { (ValueToString(o["values"]) ?? string.Empty).Trim() };

                // Blanks are included only when includeBlanks reads as true; absent or false
                // leaves them out.
                spec.IncludeBlanks = o["includeBlanks"] != null && ToNullableBool(o["includeBlanks"]) == true;
                spec.Label = "items [" + string.Join(", ", spec.Values) + "]" + (spec.IncludeBlanks ? " + (Blanks)" : string.Empty);
            }

            // Operator + value ("greater than", "not equal to", ...) or the named
            // shortcuts below.
            var operatorText = Str(o, "operator");
            // Each shortcut is its own claim, so two on one column are refused as mixed. Each
            // becomes one wildcard criterion: beginsWith "No" is eq "No*", endsWith "No" is eq
            // "*No", textContains "No" is eq "*No*", doesNotContain "No" is ne "*No*".
            foreach (var named in new[] { "textContains", "beginsWith", "endsWith", "doesNotContain" })
            {
                var text = Str(o, named);
                if (text != null)
                {
                    claims++;
                    spec.Kind = "custom";
                    var op = (named == "doesNotContain") ? "ne" : "eq";
                    var pattern = (named == "beginsWith") ? text + "*" : (named == "endsWith") ? "*" + text : "*" + text + "*";
                    spec.Criteria.Add(new KeyValuePair<string, string>(op, pattern));
                    spec.Label = named + " '" + text + "'";
                }
            }

            // An explicit operator must normalize to one of the six comparisons and needs a value;
            // either problem is refused at once, before the claim count.
            if (operatorText != null)
            {
                claims++;
                spec.Kind = "custom";

                var op = ComparisonOperators.Normalize(operatorText);
                if (!IsCustomOperator(op))
                {
                    problem = "unknown filter operator '" + operatorText + "' for '" + spec.Column + "'.";
                    return null;
                }

                var value = Str(o, "value");
                if (value == null)
                {
                    problem = "the filter on '" + spec.Column + "' has an operator but no value.";
                    return null;
                }

                spec.Criteria.Add(new KeyValuePair<string, string>(op, value));

                // operator2 is read only when operator is present, and then needs both a known
                // operator2 and a value2.
                var op2Text = Str(o, "operator2");
                if (op2Text != null)
                {
                    var op2 = ComparisonOperators.Normalize(op2Text);
                    var value2 = Str(o, "value2");
                    if (!IsCustomOperator(op2) || value2 == null)
                    {
                        problem = "the second criterion on '" + spec.Column + "' needs a known operator2 and a value2.";
                        return null;
                    }

                    spec.Criteria.Add(new KeyValuePair<string, string>(op2, value2));
                    // A missing "and" joins the two criteria with and; an "and" that doesn't read
                    // as a boolean is refused.
                    spec.And = o["and"] == null ? (bool?)true : ToNullableBool(o["and"]);

                    if (spec.And == null)
                    {
                        problem = "\"and\" on '" + spec.Column + "' must be true or false.";
                        return null;
                    }
                }

                // Example: gt 10 with lt 20 and "and": false gives the label "gt 10 or lt 20".
                spec.Label = string.Join(spec.And == false ? " or " : " and ", spec.Criteria.Select(c => c.Key + " " + c.Value));
            }

            // Each of the four keys is a separate claim, so two of them are refused as mixed.
            // Example: {"bottomPercent": 10} gives Top false, Percent true, TopValue 10 and a
            // "bottom … %" label; zero, negative or non-numeric counts are refused.
            foreach (var top in new[] { "top", "bottom", "topPercent", "bottomPercent" })
            {
                if (o[top] != null)
                {
                    claims++;
                    if (!TryToDouble(o[top], out var count) || count <= 0)
                    {
                        problem = "\"" + top + "\" on '" + spec.Column + "' must be a positive number.";
                        return null;
                    }

                    spec.Kind = "top10";
                    spec.Top = top.StartsWith("top", StringComparison.Ordinal);
                    spec.Percent = top.EndsWith("Percent", StringComparison.Ordinal);
                    spec.TopValue = count;
                    spec.Label = (spec.Top ? "top" : "bottom") + " " + ExpectationText.Number(count) + (spec.Percent ? "%" : " items");
                }
            }

            var dynamicText = Str(o, "dynamic");
            // The dynamic type text is kept as given and compared case-insensitively in Matches.
            if (dynamicText != null)
            {
                claims++;
                spec.Kind = "dynamic";
                spec.Dynamic = dynamicText;
                spec.Label = dynamicText;
            }

            // Exactly one claim is required; none and several give different messages.
            if (claims != 1)
            {
                problem = claims == 0
                    ? "the filter on '" + spec.Column + "' needs values, an operator, a text test, a top/bottom count or a dynamic filter."
                    : "the filter on '" + spec.Column + "' mixes several kinds of criteria.";
                return null;
            }

            return spec;
        }

        #endregion

        #region Matching

        /// <summary>
        /// Compares one actual column with one Spec. A values list and an "or" chain of plain
        /// equals criteria count as the same filter in both directions; an unrecognised Kind falls
        /// through to false.
        /// </summary>
        private static bool Matches(FilterColumnInfo col, Spec spec)
        {
            switch (spec.Kind)
            {
                case "values":
                    // A custom "equal" chain is the same filter — values, like text
                    // comparisons, are exact (no wildcards expected).
                    var equals = col.Kind == "custom" ? EqualsOnlyItems(col.Criteria, col.CustomAnd) : null;
                    // Example: spec values [East, West] match a custom column "eq East or eq
                    // West"; with includeBlanks the equivalence is refused, since a custom chain
                    // carries no blanks.
                    if (equals != null)
                        return !spec.IncludeBlanks && SameItems(equals, spec.Values);

                    // A plain item list matches only without date groups and with the same blanks
                    // setting.
                    if (col.Kind != "values" || col.DateGroups.Count > 0 || col.IncludesBlank != spec.IncludeBlanks)
                        return false;

                    return SameItems(col.Values, spec.Values);

                case "custom":
                    if (col.Kind == "values")
                    {
                        // An "or" chain of plain equals criteria is the same filter
                        // as a list of items.
                        var asCriteria = spec.Criteria
                            .Select(c => new FilterCriterionInfo { Operator = c.Key, Value = c.Value })
                            .ToList();

                        // spec.And != false treats a single criterion (And null) as "and", which
                        // EqualsOnlyItems still accepts because the and-refusal applies only to
                        // two criteria.
                        var itemsOnly = EqualsOnlyItems(asCriteria, spec.And != false);
                        return itemsOnly != null && !col.IncludesBlank && col.DateGroups.Count == 0 && SameItems(col.Values, itemsOnly);
                    }

                    // Custom against custom needs the same number of criteria, and two-criterion
                    // chains must also share their join.
                    if (col.Kind != "custom" || col.Criteria.Count != spec.Criteria.Count)
                        return false;

                    // A single criterion's join is moot; with two, the chain itself decides.
                    if (spec.Criteria.Count == 2 && col.CustomAnd != (spec.And != false))
                        return false;

                    // Operators read from the file are canonicalized so they compare with the
                    // already normalized spec keys; values compare through SameValue.
                    var actualCriteria = col.Criteria
                        .Select(c => new KeyValuePair<string, string>(Canonical(c.Operator), c.Value))
                        .ToList();

                    // Order-free bijection: same pairs each way, never one direction
                    // plus a length comparison.
                    return spec.Criteria.All(w => actualCriteria.Any(
                               a => a.Key == w.Key && SameValue(a.Value, w.Value)))
                        && actualCriteria.All(a => spec.Criteria.Any(
                               w => a.Key == w.Key && SameValue(a.Value, w.Value)));

                // A top/bottom filter needs the same direction, the same count-or-percent mode and
                // a value within 1e-9; a missing actual value never matches.
                case "top10":
                    return col.Kind == "top10" && col.Top == spec.Top && col.Percent == spec.Percent &&
                           col.TopValue.HasValue && Math.Abs(col.TopValue.Value - spec.TopValue) < 1e-9;

                case "dynamic":
                    return col.Kind == "dynamic" &&
                           string.Equals(col.DynamicType, spec.Dynamic, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        // An "or" chain of at most two plain equals criteria is the same filter as
        // a list of items. Anything else (wildcards, other operators, an "and"
        // join) stays a custom filter.
        private static List<string> EqualsOnlyItems(List<FilterCriterionInfo> criteria, bool and)
        {
            // Besides the join rules, a criterion that isn't eq, is blank after trimming, or
            // contains * or ? makes the whole chain a custom filter, e.g. "eq E*" gives null while
            // "eq East" gives [East].
            if (criteria == null || criteria.Count == 0 || criteria.Count > 2 || (criteria.Count == 2 && and))
                return null;

            var values = new List<string>();
            foreach (var c in criteria)
            {
                var op = Canonical(c.Operator);
                var value = (c.Value ?? string.Empty).Trim();

                if (op != "eq" || value.Length == 0 || value.IndexOfAny(new[] { '*', '?' }) >= 0)
                    return null;

                values.Add(value);
            }

            return values;
        }

        private static bool SameItems(IEnumerable<string> actualItems, IEnumerable<string> wantItems)
        {
            // Actual items are trimmed and deduplicated case-insensitively; wanted items, already
            // trimmed by ParseSpec, are only deduplicated. Example: [East, east, West] against
            // [West, East] gives two each and matches.
            var actual = actualItems.Select(v => (v ?? string.Empty).Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var want = wantItems.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return actual.Count == want.Count && want.All(w => actual.Any(a => SameValue(a, w)));
        }

        private static bool SameValue(string actual, string want)
        {
            // When both parse as invariant-culture numbers the tolerance is 1e-9 relative to the
            // wanted value, at least 1e-9 absolute: 1000 and 1000.0000005 differ by 5e-7, within
            // 1e-6, so they are equal. Otherwise trimmed text compares case-insensitively.
            if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
                double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            {
                return Math.Abs(a - b) <= 1e-9 * Math.Max(1d, Math.Abs(b));
            }

            return string.Equals((actual ?? string.Empty).Trim(), (want ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCustomOperator(string canonical)
        {
            return canonical == "eq" || canonical == "ne" ||
                   canonical == "gt" || canonical == "ge" || canonical == "lt" || canonical == "le";
        }

        private static string Canonical(string fileOperator)
        {
            // A missing operator in the file counts as "equal".
            return ComparisonOperators.Normalize(fileOperator ?? "equal");
        }

        #endregion

        #region Describing (evidence shows the condition)

        private static string Describe(FilterColumnInfo c)
        {
            switch (c.Kind)
            {
                case "values":
                    // Blanks and date groups are appended after the listed items so the evidence
                    // shows the whole selection.
                    var items = c.Values.ToList();
                    if (c.IncludesBlank) items.Add("(Blanks)");
                    items.AddRange(c.DateGroups);
                    return "items [" + string.Join(", ", items) + "]";

                case "custom":
                    return string.Join(c.CustomAnd ? " and " : " or ",
                        c.Criteria.Select(x => Canonical(x.Operator) + " " + x.Value));

                case "top10":
                    return (c.Top ? "top" : "bottom") + " " + (c.TopValue.HasValue ? ExpectationText.Number(c.TopValue.Value) : "?") + (c.Percent ? "%" : " items");

                case "dynamic":
                    return "dynamic " + c.DynamicType;
            }

            // Any other kind, including "none", falls back to its kind name.
            return c.Kind + " filter";
        }

        private static string Str(JObject o, string key)
        {
            var t = o[key];
            // Absent, JSON null and blank values all map to null, so ParseSpec treats such keys as
            // not given; other values come back trimmed.
            if (t == null || t.Type == JTokenType.Null)
                return null;

            var text = ValueToString(t);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        #endregion
    }
}
