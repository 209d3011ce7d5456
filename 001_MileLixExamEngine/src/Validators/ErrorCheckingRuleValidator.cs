/*
 * Checks whether one of Excel's error-checking options is switched on or off. A task names the
 * rule in free text. MapRuleName reduces that text to lowercase letters and digits and looks it up
 * in a static alias table built once by BuildAliases, which yields the canonical option name
 * passed to the Excel bridge. ValidateCore reads the rule name and expected state from the rule
 * and rejects a missing name, a missing state or an unknown alias before touching the workbook. It
 * then compares the bridge's reading with the expectation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks whether an Excel error-checking rule (the green-triangle suggestions) is enabled
    /// or disabled.
    /// </summary>
    public class ErrorCheckingRuleValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ErrorCheckingRule;

        /// <summary>
        /// Built once when the class is first used; after that, MapRuleName only reads from it.
        /// </summary>
        private static readonly Dictionary<string, string> RuleAliases = BuildAliases();

        /// <summary>Normalized (lowercased, letters and digits only) alias -> canonical option name.</summary>
        private static Dictionary<string, string> BuildAliases()
        {
            // Each option name maps to itself, lowercased, next to its aliases.
            var byAlias = new Dictionary<string, string>(StringComparer.Ordinal);
            // Assigning through the indexer means a repeated alias key replaces the earlier
            // mapping instead of throwing.
            void Add(string option, string[] aliases)
            {
                // Option names contain only letters, so their lowercase form is what MapRuleName
                // produces for them; 'NumberAsText' is found through 'numberastext'.
                byAlias[option.ToLowerInvariant()] = option;
                foreach (string a in aliases)
                    byAlias[a] = option;                                         // normalized: already lowercased
            }
            Add(
                "BackgroundChecking",
                new[]
                {
                    "enablebackgrounderrorchecking", "backgrounderrorchecking"
                }
            );
            Add(
                "EvaluateToError",
                new[]
                {
                    "cellscontainingformulasthatresultinanerror",
                    "formulasthatresultinanerror", "formulaerrors",
                    "errorformulas", "evaluatetoprecedent"
                }
            );
            Add(
                "InconsistentTableFormula",
                new[]
                {
                    "inconsistentcalculatedcolumnformula",
                    "inconsistentcalculatedcolumnformulasintables",
                    "inconsistentcalculatedcolumnformulas",
                    "inconsistenttableformulas"
                }
            );
            Add(
                "TextDate",
                new[]
                {
                    "twodigityear", "twodigityears", "textdates",
                    "cellscontainingyearsrepresentedas2digits",
                    "yearsrepresentedas2digits", "2digityear"
                }
            );
            Add(
                "NumberAsText",
                new[]
                {
                    "numbersastext", "numberstoredastext",
                    "numbersstoredastext", "numbersformattedastext",
                    "numberformattedastext", "numbersformattedastextorprecededbyanapostrophe"
                }
            );
            Add(
                "InconsistentFormula",
                new[]
                {
                    "inconsistentformulas",
                    "formulasinconsistentwithotherformulasintheregion",
                    "formulasinconsistentwithotherformulas"
                }
            );
            Add(
                "OmittedCells",
                new[]
                {
                    "formulasomittingcells",
                    "formulaswhichomitcellsinaregion",
                    "formulasthatomitcellsinaregion",
                    "formulaomittingcells"
                }
            );
            Add(
                "UnlockedFormulaCells",
                new[] { "unlockedcellscontainingformulas", "unlockedformulas" }
            );
            Add(
                "EmptyCellReferences",
                new[] { "emptycellreference", "formulasreferringtoemptycells", "formulareferringtoemptycells" }
            );
            Add(
                "ListDataValidation",
                new[]
                {
                    "datavalidation", "dataenteredinatableisinvalid",
                    "invaliddataintable", "invalidtabledata"
                }
            );
            Add("MisleadingNumberFormats", new[] { "misleadingnumberformat", "numberformatsmisleading" });
            return byAlias;
        }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // Value doubles as a shorthand: a boxed bool is the expected state, and anything else
            // becomes the rule name when no ruleName key is set.
            object expected = rule.Expected?.Value;
            bool? value = expected as bool?;
            string ruleName = GetAdditionalString(rule.Expected, "ruleName");
            if (string.IsNullOrWhiteSpace(ruleName) && expected != null && !value.HasValue)
                ruleName = ValueToString(expected);             // string shorthand: rule name
            // An explicit enabled key overrides a bool in Value. When Value holds a rule name, the
            // state can only come from enabled.
            bool? expectedEnabled = GetAdditionalNullableBool(rule.Expected, "enabled") ?? value;

            // A missing name is reported as nothing to check, while a name without a state is a
            // configuration error.
            if (string.IsNullOrWhiteSpace(ruleName))
                return NoCheckableExpectation(rule, "ruleName (or value as the rule name) with enabled");
            if (!expectedEnabled.HasValue)
                return Misconfigured(rule, $"no expected state for rule '{ruleName}' (set \"enabled\": true/false).", "Expected an enabled/disabled state.");

            string canonical = MapRuleName(ruleName);
            string expectedDescription = $"Expected error-checking rule '{ruleName}' to be " + (expectedEnabled.Value ? "enabled" : "disabled") + ".";
            // Unknown names are rejected before the workbook is read. The message lists each
            // canonical option once, because several aliases share one name.
            if (canonical == null)
                return Misconfigured(rule, $"unknown error-checking rule '{ruleName}'.", "Expected one of: " + string.Join(", ", RuleAliases.Values.Distinct()) + ".");

            try
            {
                // A null reading from the bridge goes to CouldNotRead rather than being counted as
                // enabled or disabled.
                bool? actual = excel.GetErrorCheckingOption(canonical);
                if (!actual.HasValue)
                    return CouldNotRead(rule, $"error-checking option '{canonical}'", expectedDescription);
                // Both Pass and Fail name the task's wording next to the canonical option, so the
                // report shows how the alias was resolved.
                if (actual.Value == expectedEnabled.Value)
                    return Pass(rule, $"Error checking rule '{ruleName}' ({canonical}) is " + (actual.Value ? "enabled" : "disabled") + " as expected.");
                return Fail(rule, $"Error checking rule '{ruleName}' ({canonical}) is " + (actual.Value ? "enabled" : "disabled") + ".", expectedDescription);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error checking rule '{ruleName}': {ex.Message}", expectedDescription);
            }
        }

        /// <summary>
        /// Maps a task-facing rule name (any case, any spacing/punctuation) to Excel's error-checking
        /// option name, or null when unknown.
        /// </summary>
        public static string MapRuleName(string ruleName)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
                return null;
            // Everything except letters and digits is dropped before lookup. 'Numbers stored as
            // text' becomes 'numbersstoredastext' and maps to NumberAsText; '2-digit year' becomes
            // '2digityear' and maps to TextDate.
            string normalized = new string(ruleName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            // The lookup is an exact ordinal match on the reduced key; no partial match is tried.
            return RuleAliases.TryGetValue(normalized, out string canonical) ? canonical : null;
        }
    }
}
