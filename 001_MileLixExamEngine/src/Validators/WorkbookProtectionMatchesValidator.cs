/*
 * Grades a rule about workbook structure protection. It reads the wanted state and an optional
 * password from the rule, then compares them with the state Excel reports. Only when protection
 * with a password is wanted does it ask the bridge to verify the password. Results range from
 * Pass, through half credit from PartialOrFail, to Fail. Any exception from the bridge becomes a
 * Fail that carries its message.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class WorkbookProtectionMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.WorkbookProtectionMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string expectedPassword = rule.Expected?.Password;
            bool hasPassword = !string.IsNullOrEmpty(expectedPassword);

            // Naming a password implies structure protection even when
            // protectStructure is omitted.
            bool? wantStructureProtected = rule.Expected?.ProtectStructure;
            // For example, password "abc" with protectStructure absent means the workbook must be
            // protected with "abc". An explicit false together with a password still means it must
            // not be protected, and the password is never checked.
            if (!wantStructureProtected.HasValue && hasPassword)
            {
                wantStructureProtected = true;
            }
            // When neither key is given there is nothing to compare, so the rule is reported as
            // having no checkable expectation.
            if (!wantStructureProtected.HasValue)
                return NoCheckableExpectation(rule, "protectStructure, password");

            string expected = wantStructureProtected.Value
                ? "Expected the workbook structure to be protected" +
                  (hasPassword ? " with the specified password." : ".")
                : "Expected the workbook structure NOT to be protected.";

            try
            {
                bool actualProtected = excel.IsWorkbookProtected();
                if (actualProtected != wantStructureProtected.Value)
                    return Fail(rule, $"Workbook structure is {(actualProtected ? "protected" : "not protected")}.", expected);

                // State matches. If that state is "not protected", or no password
                // was specified, there is nothing more to check.
                if (!wantStructureProtected.Value || !hasPassword)
                    return Pass(rule, $"Workbook structure is {(actualProtected ? "protected" : "not protected")} as expected.");

                // A structure-protected workbook can still have no password on it
                // at all, so which password (if any) was used is verified, not
                // assumed. A verification that could not run fails the check.
                ProtectionPasswordCheck check = excel.VerifyProtectionPassword(
                    ProtectionScope.Workbook, null, null, null, expectedPassword);

                // A null result, or a check that did not run, is always a plain Fail and never
                // earns partial credit.
                if (check == null || !check.VerificationRan)
                    return Fail(rule,
                        $"Workbook is protected, but the password could not be verified: " +
                        $"{check?.Detail ?? "no result"} No evidence the expected password was used.",
                        expected);
                // HasPassword values of both false and null land in this branch.
                if (check.HasPassword != true)
                    return PartialOrFail(rule,
                        "Workbook structure is protected WITHOUT a password.", expected);
                if (check.PasswordMatches == true)
                    return Pass(rule, $"Workbook structure is protected with the expected password. {check.Detail}");
                // Reached when the workbook has a password but PasswordMatches is false or null.
                return PartialOrFail(rule,
                    $"Workbook is protected but with a different password. {check.Detail}",
                    expected);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error checking workbook protection: {ex.Message}", expected);
            }
        }

        private TaskResult PartialOrFail(ValidatorRule rule, string evidence, string expected)
        {
            // Half credit needs partial credit switched on and at least 2 points, so a 1-point
            // rule can only pass or fail.
            return rule.AllowPartialCredit && rule.Points >= 2
                ? Partial(rule, rule.Points / 2, evidence, expected)
                : Fail(rule, evidence, expected);
        }
    }
}
