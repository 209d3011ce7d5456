/*
 * Grades whether a worksheet's table has the expected style, style options and total-row contents,
 * as read from the saved copy of the workbook. Parse turns each key present in the rule's expected
 * block into a closure that scores one table into a CheckTally, and records a matching phrase for
 * the subject message. ValidateCore runs every closure against each candidate table that
 * TableSelection picks. It passes on the first table that satisfies all checks; otherwise it
 * scores the table with the most passing checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verifies a table's style, its table style options and the total row of
    /// its columns. The table definitions are read from the saved copy of the
    /// workbook.
    /// </summary>
    public class TableStyleMatchesValidator : ValidatorBase
    {
        /// <summary>
        /// Listed in misconfiguration messages so the rule author sees every key this validator
        /// accepts.
        /// </summary>
        private const string Keys =
            "tableStyle, showHeaderRow, showTotalRow, showBandedRows, " +
            "showBandedColumns, showFirstColumn, showLastColumn, " +
            "showFilterButton, totalsRowFunctions, totalsRowLabels";

        /// <summary>
        /// Maps an accepted spelling of a total-row function to the name compared with the table
        /// column's TotalsRowFunction. The ordinal comparer and lower-case keys mean a lookup only
        /// hits when ExpectationText.Key yields that lower-case form.
        /// </summary>
        private static readonly Dictionary<string, string> Functions =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["sum"] = "sum",
                ["average"] = "average",
                ["avg"] = "average",
                ["count"] = "count",
                ["countnumbers"] = "countNums",
                ["countnums"] = "countNums",
                ["max"] = "max",
                ["min"] = "min",
                ["stddev"] = "stdDev",
                ["var"] = "var",
                ["none"] = "none",
            };

        /// <summary>
        /// Captures the function number from a totals formula that starts with SUBTOTAL, with an
        /// optional leading '=' and free spacing. For example, "=SUBTOTAL(109,[Sales])" captures
        /// 109.
        /// </summary>
        private static readonly Regex Subtotal = new Regex(
            @"^\s*=?\s*SUBTOTAL\s*\(\s*(\d+)\s*,",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public override ValidatorType Type => ValidatorType.TableStyleMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // Parse fills these two lists in step: each check closure has a phrase in described
            // that goes into the subject text.
            var checks = new List<Action<TableDefinitionInfo, CheckTally>>();
            var described = new List<string>();
            // A non-null result is the first configuration error found; any checks added before it
            // are discarded because the method returns here.
            var bad = Parse(rule.Expected, checks, described);
            if (bad != null)
                return Misconfigured(rule, bad,
                    "Expected table style keys: " + Keys + ".");
            // Keys may all be absent, which leaves nothing to grade, so this is reported instead
            // of an empty pass.
            if (checks.Count == 0)
                return NoCheckableExpectation(rule, Keys);

            var worksheetName = rule.Target?.Worksheet;
            var tableName = rule.Target?.TableName;
            // The subject is built before the worksheet check so that even that misconfiguration
            // message shows what was expected; a missing table name reads as "(any)".
            var subject = "Expected table " + (string.IsNullOrWhiteSpace(tableName)
                    ? "(any)"
                    : "'" + tableName + "'") + " on '" + worksheetName + "': " +
                          string.Join("; ", described) + ".";
            if (string.IsNullOrWhiteSpace(worksheetName))
                return Misconfigured(rule, "no target worksheet specified.", subject);

            List<TableDefinitionInfo> tables;
            try
            {
                tables = excel.GetTableDefinitions();
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the tables of the workbook (" + ex.Message + ")", subject);
            }
            // A null list, unlike an exception, means no saved copy was available to read.
            if (tables == null)
                return CouldNotRead(rule,
                    "the tables of the workbook (no saved copy of the workbook could be read)",
                    subject);

            // Select returns either null with a problem text or a non-empty list, so the loop
            // below always sets best and closest.
            var selected = TableSelection.Select(tables, worksheetName, tableName, out var problem);
            if (selected == null)
                return Fail(rule, problem, subject);

            // Track the tally with the most passing checks and its table, for the partial score
            // when no table matches fully.
            CheckTally best = null;
            TableDefinitionInfo closest = null;
            foreach (var table in selected)
            {
                var tally = new CheckTally();
                foreach (var check in checks)
                    check(table, tally);
                // The first table that passes every check wins at once; later tables are not
                // examined.
                if (tally.AllPassed)
                    return Pass(rule, "Table '" + table.Name + "': " + tally.Evidence);
                // Strict greater-than keeps the earlier table on a tie.
                if (best == null || tally.Passed > best.Passed)
                {
                    best = tally;
                    closest = table;
                }
            }

            // The prefix only names a "closest" table when several tables were candidates.
            var prefix = selected.Count > 1
                ? string.Format("None of the {0} tables on '{1}' matches; closest is '{2}': ",
                    selected.Count, worksheetName, closest.Name)
                : "Table '" + closest.Name + "': ";
            // Every check closure calls tally.Add exactly once, so Total equals the number of
            // checks built by Parse.
            return Score(rule, best.Passed, best.Total, prefix + best.Evidence, subject);
        }

        /// <summary>
        /// Reads expected, turns every key that is present into a check against
        /// a single Table. An invalid value is an error rather than a silent pass,
        /// because a silent pass would mean the rule checked nothing while the
        /// task still counted as answered.
        /// </summary>
        private static string Parse(ValidatorExpected e,
            List<Action<TableDefinitionInfo, CheckTally>> checks, List<string> described)
        {
            // A present but blank tableStyle is rejected; an explicit "None" is the way to expect
            // no style.
            var style = GetAdditionalRaw(e, "tableStyle");
            if (style != null)
            {
                var want = ValueToString(style);
                if (string.IsNullOrWhiteSpace(want))
                    return "expected.tableStyle is empty (use \"None\" for no style).";
                // Both sides go through StyleKey, and a table with no style name counts as "None",
                // so expecting "None" matches an unstyled table.
                var key = StyleKey(want);
                described.Add("style " + want.Trim());
                checks.Add((t, tally) =>
                    tally.Add(StyleKey(t.StyleName ?? "None") == key,
                        "style " + (t.StyleName ?? "None") + " (expected " + want.Trim() + ")."));
            }

            // Each option key is paired with how it is read from the table: the header and total
            // rows count as on when their row count is above zero, and the filter button when an
            // AutoFilter exists.
            var switches = new[]
            {
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showHeaderRow", t => t.HeaderRowCount > 0),
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showTotalRow", t => t.TotalsRowCount > 0),
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showBandedRows", t => t.ShowRowStripes),
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showBandedColumns", t => t.ShowColumnStripes),
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showFirstColumn", t => t.ShowFirstColumn),
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showLastColumn", t => t.ShowLastColumn),
                new KeyValuePair<string, Func<TableDefinitionInfo, bool>>(
                    "showFilterButton", t => t.AutoFilter != null),
            };
            foreach (var s in switches)
            {
                // Absent keys are skipped; a key that is present but not a boolean stops parsing
                // with an error.
                if (!HasAdditional(e, s.Key))
                    continue;
                var want = GetAdditionalNullableBool(e, s.Key);
                if (want == null)
                    return "expected." + s.Key + " must be true or false.";
                var wanted = want.Value;
                var label = Label(s.Key);
                // Copies into locals so each closure keeps its own key's reader, wanted value and
                // label.
                var read = s.Value;
                described.Add(label + (wanted ? " on" : " off"));
                checks.Add((t, tally) =>
                    tally.Add(read(t) == wanted,
                        label + " " + (read(t) ? "on" : "off") + " (expected " +
                        (wanted ? "on" : "off") + ")."));
            }

            var functions = GetAdditionalRaw(e, "totalsRowFunctions");
            if (functions != null)
            {
                // Must be a JSON object with at least one column-to-function pair; an empty object
                // is an error.
                if (!(functions is JObject byColumn) || !byColumn.Properties().Any())
                    return "expected.totalsRowFunctions must be an object such as {\"Sales\": \"sum\"}.";
                foreach (var p in byColumn.Properties())
                {
                    // An unknown function name aborts parsing. The error message repeats the raw
                    // value, not the normalised key.
                    if (!Functions.TryGetValue(ExpectationText.Key(ValueToString(p.Value)) ?? string.Empty,
                            out var fn))
                        return "unknown total row function '" + ValueToString(p.Value) + "' for '" + p.Name + "' " +
                               "(use sum, average, count, countNumbers, max, min, stdDev, var or none).";
                    var column = p.Name;
                    described.Add("total row " + fn + " for '" + column + "'");
                    checks.Add((t, tally) =>
                    {
                        var col = t.Columns.FirstOrDefault(c => ExpectationText.Same(c.Name, column));
                        if (col == null)
                        {
                            tally.Add(false, "the table has no column '" + column + "' (columns: " +
                                             string.Join(", ", t.Columns.Select(c => c.Name)) + ").");
                            return;
                        }
                        // Without a total row the check always fails, even when the expected
                        // function is "none". With a total row, the effective function is compared
                        // case-insensitively.
                        var current = t.TotalsRowCount > 0 ? EffectiveFunction(col) : "(no total row)";
                        tally.Add(t.TotalsRowCount > 0 && string.Equals(current, fn, StringComparison.OrdinalIgnoreCase),
                            "total row of '" + col.Name + "': " + current + " (expected " + fn + ").");
                    });
                }
            }

            var labels = GetAdditionalRaw(e, "totalsRowLabels");
            if (labels != null)
            {
                // Same shape rule as totalsRowFunctions: a non-empty column-to-text object.
                if (!(labels is JObject byColumn) || !byColumn.Properties().Any())
                    return "expected.totalsRowLabels must be an object such as {\"Region\": \"Total\"}.";
                foreach (var p in byColumn.Properties())
                {
                    var column = p.Name;
                    var want = ValueToString(p.Value);
                    described.Add("total row label '" + want + "' for '" + column + "'");
                    checks.Add((t, tally) =>
                    {
                        var col = t.Columns.FirstOrDefault(c => ExpectationText.Same(c.Name, column));
                        var have = col?.TotalsRowLabel;
                        // Fails when the column is missing, when no total row is shown, or when
                        // the label differs under ExpectationText.Same.
                        tally.Add(col != null && t.TotalsRowCount > 0 &&
                                  ExpectationText.Same(have, want),
                            col == null ? "the table has no column '" + column + "'."
                                : "total row label of '" + col.Name + "': " + ExpectationText.Show(have) +
                                  " (expected '" + want + "').");
                    });
                }
            }

            // Null signals that every present key parsed.
            return null;
        }

        /// <summary>
        /// The aggregation a totals cell reports; for "custom" the function is
        /// taken from the number of the SUBTOTAL call in its formula.
        /// </summary>
        internal static string EffectiveFunction(TableColumnDefinitionInfo col)
        {
            // An empty or null function is reported as "none".
            var set = col.TotalsRowFunction;
            if (string.IsNullOrEmpty(set))
                return "none";
            // Any non-custom value is returned unchanged.
            if (!string.Equals(set, "custom", StringComparison.OrdinalIgnoreCase))
                return set;

            // Without a matching SUBTOTAL call, or with an unparsable number, the result stays
            // "custom".
            var m = Subtotal.Match(col.TotalsRowFormula ?? string.Empty);
            if (!m.Success || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return "custom";
            // The modulo folds function numbers from 101 upward onto 1 to 11; for example, 109 %
            // 100 = 9 gives "sum". Numbers 6, 8 and 11 have no case and remain "custom".
            switch (n % 100)
            {
                case 1: return "average";
                case 2: return "countNums";
                case 3: return "count";
                case 4: return "max";
                case 5: return "min";
                case 7: return "stdDev";
                case 9: return "sum";
                case 10: return "var";
                default: return "custom";
            }
        }

        /// <summary>
        /// The part of a style name that identifies it: "TableStyleMedium13" and
        /// "Medium 13" are the same style, and "None" is nothing.
        /// </summary>
        internal static string StyleKey(string name)
        {
            // A null key, an empty key, "none" and "tablestylenone" all become "none".
            var key = ExpectationText.Key(name) ?? string.Empty;
            if (key == "none" || key == "tablestylenone" || key.Length == 0)
                return "none";
            // A short name starting with light, medium or dark gets the "tablestyle" prefix, so it
            // compares equal to the full name's key.
            if (key.StartsWith("light", StringComparison.Ordinal) ||
                key.StartsWith("medium", StringComparison.Ordinal) ||
                key.StartsWith("dark", StringComparison.Ordinal))
                key = "tablestyle" + key;
            return key;
        }

        private static string Label(string key)
        {
            switch (key)
            {
                case "showHeaderRow": return "Header Row";
                case "showTotalRow": return "Total Row";
                case "showBandedRows": return "Banded Rows";
                case "showBandedColumns": return "Banded Columns";
                case "showFirstColumn": return "First Column";
                case "showLastColumn": return "Last Column";
                // Reached only with "showFilterButton", because Parse calls this only with its
                // switch keys.
                default: return "Filter Button";
            }
        }
    }

    /// <summary>
    /// Picks the tables a rule is about. A named table must exist and be on the
    /// target worksheet; when no table is named, every table on the worksheet
    /// is a candidate.
    /// </summary>
    internal static class TableSelection
    {
        public static List<TableDefinitionInfo> Select(List<TableDefinitionInfo> tables,
            string worksheet, string tableName, out string problem)
        {
            // Cleared up front so callers read null whenever a list is returned.
            problem = null;
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                // The name is trimmed and compared case-insensitively, and the first match is
                // used; the error lists every table with its worksheet.
                var named = tables.FirstOrDefault(t => string.Equals(t.Name, tableName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (named == null)
                {
                    problem = "There is no table named '" + tableName + "' (tables: " +
                              (tables.Count == 0 ? "none" :
                                  string.Join(", ", tables.Select(t => t.Name + " on " + t.Worksheet))) + ").";
                    return null;
                }
                // A named table on another worksheet is a failure rather than a fallback to the
                // sheet's other tables.
                if (!string.Equals(named.Worksheet, worksheet, StringComparison.OrdinalIgnoreCase))
                {
                    problem = "Table '" + named.Name + "' is on '" + named.Worksheet + "', not on '" + worksheet + "'.";
                    return null;
                }
                return new List<TableDefinitionInfo> { named };
            }

            // With no name given, every table on the worksheet (case-insensitive) is a candidate,
            // and an empty result is reported as a problem.
            var onSheet = tables.Where(t => string.Equals(t.Worksheet, worksheet, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (onSheet.Count == 0)
            {
                problem = "There is no table on '" + worksheet + "'.";
                return null;
            }
            return onSheet;
        }
    }
}
