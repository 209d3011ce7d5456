/*
 * Grades a formula that is expected to spill as a dynamic array. ValidateCore picks an anchor
 * cell, reads every optional expectation from the rule, and returns early when none is set. It
 * then reads the anchor's formula and spill area from the Excel bridge. Each present expectation
 * adds one to the total and one to the passed count on success, with a note either way; the
 * expectations cover the formula or pattern, function use, spill status, exact or minimum size,
 * value bounds and first value. Dimensions and Parse turn the spill address into row and column
 * counts, which stay 1 by 1 when nothing spills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;

namespace MileLix.ExamEngine.Validators
{
    public class DynamicArrayOutputMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.DynamicArrayOutputMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string ws = rule.Target?.Worksheet;
            string cell = rule.Target?.CellReference;
            // When no cell is given, the anchor comes from the target range, or else from the
            // spillRange key; 'B2:D6' yields the anchor 'B2'.
            string range = rule.Target?.RangeReference ?? GetAdditionalString(rule.Expected, "spillRange");
            if (string.IsNullOrWhiteSpace(cell) && !string.IsNullOrWhiteSpace(range))
                cell = range.Split(':')[0];
            if (string.IsNullOrWhiteSpace(cell))
                return Misconfigured(rule, "no anchor cell (target.cellReference) specified.", "Expected a dynamic array formula cell.");

            string expectedFormula = rule.Expected?.Formula;
            string expectedPattern = rule.Expected?.FormulaPattern;
            string expectedFunction = GetAdditionalString(rule.Expected, "functionName");
            bool? expectedIsDynamic = GetAdditionalNullableBool(rule.Expected, "isDynamicArray");
            int? expectedRows = GetAdditionalNullableInt(rule.Expected, "spillRows") ?? GetAdditionalNullableInt(rule.Expected, "expectedRows");
            int? expectedColumns = GetAdditionalNullableInt(rule.Expected, "spillColumns") ?? GetAdditionalNullableInt(rule.Expected, "expectedColumns");
            int? minRows = GetAdditionalNullableInt(rule.Expected, "minSpillRows");
            bool hasMinValue = TryGetAdditionalDouble(rule.Expected, "minValue", out double expectedMin);
            bool hasMaxValue = TryGetAdditionalDouble(rule.Expected, "maxValue", out double expectedMax);
            // integerOnly counts only when true; false and absent both leave the integer test off.
            bool? integerOnly = GetAdditionalNullableBool(rule.Expected, "integerOnly");
            object expectedValue = rule.Expected?.Value;
            // Returns before touching the workbook when every expectation is missing, so a rule
            // with only a target goes to NoCheckableExpectation instead of being scored.
            if (string.IsNullOrEmpty(expectedFormula) && string.IsNullOrEmpty(expectedPattern) && string.IsNullOrWhiteSpace(expectedFunction)
                && !expectedIsDynamic.HasValue && !expectedRows.HasValue && !expectedColumns.HasValue && !minRows.HasValue
                && !hasMinValue && !hasMaxValue && integerOnly != true && expectedValue == null)
                return NoCheckableExpectation(rule, "formula, formulaPattern, functionName, isDynamicArray, spillRows, spillColumns, minSpillRows, minValue, maxValue, integerOnly, value");

            string expectedDescription = $"Expected a dynamic array formula at {cell}: " + (rule.Description ?? expectedFormula ?? expectedPattern ?? "see task");
            try
            {
                string actualFormula = excel.GetCellFormula(ws, cell);
                // A missing or empty formula fails the whole rule at once, even when only spill
                // size or values were expected.
                if (string.IsNullOrEmpty(actualFormula))
                    return Fail(rule, $"Cell {cell} does not contain a formula.", expectedDescription);

                int total = 0;
                int passed = 0;
                List<string> notes = new List<string>();

                // Formula and pattern share one point. Equivalence with the exact formula is tried
                // first, and the regex only when that fails.
                if (!string.IsNullOrEmpty(expectedFormula) || !string.IsNullOrEmpty(expectedPattern))
                {
                    total++;
                    bool formulaOk = !string.IsNullOrEmpty(expectedFormula) && FormulaEquivalence.AreEquivalent(actualFormula, expectedFormula);
                    if (!formulaOk && !string.IsNullOrEmpty(expectedPattern))
                    {
                        // The pattern matches anywhere in the formula, ignoring case, unless it
                        // anchors itself. An invalid pattern leaves formulaOk false.
                        try { formulaOk = Regex.IsMatch(actualFormula, expectedPattern, RegexOptions.IgnoreCase); }
                        catch (ArgumentException) { /* bad pattern: exact match only */ }
                    }
                    if (formulaOk)
                    {
                        passed++;
                        notes.Add($"formula {actualFormula} matches.");
                    }
                    else
                        notes.Add($"formula {actualFormula} does not match {expectedFormula ?? expectedPattern}.");
                }

                // Matched as a case-insensitive function call, so "SORT(...)" passes for "sort"
                // but a name that only appears inside another identifier (XSORT) does not.
                if (!string.IsNullOrWhiteSpace(expectedFunction))
                {
                    total++;
                    // For 'sort' this needs the start or a non-identifier character, the escaped
                    // name, optional spaces, then '('. So '=SORT (A1:A9)' matches, but
                    // '=SORTBY(A1:A9,B1:B9)' does not.
                    bool hasFunction = Regex.IsMatch(actualFormula, @"(^|[^A-Za-z0-9_.])" + Regex.Escape(expectedFunction.Trim()) + @"\s*\(", RegexOptions.IgnoreCase);
                    if (hasFunction)
                    {
                        passed++;
                        notes.Add($"uses {expectedFunction.ToUpperInvariant()}.");
                    }
                    else
                        notes.Add($"formula does not use {expectedFunction.ToUpperInvariant()}.");
                }

                // The spill area of the anchor, or null when the formula does not spill.
                string spilled = excel.GetSpillRange(ws, cell);
                // The defaults of 1 by 1 stand for a formula that does not spill, so the size
                // checks still run against a single cell.
                int spillRows = 1, spillCols = 1;
                if (spilled != null)
                    Dimensions(spilled, out spillRows, out spillCols);

                if (expectedIsDynamic.HasValue)
                {
                    total++;
                    // Spilling is judged only by whether the bridge returned a spill address.
                    bool actualIsDynamic = spilled != null;
                    if (actualIsDynamic == expectedIsDynamic.Value)
                    {
                        passed++;
                        notes.Add(actualIsDynamic ? $"formula spills into {spilled}." : "formula does not spill.");
                    }
                    else
                        notes.Add(actualIsDynamic
                            ? $"formula spills into {spilled} but should not."
                            : "formula does not spill (not a dynamic array result).");
                }

                if (expectedRows.HasValue)
                {
                    total++;
                    // A formula that does not spill counts as 1 row here, so expectedRows = 1
                    // passes without any spill.
                    if (spillRows == expectedRows.Value)
                    {
                        passed++;
                        notes.Add($"{spillRows} rows.");
                    }
                    else
                        notes.Add($"spill has {spillRows} rows, expected {expectedRows.Value}.");
                }

                if (expectedColumns.HasValue)
                {
                    total++;
                    if (spillCols == expectedColumns.Value)
                    {
                        passed++;
                        notes.Add($"{spillCols} columns.");
                    }
                    else
                        notes.Add($"spill has {spillCols} columns, expected {expectedColumns.Value}.");
                }

                if (minRows.HasValue)
                {
                    total++;
                    // The minimum is inclusive: 10 rows meet a minimum of 10.
                    if (spillRows >= minRows.Value)
                    {
                        passed++;
                        notes.Add($"{spillRows} rows (at least {minRows.Value}).");
                    }
                    else
                        notes.Add($"spill has {spillRows} rows, expected at least {minRows.Value}.");
                }

                if (hasMinValue || hasMaxValue || integerOnly == true || expectedValue != null)
                {
                    // Values come from the spill area when there is one, otherwise from the anchor
                    // cell alone.
                    string target = spilled ?? cell;
                    object[,] values = excel.GetRangeValues(ws, target);
                    if (values == null || values.Length == 0)
                    {
                        // Unreadable values cost exactly one point, even when both the bounds
                        // check and the first-value check were requested.
                        total++;
                        notes.Add($"values of {target} could not be read.");
                    }
                    else
                    {
                        // Cells are flattened row by row, so elements[0] is always the top-left
                        // value.
                        List<object> elements = new List<object>();
                        for (int r = 0; r < values.GetLength(0); r++)
                        {
                            for (int c = 0; c < values.GetLength(1); c++)
                                elements.Add(values[r, c]);
                        }

                        if (hasMinValue || hasMaxValue || integerOnly == true)
                        {
                            total++;
                            List<string> bad = new List<string>();
                            foreach (object element in elements)
                            {
                                // Each element records only its first problem, tested in this
                                // order: not readable as a number, below minValue, above maxValue,
                                // not whole within 1e-9.
                                if (!TryToDouble(element, out double d))
                                    bad.Add($"'{ValueToString(element)}' not a number");
                                else if (hasMinValue && d < expectedMin)
                                    bad.Add($"{d} < {expectedMin}");
                                else if (hasMaxValue && d > expectedMax)
                                    bad.Add($"{d} > {expectedMax}");
                                else if (integerOnly == true && Math.Abs(d - Math.Round(d)) > 1e-9)
                                    bad.Add($"{d} not an integer");
                            }
                            // Every element must pass for the single point. The note lists only
                            // the first five problems but counts all of them.
                            if (bad.Count == 0)
                            {
                                passed++;
                                notes.Add($"all {elements.Count} values within bounds.");
                            }
                            else
                                notes.Add($"{bad.Count} value(s) out of bounds: {string.Join(", ", bad.Take(5))}.");
                        }

                        if (expectedValue != null)
                        {
                            // Only the first element of the block is compared with an expected value.
                            total++;
                            // Only elements[0] is compared, with a tolerance of 0.001 passed to
                            // AreResultsEquivalent.
                            if (FormulaEquivalence.AreResultsEquivalent(elements[0], expectedValue, 0.001))
                            {
                                passed++;
                                notes.Add($"first value {ValueToString(elements[0])} matches.");
                            }
                            else
                                notes.Add($"first value {ValueToString(elements[0])}, expected {ValueToString(expectedValue)}.");
                        }
                    }
                }

                return Score(rule, passed, total, string.Join(" ", notes), expectedDescription);
            }
            catch (Exception ex)
            {
                // A bridge exception at any step ends the rule as a failure that carries the
                // exception message.
                return Fail(rule, $"Error validating dynamic array output: {ex.Message}", expectedDescription);
            }
        }

        /// <summary>Height and width of an address or range string: A5 -> 1x1, A1:A5 -> 5x1.</summary>
        private static void Dimensions(string address, out int rows, out int cols)
        {
            rows = 1;
            cols = 1;
            // Dollar signs and any sheet prefix up to the last '!' are removed first.
            // 'Sheet1!$B$2:$D$6' becomes 'B2:D6', which gives 5 rows and 3 columns.
            string text = address.Replace("$", string.Empty);
            int bang = text.LastIndexOf('!');
            if (bang >= 0) text = text.Substring(bang + 1);
            string[] parts = text.Split(':');
            // A single cell, or any text without exactly one colon, stays 1 by 1, and so does a
            // pair whose ends fail to parse.
            if (parts.Length != 2)
                return;
            if (Parse(parts[0], out int r1, out int c1) && Parse(parts[1], out int r2, out int c2))
            {
                // Absolute differences make reversed corners such as D6:B2 give the same size as
                // B2:D6.
                rows = Math.Abs(r2 - r1) + 1;
                cols = Math.Abs(c2 - c1) + 1;
            }
        }

        private static bool Parse(string cell, out int row, out int col)
        {
            row = 0;
            col = 0;
            // Accepts only one to three letters followed by digits, after trimming and
            // upper-casing. Anything else returns false with row and column 0.
            Match m = Regex.Match(cell.Trim().ToUpperInvariant(), @"^([A-Z]{1,3})(\d+)$");
            if (!m.Success)
                return false;
            string letters = m.Groups[1].Value;
            for (int i = 0; i < letters.Length; i++)
                col = col * 26 + (letters[i] - 'A' + 1);
            // A row number too large for int makes TryParse fail, so the cell does not parse.
            return int.TryParse(m.Groups[2].Value, out row);
        }
    }
}
