/*
 * Three validators read workbook settings through the Excel bridge and turn what they find into a
 * task result using the base class helpers for pass, fail, score, misconfiguration and unreadable
 * values. The browser view validator can verify only a calculation mode, and it borrows the mode
 * normalisation from the calculation mode validator; any other browser expectation fails. The
 * calculation mode validator scores the mode and the recalculate-before-save flag as separate
 * points. The data validation validator fetches the validation on a target range and hands the
 * comparison to the shared RunChecks. Each validator reports misconfiguration when it cannot find
 * a valid target or value to check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates the workbook "Browser View Options". The bridge cannot read this setting, so a
    /// configured expectation fails rather than awarding points without evidence; only a
    /// calculation mode expectation is checked against the workbook.
    /// </summary>
    public class BrowserEditOptionsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.BrowserEditOptions;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string name = GetAdditionalString(rule.Expected, "settingName");
            string expected = ValueToString(rule.Expected?.Value);
            // An empty list still counts as an expectation further down, because only null is
            // tested there.
            List<string> editableItems = GetAdditionalStringList(rule.Expected, "editableItems");

            // A recognised calculation mode can still be cross‑checked via the bridge.
            if (string.Equals(name, "calculationMode", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(expected))
            {
                // Both sides go through the same normaliser, so an expected "Manual" and a bridge
                // value of "xlCalculationManual" both become "Manual" and compare equal.
                string expectedMode = CalculationModeValidator.NormalizeMode(expected);
                string actualMode = CalculationModeValidator.NormalizeMode(excel.GetCalculationMode());
                // The expected value is checked before the actual mode is looked at, so a bad
                // expected value is reported as misconfiguration, not as a mismatch or an
                // unreadable mode.
                if (expectedMode == null)
                    return Misconfigured(rule, $"unknown calculation mode '{expected}'.", "Expected Automatic/Manual/Semiautomatic.");
                if (actualMode == null)
                    return CouldNotRead(rule, "the calculation mode", $"Expected calculation mode '{expectedMode}'.");
                return actualMode == expectedMode
                    ? Pass(rule, $"Calculation mode '{actualMode}' matches.")
                    : Fail(rule, $"Calculation mode is '{actualMode}'.", $"Expected calculation mode '{expectedMode}'.");
            }

            // Named but not verifiable; without anything checkable, stay honest rather than passing.
            bool hasExpectation = editableItems != null || !string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(expected);
            if (!hasExpectation)
                return NoCheckableExpectation(rule, "editableItems, settingName, value");

            // When editableItems is given, its message is used, even if a setting name and value
            // are also present.
            return Fail(rule,
                $"Browser View Options cannot be read through the Excel bridge, so this setting cannot be verified (the validator no longer awards points without evidence).",
                editableItems != null
                    ? $"Expected browser view to show only: [{string.Join(", ", editableItems)}]."
                    : $"Expected browser option '{name}' = '{expected}'.");
        }
    }

    /// <summary>
    /// Validates workbook-level calculation settings: the calculation mode (Automatic, Manual or
    /// Semiautomatic = "Automatic except for data tables") and the "Recalculate workbook before
    /// saving" setting. Both are checked when specified.
    /// </summary>
    public class CalculationModeValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.CalculationMode;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string expected = ValueToString(rule.Expected?.Value);
            // The "recalcBeforeSave" key takes precedence, and "recalculateBeforeSave" is read
            // only when the first key yields null.
            bool? expectedRecalc = GetAdditionalNullableBool(rule.Expected, "recalcBeforeSave")
                                    ?? GetAdditionalNullableBool(rule.Expected, "recalculateBeforeSave");

            if (string.IsNullOrWhiteSpace(expected) && !expectedRecalc.HasValue)
                return NoCheckableExpectation(rule, "value (Automatic/Manual/Semiautomatic), recalcBeforeSave");

            string expectedMode = null;
            if (!string.IsNullOrWhiteSpace(expected))
            {
                expectedMode = NormalizeMode(expected);
                // An unrecognised expected mode is rejected before the bridge is called.
                if (expectedMode == null)
                    return Misconfigured(rule, $"unknown calculation mode '{expected}'.",
                        "Expected Automatic, Manual, or Semiautomatic (automatic except for data tables).");
            }

            // For example, the mode Manual with recalc true gives "Expected calculation mode
            // 'Manual' and recalculate before save = True.", and recalc false alone gives
            // "Expected recalculate before save = False.".
            string expectedDisplay = $"Expected {(expectedMode != null ? $"calculation mode '{expectedMode}'" : string.Empty)}" +
                                     $"{(expectedRecalc.HasValue ? (expectedMode != null ? " and " : string.Empty) + $"recalculate before save = {expectedRecalc.Value}" : string.Empty)}.";

            try
            {
                // Each specified setting adds one point to max. An unreadable value and a readable
                // mismatch both leave score unchanged, so a matching mode with a differing recalc
                // flag scores 1 of 2.
                int score = 0, max = 0;
                List<string> notes = new List<string>();

                if (expectedMode != null)
                {
                    max++;
                    string actual = excel.GetCalculationMode();
                    string actualMode = NormalizeMode(actual);
                    if (actualMode == null)
                        notes.Add($"calculation mode could not be read ('{actual ?? "null"}').");
                    else if (actualMode == expectedMode)
                    {
                        score++;
                        notes.Add($"calculation mode '{actualMode}' matches.");
                    }
                    else
                        notes.Add($"calculation mode is '{actualMode}'.");
                }

                if (expectedRecalc.HasValue)
                {
                    max++;
                    bool? actual = excel.GetCalculateBeforeSave();
                    if (!actual.HasValue)
                        notes.Add("'Recalculate workbook before saving' could not be read.");
                    else if (actual.Value == expectedRecalc.Value)
                    {
                        score++;
                        notes.Add($"recalculate before save = {actual.Value} matches.");
                    }
                    else
                        notes.Add($"recalculate before save = {actual.Value}.");
                }

                // The notes are joined in order, mode first, so the feedback follows the order of
                // the checks.
                return Score(rule, score, max, string.Join(" ", notes), expectedDisplay);
            }
            catch (Exception ex)
            {
                // An exception from either bridge call fails the whole rule, and any point already
                // counted is dropped.
                return Fail(rule, $"Error reading calculation mode: {ex.Message}", expectedDisplay);
            }
        }

        /// <summary>
        /// Every character that is not a letter or digit is removed and the rest is lowercased, so
        /// "xlCalculationManual" becomes "manual" and "-4105" becomes "4105". A leading
        /// "xlcalculation" is then cut before the lookup. The result is null for blank or unknown
        /// input. Callers report a null expected mode as misconfigured and a null actual mode as
        /// unreadable.
        /// </summary>
        internal static string NormalizeMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return null;
            string normalized = new string(mode.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (normalized.StartsWith("xlcalculation")) normalized = normalized.Substring("xlcalculation".Length);
            switch (normalized)
            {
                case "automatic": case "auto": case "4105": return "Automatic";
                case "4135": case "manual": return "Manual";
                // Spelled-out forms such as "Automatic except for data tables" are reduced to
                // "automaticexceptfordatatables" by the stripping above and map here.
                case "semiautomatic": case "automaticexcepttables": case "automaticexceptdatatables": case "automaticexceptfordatatables": case "2": return "Semiautomatic";
                default: return null;
            }
        }
    }

    /// <summary>
    /// Validates the data validation of a cell or range, addressed by worksheet and
    /// cell/range reference.
    /// </summary>
    public class CellDataValidationMatchesValidator : DataValidationValidatorBase
    {
        public override ValidatorType Type => ValidatorType.CellDataValidationMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string worksheet = rule.Target?.Worksheet;
            // A range reference takes precedence over a single cell reference when both are set.
            string cell = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            if (string.IsNullOrWhiteSpace(cell))
                return Misconfigured(rule, "no target cell or range specified.", "Expected data validation on a cell.");

            string expectedDescription = $"Expected data validation on {cell}: {rule.Description ?? "see task"}";
            try
            {
                DataValidationInfo info = excel.GetDataValidation(worksheet, cell);
                // A null result from the bridge is reported as a fail, not as misconfiguration.
                if (info == null)
                    return Fail(rule, $"No data validation found on {cell} (or the cells do not all share the same validation).", expectedDescription);

                List<string> notes = new List<string>();
                // RunChecks returns the number of checks it ran and passes the number that passed
                // through score. A max of 0 means the rule held none of the accepted keys.
                int score, max = RunChecks(rule, info, notes, out score);
                if (max == 0) return NoCheckableExpectation(rule, AcceptedKeys);

                // Score receives the count from RunChecks, so partial credit is possible when only
                // some properties of the validation match.
                return Score(rule, score, max, $"Data validation on {cell}: " + string.Join(" ", notes), expectedDescription);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error: {ex.Message}", expectedDescription);
            }
        }
    }
}
