/*
 * Grades whether a PivotTable's grand totals for rows and for columns are switched on or off as
 * expected. Each expectation is a nullable bool looked up under several key spellings.
 * ValidateCore reads the PivotTable's settings through the bridge once. Compare adds one to the
 * total for each given expectation and one passed point for each match, and Score turns these
 * counts into the result. Any exception raised inside the try block becomes a Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class PivotGrandTotalsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotGrandTotals;

        // Accepted spellings of each key: solution banks are authored in different conventions.
        private static readonly string[] RowKeys = { "showRowGrandTotals", "showGrandTotalRows", "grandTotalRows", "grandTotalsRows" };
        private static readonly string[] ColumnKeys = { "showColumnGrandTotals", "showGrandTotalColumns", "grandTotalColumns", "grandTotalsColumns" };

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            bool? expectedRows = FirstBool(rule.Expected, RowKeys);
            bool? expectedColumns = FirstBool(rule.Expected, ColumnKeys);

            if (!expectedRows.HasValue && !expectedColumns.HasValue)
            {
                // No true/false expectation under any accepted key: say so rather than scoring the check.
                return NoCheckableExpectation(rule, string.Join(", ", RowKeys) + ", " + string.Join(", ", ColumnKeys));
            }

            string sheetName = rule.Target != null ? rule.Target.Worksheet : null;
            string pivotTableName = rule.Target != null ? rule.Target.PivotTableName : null;

            // e.g. a rows expectation of true alone gives "Expected grand totals: rows=True."
            string expectedDescription = "Expected grand totals:" +
                (expectedRows.HasValue ? string.Format(" rows={0}", expectedRows.Value) : string.Empty) +
                (expectedColumns.HasValue ? string.Format(" columns={0}", expectedColumns.Value) : string.Empty) + ".";

            try
            {
                // The same PivotTableInfo serves both comparisons, so rows and columns are judged
                // from one read.
                PivotTableInfo pivotInfo = excel.GetPivotTableInfo(sheetName, pivotTableName);
                if (pivotInfo == null)
                {
                    return Fail(rule, "PivotTable '" + (pivotTableName ?? "(first)") + "' not found on '" + sheetName + "'.", expectedDescription);
                }

                int total = 0;
                int passed = 0;
                var notes = new List<string>();

                Compare("rows", expectedRows, pivotInfo.ShowGrandTotalRows, ref total, ref passed, notes);
                Compare("columns", expectedColumns, pivotInfo.ShowGrandTotalColumns, ref total, ref passed, notes);

                // e.g. rows expected on and found on, columns expected off but unreadable: 1
                // passed of 2, with both notes joined by spaces.
                return Score(rule, passed, total, string.Join(" ", notes), expectedDescription);
            }
            catch (Exception ex)
            {
                return Fail(rule, "Error checking PivotTable grand totals: " + ex.Message, expectedDescription);
            }
        }

        /// <summary>
        /// Skips an absent expectation entirely; an unreadable actual value still counts toward
        /// total, so it costs a point rather than being excused.
        /// </summary>
        private static void Compare(string label, bool? expected, bool? actual, ref int total, ref int passed, List<string> notes)
        {
            if (!expected.HasValue)
            {
                return;
            }

            total++;

            if (!actual.HasValue)
            {
                notes.Add("grand totals for " + label + " could not be read.");
                return;
            }

            if (actual.Value == expected.Value)
            {
                passed++;
                notes.Add("grand totals for " + label + " " + (actual.Value ? "on" : "off") + " as expected.");
            }
            else
            {
                notes.Add("grand totals for " + label + " are " + (actual.Value ? "on" : "off") + ", expected " + (expected.Value ? "on" : "off") + ".");
            }
        }

        // First of the accepted key spellings that carries a value.
        private static bool? FirstBool(ValidatorExpected expected, string[] keys)
        {
            foreach (string key in keys)
            {
                bool? value = GetAdditionalNullableBool(expected, key);
                if (value.HasValue)
                {
                    return value;
                }
            }
            // Null means no spelling carried a value; when both lookups return null, ValidateCore
            // reports no checkable expectation.
            return null;
        }
    }
}
