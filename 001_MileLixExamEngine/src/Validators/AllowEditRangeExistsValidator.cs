/*
 * Grades whether a worksheet carries an Allow Edit Range that fits a rule's expectations, asking
 * an IExcelBridge for sheet protection, the sheet's ranges and password checks. ValidateCore first
 * reads the sheet, title, address and password from the rule. Each requested check then adds one
 * to an attempted count, and to a matched count on success, along with a detail sentence. Score
 * receives both counts, so partial credit follows from how many checks passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verify an Allow Edit Range.
    /// Checks that the worksheet is protected, because ranges only count while protection is on.
    /// Checks that an Allow Edit Range with the expected title exists and that its range address matches.
    /// When a password is expected, checks that the range is protected by it.
    /// When "noPassword" is requested, checks that the range has no password.
    /// </summary>
    public class AllowEditRangeExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.CheckAllowEditRangeExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string sheet = rule.Target?.Worksheet;
            if (string.IsNullOrWhiteSpace(sheet))
                return Misconfigured(rule, "no target worksheet specified.", "Expected a worksheet name.");

            string expectedName = GetAdditionalString(rule.Expected, "rangeName", null);
            // The title comes from the "rangeName" entry first and falls back to Expected.Value
            // only when that value is a string.
            if (string.IsNullOrWhiteSpace(expectedName) && rule.Expected?.Value is string legacyName) expectedName = legacyName;
            // An explicit "rangeRef" entry wins over the target's own range reference.
            string expectedRef = GetAdditionalString(rule.Expected, "rangeRef", null) ?? rule.Target?.RangeReference;
            string expectedPassword = rule.Expected?.Password;
            string expectation = "Expected an Allow Edit Range"
                + (string.IsNullOrWhiteSpace(expectedName) ? string.Empty : " named '" + expectedName + "'")
                + (string.IsNullOrWhiteSpace(expectedRef) ? string.Empty : " on " + Normalize(expectedRef))
                + (string.IsNullOrEmpty(expectedPassword) ? string.Empty : " with the specified password")
                + " on protected worksheet '" + sheet + "'.";

            try
            {
                // Protection is checked before anything else, so an unprotected sheet fails
                // outright whatever the ranges hold.
                if (!excel.IsWorksheetProtected(sheet))
                    return Fail(rule, "Worksheet '" + sheet + "' is not protected. Allow Edit Ranges require sheet protection.", expectation);

                var ranges = excel.GetAllowEditRanges(sheet);
                if (ranges == null || ranges.Length == 0)
                    return Fail(rule, "No Allow Edit Ranges found on '" + sheet + "'.", expectation);

                int attempted = 0, matched = 0;
                var details = new List<string>();
                // Built once so that every failure message can list each range as title and
                // normalized address.
                string available = string.Join(", ", ranges.Select(r => "'" + r.Title + "' (" + Normalize(r.RangeAddress) + ")"));

                AllowEditRangeInfo docRange = null;
                if (!string.IsNullOrWhiteSpace(expectedName))
                {
                    attempted++;
                    // Titles are trimmed and compared case-insensitively, and the first match wins
                    // when titles repeat.
                    docRange = ranges.FirstOrDefault(r => string.Equals(r.Title?.Trim(), expectedName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (docRange != null) { matched++; details.Add("Allow Edit Range '" + expectedName + "' found."); }
                    else details.Add("Allow Edit Range '" + expectedName + "' not found. Available: " + available + ".");
                }

                if (!string.IsNullOrWhiteSpace(expectedRef))
                {
                    attempted++;
                    string want = Normalize(expectedRef);
                    // Once a title has matched, the address is tested on that same range instead
                    // of being searched for. For example, a range titled "Budget" on A1:B5 with
                    // B2:C3 expected gives attempted 2 and matched 1.
                    var byRange = docRange ?? ranges.FirstOrDefault(r => Normalize(r.RangeAddress) == want);
                    if (byRange != null && Normalize(byRange.RangeAddress) == want)
                    {
                        matched++;
                        details.Add("range address " + want + " matches.");
                        if (docRange == null) docRange = byRange;
                    }
                    else details.Add("range address " + (byRange != null ? Normalize(byRange.RangeAddress) : "(none)") + ", expected " + want + ". Available: " + available + ".");
                }

                // With neither a title nor an address expected, any range counts: the first one is
                // taken, and the result is 1 of 1.
                if (docRange == null && attempted == 0) { docRange = ranges[0]; attempted++; matched++; details.Add("Allow Edit Range '" + docRange.Title + "' exists."); }

                // The no-password check runs only when no expected password is set, so the two
                // password branches never both count.
                if (string.IsNullOrEmpty(expectedPassword) && GetAdditionalNullableBool(rule.Expected, "noPassword") == true)
                {
                    attempted++;
                    // A fixed probe string is passed as the candidate password, and the outcome
                    // rests on HasPassword rather than on a match. The title and address fall back
                    // to the expected values when no range was chosen.
                    var check = excel.VerifyProtectionPassword(ProtectionScope.AllowEditRange, sheet, docRange?.Title ?? expectedName, docRange?.RangeAddress ?? expectedRef, "certready-no-password-probe");
                    if (check == null || !check.VerificationRan) details.Add("could not confirm the range has no password: " + (check?.Detail ?? "no result") + ".");
                    else if (check.HasPassword == false) { matched++; details.Add("range has no password, as required."); }
                    else details.Add("range has a password; the task asks for none.");
                }

                if (!string.IsNullOrEmpty(expectedPassword))
                {
                    attempted++;
                    var check = excel.VerifyProtectionPassword(ProtectionScope.AllowEditRange, sheet, docRange?.Title ?? expectedName, docRange?.RangeAddress ?? expectedRef, expectedPassword);
                    if (check == null || !check.VerificationRan) details.Add("password could not be verified: " + (check?.Detail ?? "no result") + ".");
                    else if (check.HasPassword != true) details.Add(check.Detail);
                    else if (check.PasswordMatches == true) { matched++; details.Add("password matches."); }
                    else details.Add(check.Detail);
                }

                return Score(rule, matched, attempted, string.Join(" ", details), expectation);
            }
            catch (Exception ex)
            {
                // Any exception from the bridge becomes a failure carrying its message instead of
                // escaping the validator.
                return Fail(rule, "Error checking Allow Edit Range: " + ex.Message, expectation);
            }
        }

        private static string Normalize(string address)
        {
            // Null or empty input gives an empty string, which never equals a non-empty expected
            // address.
            if (string.IsNullOrEmpty(address)) return string.Empty;
            string s = address.Replace("$", string.Empty).Trim().ToUpperInvariant();
            int bang = s.LastIndexOf('!');
            // Dollar signs and any sheet prefix up to the last '!' are removed, and the result is
            // upper-cased, so "'Data'!$a$1:$b$2" becomes "A1:B2".
            return bang >= 0 ? s.Substring(bang + 1) : s;
        }
    }
}
