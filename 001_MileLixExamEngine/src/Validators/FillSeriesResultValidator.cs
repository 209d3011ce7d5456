/*
 * Checks that a target range holds a correctly filled series. ValidateCore gathers up to four
 * optional expectations: an explicit value list, a date series, a numeric series and a text
 * pattern with a running number. It reads the range, flattens it row by row and fails at once if
 * any cell is blank. Each configured check then adds one to the total, and one to the passed count
 * when it holds, while its explanation joins the evidence given to Score. The date and numeric
 * checks exclude each other: the date check wins when seriesType is "Date" or a dateUnit is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class FillSeriesResultValidator : ValidatorBase
    {
        public override ValidatorType Type { get { return ValidatorType.FillSeries; } }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // A range reference is preferred over a single cell reference when both are set.
            string sheet = rule.Target?.Worksheet, range = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            // The value list comes from the first present key among three; failing that,
            // Expected.Value is split on commas, trimmed and stripped of blank parts, so "1, 2,,3"
            // gives the strings "1", "2", "3".
            List<object> values = GetAdditionalValueList(rule.Expected, "values")
                ?? GetAdditionalValueList(rule.Expected, "expectedValues")
                ?? GetAdditionalValueList(rule.Expected, "seriesValues")
                ?? (rule.Expected?.Value != null
                    ? ValueToString(rule.Expected.Value).Split(',').Select(s => (object)s.Trim()).Where(s => ((string)s).Length > 0).ToList()
                    : null);
            string seriesType = GetAdditionalString(rule.Expected, "seriesType");
            string dateUnit = GetAdditionalString(rule.Expected, "dateUnit");
            double step;
            bool hasStep = TryGetAdditionalDouble(rule.Expected, "stepValue", out step);
            string pattern = GetAdditionalString(rule.Expected, "pattern");
            // With no list, type, unit, step or pattern there is nothing to compare, and the rule
            // is reported before the target range is even checked.
            if ((values == null || values.Count == 0) && string.IsNullOrWhiteSpace(seriesType) && string.IsNullOrWhiteSpace(dateUnit) && !hasStep && string.IsNullOrWhiteSpace(pattern)) return NoCheckableExpectation(rule, "values, expectedValues, seriesValues, seriesType, dateUnit, stepValue, pattern");
            if (string.IsNullOrWhiteSpace(range)) return Misconfigured(rule, "no target range specified.", "Expected a range with series values.");
            string intent = "Expected a filled series in " + range + ": " + (rule.Description ?? "see task");
            try
            {
                var grid = excel.GetRangeValues(sheet, range);
                if (grid == null || grid.Length == 0) return CouldNotRead(rule, "range " + range + " on '" + sheet + "'", intent);
                var cells = new List<object>();
                int rows = grid.GetLength(0), cols = grid.GetLength(1);
                // Cells are flattened row by row, so in a 2x3 range the second row's cells follow
                // the first row's three; every positional comparison below relies on this order.
                for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) cells.Add(grid[r, c]);
                int empty = cells.Count(IsEmpty);
                // One blank cell fails the whole rule before any series check runs.
                if (empty > 0) return Fail(rule, string.Format("{0} of {1} cells in {2} are empty — the series was not filled.", empty, cells.Count, range), intent);

                int total = 0, passed = 0; var notes = new List<string>();
                if (values != null && values.Count > 0)
                {
                    total++; string why; if (ValuesMatch(cells, values, out why)) passed++; notes.Add(why);
                }
                if ((seriesType ?? string.Empty).Trim().Equals("Date", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(dateUnit))
                {
                    // A missing step defaults to one unit of the date unit.
                    total++; string why; if (DateSeriesMatches(cells, dateUnit, hasStep ? step : 1d, out why)) passed++; notes.Add(why);
                }
                else if (!string.IsNullOrWhiteSpace(seriesType) || hasStep)
                {
                    total++; string why;
                    // A seriesType of "Growth" selects a multiplicative series; any other type, or
                    // only a step, selects a linear one, and a null step lets the step be inferred
                    // from the cells.
                    if (NumericSeriesMatches(cells, (seriesType ?? string.Empty).Trim().Equals("Growth", StringComparison.OrdinalIgnoreCase), hasStep ? (double?)step : null, out why)) passed++; notes.Add(why);
                }
                if (!string.IsNullOrWhiteSpace(pattern))
                {
                    // The pattern check is independent of the date and numeric checks and also
                    // defaults to a step of 1.
                    total++; string why; if (PatternSeriesMatches(cells, pattern, hasStep ? step : 1d, out why)) passed++; notes.Add(why);
                }
                return Score(rule, passed, total, string.Join(" ", notes), intent);
            }
            catch (Exception ex) { return Fail(rule, "Error validating fill series in " + range + ": " + ex.Message, intent); }
        }

        /// <summary>
        /// Only null or whitespace-only strings count as empty; numbers such as 0 are values.
        /// </summary>
        private static bool IsEmpty(object v) { return v == null || (v as string)?.Trim().Length == 0; }

        private static bool ValuesMatch(List<object> cells, List<object> expected, out string why)
        {
            // Only the positions both lists share are compared, and a length mismatch is added as
            // its own difference; the evidence lists at most six differences.
            int n = Math.Min(cells.Count, expected.Count);
            var diffs = new List<string>();
            for (int i = 0; i < n; i++)
            {
                if (!SameValue(cells[i], expected[i])) diffs.Add(string.Format("#{0} '{1}' vs '{2}'", i + 1, Show(cells[i]), ValueToString(expected[i])));
            }
            if (cells.Count != expected.Count) diffs.Add(string.Format("{0} cells vs {1} expected values", cells.Count, expected.Count));
            why = diffs.Count == 0 ? string.Format("all {0} values match the expected series.", n) : "values differ: " + string.Join("; ", diffs.Take(6)) + (diffs.Count > 6 ? "; ..." : string.Empty) + ".";
            return diffs.Count == 0;
        }

        private static bool SameValue(object actual, object expected)
        {
            double exp;
            // The expected value is compared as a number only when it converts and its text has no
            // letters. The tolerance is relative, e.g. an expected 1000 accepts a difference up to
            // 1e-6; otherwise the texts are compared trimmed and case-insensitively.
            if (TryToDouble(expected, out exp) && !(ToStringValue(expected) ?? string.Empty).Any(char.IsLetter))
            {
                double got;
                return TryToDouble(actual, out got) && Math.Abs(got - exp) <= 1e-9 * Math.Max(1d, Math.Abs(exp));
            }
            return string.Equals(Show(actual).Trim(), (ValueToString(expected) ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string ToStringValue(object v) { return ValueToString(v); }

        private static string Show(object v)
        {
            if (v == null) return string.Empty;
            // Doubles use round-trip invariant formatting, so evidence and text comparisons do not
            // depend on the machine's locale.
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static bool DateSeriesMatches(List<object> cells, string unit, double step, out string why)
        {
            var dates = new List<DateTime>();
            foreach (var v in cells)
            {
                double serial;
                // Each cell must be a number from 1 to 2958465 to count as a date serial; flooring
                // drops any time-of-day fraction.
                if (!TryToDouble(v, out serial) || serial < 1 || serial > 2958465) { why = "'" + Show(v) + "' is not a date (date series expected)."; return false; }
                dates.Add(DateTime.FromOADate(Math.Floor(serial)));
            }
            // The unit defaults to day, and any unrecognized unit also falls through to the day
            // case.
            string u = (unit ?? "Day").Trim().ToLowerInvariant();
            // The step is rounded to whole units, and 0 becomes 1; the day case further down uses
            // the raw step instead.
            int stepUnits = (int)Math.Round(step); if (stepUnits == 0) stepUnits = 1;
            DateTime expected = dates[0], prev = expected;
            for (int i = 1; i < dates.Count; i++)
            {
                switch (u)
                {
                    // Months and years are counted from the first date rather than the previous
                    // one, so month-end clamping does not build up: from Jan 31 with step 1, the
                    // expected dates are Feb 28 or 29, then Mar 31.
                    case "month": case "months": expected = dates[0].AddMonths(i * stepUnits); break;
                    case "year": case "years": expected = dates[0].AddYears(i * stepUnits); break;
                    case "weekday": case "weekdays":
                        // Weekdays advance from the previous expected date and skip Saturdays and
                        // Sundays at every step, so Friday with step 1 expects Monday.
                        expected = prev;
                        for (int k = 0; k < stepUnits; k++) { do { expected = expected.AddDays(1); } while (expected.DayOfWeek == DayOfWeek.Saturday || expected.DayOfWeek == DayOfWeek.Sunday); }
                        break;
                    default: expected = dates[0].AddDays(i * step); break;
                }
                if (dates[i].Date != expected.Date) { why = string.Format("date #{0} is {1:yyyy-MM-dd}, expected {2:yyyy-MM-dd} ({3} step {4} from {5:yyyy-MM-dd}).", i + 1, dates[i], expected, u, stepUnits, dates[0]); return false; }
                prev = expected;
            }
            why = string.Format("date series by {0} (step {1}) from {2:yyyy-MM-dd} over {3} cells.", u, stepUnits, dates[0], dates.Count); return true;
        }

        private static bool NumericSeriesMatches(List<object> cells, bool growth, double? step, out string why)
        {
            var nums = new List<double>();
            foreach (var v in cells) { double d; if (!TryToDouble(v, out d)) { why = "'" + Show(v) + "' is not a number (numeric series expected)."; return false; } nums.Add(d); }
            // At least two numbers are needed to infer a step.
            if (nums.Count < 2) { why = "a series needs at least two cells."; return false; }
            // Without an explicit step, it is inferred from the first two cells: the ratio for
            // growth (0 if the first cell is 0) or the difference for linear. For example, 2 then
            // 6 as growth gives ratio 3 and expects 18 next.
            double s = step ?? (growth ? (nums[0] != 0 ? nums[1] / nums[0] : 0) : nums[1] - nums[0]);
            for (int i = 1; i < nums.Count; i++)
            {
                // Every expected value is derived from the first cell, not the previous one, so
                // rounding errors do not compound along the series.
                double expected = growth ? nums[0] * Math.Pow(s, i) : nums[0] + i * s;
                if (Math.Abs(nums[i] - expected) > 1e-9 * Math.Max(1d, Math.Abs(expected))) { why = string.Format("value #{0} is {1}, expected {2} ({3} step {4}).", i + 1, nums[i], expected, growth ? "growth" : "linear", s); return false; }
            }
            why = string.Format("{0} series with step {1} from {2}.", growth ? "growth" : "linear", s, nums[0]); return true;
        }

        private static bool PatternSeriesMatches(List<object> cells, string pattern, double step, out string why)
        {
            // Finds the first {...} placeholder with an optional width such as ":03d" or ":3d";
            // "INV-{id:03d}" requires exactly three digits, while a placeholder without a width
            // accepts any run of digits.
            var placeholder = Regex.Match(pattern, @"\{[^}:]*(?::0?(\d+)d)?\}");
            if (!placeholder.Success) { why = "pattern '" + pattern + "' has no {id} placeholder."; return false; }
            // Text around the placeholder is escaped so it must match literally; the whole cell
            // must match, ignoring case.
            string prefix = Regex.Escape(pattern.Substring(0, placeholder.Index)), suffix = Regex.Escape(pattern.Substring(placeholder.Index + placeholder.Length));
            string numberElement = placeholder.Groups[1].Success ? "(\\d{" + placeholder.Groups[1].Value + "})" : @"(\d+)";
            var matcher = new Regex("^" + prefix + numberElement + suffix + "$", RegexOptions.IgnoreCase);
            long? prev = null;
            for (int i = 0; i < cells.Count; i++)
            {
                string s = Show(cells[i]).Trim();
                var m = matcher.Match(s);
                if (!m.Success) { why = string.Format("cell #{0} '{1}' does not match pattern '{2}'.", i + 1, s, pattern); return false; }
                // A digit run too long for a long throws here and ends up in the caller's catch as
                // a Fail.
                long num = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // The first matching cell may start at any number; each later number must exceed
                // the previous one by exactly the rounded step.
                if (prev != null && num - prev.Value != (long)Math.Round(step)) { why = string.Format("cell #{0} '{1}' does not continue the sequence (step {2}).", i + 1, s, step); return false; }
                prev = num;
            }
            why = string.Format("all {0} cells follow pattern '{1}'.", cells.Count, pattern); return true;
        }
    }
}
