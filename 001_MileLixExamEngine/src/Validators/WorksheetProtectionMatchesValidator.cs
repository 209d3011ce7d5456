using System;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Grades whether one worksheet's protection matches the rule, with the same password and
    /// half-credit handling as the workbook check.
    /// </summary>
    public class WorksheetProtectionMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.WorksheetProtectionMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string worksheet = rule.Target?.Worksheet;

            if (string.IsNullOrWhiteSpace(worksheet))
                return Misconfigured(rule, "no target worksheet specified.",
                    "Expected a worksheet name.");

            // Either key may be used; isProtected is a plain true/false, so an
            // explicit false means "this sheet must NOT be protected".
            // isProtected may be absent/null: fall back to the older
            // protectContents key, defaulting "protection expected" to true.
            bool? isProtectedKey = GetAdditionalNullableBool(rule.Expected, "isProtected");
            // isProtected wins when present. Otherwise protectContents decides, and when neither
            // key is given, protection is expected.
            bool expectProtected = isProtectedKey.HasValue
                                       ? isProtectedKey.Value
                                       : GetAdditionalNullableBool(rule.Expected, "protectContents") ?? true;
            string expectedPassword = rule.Expected?.Password;
            bool hasPassword = !string.IsNullOrEmpty(expectedPassword);

            string expected = expectProtected
                ? $"Expected worksheet '{worksheet}' to be protected" +
                  (hasPassword ? " with the specified password." : ".")
                : $"Expected worksheet '{worksheet}' NOT to be protected.";

            try
            {
                string[] sheets = excel.GetWorksheetNames() ?? new string[0];
                // The name is matched ignoring case, so a sheet named "Data" satisfies a target of
                // "data".
                bool exists = sheets.Any(s => string.Equals(s, worksheet, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                    return Fail(rule, $"Worksheet '{worksheet}' not found.", expected);

                bool isProtected = excel.IsWorksheetProtected(worksheet);

                if (isProtected != expectProtected)
                    return Fail(rule, $"Worksheet '{worksheet}' protection is {(isProtected ? "enabled" : "disabled")}.",
                                expected);

                // State matches; passwordless scenarios stop here.
                if (!expectProtected || !hasPassword)
                    return Pass(rule, $"Worksheet '{worksheet}' protection is {(isProtected ? "enabled" : "disabled")} as expected.");

                // A protected sheet can still have no password on it at all —
                // protecting without one is a Review > Protect Sheet with
                // Password left blank. Describing that as "protected with a
                // different password" would be false, so which password was
                // used (if any) is verified, not assumed.
                ProtectionPasswordCheck check = excel.VerifyProtectionPassword(
                    ProtectionScope.Worksheet, worksheet, null, null, expectedPassword);

                // A verification that did not run fails outright and is never given partial
                // credit.
                if (check == null || !check.VerificationRan)
                    return Fail(rule,
                        $"Worksheet '{worksheet}' is protected, but the password could not be verified: " +
                        $"{check?.Detail ?? "no result"} No evidence the expected password was used.",
                        expected);
                if (check.HasPassword != true)
                    return PartialOrFail(rule, $"Worksheet '{worksheet}' is protected WITHOUT a password.", expected);
                if (check.PasswordMatches == true)
                    return Pass(rule, $"Worksheet '{worksheet}' is protected with the expected password. {check.Detail}");
                return PartialOrFail(rule,
                    $"Worksheet '{worksheet}' is protected with a different password. {check.Detail}",
                    expected);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error: {ex.Message}", expected);
            }
        }

        /// <summary>
        /// Half credit, rounded down, needs partial credit enabled and at least 2 points; otherwise
        /// it is a fail.
        /// </summary>
        private TaskResult PartialOrFail(ValidatorRule rule, string evidence, string expected)
        {
            return rule.AllowPartialCredit && rule.Points >= 2
                ? Partial(rule, rule.Points / 2, evidence, expected)
                : Fail(rule, evidence, expected);
        }
    }
}
