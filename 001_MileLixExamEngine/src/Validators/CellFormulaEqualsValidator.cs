/*
 * Checks one cell's formula read through the Excel bridge: it passes when its
 * FormulaEquivalence-normalized form equals the normalized expected formula, ignoring case, or
 * otherwise when the raw formula matches the expected regular expression. An empty formula, no
 * match or a read error fails.
 */
using System;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;

namespace MileLix.ExamEngine.Validators
{
    public class CellFormulaEqualsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.CELL_FORMULA_EQUALS;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            if (excel == null)
                throw new ArgumentNullException(nameof(excel));
            if (rule == null)
                throw new ArgumentNullException(nameof(rule));
            string ws = rule.Target.Worksheet;
            string cell = rule.Target.CellReference;
            string expectedFormula = rule.Expected?.Formula;
            string expectedFormulaPattern = rule.Expected?.FormulaPattern;

            // At least one of formula or formulaPattern must be given, otherwise nothing is
            // checkable.
            if (string.IsNullOrWhiteSpace(expectedFormula) && string.IsNullOrWhiteSpace(expectedFormulaPattern))
                return NoCheckableExpectation(rule, "formula, formulaPattern");

            try
            {
                string actual = excel.GetCellFormula(ws, cell);

                // A cell with only a value, or an empty cell, fails before any comparison.
                if (string.IsNullOrEmpty(actual))
                {
                    return Fail(rule, "Cell " + cell + " does not contain a formula.", "Expected formula: " + expectedFormula);
                }

                string actualNorm = FormulaEquivalence.Normalize(actual);
                string expectedNorm = FormulaEquivalence.Normalize(expectedFormula);

                // Exact comparison runs first and only when a formula was given; both sides are
                // normalized so equivalent spellings match.
                if (!string.IsNullOrWhiteSpace(expectedFormula) && string.Equals(actualNorm, expectedNorm, StringComparison.OrdinalIgnoreCase))
                {
                    return Pass(rule, "Cell " + cell + " formula '" + actual + "' matches expected.");
                }

                if (!string.IsNullOrWhiteSpace(expectedFormulaPattern))
                {
                    try
                    {
                        // The pattern is tested against the formula as read, not the normalized
                        // form; an invalid pattern throws ArgumentException, which is ignored so
                        // the rule falls through to the failure below.
                        if (Regex.IsMatch(actual, expectedFormulaPattern, RegexOptions.IgnoreCase))
                        {
                            return Pass(rule, "Cell " + cell + " formula '" + actual + "' matches the expected pattern.");
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                return Fail(rule, "Cell " + cell + " formula '" + actual + "' does not match.", "Expected formula: " + expectedFormula);
            }
            catch (Exception ex)
            {
                // Any bridge error while reading is scored as a failure carrying the exception
                // message.
                return Fail(rule, "Error reading formula from " + cell + ": " + ex.Message, "Expected formula: " + expectedFormula);
            }
        }
    }
}
