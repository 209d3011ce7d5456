/*
 * Grades whether a worksheet holds a PivotChart, optionally linked to a named PivotTable and of a
 * given chart type. ValidateCore reads these expectations from the rule and asks the Excel bridge
 * for the sheet's PivotChart descriptions. It then picks one result: pass; half-points partial
 * credit when the rule allows it and the link or type is wrong; or fail. Any exception raised
 * inside the try block becomes a failing result and is not rethrown.
 */
using System;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class PivotChartExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotChartExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // These guards sit outside the try block, so a null bridge or rule throws to the
            // caller instead of becoming a Fail result.
            if (excel == null) throw new ArgumentNullException("excel");
            if (rule == null) throw new ArgumentNullException("rule");

            string sheetName = rule.Target != null ? rule.Target.Worksheet : null;
            if (string.IsNullOrEmpty(sheetName))
                return Fail(rule, "No worksheet specified in target.", "Expected a worksheet name.");

            // linkedPivotTable is nested under expected.additional.
            string expectedPivotTable = GetAdditionalString(rule.Expected, "linkedPivotTable", null);
            // The typed ChartType wins over the additional key; an empty string is not null, so it
            // blocks the fallback and later counts as no type expected.
            string expectedChartType = rule.Expected != null ? rule.Expected.ChartType : null;

            // Without the typed ChartType property, the chart type may be given under expected.additional.
            if (expectedChartType == null)
            {
                expectedChartType = GetAdditionalString(rule.Expected, "chartType", null);
            }

            try
            {
                PivotChartInfo[] pivotCharts = excel.GetPivotChartInfo(sheetName);

                if (pivotCharts == null || pivotCharts.Length == 0)
                {
                    return Fail(rule, "No PivotCharts found on worksheet '" + sheetName + "'.", "Expected a PivotChart on worksheet '" + sheetName + "'.");
                }

                PivotChartInfo matched = null;
                // With a link expected, only the first chart whose link matches ignoring case is
                // judged; a later chart with the same link and the right type is never looked at.
                if (!string.IsNullOrEmpty(expectedPivotTable))
                {
                    matched = pivotCharts.FirstOrDefault(pc => string.Equals(pc.LinkedPivotTable, expectedPivotTable, StringComparison.OrdinalIgnoreCase));
                    if (matched == null)
                    {
                        // Charts with no link are listed as (none), so the message reads e.g.
                        // "Found links: PivotTable1, (none)."
                        string found = string.Join(", ", pivotCharts.Select(pc => pc.LinkedPivotTable ?? "(none)"));
                        if (rule.AllowPartialCredit)
                        {
                            // Partial credit is rule.Points / 2; the same half-score is used at
                            // the other Partial call for a wrong chart type.
                            return Partial(rule, rule.Points / 2, "PivotChart(s) found but none linked to '" + expectedPivotTable + "'. Found links: " + found + ".", "Expected PivotChart linked to '" + expectedPivotTable + "'.");
                        }
                        return Fail(rule, "PivotChart(s) found but none linked to '" + expectedPivotTable + "'. Found links: " + found + ".", "Expected PivotChart linked to '" + expectedPivotTable + "'.");
                    }

                    if (!string.IsNullOrEmpty(expectedChartType))
                    {
                        if (ChartTypeNames.AreEqual(matched.ChartType, expectedChartType))
                        {
                            return Pass(rule, "PivotChart '" + matched.ChartName + "' linked to '" + matched.LinkedPivotTable + "' with type '" + matched.ChartType + "'.");
                        }
                        if (rule.AllowPartialCredit)
                        {
                            return Partial(rule, rule.Points / 2, "PivotChart linked to '" + matched.LinkedPivotTable + "' but type is '" + matched.ChartType + "'.", "Expected chart type '" + expectedChartType + "'.");
                        }
                        return Fail(rule, "PivotChart linked to '" + matched.LinkedPivotTable + "' but type is '" + matched.ChartType + "'.", "Expected chart type '" + expectedChartType + "'.");
                    }

                    return Pass(rule, "PivotChart '" + matched.ChartName + "' linked to PivotTable '" + matched.LinkedPivotTable + "'.");
                }

                // No pivot table specified.
                matched = pivotCharts[0];
                // Without a link expected, any chart of the expected type passes; the failure
                // message quotes the first chart's type even when other charts have other types.
                if (!string.IsNullOrEmpty(expectedChartType))
                {
                    PivotChartInfo typed = pivotCharts.FirstOrDefault(pc => ChartTypeNames.AreEqual(pc.ChartType, expectedChartType));
                    if (typed != null)
                    {
                        return Pass(rule, "PivotChart '" + typed.ChartName + "' of type '" + typed.ChartType + "' found.");
                    }
                    return Fail(rule, "PivotChart found but type is '" + matched.ChartType + "'.", "Expected chart type '" + expectedChartType + "'.");
                }

                // No link and no type expected: at least one chart on the sheet is enough.
                return Pass(rule, "PivotChart '" + matched.ChartName + "' found on worksheet '" + sheetName + "'.");
            }
            catch (Exception ex)
            {
                // Any exception thrown by the bridge or a lookup ends here as a Fail carrying the
                // exception message.
                return Fail(rule, "Error checking PivotChart on '" + sheetName + "': " + ex.Message, "Expected a PivotChart on worksheet '" + sheetName + "'.");
            }
        }
    }
}
