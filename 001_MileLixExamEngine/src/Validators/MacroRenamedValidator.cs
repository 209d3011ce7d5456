/*
 * Grades a VBA macro rename by asking the Excel bridge whether the old name and the new name exist
 * as macros. Both names are read from the rule first and checked for presence before the bridge is
 * called. The two existence results then select the outcome: old gone and new present passes, both
 * present gives partial credit or failure, and any other combination fails. An exception from the
 * bridge is turned into a failed result rather than thrown.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates that a VBA macro has been renamed.
    /// </summary>
    public class MacroRenamedValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.MacroRenamed;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            if (excel == null)
            {
                throw new ArgumentNullException(nameof(excel));
            }

            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            // Lookup order for the old name is expected "originalName", then "oldName", then the
            // target's MacroName. Only a null result moves on to the next source, so an empty
            // string ends the chain and is then rejected below.
            var originalName = GetAdditionalString(rule.Expected, "originalName")
                ?? GetAdditionalString(rule.Expected, "oldName")
                ?? rule.Target?.MacroName;
            // The new name has no target fallback and must come from the expected properties.
            var newName = GetAdditionalString(rule.Expected, "newName")
                ?? GetAdditionalString(rule.Expected, "newMacroName");

            // The old name is checked first, so when both names are missing only the old-name
            // message is reported.
            if (string.IsNullOrEmpty(originalName))
            {
                return Fail(rule, "No old macro name specified in target or expected.", "Expected old and new macro names.");
            }

            if (string.IsNullOrEmpty(newName))
            {
                return Fail(rule, "No new macro name specified in expected.", "Expected new macro name in expected properties.");
            }

            // Both lookups run before any branch. An exception from either one skips the
            // comparison and lands in the catch.
            try
            {
                // Check that the old name no longer exists
                var oldExists = excel.MacroExists(originalName);

                // Check that the new name exists
                var newExists = excel.MacroExists(newName);

                if (!oldExists && newExists)
                {
                    return Pass(rule, $"Macro successfully renamed: '{originalName}' no longer exists, '{newName}' exists.");
                }
                else if (oldExists && newExists)
                {
                    // Both exist - this could mean a copy-and-rename instead
                    if (rule.AllowPartialCredit)
                    {
                        // Half of rule.Points is awarded only when AllowPartialCredit is set.
                        // Otherwise the same state falls through to the Fail below.
                        return Partial(
                            rule,
                            rule.Points / 2,
                            $"New macro '{newName}' exists but old macro '{originalName}' still exists (copied instead of renamed?).",
                            $"Expected '{originalName}' to not exist and '{newName}' to exist.");
                    }

                    return Fail(rule,
                        $"Both '{originalName}' and '{newName}' exist.",
                        $"Expected '{originalName}' to be renamed to '{newName}'.");
                }
                else if (oldExists && !newExists)
                {
                    return Fail(rule,
                        $"Old macro '{originalName}' still exists, new macro '{newName}' not found.",
                        $"Expected macro renamed from '{originalName}' to '{newName}'.");
                }
                else
                {
                    // This is reached when neither name is found.
                    return Fail(rule, $"Neither '{originalName}' nor '{newName}' found.",
                        $"Expected macro '{newName}' to exist.");
                }
            }
            catch (Exception ex)
            {
                // The exception message is kept in the result, so a bridge error is graded as a
                // failure instead of stopping the run.
                return Fail(rule, $"Error checking macros: {ex.Message}",
                    $"Expected macro renamed from '{originalName}' to '{newName}'.");
            }
        }
    }
}
