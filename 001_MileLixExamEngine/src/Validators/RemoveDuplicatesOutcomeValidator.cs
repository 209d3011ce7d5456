using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{

    /// <summary>
    /// Validates that "Remove Duplicates" (Excel's <c>Range.RemoveDuplicates</c>) has been applied to the
    /// data range by its outcome - the table or region holds no duplicate rows any more.
    ///
    /// <para>
    /// A row counts as a duplicate when the same set of compared values appeared in an earlier row; only
    /// the key columns are compared when <c>columns</c> names some.
    /// </para>
    ///
    /// <para>
    /// <b>expected</b> keys - <c>duplicatesRemoved</c> and <c>noDuplicatesRemain</c> must be true when
    /// present (refused otherwise, nothing checked):
    /// <ul>
    /// <li><c>columns</c> - the key columns to compare, by header name (absent means every column);
    ///     <c>keyColumns</c> is accepted as a synonym; <c>allColumns</c> true makes "every column" explicit</li>
    /// <li><c>resultingRowCount</c> - the number of data rows that must remain after removing duplicates
    ///     (headers excluded)</li>
    /// <li><c>removedDuplicateValues</c> - comma-separated values that must now appear at most once</li>
    /// </ul>
    /// Targets: <c>target.tableName</c> when given, otherwise the detected data region of
    /// <c>target.worksheet</c>; <c>range</c> restricts the region to an A1 range. Text is compared
    /// trimmed and without regard to case.
    /// </para>
    /// </summary>
    public class RemoveDuplicatesOutcomeValidator : ValidatorBase
    {
        public override ValidatorType Type { get { return ValidatorType.RemoveDuplicatesOutcome; } }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string worksheet = rule.Target?.Worksheet;
            string tableName = rule.Target?.TableName;
            string range = rule.Target?.RangeReference;
            if (string.IsNullOrWhiteSpace(worksheet))
                return Misconfigured(rule, "no target worksheet specified.", "Expected a worksheet.");

            // expectedRowCount is read as a synonym; a plain whole number in expected.value is the
            // last fallback for the row count.
            int? resultingRowCount = GetAdditionalNullableInt(rule.Expected, "resultingRowCount")
                                     ?? GetAdditionalNullableInt(rule.Expected, "expectedRowCount");
            double whole;
            // The value counts only when it is non-negative and within 1e-9 of a whole number, so
            // 3.0 gives 3 while 2.5 or -1 leave the row count unchecked.
            if (!resultingRowCount.HasValue && TryToDouble(rule.Expected?.Value, out whole)
                && whole >= 0 && Math.Abs(whole - Math.Round(whole)) < 1e-9)
                resultingRowCount = (int)Math.Round(whole);

            List<string> keyColumns = GetAdditionalStringList(rule.Expected, "columns")
                                      ?? GetAdditionalStringList(rule.Expected, "keyColumns");
            string removedValues = GetAdditionalString(rule.Expected, "removedDuplicateValues", null);

            // An explicit false would ask for duplicates to remain, which this check cannot
            // express, so the rule is refused instead of scored.
            if (GetAdditionalNullableBool(rule.Expected, "duplicatesRemoved") == false
                || GetAdditionalNullableBool(rule.Expected, "noDuplicatesRemain") == false)
                return Misconfigured(rule,
                    "duplicatesRemoved/noDuplicatesRemain must be true when present.",
                    "Expected duplicates to be removed.");

            bool? allColumns = GetAdditionalNullableBool(rule.Expected, "allColumns");
            if (allColumns == false && (keyColumns == null || keyColumns.Count == 0))
                return Misconfigured(rule,
                    "allColumns is false but no key columns (columns/keyColumns) were given.",
                    "Expected the key columns for duplicate detection.");
            // allColumns true overrides any listed key columns, so every column is compared.
            if (allColumns == true)
                keyColumns = null;

            string expectation = "Expected no duplicate rows to remain"
                                 + (keyColumns != null && keyColumns.Count > 0
                                        ? " across [" + string.Join(", ", keyColumns) + "]"
                                        : " (all columns)")
                                 + (resultingRowCount.HasValue ? string.Format(" and {0} data rows.", resultingRowCount.Value) : ".");
            try
            {
                List<string> headers;
                string dataAddress;
                string problem = ResolveData(excel, worksheet, tableName, range, out headers, out dataAddress);
                if (problem != null)
                    return Fail(rule, problem, expectation);

                List<KeyValuePair<int, string[]>> rows = new List<KeyValuePair<int, string[]>>();
                // A resolved table with no data range leaves dataAddress null; the rows stay empty
                // and the no-duplicates check passes over zero rows.
                if (dataAddress != null)
                {
                    object[,] values = excel.GetRangeValues(worksheet, dataAddress);
                    if (values == null || values.Length == 0)
                        return CouldNotRead(rule, "the data in " + dataAddress, expectation);
                    // Row numbers in the evidence are sheet rows: with data at A2:C9, the first
                    // value row is reported as row 2.
                    int firstRow = FirstRowOf(dataAddress);
                    for (int r = 0; r < values.GetLength(0); r++)
                    {
                        string[] cells = new string[values.GetLength(1)];
                        bool anyValue = false;
                        for (int c = 0; c < cells.Length; c++)
                        {
                            cells[c] = Canon(values[r, c]);
                            if (cells[c].Length > 0) anyValue = true;
                        }
                        // fully blank rows are not counted as data rows
                        if (anyValue)
                            rows.Add(new KeyValuePair<int, string[]>(firstRow + r, cells));
                    }
                }

                // With no data rows the width falls back to the header count, so key lookups still
                // report missing columns.
                int width = rows.Count > 0 ? rows[0].Value.Length : headers?.Count ?? 0;
                List<int> compareIndexes = Enumerable.Range(0, width).ToList();
                if (keyColumns != null && keyColumns.Count > 0)
                {
                    compareIndexes = new List<int>();
                    foreach (string key in keyColumns)
                    {
                        // Header matching ignores case and surrounding spaces; with no headers
                        // every key column is reported as not found.
                        int index = headers == null ? -1 : headers.FindIndex(h => string.Equals(h?.Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (index < 0)
                            return Fail(rule,
                                "Key column '" + key + "' not found in the data headers ["
                                    + string.Join(", ", headers ?? new List<string>()) + "].",
                                expectation);
                        compareIndexes.Add(index);
                    }
                }

                int total = 0, passed = 0;
                List<string> details = new List<string>();

                // no duplicate rows remain: every row's key occurs exactly once, so nothing would be removed
                total++;
                Dictionary<string, int> firstOccurrence = new Dictionary<string, int>(StringComparer.Ordinal);
                List<string> remaining = new List<string>();
                foreach (KeyValuePair<int, string[]> row in rows)
                {
                    // The unit separator joins key cells so that values holding commas or spaces
                    // cannot merge into one false match, e.g. "A,B"+"C" against "A"+"B,C". A row
                    // shorter than the key index compares as blank there.
                    string id = string.Join("\u001F", compareIndexes.Select(i => i < row.Value.Length ? row.Value[i] : string.Empty));
                    int firstRowNumber;
                    // Only the first occurrence is stored, so every later copy is reported against
                    // the same original row.
                    if (firstOccurrence.TryGetValue(id, out firstRowNumber))
                        remaining.Add(string.Format("row {0} duplicates row {1}", row.Key, firstRowNumber));
                    else
                        firstOccurrence[id] = row.Key;
                }
                if (remaining.Count == 0)
                {
                    passed++;
                    details.Add(string.Format("no duplicate rows among {0} data rows.", rows.Count));
                }
                else
                    details.Add(string.Format("{0} duplicate row(s) remain ({1}{2}).",
                        remaining.Count, string.Join("; ", remaining.Take(5)), remaining.Count > 5 ? "; ..." : string.Empty));

                if (resultingRowCount.HasValue)
                {
                    total++;
                    if (rows.Count == resultingRowCount.Value)
                    {
                        passed++;
                        details.Add(string.Format("{0} data rows remain as expected.", rows.Count));
                    }
                    else
                        details.Add(string.Format("{0} data rows remain, expected {1}.", rows.Count, resultingRowCount.Value));
                }

                if (!string.IsNullOrWhiteSpace(removedValues))
                {
                    total++;
                    // Each listed value is canonicalised like the cells and counted across every
                    // cell of every row, not only the key columns, so one value in two columns
                    // still counts as repeated.
                    List<string> stillRepeated = removedValues.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0)
                        .Where(v => rows.Sum(r => r.Value.Count(cell => string.Equals(cell, Canon(v), StringComparison.Ordinal))) > 1)
                        .ToList();
                    if (stillRepeated.Count == 0)
                    {
                        passed++;
                        details.Add("listed duplicate values now appear once.");
                    }
                    else
                        details.Add("values still repeated: [" + string.Join(", ", stillRepeated) + "].");
                }

                return Score(rule, passed, total, string.Join(" ", details), expectation);
            }
            catch (Exception ex)
            {
                // Any bridge exception becomes a failed result that carries the message, so one
                // bad sheet does not stop grading.
                return Fail(rule, "Error validating remove duplicates outcome: " + ex.Message, expectation);
            }
        }

        /// <summary>Resolves the headers (for key matching) and the address of the data block to read.</summary>
        private static string ResolveData(IExcelBridge excel, string worksheet, string tableName, string range,
                                          out List<string> headers, out string dataAddress)
        {
            headers = null;
            dataAddress = null;

            // A table name takes precedence; range is then ignored and headers come from the
            // table's column names.
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                TableInfo table = excel.GetTableInfo(worksheet, tableName);
                if (table == null)
                    return "Table '" + tableName + "' not found on '" + worksheet + "'.";
                headers = table.ColumnNames;
                dataAddress = excel.GetTableDataRange(worksheet, tableName);
                return null;
            }

            DataRegionInfo detected = excel.GetDataRegion(worksheet);
            if (!string.IsNullOrWhiteSpace(range))
            {
                // Absolute markers are stripped so that the address compares and rewrites as a
                // plain A1 range.
                dataAddress = range.Replace("$", string.Empty);
                // a range starting on the detected header row would read the headers as data
                if (detected != null && FirstRowOf(dataAddress) == detected.HeaderRow)
                {
                    // the first data record is the row below the detected header row
                    int first = FirstRowOf(dataAddress);
                    // Only the row of the first corner before the colon is bumped, e.g. A1:C10
                    // with header row 1 becomes A2:C10; a single-cell range has no colon and stays
                    // unchanged.
                    dataAddress = Regex.Replace(dataAddress, "^([A-Za-z]{1,3})" + first + "(?=:)",
                                                m => m.Groups[1].Value + (first + 1));
                }
                // Headers for key matching still come from the detected region even when an
                // explicit range is read, aligned to the range's first column.
                headers = detected?.Headers;
                if (headers != null)
                {
                    int shift = (A1Range.Parse(dataAddress)?.Column1 ?? 1) - (A1Range.Parse(detected.DataAddress)?.Column1 ?? 1);
                    headers = shift >= 0
                        ? headers.Skip(shift).ToList()
                        : Enumerable.Repeat<string>(null, -shift).Concat(headers).ToList();
                }
                return null;
            }

            if (detected == null)
                return "Could not detect the data on worksheet '" + worksheet + "' (sheet missing, empty, or unreadable).";
            headers = detected.Headers;
            dataAddress = detected.DataAddress;
            return null;
        }

        /// <summary>First row number of an A1 range address (1 when none can be read).</summary>
        private static int FirstRowOf(string address)
        {
            // Only the first cell reference is matched, so for B5:D9 this gives 5.
            Match match = Regex.Match(address ?? string.Empty, @"[A-Za-z]{1,3}\$?(\d+)");
            int row;
            return match.Success && int.TryParse(match.Groups[1].Value, out row) ? row : 1;
        }

        /// <summary>
        /// Text form of a cell value for duplicate comparison. Numbers print with round-trip precision,
        /// booleans as TRUE/FALSE, dates via their day codes; everything else is its invariant ToString,
        /// trimmed and upper-cased.
        /// </summary>
        private static string Canon(object value)
        {
            if (value == null) return string.Empty;
            // Round-trip format keeps 0.1+0.2 apart from 0.3, so near-equal numbers are not
            // treated as duplicates.
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            // Dates compare by their OLE day number, so the same moment read as a DateTime or as a
            // double serial gives the same text.
            if (value is DateTime) return ((DateTime)value).ToOADate().ToString("R", CultureInfo.InvariantCulture);
            // Upper-casing makes text comparison ignore case; numbers and booleans above are not
            // trimmed or cased.
            return (Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty).ToUpperInvariant();
        }
    }
}
