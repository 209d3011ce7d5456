using System;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates Excel's macro security level (Trust Center "Macro Settings").
    ///
    /// The expected level is accepted under several spellings: the level names,
    /// their UI wordings and the numeric values 1 to 4 all collapse to one
    /// canonical name before comparison, so neither capitalisation nor spacing
    /// changes the outcome.
    /// </summary>
    public class MacroSecurityLevelValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.MacroSecurityLevel;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // The "level" property wins over the plain expected value; both are normalised, so "3"
            // and "Disable all except digitally signed macros" ask for the same setting.
            var expected = GetAdditionalString(rule.Expected, "level") ?? ValueToString(rule.Expected?.Value);
            if (string.IsNullOrWhiteSpace(expected))
            {
                return NoCheckableExpectation(rule, "level (or value)");
            }

            var expectedLevel = NormalizeMacroLevel(expected);
            // An expectation that matches no known spelling is a rule configuration problem, not a
            // learner failure, so it is reported as misconfigured before Excel is touched.
            if (expectedLevel == null)
            {
                return Misconfigured(
                    rule,
                    $"unknown macro security level '{expected}'.",
                    "Expected EnableAllMacros, DisableWithNotification, DisableAllExceptDigitallySigned or DisableAllWithoutNotification.");
            }

            var expectationText = $"Expected macro security level: '{expectedLevel}'.";

            try
            {
                var actual = excel.GetMacroSecurityLevel();
                // The value read from Excel goes through the same normalisation, so comparison is
                // always between canonical names and never between raw spellings.
                var actualLevel = NormalizeMacroLevel(actual);
                // An unrecognised or null reading means the level could not be determined, which
                // is kept apart from a genuine mismatch.
                if (actualLevel == null)
                {
                    return CouldNotRead(
                        rule,
                        $"the macro security level (got '{actual ?? "null"}')",
                        expectationText);
                }

                // Plain equality is enough here because both sides are canonical names produced by
                // the switch below.
                return actualLevel == expectedLevel
                    ? Pass(rule, $"Macro security level '{actualLevel}' matches expected.")
                    : Fail(rule, $"Macro security level is '{actualLevel}'.", expectationText);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error reading macro security level: {ex.Message}", expectationText);
            }
        }

        /// <summary>
        /// Collapses the spellings of each level — level name, UI wording,
        /// numeric value — onto one canonical name.
        /// </summary>
        internal static string NormalizeMacroLevel(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
            {
                return null;
            }

            // Drop whatever is not a letter or digit before matching, so
            // 'Disable all macros with notification', 'disable-all-macros-
            // with-notification' and 'DisableAllMacrosWithNotification' are
            // the same request.
            var key = new string(level.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

            // Keys are lowercase letters and digits only; any new spelling added here must be
            // written in that form or it can never match.
            switch (key)
            {
                // 1 = EnableAllMacros ("Enable all macros").
                case "enableallmacros":
                case "enablevbamacros":
                case "enableall":
                case "enableallvbamacros":
                // "low" maps only to level 1; no other security-word alias is accepted.
                case "low":
                case "1":
                    return "EnableAllMacros";

                // 2 = DisableWithNotification ("Disable all macros with
                // notification").
                case "disablewithnotification":
                case "disableallwithnotification":
                case "disableallmacroswithnotification":
                case "disablevbamacroswithnotification":
                case "2":
                    return "DisableWithNotification";

                // 3 = DisableAllExceptDigitallySigned ("Disable all except
                // digitally signed macros").
                case "digitallysigned":
                case "disableallexceptdigitallysigned":
                case "disableexceptdigitallysigned":
                case "disableallmacrosexceptdigitallysigned":
                case "disableallexceptdigitallysignedmacros":
                case "disablevbamacrosexceptdigitallysigned":
                case "disablevbamacrosexceptdigitallysignedmacros":
                case "digitallysignedonly":
                case "3":
                    return "DisableAllExceptDigitallySigned";

                // 4 = DisableAllWithoutNotification ("Disable all macros
                // without notification").
                case "disableallwithoutnotification":
                case "disableallmacroswithoutnotification":
                case "disablevbamacroswithoutnotification":
                case "4":
                    return "DisableAllWithoutNotification";

                // Unknown keys return null so callers can tell an unrecognised spelling from a
                // valid level.
                default:
                    return null;
            }
        }
    }
}
