/*
 * Compares a sheet's visibility state with expected.state. Wanted normalizes the configured text,
 * CheckRule uses it to reject a missing or unrecognized value, and Evaluate compares it
 * case-insensitively with the state read from the workbook.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks whether a worksheet is visible, hidden, or very hidden — the three states
    /// Excel offers, and the last of which takes a VBA editor to undo.
    /// </summary>
    public class SheetVisibilityMatchesValidator : WorksheetLayoutValidatorBase
    {
        public override ValidatorType Type => ValidatorType.SheetVisibilityMatches;

        protected override string AcceptedKeys => "state";

        protected override TaskResult CheckRule(ValidatorRule rule)
        {
            object raw = GetAdditionalRaw(rule.Expected, "state");
            if (raw == null)
            {
                // A rule without a state key has nothing to check. One whose value is present but
                // unrecognized is reported as misconfigured just below.
                return NoCheckableExpectation(rule, AcceptedKeys);
            }
            if (Wanted(rule) == null)
            {
                return Misconfigured(rule,
                    "expected.state must be \"visible\", \"hidden\" or \"veryHidden\", got '" + ValueToString(raw) + "'.",
                    "Expected state: visible, hidden or veryHidden.");
            }
            return null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            return "Expected the sheet '" + rule.Target?.Worksheet + "' to be " + Wanted(rule) + ".";
        }

        protected override void Evaluate(ValidatorRule rule, WorksheetLayoutInfo layout, CheckTally check)
        {
            string want = Wanted(rule);
            // A sheet with no recorded state is treated as visible.
            string have = layout.State ?? "visible";
            check.Add(String.Equals(have, want, StringComparison.OrdinalIgnoreCase),
                "the sheet is " + have + " (expected " + want + ").");
        }

        private static string Wanted(ValidatorRule rule)
        {
            // Any value other than the three forms below gives null, which CheckRule turns into a
            // misconfiguration and which describes nothing.
            string key = ExpectationText.Key(ValueToString(GetAdditionalRaw(rule.Expected, "state")));
            if (key == "visible") return "visible";
            if (key == "hidden") return "hidden";
            if (key == "veryhidden") return "veryHidden";
            return null;
        }
    }
}
