/*
 * Checks a Flash Fill destination column in one of two ways: against an explicit list of expected
 * values, or against a named pattern or template that BuildDeriver turns into a per-row checker
 * function. ValidateCore reads the destination range. In pattern mode it also reads a wider source
 * range covering the data region's columns over the same rows, and hands each row's non-empty
 * values from the other columns to that checker. Rows that pass are counted for scoring. When both
 * a value list and a pattern are given, the pattern must still parse, but only the list is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates the result of a Flash Fill task: the destination column fully reconstructed with the
    /// correct, formatted values of a detected pattern (first/last name, email domain/user name,
    /// formatted IDs, "first.last", ...).
    /// </summary>
    public class FlashFillResultValidator : ValidatorBase
    {
        /// <summary>
        /// Caps how many destination rows are examined; rows beyond the first 2000 of the range are
        /// never read into the comparison.
        /// </summary>
        private const int MaxRows = 2000;

        public override ValidatorType Type
        {
            get { return ValidatorType.FlashFillResult; }
        }

        protected override TaskResult ValidateCore(Contracts.Interfaces.IExcelBridge excel, ValidatorRule rule)
        {
            string sheet = rule.Target?.Worksheet;
            string address = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            string pattern = GetAdditionalString(rule.Expected, "pattern");
            // "expectedValues" is consulted only when "values" yields null.
            var expectedList = GetAdditionalValueList(rule.Expected, "values")
                               ?? GetAdditionalValueList(rule.Expected, "expectedValues");
            // At least one of the two expectation kinds is required; an empty list counts as
            // absent.
            if (string.IsNullOrWhiteSpace(pattern) && (expectedList == null || expectedList.Count == 0))
                return NoCheckableExpectation(rule, "pattern, values, expectedValues");

            if (string.IsNullOrWhiteSpace(address))
                return Misconfigured(rule, "no target range specified.", "Expected Flash Fill results in a range.");

            // Optional pattern-based derivation from the adjacent source column.
            Func<string, string[], string> derive = null;
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                string problem;
                // Built even when a value list will decide the result, so an unrecognised pattern
                // makes the rule Misconfigured before any list comparison happens.
                derive = BuildDeriver(pattern, out problem);
                if (derive == null)
                    return Misconfigured(rule, problem, "Expected a known Flash Fill pattern.");
            }

            string expected = "Expected Flash Fill results in " + address
                              + (string.IsNullOrWhiteSpace(pattern) ? "." : " following pattern '" + pattern + "'.");

            try
            {
                object[,] dest = excel.GetRangeValues(sheet, address);
                if (dest == null || dest.Length == 0)
                    return CouldNotRead(rule, "range " + address, expected);
                // Only column 0 of the destination array is ever compared, so a multi-column
                // target is judged by its first column.
                int rows = dest.GetLength(0);
                // Both come from the first cell of the address, e.g. "C2:C50" gives column 3 and
                // row 2; they label reported rows and anchor the source range.
                int destCol = ColumnOf(address);
                int firstRow = RowOf(address);
                if (rows > MaxRows) rows = MaxRows;

                // An explicit value list is checked cell by cell, with partial credit for the matching rows.
                if (expectedList != null && expectedList.Count > 0)
                {
                    var mismatches = new List<string>();
                    // Example: a 10-row range with 12 expected values compares 10 rows, and the
                    // next line records "2 expected values beyond the range"; extra range rows
                    // beyond the list are ignored.
                    int compared = Math.Min(rows, expectedList.Count);
                    for (int i = 0; i < compared; i++)
                    {
                        string actual = Text(dest[i, 0]);
                        string wanted = ValueToString(expectedList[i]) ?? string.Empty;
                        if (!string.Equals(actual.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase))
                            mismatches.Add(string.Format("row {0}: '{1}' vs '{2}'", firstRow + i, actual, wanted));
                    }
                    if (rows < expectedList.Count) mismatches.Add(string.Format("{0} expected values beyond the range", expectedList.Count - rows));
                    if (mismatches.Count == 0)
                        return Pass(rule, string.Format("All {0} Flash Fill values match.", compared));
                    // The "beyond the range" note counts as a mismatch, so 10 compared rows with
                    // one wrong cell and that note score 8 of 10, clamped at zero.
                    return ScoreRows(rule, Math.Max(0, compared - mismatches.Count), compared,
                        string.Format("{0} mismatch(es): {1}.", mismatches.Count, string.Join("; ", mismatches.Take(5))), expected);
                }

                // Read the source data: all columns of the data region (including the destination column)
                // in the destination's rows.
                var region = excel.GetDataRegion(sheet);
                // The source columns span the data region widened to include the destination
                // column. Without a region they run from column 1 to ten columns past the
                // destination. Example: destination C2:C50 with region A..B reads "A2:C50".
                int firstSourceCol = region != null ? Math.Min(region.FirstColumn, destCol) : 1;
                int lastSourceCol = region != null ? Math.Max(region.LastColumn, destCol) : destCol + 10;
                string sourceRange = ColumnLetter(firstSourceCol) + firstRow + ":" + ColumnLetter(lastSourceCol) + (firstRow + rows - 1);
                object[,] src = excel.GetRangeValues(sheet, sourceRange);
                if (src == null || src.Length == 0)
                    return CouldNotRead(rule, "the source data in " + sourceRange, expected);

                // Offset of the destination column inside the source array, so its own value is
                // not used as a source.
                int destIdx = destCol - firstSourceCol;
                int checkedRows = 0, okRows = 0;
                var problems = new List<string>();
                for (int i = 0; i < Math.Min(rows, src.GetLength(0)); i++)
                {
                    // The source values in this row, excluding the destination column and empties.
                    var candidates = new List<string>();
                    for (int c = 0; c < src.GetLength(1); c++)
                    {
                        if (c == destIdx) continue;
                        string v = Text(src[i, c]).Trim();
                        if (v.Length > 0) candidates.Add(v);
                    }
                    // Rows with no source values are excluded from both checkedRows and okRows
                    // rather than failing.
                    if (candidates.Count == 0) continue; // nothing to derive from, skip the row
                    checkedRows++;
                    string destValue = Text(dest[i, 0]).Trim();
                    // derive is non-null here because a non-empty list returned earlier, leaving a
                    // non-empty pattern; it returns null on success or a problem message.
                    string problem = derive(destValue, candidates.ToArray());
                    if (problem == null) okRows++;
                    else problems.Add(string.Format("row {0}: {1}", firstRow + i, problem));
                }

                if (checkedRows == 0)
                    return Fail(rule, "No rows with source data found next to " + address + ".", expected);
                if (okRows == checkedRows)
                    return Pass(rule, string.Format("All {0} rows in {1} follow pattern '{2}'.", checkedRows, address, pattern));
                return ScoreRows(rule, okRows, checkedRows,
                    string.Format("{0} of {1} rows do not follow '{2}': {3}", checkedRows - okRows, checkedRows, pattern,
                        string.Join("; ", problems.Take(5)) + (problems.Count > 5 ? "; ..." : string.Empty)),
                    expected);
            }
            catch (Exception e)
            {
                // Any exception from the bridge or from the row checks turns into a Fail carrying
                // the exception message.
                return Fail(rule, "Error: " + e.Message, expected);
            }
        }

        private TaskResult ScoreRows(ValidatorRule rule, int ok, int total, string evidence, string expected)
        {
            return Score(rule, ok, total, evidence, expected);
        }

        /// <summary>Builds a function deriving the expected destination value from the row's source values,
        /// or null (with a reason in <paramref name="problem"/>) when the pattern is not recognised.</summary>
        private static Func<string, string[], string> BuildDeriver(string pattern, out string problem)
        {
            problem = null;
            // Keeps only letters, digits and dots, lowercased, so "First_Name", "first name" and
            // "FirstName" all reach the "firstname" case, and "First.Last" reaches "first.last".
            string norm = new string(pattern.Where(ch => char.IsLetterOrDigit(ch) || ch == '.').ToArray()).ToLowerInvariant();

            switch (norm)
            {
                case "firstname":
                    // Candidates are the first tokens of name-like source values; Expect passes if
                    // the cell equals any of them.
                    return (v, src) => Expect(v, src.Where(IsName).Select(s => Tokens(s).First()), "first name");
                case "lastname":
                    return (v, src) => Expect(v, src.Where(IsName).Select(s => Tokens(s).Last()), "last name");
                case "emaildomain":
                case "domain":
                    // The domain is the text after the first '@' of each email-like value.
                    return (v, src) => Expect(v, src.Where(IsEmail).Select(s => s.Substring(s.IndexOf('@') + 1)), "email domain");
                case "emailuser":
                case "emaillocalpart":
                case "username":
                    return (v, src) => Expect(v, src.Where(IsEmail).Select(s => s.Substring(0, s.IndexOf('@'))), "email user name");
                case "first.last":
                case "firstname.lastname":
                    // Accepts either "first.last" built from a name-like value or the local part
                    // of an email in the row.
                    return (v, src) => Expect(v, src.Where(IsName).Select(s => Tokens(s).First() + "." + Tokens(s).Last())
                                                  .Concat(src.Where(IsEmail).Select(s => s.Substring(0, s.IndexOf('@')))), "first.last");
            }

            // Otherwise interpret a pattern template: {...} (a value from the row, or {n:5d} for a fixed
            // number of digits), X (one digit each), and the placeholders firstname / lastname;
            // everything else is literal.
            var groups = new List<string>();
            // The template becomes one anchored regex. groups records the kind of each capture
            // group in order, so regex group g+1 is described by groups[g].
            var regex = new StringBuilder("^");
            int i = 0;
            bool usedPlaceholder = false;
            while (i < pattern.Length)
            {
                char ch = pattern[i];
                if (ch == '{')
                {
                    int end = pattern.IndexOf('}', i);
                    if (end < 0) { problem = "unterminated placeholder in pattern '" + pattern + "'."; return null; }
                    string inner = pattern.Substring(i + 1, end - i - 1);
                    // common id template: {0:5d} -> exactly 5 digits
                    Match w = Regex.Match(inner, @":0?(\d+)d$");
                    // "{n:5d}" or "{0:05d}" captures exactly five digits; any other braces content
                    // captures one or more characters lazily. Both kinds are tagged "id".
                    regex.Append(w.Success ? @"(\d{" + w.Groups[1].Value + @"})" : @"(.+?)");
                    groups.Add("id");
                    i = end + 1;
                    usedPlaceholder = true;
                }
                else if (ch == 'X')
                {
                    // Any uppercase 'X' counts, even inside literal text, and a run such as "XXXX"
                    // becomes a single four-digit group.
                    int run = 0;
                    while (i + run < pattern.Length && pattern[i + run] == 'X') run++;
                    regex.Append(@"(\d{" + run + @"})");
                    groups.Add("digits");
                    i += run;
                    usedPlaceholder = true;
                }
                else if (string.Compare(pattern, i, "firstname", 0, 9, StringComparison.Ordinal) == 0)
                {
                    regex.Append(@"([^\s.@]+)"); groups.Add("first"); i += 9; usedPlaceholder = true;
                }
                else if (string.Compare(pattern, i, "lastname", 0, 8, StringComparison.Ordinal) == 0)
                {
                    regex.Append(@"([^\s.@]+)"); groups.Add("last"); i += 8; usedPlaceholder = true;
                }
                else
                {
                    // Every other character is matched literally after escaping regex
                    // metacharacters.
                    regex.Append(Regex.Escape(ch.ToString()));
                    i++;
                }
            }
            regex.Append('$');
            // A template without any placeholder would check nothing against the row, so it is
            // rejected.
            if (!usedPlaceholder)
            {
                problem = "unknown Flash Fill pattern '" + pattern + "' "
                          + "(use first_name, last_name, email_domain, email_user, first.last, or a template with {id}, X digits, firstname/lastname).";
                return null;
            }

            // IgnoreCase makes literal letters in the template match in any case.
            Regex re = new Regex(regex.ToString(), RegexOptions.IgnoreCase);
            return (v, src) =>
            {
                Match m = re.Match(v ?? string.Empty);
                if (!m.Success)
                    return "'" + v + "' does not match '" + pattern + "'";
                // verify each placeholder value against the source row
                for (int g = 0; g < groups.Count; g++)
                {
                    // Group 0 is the whole match, hence the +1 offset.
                    string part = m.Groups[g + 1].Value;
                    bool found;
                    switch (groups[g])
                    {
                        case "first":
                            found = src.Where(IsName).Any(s => Same(Tokens(s).First(), part));
                            break;
                        case "last":
                            found = src.Where(IsName).Any(s => Same(Tokens(s).Last(), part));
                            break;
                        case "digits":
                        {
                            // all digit groups together must equal the digits of one source value
                            string allDigits = string.Concat(m.Groups.Cast<Group>().Skip(1)
                                .Where((grp, idx) => groups[idx] == "digits").Select(grp => grp.Value));
                            found = src.Any(s => Digits(s) == allDigits);
                            break;
                        }
                        default:
                            // An "id" part matches a source value equal to it, equal to that
                            // value's digits, or sharing the same non-empty digit string. For
                            // example, part "00042" matches source "ID-00042". The length guard
                            // stops two digit-free strings from matching on empty digits.
                            found = src.Any(s => Same(s, part) || Digits(s) == part
                                                 || (Digits(s).Length > 0 && Digits(s) == Digits(part)));
                            break;
                    }
                    if (!found)
                        return "'" + v + "' does not correspond to this row's data";
                }
                return null;
            };
        }

        private static string Expect(string value, IEnumerable<string> candidates, string what)
        {
            // Empty candidates are dropped; the first remaining one is shown as the expected value
            // in the message.
            var list = candidates.Where(c => !string.IsNullOrEmpty(c)).ToList();
            if (list.Count == 0) return "no source value found to derive the " + what;
            if (list.Any(c => Same(c, value))) return null;
            return string.IsNullOrEmpty(value) ? "empty (expected '" + list[0] + "')" : "'" + value + "' (expected '" + list[0] + "')";
        }

        private static bool Same(string a, string b)
        {
            // Null is treated as an empty string, and comparison ignores case and surrounding
            // spaces.
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsEmail(string s)
        {
            int at = s.IndexOf('@');
            // Requires an '@' that is neither first nor last, and no space anywhere.
            return at > 0 && at < s.Length - 1 && s.IndexOf(' ') < 0;
        }

        private static bool IsName(string s)
        {
            // Needs at least two tokens, letters, no digits and no email shape, so a single-word
            // name such as "Ada" never yields a candidate, while "Ada Lovelace" yields "Ada" and
            // "Lovelace".
            return !IsEmail(s) && s.Any(char.IsLetter) && !s.Any(char.IsDigit) && Tokens(s).Length >= 2;
        }

        private static string[] Tokens(string s) { return s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries); }
        private static string Digits(string s) { return new string((s ?? string.Empty).Where(char.IsDigit).ToArray()); }

        private static string Text(object v)
        {
            if (v == null) return string.Empty;
            // The round-trip format with the invariant culture renders 42.0 as "42" and keeps '.'
            // as the decimal separator.
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static int RowOf(string address)
        {
            // Takes the first row number after column letters, skipping an optional '$', so
            // "$C$2:$C$50" gives 2; defaults to 1.
            Match m = Regex.Match(address ?? string.Empty, @"[A-Za-z]{1,3}\$?(\d+)");
            int r;
            return m.Success && int.TryParse(m.Groups[1].Value, out r) ? r : 1;
        }

        private static int ColumnOf(string address)
        {
            // '$' signs are removed first. The letters must be followed by a digit, a colon or the
            // end. Letters convert in base 26 with A=1, so "AB12" gives 1*26+2 = 28.
            Match m = Regex.Match((address ?? string.Empty).Replace("$", string.Empty), @"([A-Za-z]{1,3})(?:\d|:|$)");
            if (!m.Success) return 1;
            int col = 0;
            string letters = m.Groups[1].Value.ToUpperInvariant();
            for (int i = 0; i < letters.Length; i++) col = col * 26 + (letters[i] - 'A' + 1);
            return col;
        }

        private static string ColumnLetter(int col)
        {
            string letter = string.Empty;
            while (col > 0)
            {
                // Inverse of ColumnOf: 28 gives m=1 ('B'), then col=1 gives 'A', producing "AB";
                // zero or negative input returns an empty string.
                int m = (col - 1) % 26;
                letter = ((char)('A' + m)) + letter;
                col = (col - 1) / 26;
            }
            return letter;
        }
    }
}
