/*
 * Checks that a PivotTable has a calculated field with a given name and, when asked, a matching
 * formula. The name is read from fieldName or calculatedFieldName, and the PivotTable is read
 * through GetPivotTableInfo. The field is looked up by trimmed, case-insensitive name, and its
 * formula passes if it is structurally equivalent to the expected formula or, failing that,
 * matches the pattern. A present field with a different formula can earn half the points when
 * partial credit is allowed, and any exception thrown during the check becomes a failure.
 */
using System;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates that a PivotTable has a calculated field with a specific name and formula.
    /// </summary>
    public class PivotTableCalculatedFieldValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotTableCalculatedField;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            var pivotTableName = rule.Target?.PivotTableName;
            // Either key can carry the calculated field's name.
            var expectedFieldName = FirstAdditionalString(rule.Expected, "fieldName", "calculatedFieldName");
            var expectedFormula = rule.Expected?.Formula;
            var formulaPattern = rule.Expected?.FormulaPattern;

            if (string.IsNullOrWhiteSpace(expectedFieldName))
            {
                return Misconfigured(rule, "no calculated field name (fieldName) specified.",
                    "Expected a calculated field name.");
            }

            // The description names only the literal formula. A pattern-only rule shows just the
            // field name.
            var expectedDescription = $"Expected calculated field '{expectedFieldName}'" +
                (string.IsNullOrEmpty(expectedFormula) ? "." : $" with formula '{expectedFormula}'.");

            try
            {
                // The failure message shows '(first)' when no PivotTable name was given.
                var pivotInfo = excel.GetPivotTableInfo(worksheet, pivotTableName);

                if (pivotInfo == null)
                {
                    return Fail(rule, $"PivotTable '{pivotTableName ?? "(first)"}' not found on '{worksheet}'.",
                        expectedDescription);
                }

                if (pivotInfo.CalculatedFields == null || pivotInfo.CalculatedFields.Count == 0)
                {
                    return Fail(rule, "PivotTable has no calculated fields.", expectedDescription);
                }

                // Search for calculated field by name
                var calcField = pivotInfo.CalculatedFields
                    .FirstOrDefault(cf => string.Equals(cf.Name?.Trim(), expectedFieldName.Trim(),
                        StringComparison.OrdinalIgnoreCase));

                if (calcField == null)
                {
                    // Existing names are listed as stored, without trimming.
                    var existing = string.Join(", ", pivotInfo.CalculatedFields.Select(cf => cf.Name));
                    return Fail(rule, $"Calculated field '{expectedFieldName}' not found. Existing: [{existing}].",
                        expectedDescription);
                }

                // If no formula expectation, presence is enough.
                if (string.IsNullOrEmpty(expectedFormula) && string.IsNullOrEmpty(formulaPattern))
                {
                    // When neither a formula nor a pattern is expected, presence alone passes,
                    // even if the formula is unreadable.
                    return Pass(rule, $"Calculated field '{calcField.Name}' exists in PivotTable.");
                }

                // With a formula expectation but no readable formula, the result is could-not-read
                // rather than a failure.
                if (string.IsNullOrEmpty(calcField.Formula))
                {
                    return CouldNotRead(rule, $"the formula of calculated field '{calcField.Name}'", expectedDescription);
                }

                // The structural comparison runs only when a literal formula is given. The pattern
                // is tried only if that comparison did not succeed.
                var structural = !string.IsNullOrEmpty(expectedFormula)
                    && FormulaEquivalence.AreEquivalent(calcField.Formula, expectedFormula);

                var regexMatched = false;
                if (!structural && !string.IsNullOrEmpty(formulaPattern))
                {
                    try
                    {
                        // IsMatch searches anywhere in the formula, so a pattern without anchors
                        // can match part of it.
                        regexMatched = System.Text.RegularExpressions.Regex.IsMatch(
                            calcField.Formula, formulaPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                    catch (ArgumentException) { /* invalid regex: treated as no match */ }
                }

                if (structural || regexMatched)
                {
                    return Pass(rule, $"Calculated field '{calcField.Name}' exists with matching formula '{calcField.Formula}'.");
                }

                // Partial credit needs at least 2 points. For example, a rule worth 4 points
                // scores 2.
                if (rule.AllowPartialCredit && rule.Points >= 2)
                {
                    return Partial(rule, rule.Points / 2,
                        $"Calculated field '{calcField.Name}' exists but formula '{calcField.Formula}' differs.",
                        expectedDescription);
                }

                return Fail(rule, $"Calculated field '{calcField.Name}' formula is '{calcField.Formula}'.",
                    expectedDescription);
            }
            catch (Exception ex)
            {
                // Catches reader errors and anything thrown above, and reports the exception
                // message.
                return Fail(rule, $"Error checking calculated field: {ex.Message}", expectedDescription);
            }
        }
    }
}
