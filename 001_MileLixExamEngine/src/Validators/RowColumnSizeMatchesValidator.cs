/*
 * Checks that every column of a target A1 range has the expected width and/or hidden state, and
 * that every row has the expected height and/or hidden state. ValidateCore first collects the
 * requested checks from the expected keys. It refuses negative or non-numeric sizes and
 * non-boolean hidden flags, then bounds the range and reads all measurements in one bridge call.
 * Each requested check adds one pass/fail entry to a CheckTally through AddSizeCheck or
 * AddHiddenCheck. Score turns passed over total into the result, and Describe builds the
 * expectation text shown alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.ExamEngine.Ooxml;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{

    /// <summary>
    /// Validates column widths, row heights and hidden state through the column and row collections of the
    /// target range: every column of the range given by <c>target.rangeReference</c> (or
    /// <c>target.cellReference</c>), or every row of it, matches the expectation.
    ///
    /// <para>
    /// <b>expected</b> keys - one run may check any mix of them; those that are absent are not checked:
    /// <ul>
    /// <li><c>columnWidth</c> (characters, Excel's character unit) - every column width equals it within
    ///     <c>tolerance</c> (default 0.05); <c>minColumnWidth</c>/<c>maxColumnWidth</c> - every width is at
    ///     least/at most that</li>
    /// <li><c>rowHeight</c> (points) - every row height equals it within <c>tolerance</c>;
    ///     <c>minRowHeight</c>/<c>maxRowHeight</c> - every height is at least/at most that</li>
    /// <li><c>columnsHidden</c> / <c>rowsHidden</c> - true/false: every column/row is hidden (or visible)</li>
    /// </ul>
    /// The names mirror Excel's properties: <c>Range.Columns.ColumnWidth</c>/<c>.Hidden</c> and
    /// <c>Range.Rows.RowHeight</c>/<c>.Hidden</c>. <c>tolerance</c> is a shared number (characters / points).
    /// </para>
    /// </summary>
    public class RowColumnSizeMatchesValidator : ValidatorBase
    {
        /// <summary>
        /// Quoted in the message returned when the rule names none of these keys, so that no check
        /// would run.
        /// </summary>
        private const string Keys =
            "columnWidth, minColumnWidth, maxColumnWidth, rowHeight, minRowHeight, maxRowHeight, "
            + "columnsHidden, rowsHidden";

        /// <summary>Hard cap on columns read for one range, so a "whole sheet" rule stays bounded.</summary>
        private const int MaxColumns = 256;

        /// <summary>Hard cap on rows read for one range, so a "whole sheet" rule stays bounded.</summary>
        private const int MaxRows = 1000;

        public override ValidatorType Type { get { return ValidatorType.RowColumnSizeMatches; } }

        /// <summary>
        /// The requested checks are collected before the worksheet is tested. A rule with no checks
        /// is therefore reported as having no checkable expectation even when its target is also
        /// missing.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            ValidatorExpected expected = rule.Expected;
            string worksheet = rule.Target?.Worksheet;
            // A range reference takes precedence over a cell reference when both are given.
            string target = rule.Target?.RangeReference ?? rule.Target?.CellReference;

            // ---- find which checks this rule makes ----
            List<KeyValuePair<string, double>> columnChecks = new List<KeyValuePair<string, double>>();
            List<KeyValuePair<string, double>> rowChecks = new List<KeyValuePair<string, double>>();
            // Each present key becomes one check. The key name is kept so that AddSizeCheck can
            // tell min, max and exact checks apart by prefix. A present key whose value is not a
            // number, or is negative, refuses the whole rule.
            foreach (string key in new[] { "columnWidth", "minColumnWidth", "maxColumnWidth" })
            {
                if (!HasAdditional(expected, key)) continue;
                double value;
                if (!TryGetAdditionalDouble(expected, key, out value) || value < 0)
                    return Misconfigured(rule,
                        "expected." + key + " must be a number of characters (0 or more).",
                        "Expected column widths in characters.");
                columnChecks.Add(new KeyValuePair<string, double>(key, value));
            }
            foreach (string key in new[] { "rowHeight", "minRowHeight", "maxRowHeight" })
            {
                if (!HasAdditional(expected, key)) continue;
                double value;
                if (!TryGetAdditionalDouble(expected, key, out value) || value < 0)
                    return Misconfigured(rule,
                        "expected." + key + " must be a number of points (0 or more).",
                        "Expected row heights in points.");
                rowChecks.Add(new KeyValuePair<string, double>(key, value));
            }
            bool? columnsHidden = GetAdditionalNullableBool(expected, "columnsHidden");
            bool? rowsHidden = GetAdditionalNullableBool(expected, "rowsHidden");
            // A key that is present but yields no bool is refused rather than silently skipped,
            // which is why HasAdditional is consulted alongside the nullable value.
            if (HasAdditional(expected, "columnsHidden") && !columnsHidden.HasValue)
                return Misconfigured(rule, "expected.columnsHidden must be true or false.",
                                     "Expected columnsHidden true or false.");
            if (HasAdditional(expected, "rowsHidden") && !rowsHidden.HasValue)
                return Misconfigured(rule, "expected.rowsHidden must be true or false.",
                                     "Expected rowsHidden true or false.");

            // Tolerance applies only to the exact columnWidth/rowHeight checks; min and max keys
            // use a fixed 1e-9 slack. A negative or unreadable tolerance keeps the default, so
            // columnWidth 10 accepts widths from 9.95 to 10.05.
            double tolerance = 0.05;
            double parsedTolerance;
            if (TryGetAdditionalDouble(expected, "tolerance", out parsedTolerance) && parsedTolerance >= 0)
                tolerance = parsedTolerance;

            // A hidden flag alone is enough to make a dimension wanted, so columnsHidden with no
            // width keys still reads the columns.
            bool wantsColumns = columnChecks.Count > 0 || columnsHidden.HasValue;
            bool wantsRows = rowChecks.Count > 0 || rowsHidden.HasValue;
            if (!wantsColumns && !wantsRows)
                return NoCheckableExpectation(rule, Keys);

            string expectation = Describe(target, columnChecks, rowChecks, columnsHidden, rowsHidden);
            if (string.IsNullOrWhiteSpace(worksheet))
                return Misconfigured(rule, "no target worksheet specified.", expectation);
            A1Range range = A1Range.Parse(target);
            if (range == null)
                return Misconfigured(rule, "target range '" + target + "' is not an A1 range.", expectation);
            // Column checks refuse whole-row ranges and anything wider than MaxColumns. For
            // example, A1:IV10 spans 256 columns and is accepted, while A1:IW10 spans 257 and is
            // refused. Row checks below likewise refuse whole-column ranges and more than MaxRows
            // rows.
            if (wantsColumns
                && (range.IsWholeRows || range.Column2 - range.Column1 + 1 > MaxColumns))
                return Misconfigured(rule,
                    string.Format("column checks need a range of at most {0} columns, got '{1}'.", MaxColumns, target),
                    expectation);
            if (wantsRows
                && (range.IsWholeColumns || range.Row2 - range.Row1 + 1 > MaxRows))
                return Misconfigured(rule,
                    string.Format("row checks need a range of at most {0} rows, got '{1}'.", MaxRows, target),
                    expectation);

            // ---- read the measurements through the bridge ----
            RowColumnSizesInfo sizes;
            // The two flags limit the read to the dimensions this rule checks. A thrown error is
            // reported as CouldNotRead rather than as a failed score.
            try { sizes = excel.GetRowColumnSizes(worksheet, range.Address, wantsColumns, wantsRows); }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the sizes of " + target + " on '" + worksheet + "' (" + ex.Message + ")", expectation);
            }
            if (sizes == null || sizes.Error != null)
                return CouldNotRead(rule, "the sizes of " + target + " on '" + worksheet + "'"
                    + (sizes?.Error != null ? " (" + sizes.Error + ")" : string.Empty), expectation);
            // An empty list for a requested dimension is treated as unreadable. Otherwise the
            // every-item checks would pass with nothing to check.
            if ((wantsColumns && sizes.Columns.Count == 0) || (wantsRows && sizes.Rows.Count == 0))
                return CouldNotRead(rule, "the columns or rows of " + target + " on '" + worksheet + "'", expectation);

            // ---- evaluate ----
            CheckTally check = new CheckTally();
            // Each key adds its own tally entry, so a rule with both columnWidth and
            // maxColumnWidth scores columns out of two.
            foreach (KeyValuePair<string, double> want in columnChecks)
                AddSizeCheck(check, sizes.Columns, want.Key, want.Value, tolerance, "column", "width");
            foreach (KeyValuePair<string, double> want in rowChecks)
                AddSizeCheck(check, sizes.Rows, want.Key, want.Value, tolerance, "row", "height");
            if (columnsHidden.HasValue)
                AddHiddenCheck(check, sizes.Columns, columnsHidden.Value, "column");
            if (rowsHidden.HasValue)
                AddHiddenCheck(check, sizes.Rows, rowsHidden.Value, "row");

            return Score(rule, check.Passed, check.Total, target + " on '" + worksheet + "': " + check.Evidence, expectation);
        }

        /// <summary>
        /// Adds one tally entry that covers every item. If any size is unreadable, the entry fails
        /// and names the first such item before any comparison runs, so Size.Value is only read
        /// when every item has one. The evidence lists the first eight sizes and, on failure, the
        /// number of items that are off and the first of them.
        /// </summary>
        private static void AddSizeCheck(CheckTally check, List<DimensionSizeInfo> items, string key,
                                         double want, double tolerance, string noun, string measure)
        {
            List<DimensionSizeInfo> unreadable = items.Where(i => !i.Size.HasValue).ToList();
            if (unreadable.Count > 0)
            {
                check.Add(false, "the " + measure + " of " + noun + " " + unreadable[0].Label + " could not be read.");
                return;
            }
            Func<double, bool> ok;
            string comparison;
            if (key.StartsWith("min", StringComparison.Ordinal))
            {
                // For example, minColumnWidth 8 accepts 7.9999999999 but rejects 7.99.
                ok = v => v >= want - 1e-9;
                comparison = "at least " + ExpectationText.Number(want);
            }
            else if (key.StartsWith("max", StringComparison.Ordinal))
            {
                ok = v => v <= want + 1e-9;
                comparison = "at most " + ExpectationText.Number(want);
            }
            else
            {
                // Any key without a min or max prefix is an exact check within the shared
                // tolerance.
                ok = v => Math.Abs(v - want) <= tolerance;
                comparison = ExpectationText.Number(want);
            }
            List<DimensionSizeInfo> off = items.Where(i => !ok(i.Size.Value)).ToList();
            string examples = string.Join(", ", items.Take(8).Select(i => i.Label + " " + ExpectationText.Number(i.Size.Value)))
                              + (items.Count > 8 ? ", ..." : string.Empty);
            check.Add(off.Count == 0,
                noun + " " + measure + "s " + examples
                + " (expected " + comparison
                + (off.Count > 0 ? string.Format("; {0} {1}(s) off, first {2}", off.Count, noun, off[0].Label) : string.Empty) + ").");
        }

        /// <summary>
        /// Works like AddSizeCheck but for Hidden. An unreadable flag fails the entry first;
        /// otherwise the single entry passes only when every item's flag equals want, and the
        /// evidence names the first mismatch.
        /// </summary>
        private static void AddHiddenCheck(CheckTally check, List<DimensionSizeInfo> items, bool want, string noun)
        {
            List<DimensionSizeInfo> unreadable = items.Where(i => !i.Hidden.HasValue).ToList();
            if (unreadable.Count > 0)
            {
                check.Add(false, "whether " + noun + " " + unreadable[0].Label + " is hidden could not be read.");
                return;
            }
            List<DimensionSizeInfo> off = items.Where(i => i.Hidden.Value != want).ToList();
            check.Add(off.Count == 0,
                off.Count == 0
                    ? "every " + noun + " is " + (want ? "hidden" : "visible") + "."
                    : noun + " " + off[0].Label + " is " + (off[0].Hidden.Value ? "hidden" : "visible")
                      + " (expected every " + noun + " " + (want ? "hidden" : "visible") + ").");
        }

        /// <summary>
        /// Builds the expectation text from the raw key names. For example, target A1:C3 with only
        /// columnsHidden false gives "Expected A1:C3: columns visible."
        /// </summary>
        private static string Describe(string address, List<KeyValuePair<string, double>> cols,
                                       List<KeyValuePair<string, double>> rows, bool? colsHidden, bool? rowsHidden)
        {
            List<string> parts = new List<string>();
            parts.AddRange(cols.Select(c => c.Key + " " + ExpectationText.Number(c.Value)));
            parts.AddRange(rows.Select(c => c.Key + " " + ExpectationText.Number(c.Value)));
            if (colsHidden.HasValue) parts.Add(colsHidden.Value ? "columns hidden" : "columns visible");
            if (rowsHidden.HasValue) parts.Add(rowsHidden.Value ? "rows hidden" : "rows visible");
            return "Expected " + address + ": " + string.Join("; ", parts) + ".";
        }
    }
}
