using System;
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Formatting.RangeNumberFormat — checks the number format applied to a cell, a range, or each cell of a
    /// table column, reading it through the bridge.
    ///
    /// Config — exactly one of a target range/cell, a single column, or several columns:
    /// <code>
    ///   "target":   { "worksheet": "Sheet1", "rangeReference": "B2:B100" },   // or "cellReference": "B3", or a columnName + optional tableName
    ///   "expected": { "numberFormat": "€#,##0.00", "allowAccounting": false },
    ///   "expected": { "numberFormat": "0.00%", "columnNames": ["Margin", "VAT"] }   // each cell of each column
    /// </code>
    /// Formats are compared by the number-format comparer; <c>allowAccounting</c> (default false) also accepts accounting formats.
    /// A range is checked segment by segment (each contiguous run of cells sharing one format), so a range is not just
    /// judged by its first cell — a segment with another format is ignored so long as its cells hold no value.
    /// A column that cannot be found counts as a failed check.
    /// </summary>
    public class RangeNumberFormatValidator : ValidatorBase
    {
        /// <summary>Safety cap on how many cells a range may cover when reading its format segments.</summary>
        private const int MaxCells = 500;

        public override ValidatorType Type => ValidatorType.RangeNumberFormat;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            var wantedFormat = rule.Expected?.NumberFormat;
            if (string.IsNullOrWhiteSpace(wantedFormat))
                return NoCheckableExpectation(rule, "numberFormat");
            // Only an explicit true enables accounting formats; a missing value or false both mean
            // strict matching.
            bool allowAccounting = GetAdditionalNullableBool(rule.Expected, "allowAccounting") == true;
            var expected = $"Expected number format '{wantedFormat}'.";

            // The ranges to check: either the declared target range/cell, or each column the task names.
            var targets = new List<KeyValuePair<string, string>>(); // (label, A1 range on the worksheet)
            var details = new List<string>();
            int total = 0, passed = 0;
            // A range reference takes priority over a cell reference, and any direct target means
            // column names are ignored.
            string direct = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            if (!string.IsNullOrWhiteSpace(direct))
            {
                targets.Add(new KeyValuePair<string, string>(direct, direct));
            }
            else
            {
                var columnNames = GetAdditionalStringList(rule.Expected, "columnNames") ?? new List<string>();
                var one = GetAdditionalString(rule.Expected, "columnName");
                // The Contains check is case-sensitive, so "Margin" and "margin" would both be
                // checked.
                if (!string.IsNullOrWhiteSpace(one) && !columnNames.Contains(one)) columnNames.Add(one);
                if (columnNames.Count == 0)
                    return Misconfigured(rule, "no target range, cell, columnNames or columnName specified.", expected);

                var tableName = rule.Target?.TableName;
                foreach (var col in columnNames)
                {
                    string range = null;
                    // The table column is tried first, falling back to a header search on the
                    // worksheet when there is no table or the column is not found in it.
                    if (!string.IsNullOrWhiteSpace(tableName)) range = excel.GetTableColumnRange(worksheet, tableName, col);
                    if (string.IsNullOrWhiteSpace(range)) range = excel.GetColumnRangeByHeader(worksheet, col);
                    // A column that is not found adds to the total without ever passing, so it
                    // lowers the score instead of aborting the other columns.
                    if (string.IsNullOrWhiteSpace(range)) { total++; details.Add($"column '{col}' not found on '{worksheet}'."); continue; }
                    targets.Add(new KeyValuePair<string, string>($"column '{col}' ({range})", range));
                }
            }

            try
            {
                foreach (var t in targets)
                {
                    total++;
                    var ok = CheckRange(excel, worksheet, t.Value, wantedFormat, allowAccounting, out var why);
                    if (ok) { passed++; details.Add($"{t.Key}: {why}"); }
                    else details.Add($"{t.Key}: {why}");
                }
                return Score(rule, passed, total, string.Join(" ", details), expected);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error reading number formats: {ex.Message}", expected);
            }
        }

        /// <summary>
        /// Checks one A1 range's number-format segments against the expected format; a segment with another format
        /// passes so long as its cells hold no value, unless the whole range is empty.
        /// </summary>
        private static bool CheckRange(IExcelBridge excel, string worksheet, string range, string expectedFormat,
            bool allowAccounting, out string why)
        {
            List<NumberFormatSegment> segments = excel.GetNumberFormatSegments(worksheet, range, MaxCells);
            // An empty segment list, which may happen when the range exceeds MaxCells, is treated
            // as a failure rather than a vacuous pass.
            if (segments == null || segments.Count == 0) { why = "number formats could not be read."; return false; }
            // Which cells hold values, to tell a genuinely unformatted cell from filler below an empty column.
            object[,] values = null;
            // A failed value read is swallowed; the check then requires every segment to match,
            // because blank segments cannot be excused.
            try { values = excel.GetRangeValues(worksheet, range); } catch { values = null; }
            bool haveValues = values != null && values.Length > 0;
            // When the whole range is empty, the empty-segment exemption is disabled, so a
            // completely blank, unformatted range fails instead of passing trivially.
            bool rangeEmpty = haveValues && AllEmpty(values, 0, 0, values.GetLength(0), values.GetLength(1));

            foreach (var s in segments)
            {
                if (NumberFormatComparer.Matches(s.NumberFormat, expectedFormat, allowAccounting, out var mismatchReason)) continue;
                // Segment offsets are relative to the range's top-left cell, the same origin used
                // by the values array.
                if (haveValues && !rangeEmpty && AllEmpty(values, s.RowOffset, s.ColumnOffset, s.RowCount, s.ColumnCount))
                    continue; // blank cells in the used block keep their own format — allowed
                why = $"{s.Address} has format '{s.NumberFormat}' ({mismatchReason}).";
                return false;
            }
            why = segments.Count == 1
                ? $"format '{segments[0].NumberFormat}' matches."
                : $"every non-empty cell matches ({segments.Count} format segments checked).";
            return true;
        }

        /// <summary>True when every cell in the given window holds nothing (null or an empty string).</summary>
        private static bool AllEmpty(object[,] values, int row0, int col0, int rows, int cols)
        {
            // The window is clamped to the array, so a segment that extends past the values that
            // were read only examines the overlap.
            int maxRow = Math.Min(values.GetLength(0), row0 + rows);
            int maxCol = Math.Min(values.GetLength(1), col0 + cols);
            for (int r = Math.Max(0, row0); r < maxRow; r++)
                for (int c = Math.Max(0, col0); c < maxCol; c++)
                {
                    var v = values[r, c];
                    // Whitespace-only strings count as content here, unlike an empty string.
                    if (v != null && !(v is string s && s.Length == 0)) return false;
                }
            return true;
        }
    }
}
