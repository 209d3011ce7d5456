using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Shared machinery for the worksheet view/appearance validators
    /// (gridlines, formula bar, headings, zoom, first visible cell, sheet tabs).
    /// They all read the same data, the layout of the target worksheet.
    /// </summary>
    public abstract class WorksheetLayoutValidatorBase : ValidatorBase
    {
        /// <summary>The JSON spellings of the keys this validator reads.</summary>
        protected abstract string AcceptedKeys { get; }

        /// <summary>Runs before any interop call; a non-null result ends validation.</summary>
        protected abstract TaskResult CheckRule(ValidatorRule rule);

        protected abstract string DescribeExpected(ValidatorRule rule);

        /// <summary>Adds to <paramref name="check"/>.</summary>
        protected abstract void Evaluate(ValidatorRule rule, WorksheetLayoutInfo layout, CheckTally check);

        /// <summary>Gridlines, headings and the formula bar are ill-defined on a chart sheet.</summary>
        protected virtual bool AllowsChartSheets => true;

        /// <summary>
        /// Order matters: the rule's own checks come first, then the target, then one layout read.
        /// So a bad rule fails without touching Excel.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            TaskResult terminal = CheckRule(rule);
            if (terminal != null) return terminal;

            string requested = rule.Target?.Worksheet;
            string expected = DescribeExpected(rule);
            if (string.IsNullOrWhiteSpace(requested))
                return Misconfigured(rule, "no target worksheet specified.", expected);

            WorksheetLayoutInfo layout;
            try { layout = excel.GetWorksheetLayout(requested); }
            catch (Exception ex)
            {
                return CouldNotRead(rule, $"the layout of '{requested}' ({ex.Message})", expected);
            }

            // A null layout is read as "no saved copy could be read", and is reported as
            // unreadable (CouldNotRead, a Fail that says so).
            if (layout == null)
                return CouldNotRead(rule,
                    $"the layout of '{requested}' " +
                    "(no saved copy of the workbook could be read)", expected);

            // A missing sheet is the student's fault and fails. A read error above is reported as
            // unreadable instead.
            if (!layout.SheetFound)
                return Fail(rule, $"The workbook has no sheet named '{requested}'.", expected);
            if (layout.IsChartSheet && !AllowsChartSheets)
                return Fail(rule, $"'{layout.Worksheet}' is a chart sheet, not a worksheet.", expected);

            CheckTally check = new CheckTally();
            Evaluate(rule, layout, check);

            // Score gets passed/total from the tally, so a subclass that adds several checks can
            // earn partial marks.
            return Score(rule, check.Passed, check.Total,
                $"'{layout.Worksheet}': " + check.Evidence, expected);
        }

        /// <summary>
        /// Reads a boolean key. Returns true when the key is present (and valid);
        /// a present-but-invalid value returns false and leaves
        /// <paramref name="problem"/> set, unless it was already set.
        /// </summary>
        protected static bool TryBoolKey(ValidatorExpected expected, string key, out bool? value, ref string problem)
        {
            value = null;
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null) return false;

            value = ToNullableBool(raw);
            if (!value.HasValue)
            {
                // Only the first bad key is reported. Later ones leave the message as it is.
                problem = problem ?? $"expected.{key} must be true or false, got '{ValueToString(raw)}'.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads an integer key that must lie between min and max, both inclusive. An absent key
        /// returns false and leaves problem unset.
        /// </summary>
        protected static bool TryIntKey(ValidatorExpected expected, string key, int min, int max, out int value,
            ref string problem)
        {
            value = 0;
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null) return false;

            // The raw value is checked for presence first because the nullable-int reader returns
            // null both when the key is absent and when it is not a whole number.
            int? v = GetAdditionalNullableInt(expected, key);
            if (!v.HasValue || v.Value < min || v.Value > max)
            {
                problem = problem ??
                          $"expected.{key} must be a whole number from {min} to {max}, got '{ValueToString(raw)}'.";
                return false;
            }
            value = v.Value;
            return true;
        }

        protected static bool TryNumberKey(ValidatorExpected expected, string key, out double value, ref string problem)
        {
            value = 0;
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null) return false;

            // Booleans are turned away here even when they convert to a number, so true is never
            // read as 1.
            if (!TryToDouble(raw, out value) || raw is bool)
            {
                problem = problem ?? $"expected.{key} must be a number, got '{ValueToString(raw)}'.";
                return false;
            }
            return true;
        }
    }
}
