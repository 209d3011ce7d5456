using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Whether the workbook asks Excel to offer it read-only:
    /// the "Always Open Read-Only" switch.
    ///
    /// Reads two things: Excel's ReadOnlyRecommended property on the open
    /// workbook, and the <c>readOnlyRecommended="1"</c> attribute of the saved
    /// file. The setting counts as present through either.
    /// </summary>
    public class WorkbookReadOnlyRecommendedValidator : ValidatorBase
    {
        /// <summary>
        /// Maps this class to the WorkbookReadOnlyRecommended rule type.
        /// </summary>
        public override ValidatorType Type => ValidatorType.WorkbookReadOnlyRecommended;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            object rawValue = rule.Expected?.Value;
            bool? wanted = ToNullableBool(rawValue);

            if (!wanted.HasValue)
            {
                // A value that is present but not a boolean is a rule error, kept apart from a
                // rule that names no value at all.
                if (rawValue != null)
                    return Misconfigured(rule,
                        $"expected.value must be true or false, got '{ValueToString(rawValue)}'.",
                        "Expected value: true or false.");
                return NoCheckableExpectation(rule, "value");
            }

            string expected = wanted.Value
                ? "Expected the workbook to be set to Always Open Read-Only (read-only recommended)."
                : "Expected the workbook NOT to be set to Always Open Read-Only (read-only recommended).";

            ReadOnlyRecommendedInfo info;
            // Any read failure is reported as unreadable (CouldNotRead, a Fail that says so)
            // rather than as a wrong setting.
            try { info = excel.GetReadOnlyRecommended(); }
            catch (Exception ex)
            {
                return CouldNotRead(rule, $"the workbook's read-only recommendation ({ex.Message})", expected);
            }

            // Only when both sources are unreadable is the result unreadable. One readable source
            // is enough to decide.
            if (info == null || (!info.ComValue.HasValue && !info.SavedCopyValue.HasValue))
                return CouldNotRead(rule,
                    "the workbook's read-only recommendation" +
                    (string.IsNullOrEmpty(info?.Error) ? string.Empty : $" ({info.Error})"),
                    expected);

            // Either source reporting the switch on is enough.
            bool actual = info.ComValue.GetValueOrDefault() || info.SavedCopyValue.GetValueOrDefault();
            // The evidence names whichever source turned the switch on, checking the live property
            // first. When neither did, it reports both, telling "not read" apart from "off".
            string ev = info.ComValue.GetValueOrDefault()
                ? "Excel reports ReadOnlyRecommended = True"
                : info.SavedCopyValue.GetValueOrDefault()
                    ? "the saved workbook has readOnlyRecommended=\"1\""
                    : "Excel reports ReadOnlyRecommended = " + Describe(info.ComValue) +
                      " and the saved workbook has " +
                      (info.SavedCopyValue.HasValue ? "no read-only recommendation" : "not been read");
            string verdict = (actual
                    ? "The workbook is set to Always Open Read-Only"
                    : "The workbook is not set to Always Open Read-Only") + " (" + ev + ").";

            return actual == wanted.Value ? Pass(rule, verdict) : Fail(rule, verdict, expected);
        }

        private static string Describe(bool? value)
        {
            if (!value.HasValue) return "(unreadable)";
            return value.Value ? "True" : "False";
        }
    }
}
