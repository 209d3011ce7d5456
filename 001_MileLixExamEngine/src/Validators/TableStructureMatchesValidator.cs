/*
 * Scores the structure of one existing table: column names, row count, header and total row
 * visibility, and sort field. Each configured expectation adds one check. An absent table fails
 * outright, and a rule with nothing to check is reported as such before the workbook is read. The
 * passed and total counts, with one evidence phrase per check, go to Score; any exception becomes
 * a Fail.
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
    /// Verifies that an Excel table exists on a worksheet with the expected columns,
    /// row/total-row/header-row settings, and sort configuration.
    /// Complements <see cref="TableExistsValidator"/>: this validator focuses on table structure depth.
    /// </summary>
    public class TableStructureMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.TableStructureMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string worksheet = rule.Target?.Worksheet;
            string tableName = rule.Target?.TableName;

            List<string> expectedColumns = GetAdditionalStringList(rule.Expected, "columnNames");
            int? expectedRowCount = GetAdditionalNullableInt(rule.Expected, "rowCount");
            // hasHeaderRow takes precedence, and showHeaders is read only when hasHeaderRow yields
            // null. The same holds for hasTotalRow and showTotals on the next line.
            bool? expectedHasHeaderRow = GetAdditionalNullableBool(rule.Expected, "hasHeaderRow") ?? GetAdditionalNullableBool(rule.Expected, "showHeaders");
            bool? expectedHasTotalRow = GetAdditionalNullableBool(rule.Expected, "hasTotalRow") ?? GetAdditionalNullableBool(rule.Expected, "showTotals");
            // The sort field comes from a typed property of Expected, not from the additional
            // values, and rule.Expected may be null.
            string expectedSortField = rule.Expected?.SortField;

            if ((expectedColumns == null || expectedColumns.Count == 0) && expectedRowCount == null
                && expectedHasHeaderRow == null && expectedHasTotalRow == null && string.IsNullOrWhiteSpace(expectedSortField))
            {
                return NoCheckableExpectation(rule, "columnNames, rowCount, hasHeaderRow/showHeaders, hasTotalRow/showTotals, sortField");
            }

            // A null tableName shows as "(first)" here and as "(any)" in the not-found message.
            string expectation = "Expected table '" + (tableName ?? "(first)") + "' on '" + worksheet + "' with the specified structure.";

            try
            {
                TableInfo tbl = excel.GetTableInfo(worksheet, tableName);
                if (tbl == null)
                {
                    return Fail(rule, "Table '" + (tableName ?? "(any)") + "' not found on '" + worksheet + "'.", expectation);
                }

                int total = 0, passed = 0;
                var evidence = new List<string>();

                // Columns
                if (expectedColumns != null && expectedColumns.Count > 0)
                {
                    total++;
                    // Unlike TableExistsValidator, the match is positional: names must agree in
                    // order, ignoring case, with only the actual names trimmed. [A, B] against [B,
                    // A] fails.
                    if (tbl.ColumnNames != null && expectedColumns.Count == tbl.ColumnNames.Count &&
                        expectedColumns.Select((e, i) => string.Equals(e, tbl.ColumnNames[i]?.Trim(), StringComparison.OrdinalIgnoreCase)).All(m => m))
                    {
                        passed++;
                        evidence.Add("columns match.");
                    }
                    else
                    {
                        evidence.Add("columns [" + string.Join(", ", tbl.ColumnNames ?? new List<string>()) + "], expected [" + string.Join(", ", expectedColumns) + "].");
                    }
                }

                // Row count
                if (expectedRowCount != null)
                {
                    total++;
                    if (tbl.RowCount == expectedRowCount.Value)
                    {
                        passed++;
                        evidence.Add(string.Format("{0} rows.", tbl.RowCount));
                    }
                    else
                    {
                        evidence.Add(string.Format("{0} rows, expected {1}.", tbl.RowCount, expectedRowCount.Value));
                    }
                }

                // Header row
                if (expectedHasHeaderRow != null)
                {
                    total++;
                    if (tbl.HasHeaderRow == expectedHasHeaderRow.Value)
                    {
                        passed++;
                        evidence.Add("header row " + (tbl.HasHeaderRow ? "shown" : "hidden") + ".");
                    }
                    else
                    {
                        evidence.Add("header row " + (tbl.HasHeaderRow ? "shown" : "hidden") + ", expected " + (expectedHasHeaderRow.Value ? "shown" : "hidden") + ".");
                    }
                }

                // Total row
                if (expectedHasTotalRow != null)
                {
                    total++;
                    if (tbl.HasTotalRow == expectedHasTotalRow.Value)
                    {
                        passed++;
                        evidence.Add("total row " + (tbl.HasTotalRow ? "shown" : "hidden") + ".");
                    }
                    else
                    {
                        evidence.Add("total row " + (tbl.HasTotalRow ? "shown" : "hidden") + ", expected " + (expectedHasTotalRow.Value ? "shown" : "hidden") + ".");
                    }
                }

                // Sort field
                if (!string.IsNullOrWhiteSpace(expectedSortField))
                {
                    total++;
                    // Both sides are trimmed and compared ignoring case. A table with no sort
                    // (null SortField) fails this check.
                    if (string.Equals(tbl.SortField?.Trim(), expectedSortField.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        passed++;
                        evidence.Add("sorted by '" + tbl.SortField + "'.");
                    }
                    else
                    {
                        evidence.Add("sort field '" + (tbl.SortField ?? "(none)") + "', expected '" + expectedSortField + "'.");
                    }
                }

                // total is at least 1 here, because each check's condition mirrors one clause of
                // the early no-expectation return.
                return Score(rule, passed, total,
                    "Table '" + tbl.Name + "': " + string.Join(" ", evidence),
                    expectation);
            }
            catch (Exception ex)
            {
                return Fail(rule, "Error: " + ex.Message, expectation);
            }
        }
    }
}
