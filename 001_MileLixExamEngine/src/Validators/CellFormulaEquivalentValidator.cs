/*
 * Grades a formula written into one worksheet cell against the rule's expected formula,
 * regular-expression pattern or computed value. When the rule names a fill range, it also checks
 * that the formula was copied across that range. ValidateCore reads the cell's formula and grades
 * that anchor cell through GradeAnchor. It hands over to CheckFilledDown only when the anchor
 * earns a full pass. CheckFilledDown rejects wrong $ locking through WrongAbsoluteness, compares
 * every other cell in the range with the anchor by relative offset, and then spot-checks any
 * listed result values, using TryParseRange and ColumnName to move between A1-style text and
 * one-based row and column numbers.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates that a cell contains an equivalent formula.
    /// First compares normalized formulas. Optionally falls back to comparing
    /// calculated result values when the formula differs but the result should match.
    /// </summary>
    public class CellFormulaEquivalentValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ExcelCellFormulaEquivalent;

        /// <summary>
        /// Exceptions from the workbook reads here and in the helpers below become a failing result
        /// instead of propagating. The null argument checks run before the try block, so those
        /// still throw to the caller.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            if (excel == null)
                throw new ArgumentNullException(nameof(excel));
            if (rule == null)
                throw new ArgumentNullException(nameof(rule));

            string worksheet = rule.Target.Worksheet;
            string cellRef = rule.Target.CellReference;
            string expectedFormula = rule.Expected.Formula;
            string formulaPattern = rule.Expected.FormulaPattern;
            object expectedValue = rule.Expected.Value;

            // The text shown in feedback follows the same priority that GradeAnchor uses: a
            // literal formula wins over a pattern, which wins over an expected result. For
            // example, with only Value = 42 configured it reads 'a formula that results in 42'.
            string expectedText = !string.IsNullOrEmpty(expectedFormula) ? expectedFormula
                : !string.IsNullOrEmpty(formulaPattern) ? $"a formula matching {formulaPattern}"
                : expectedValue != null ? $"a formula that results in {expectedValue}"
                : "(no formula expectation configured)";

            // fillRange is an optional extra key in the expectation. When it is absent or blank,
            // only the single cell is graded.
            string fillRange = GetAdditionalString(rule.Expected, "fillRange", null);

            try
            {
                string actualFormula = excel.GetCellFormula(worksheet, cellRef);
                // An empty formula fails at once, so the value fallback in GradeAnchor never runs
                // for such a cell, even if its value matches.
                if (string.IsNullOrEmpty(actualFormula))
                {
                    return Fail(rule, $"Cell {cellRef} does not contain a formula.",
                        $"Expected equivalent of: {expectedText}");
                }

                if (!string.IsNullOrWhiteSpace(fillRange))
                {
                    TaskResult grade = GradeAnchor(excel, rule, worksheet, cellRef, actualFormula,
                        expectedFormula, formulaPattern, expectedValue, expectedText);
                    // Anything short of Pass, including a half-points Partial result, fails the
                    // whole rule here, so copies of an anchor that only matched by value earn
                    // nothing.
                    if (grade.Result != GradeResult.Pass)
                    {
                        return Fail(rule, $"The formula in {cellRef} is not correct yet, so the fill down cannot count. {grade.Evidence}",
                            $"Expected {expectedText} in {cellRef}, filled down through {fillRange}.");
                    }

                    // The fill check's result replaces the anchor's pass, so the rule passes only
                    // when both the anchor and every copy are right.
                    return CheckFilledDown(excel, rule, worksheet, cellRef, actualFormula, expectedFormula, fillRange);
                }

                return GradeAnchor(excel, rule, worksheet, cellRef, actualFormula,
                    expectedFormula, formulaPattern, expectedValue, expectedText);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error validating formula in {cellRef}: {ex.Message}",
                    $"Expected formula: {expectedText}");
            }
        }

        /// <summary>
        /// Checks that every cell of fillRange other than the anchor holds the anchor's formula
        /// shifted by that cell's offset. Unparseable references or a range that misses the anchor
        /// are reported as Misconfigured, because they are problems in the rule. Copying mistakes
        /// are reported as Fail.
        /// </summary>
        private TaskResult CheckFilledDown(IExcelBridge excel, ValidatorRule rule, string worksheet,
            string anchorRef, string anchorFormula, string expectedFormula, string fillRange)
        {
            string expectedText = $"Expected the formula in {anchorRef} filled down through {fillRange}.";

            int anchorRow;
            int anchorColumn;
            if (!ConditionalFormatValidatorBase.TryTopLeft(anchorRef, out anchorRow, out anchorColumn)
                || !TryParseRange(fillRange, out int range1Row, out int range1Column, out int range2Row, out int range2Column))
            {
                return Misconfigured(rule,
                    $"cannot parse anchor '{anchorRef}' or fillRange '{fillRange}'.", expectedText);
            }

            // The anchor must lie inside the range. For example, anchor C2 with fillRange C3:C10
            // is rejected as a configuration error rather than graded.
            if (anchorRow < range1Row || anchorRow > range2Row
                || anchorColumn < range1Column || anchorColumn > range2Column)
            {
                return Misconfigured(rule,
                    $"fillRange '{fillRange}' does not contain the anchor {anchorRef}.", expectedText);
            }

            // A range one row tall never checks row locking, and a range one column wide never
            // checks column locking, because copying in that direction leaves that part of a
            // reference unchanged.
            string wrongAbsoluteness = WrongAbsoluteness(anchorFormula, expectedFormula,
                fillsRows: range1Row != range2Row, fillsColumns: range1Column != range2Column);
            if (wrongAbsoluteness != null)
            {
                return Fail(rule, $"The formula in {anchorRef} does not copy correctly: {wrongAbsoluteness}", expectedText);
            }

            // At most three failing cells are collected; both loops stop once the third is found,
            // which keeps feedback short on large ranges.
            var failures = new System.Collections.Generic.List<string>();
            int checked_ = 0;
            for (int row = range1Row; row <= range2Row && failures.Count < 3; row++)
            {
                for (int column = range1Column; column <= range2Column && failures.Count < 3; column++)
                {
                    if (row == anchorRow && column == anchorColumn)
                    {
                        continue;
                    }

                    checked_++;
                    string reference = ColumnName(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string formula = excel.GetCellFormula(worksheet, reference);
                    // A copy counts when RelativeFormulaComparer matches it to the anchor and each
                    // reported shift equals this cell's distance from the anchor; a shift that
                    // comes back null is not checked. For example, with anchor D2 the cell D7 must
                    // report a row shift of 5 and a column shift of 0.
                    bool copied = !string.IsNullOrEmpty(formula)
                        && RelativeFormulaComparer.TryMatch(formula, anchorFormula, out int? rowShift, out int? columnShift)
                        && (!rowShift.HasValue || rowShift.Value == row - anchorRow)
                        && (!columnShift.HasValue || columnShift.Value == column - anchorColumn);

                    if (!copied)
                    {
                        failures.Add(string.IsNullOrEmpty(formula)
                            ? $"{reference} has no formula"
                            : $"{reference} has {formula}");
                    }
                }
            }

            if (failures.Count > 0)
            {
                return Fail(rule,
                    $"The formula was not filled down consistently: {string.Join("; ", failures)}.", expectedText);
            }

            // fillValues is an optional JSON object mapping cell references to expected results,
            // such as {"D7": 120}. It runs only after every copy matched, and the first value off
            // by more than 0.001 fails the rule.
            var fillValues = ValidatorBase.GetAdditionalRaw(rule.Expected, "fillValues") as Newtonsoft.Json.Linq.JObject;
            if (fillValues != null)
            {
                foreach (var property in fillValues.Properties())
                {
                    // A property whose value is not a plain JSON value, such as a nested object or
                    // array, gives a null expectation here.
                    var expected = (property.Value as Newtonsoft.Json.Linq.JValue)?.Value;
                    object actual = excel.GetCellValue(worksheet, property.Name);
                    if (!FormulaEquivalence.AreResultsEquivalent(actual, expected, 0.001))
                    {
                        return Fail(rule, $"The copied formula in {property.Name} shows '{actual}' instead of '{expected}' for its row.", expectedText);
                    }
                }
            }

            // checked_ equals the number of non-anchor cells in the range, because on this path no
            // failure stopped the loops early.
            return Pass(rule, $"The formula in {anchorRef} is filled down through {fillRange} " +
                $"({checked_} other cell(s) consistent" + (fillValues == null ? ")." : $", {fillValues.Count} value(s) checked)."));
        }

        /// <summary>
        /// Names the exact problem when the copies cannot be consistent because a reference
        /// that has to stay fixed is not, and vice versa. The expected formula says which
        /// references the copies must move with (A1) and which they must not (A$1, $A1, $A$1).
        /// </summary>
        private static string WrongAbsoluteness(string anchorFormula, string expectedFormula, bool fillsRows, bool fillsColumns)
        {
            // With no literal expected formula, only a pattern or a value, there is nothing to
            // compare locking against, so the check is skipped.
            if (string.IsNullOrEmpty(expectedFormula))
            {
                return null;
            }

            var expected = RelativeFormulaComparer.References(expectedFormula);
            foreach (var actual in RelativeFormulaComparer.References(anchorFormula))
            {
                // References are paired by sheet, column and row only, so their $ marks may
                // differ. An anchor reference with no counterpart in the expected formula is not
                // judged.
                var counterpart = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(expected,
                    e => e.Column == actual.Column && e.Row == actual.Row && string.Equals(e.Sheet, actual.Sheet, System.StringComparison.Ordinal)));
                if (counterpart.Count == 0)
                {
                    continue;
                }

                string here = (actual.SheetDisplay == null ? string.Empty : "'" + actual.SheetDisplay + "'!")
                    + ColumnName(actual.Column) + actual.Row.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Rows are checked before columns, and only the first mismatch is returned.
                // Example: expected =B2*$E$1 and anchor =B2*E1, filled down; E1's row is relative
                // where the expected row is absolute, so the message says the copies move away
                // from it.
                if (fillsRows && !System.Linq.Enumerable.Any(counterpart, e => e.RowAbsolute == actual.RowAbsolute))
                {
                    return actual.RowAbsolute
                        ? $"the row of {here} is locked with $, so every copy still reads row {actual.Row}."
                        : $"the row of {here} is not locked with $, so the copies move away from it.";
                }

                if (fillsColumns && !System.Linq.Enumerable.Any(counterpart, e => e.ColumnAbsolute == actual.ColumnAbsolute))
                {
                    return actual.ColumnAbsolute
                        ? $"the column of {here} is locked with $, so every copy still reads column {ColumnName(actual.Column)}."
                        : $"the column of {here} is not locked with $, so the copies move away from it.";
                }
            }

            return null;
        }

        /// <summary>Parses "B2" or "A2:D50" into one-based row and column bounds.</summary>
        private static bool TryParseRange(string range, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = 0;
            if (string.IsNullOrWhiteSpace(range))
            {
                return false;
            }

            // $ marks and any sheet prefix are dropped, so 'Sheet1'!$A$2:$D$50 parses the same as
            // A2:D50.
            string text = range.Replace("$", string.Empty).Trim();
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                text = text.Substring(bang + 1);
            }

            var parts = text.Split(new[] { ':' });
            if (!ConditionalFormatValidatorBase.TryTopLeft(parts[0], out r1, out c1))
            {
                return false;
            }

            // A single cell such as B2 becomes a one-cell range with both corners equal.
            if (parts.Length == 1)
            {
                r2 = r1;
                c2 = c1;
                return true;
            }

            if (!ConditionalFormatValidatorBase.TryTopLeft(parts[1], out r2, out c2))
            {
                return false;
            }

            // Corners given in reverse, such as D50:A2, are swapped so callers can rely on r1 <=
            // r2 and c1 <= c2.
            if (r2 < r1) { int t = r1; r1 = r2; r2 = t; }
            if (c2 < c1) { int t = c1; c1 = c2; c2 = t; }

            return true;
        }

        /// <summary>
        /// Converts a one-based column number to letters in bijective base 26. For example, 1 gives
        /// A, 26 gives Z, and 28 gives AB: 28-1=27 and 27%26=1 gives B, then 27/26=1 gives A. Zero
        /// or a negative number returns an empty string.
        /// </summary>
        private static string ColumnName(int column)
        {
            string name = string.Empty;
            while (column > 0)
            {
                int letter = (column - 1) % 26;
                name = ((char)('A' + letter)) + name;
                column = (column - 1) / 26;
            }

            return name;
        }

        /// <summary>
        /// Tries three checks in order and returns on the first that succeeds: normalized formula
        /// equivalence, a case-insensitive regex match on the formula text, then the cell's
        /// computed value within 0.001. Each check runs only when its expectation is configured, so
        /// a differing literal formula still falls through to the pattern and value checks.
        /// </summary>
        private TaskResult GradeAnchor(IExcelBridge excel, ValidatorRule rule, string worksheet, string cellRef,
            string actualFormula, string expectedFormula, string formulaPattern, object expectedValue, string expectedText)
        {
            if (!string.IsNullOrEmpty(expectedFormula) && FormulaEquivalence.AreEquivalent(actualFormula, expectedFormula))
            {
                return Pass(rule, $"Cell {cellRef} formula '{actualFormula}' is equivalent to expected.");
            }

            if (!string.IsNullOrEmpty(formulaPattern))
            {
                // An invalid pattern throws ArgumentException, which is swallowed so grading
                // continues with the value check instead of erroring.
                try
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(
                        actualFormula, formulaPattern,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        return Pass(rule, $"Cell {cellRef} formula '{actualFormula}' matches expected pattern.");
                    }
                }
                catch (ArgumentException)
                {
                }
            }

            if (expectedValue != null)
            {
                object cellValue = excel.GetCellValue(worksheet, cellRef);
                if (FormulaEquivalence.AreResultsEquivalent(cellValue, expectedValue, 0.001))
                {
                    // Partial credit applies only when the rule allows it and the expectation does
                    // not explicitly set allowPartialCredit to false. A missing key counts as
                    // allowed. A formula that only gives the right result earns half the points.
                    if (rule.AllowPartialCredit && ValidatorBase.GetAdditionalNullableBool(rule.Expected, "allowPartialCredit") != false)
                    {
                        return Partial(rule, rule.Points / 2, $"Cell {cellRef} value '{cellValue}' matches expected result (formula differs: '{actualFormula}').",
                            $"Expected formula: {expectedText}");
                    }

                    // Without partial credit, a matching result earns a full pass even though the
                    // formula differs.
                    return Pass(rule, $"Cell {cellRef} value '{cellValue}' matches expected result.");
                }
            }

            // Reached when nothing configured matched, including a rule that has no formula,
            // pattern or value at all.
            return Fail(rule, $"Cell {cellRef} formula '{actualFormula}' is not equivalent to expected.",
                $"Expected formula equivalent to: {expectedText}");
        }
    }
}
