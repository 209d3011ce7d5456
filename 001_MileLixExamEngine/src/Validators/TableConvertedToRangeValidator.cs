/*
 * Grades whether a former Excel table is now a plain range by reading the saved workbook's table
 * definitions through IExcelBridge. The rule must name the table, give the old range, or both. The
 * range must be bounded, and header names, if given, need that range and one name per column. Up
 * to three checks go into a CheckTally: the named table is gone from every sheet, no table on the
 * target sheet overlaps the range, and the range's first row still holds the headers.
 * Configuration problems return before any workbook read, and the tally's counts and evidence go
 * to Score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks that an Excel table was converted back to a normal range after the task asked for it: no ListObject
    /// any more, no table covers the former table range, and the column headers are still in its first row.
    /// </summary>
    public class TableConvertedToRangeValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.TableConvertedToRange;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string worksheet = rule.Target?.Worksheet;
            string tableName = rule.Target?.TableName;
            string reference = rule.Target?.RangeReference;
            // columnNames is optional; a null or empty list turns off the header check further
            // down.
            List<string> headers = GetAdditionalStringList(rule.Expected, "columnNames");

            // At least the name or the range is needed. Headers alone cannot be checked, because
            // they are found through the range.
            if (string.IsNullOrWhiteSpace(tableName) && string.IsNullOrWhiteSpace(reference))
            {
                return NoCheckableExpectation(rule, "target.tableName, target.rangeReference, columnNames");
            }

            A1Range range = null;
            if (!string.IsNullOrWhiteSpace(reference))
            {
                range = A1Range.Parse(reference);
                // Whole-column (A:F) or whole-row references are rejected because the header row
                // and the overlap test need fixed corners. A null from Parse means the text was
                // not an A1 reference.
                if (range == null || range.IsWholeColumns || range.IsWholeRows)
                {
                    return Misconfigured(rule, "target.rangeReference '" + reference + "' is not a bounded range.",
                        "Expected the former table range, e.g. \"A1:F21\".");
                }
            }

            if (headers != null && headers.Count > 0 && range == null)
            {
                return Misconfigured(rule, "expected.columnNames needs target.rangeReference (the headers are read from its first row).",
                    "Expected target.rangeReference.");
            }

            // Width is Column2 - Column1 + 1, so for A1:F21 it is 6 - 1 + 1 = 6 and exactly six
            // names are required. range is non-null here, since the check just above returns when
            // headers are given without it.
            if (headers != null && headers.Count > 0 && headers.Count != range.Column2 - range.Column1 + 1)
            {
                return Misconfigured(rule,
                    string.Format(CultureInfo.InvariantCulture,
                        "expected.columnNames has {0} name(s) but {1} has {2} column(s).",
                        headers.Count, range.Address, range.Column2 - range.Column1 + 1),
                    "Expected one name per column.");
            }

            // The worksheet is checked after the range checks, so a bad range is reported first
            // even when the worksheet is also missing.
            if (string.IsNullOrWhiteSpace(worksheet))
            {
                return Misconfigured(rule, "no target worksheet specified.", "Expected target.worksheet.");
            }

            string expectation = "Expected " + (string.IsNullOrWhiteSpace(tableName) ? "the table" : "table '" + tableName + "'")
                + " on '" + worksheet + "' converted to a normal range"
                + (range != null ? " (" + range.Address + ")" : string.Empty)
                + " with its data kept.";
            // An exception from the read is turned into an unreadable result instead of
            // propagating, so it is not scored as a mismatch.
            List<TableDefinitionInfo> tables;
            try
            {
                tables = excel.GetTableDefinitions();
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the tables of the workbook (" + ex.Message + ")", expectation);
            }

            if (tables == null)
            {
                // The save did not happen, so the conversion cannot be read off the file being marked.
                return CouldNotRead(rule, "the tables of the workbook (no saved copy of the workbook could be read)", expectation);
            }

            var tally = new CheckTally();
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                // Only the configured name is trimmed. The match ignores case and spans every
                // worksheet, so this check passes only if no sheet still has a table of that name.
                TableDefinitionInfo table = tables.FirstOrDefault(t => string.Equals(t.Name, tableName.Trim(), StringComparison.OrdinalIgnoreCase));
                tally.Add(table == null,
                    table == null
                        ? "table '" + tableName + "' no longer exists."
                        : "table '" + table.Name + "' still exists on '" + table.Worksheet + "' (" + table.Reference + ").");
            }

            if (range != null)
            {
                // The overlap test looks only at the target worksheet. A table there that shares
                // even one cell with the former range fails the check, e.g. one at F21:H30 against
                // A1:F21.
                TableDefinitionInfo coveringTable = tables.FirstOrDefault(t =>
                    string.Equals(t.Worksheet, worksheet, StringComparison.OrdinalIgnoreCase)
                    && range.Overlaps(A1Range.Parse(t.Reference)));
                tally.Add(coveringTable == null,
                    coveringTable == null
                        ? "no table covers " + range.Address + "."
                        : "table '" + coveringTable.Name + "' still covers " + coveringTable.Reference + ".");
            }

            if (headers != null && headers.Count > 0)
            {
                // Builds the range's first row; for A1:F21 this is A1:F1, whose width already
                // equals headers.Count by the earlier count check.
                string headerRange = A1Range.CellName(range.Row1, range.Column1) + ":" + A1Range.CellName(range.Row1, range.Column2);
                object[,] values;
                try
                {
                    values = excel.GetRangeValues(worksheet, headerRange);
                }
                catch (Exception ex)
                {
                    return CouldNotRead(rule, "the header row " + headerRange + " (" + ex.Message + ")", expectation);
                }

                // A header read of the wrong width is reported as unreadable (CouldNotRead, a Fail
                // that says so) rather than as a header mismatch.
                if (values == null || values.GetLength(0) < 1 || values.GetLength(1) != headers.Count)
                {
                    return CouldNotRead(rule, "the header row " + headerRange + " on '" + worksheet + "'", expectation);
                }

                // Empty cells become empty strings, and other values use the invariant culture, so
                // numeric headers read the same on any machine locale.
                List<string> found = Enumerable.Range(0, headers.Count)
                    .Select(i => values[0, i] == null ? string.Empty : Convert.ToString(values[0, i], CultureInfo.InvariantCulture))
                    .ToList();
                // Names are compared by position, so the right headers in a different order fail.
                bool same = found.Select((a, i) => ExpectationText.Same(a, headers[i])).All(x => x);
                tally.Add(same, same
                    ? "the headers are still in " + headerRange + "."
                    : headerRange + " holds [" + string.Join(", ", found) + "] (expected [" + string.Join(", ", headers) + "]).");
            }

            // Score gets the tally's passed and total counts, with total between 1 and 3 depending
            // on which of name, range and headers were configured.
            return Score(rule, tally.Passed, tally.Total, tally.Evidence, expectation);
        }
    }
}
